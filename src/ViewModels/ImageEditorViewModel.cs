/*
 * Backs a WPF image-editing view through INotifyPropertyChanged, holding crop margins, a zoom
 * factor, a per-pixel boolean mask and per-channel shifts for one image. The constructor splits
 * the image into four original channel arrays plus working copies. Each shift setter rebuilds its
 * channel from the original with ShiftBytes and merges the four working arrays into MainImage,
 * which feeds CurrentImage when MainImage is the selected source. The mask is edited by box fills
 * or a round brush, and ShiftBytes reads it, with UseMask and IsProtectTransparent, only when a
 * shift is set.
 */
using FancyInput.Models;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace FancyInput.ViewModels
{
    public partial class ImageEditorViewModel : System.ComponentModel.INotifyPropertyChanged
    {
        // 缩放步长常量
        public const double ScaleStep = 0.1; // Step for Zoom
        public const double MinScale = 0.1; // Minimum scale without original image scale
        public const double MaxScale = 10.0; // Maximum Scale without original image scale
        #region 尺寸与缩放
        /// <summary>
        /// Bounds are relative to the initial fit scale: a 400-pixel-tall image gets
        /// OriginalCanvasScale 0.5, so the allowed range becomes 0.05 to 5.0.
        /// </summary>
        public double ActualMinScale => MinScale * OriginalCanvasScale;   // 用于滑条
        public double ActualMaxScale => MaxScale * OriginalCanvasScale;   // 用于滑条

        public double PowStep => 1.0 + ScaleStep;           // 滚轮步长（1.1）

        double _canvasScale = 1.0;
        public double CanvasScale
        {
            get => _canvasScale;
            set
            {
                SetProperty(ref _canvasScale, value);
                // CutLineWidth is derived from CanvasScale, so it must be re-announced here or
                // bound lines keep their old thickness.
                OnPropertyChanged(nameof(CutLineWidth));
            }
        }

        /// <summary>
        /// Multiplying this by CanvasScale always gives 1, e.g. scale 2 gives width 0.5.
        /// </summary>
        public double CutLineWidth => 1.0 / CanvasScale;
        public double OriginalCanvasScale { get; set; } = 1.0;

        ImageSourceType _imageSourceType;
        public ImageSourceType ImageSourceType
        {
            get => _imageSourceType;
            set
            {
                // OriginalImage is merged fresh from the untouched channels on every read, so
                // selecting it shows the image without any shift.
                SetProperty(ref _imageSourceType, value);
                if (_imageSourceType == ImageSourceType.MainImage)
                    CurrentImage = MainImage;
                else
                    CurrentImage = OriginalImage;
            }
        }

        int _originalH;
        public int OriginalH
        {
            get => _originalH;
            set => SetProperty(ref _originalH, value);
        }

        int _originalW;
        public int OriginalW
        {
            get => _originalW;
            set => SetProperty(ref _originalW, value);
        }

        /// <summary>
        /// Cropped size times the image scale, truncated and never below 1: original height 100,
        /// top cut 10, bottom cut 20 and scale 2 give 140.
        /// </summary>
        public int H => Math.Max((int)((_originalH - _topCut - _bottomCut) * _imageScale), MIN_H);
        public int W => Math.Max((int)((_originalW - _leftCut - _rightCut) * _imageScale), MIN_W);

        /// <summary>
        /// Cropped size before scaling; the cut clamps keep it at 1 or more.
        /// </summary>
        public int VirtualH => _originalH - _topCut - _bottomCut;
        public int VirtualW => _originalW - _leftCut - _rightCut;

        public const int MIN_H = 1;
        public const int MIN_W = 1;


        double _logImageScale;
        public double LogImageScale
        {
            get => _logImageScale;
            set
            {
                SetProperty(ref _logImageScale, value);
                // Math.Pow(MaxScale, x) is the inverse of Math.Log10 used in ImageScaleString only
                // while MaxScale is 10; with bounds -1 and 1 the scale runs from 0.1 to 10.
                _imageScale = Math.Pow(MaxScale, _logImageScale);

                // W, H and the text box all read _imageScale, which has no notification of its
                // own.
                OnPropertyChanged(nameof(W));
                OnPropertyChanged(nameof(H));
                OnPropertyChanged(nameof(ImageScaleString));
            }
        }

        double _minLogImageScale;
        public double MinLogImageScale
        {
            get => _minLogImageScale;
            set => SetProperty(ref _minLogImageScale, value);
        }

        double _maxLogImageScale;
        public double MaxLogImageScale
        {
            get => _maxLogImageScale;
            set => SetProperty(ref _maxLogImageScale, value);
        }

        double _imageScale;
        public string ImageScaleString
        {
            get => $"{_imageScale:F2}";
            set
            {
                // Text that does not parse is ignored and the scale stays as it was.
                if (double.TryParse(value, out double newScale))
                {
                    // Typing 3 stores log 0.477 and the scale reads back as 3.00; re-raising the
                    // string afterwards makes the box show the clamped, formatted value. The clamp
                    // is the image scale's own range, 10^MinLogImageScale to 10^MaxLogImageScale.
                    newScale = Math.Clamp(newScale, MinScale, MaxScale);
                    LogImageScale = Math.Log10(newScale);
                    OnPropertyChanged(nameof(ImageScaleString));
                }
            }
        }

        #endregion

        #region 裁切部分

        System.Windows.Media.Color _cutBorderBackgroundColor = System.Windows.Media.Colors.Transparent;
        public System.Windows.Media.Color CutBorderBackgroundColor
        {
            get => _cutBorderBackgroundColor;
            set
            {
                SetProperty(ref _cutBorderBackgroundColor, value);
                OnPropertyChanged(nameof(CutBorderBackgroundBrush));
            }
        }

        /// <summary>
        /// A new brush is built on every read, so CutBorderBackgroundColor must raise this name for
        /// bindings to refresh.
        /// </summary>
        public System.Windows.Media.SolidColorBrush CutBorderBackgroundBrush => new System.Windows.Media.SolidColorBrush(CutBorderBackgroundColor);

        int _maxHCut;
        public int MaxHCut
        {
            get => _maxHCut;
            set => SetProperty(ref _maxHCut, value);
        }

        int _maxWCut;
        public int MaxWCut
        {
            get => _maxWCut;
            set => SetProperty(ref _maxWCut, value);
        }

        int _leftCut;
        public int LeftCut
        {
            get => _leftCut;
            set
            {
                // The bound depends on the opposite cut, so left plus right never exceeds MaxWCut,
                // which is OriginalW - 1: with width 100 and right cut 30, left stops at 69.
                // MaxWCut must be set before any cut, or the clamp range is wrong.
                SetProperty(ref _leftCut, Math.Clamp(value, 0, _maxWCut - _rightCut));
                OnPropertyChanged(nameof(VirtualW));
                OnPropertyChanged(nameof(W));
            }
        }

        int _rightCut;
        public int RightCut
        {
            get => _rightCut;
            set
            {
                // Same clamp as LeftCut against the left margin.
                SetProperty(ref _rightCut, Math.Clamp(value, 0, _maxWCut - _leftCut));
                OnPropertyChanged(nameof(VirtualW));
                OnPropertyChanged(nameof(W));
            }
        }

        int _topCut;
        public int TopCut
        {
            get => _topCut;
            set
            {
                // Vertical counterpart: top plus bottom never exceeds MaxHCut.
                SetProperty(ref _topCut, Math.Clamp(value, 0, _maxHCut - _bottomCut));
                OnPropertyChanged(nameof(VirtualH));
                OnPropertyChanged(nameof(H));
            }
        }

        int _bottomCut;
        public int BottomCut
        {
            get => _bottomCut;
            set
            {
                SetProperty(ref _bottomCut, Math.Clamp(value, 0, _maxHCut - _topCut));
                OnPropertyChanged(nameof(VirtualH));
                OnPropertyChanged(nameof(H));
            }
        }

        bool _isCutVisible;
        public bool IsCutVisible
        {
            get => _isCutVisible;
            set
            {
                SetProperty(ref _isCutVisible, value);
                // Hidden, unlike the Collapsed used for the mask, keeps the cut overlay's layout
                // space while it is not shown.
                CutVisibility = value ? Visibility.Visible : Visibility.Hidden;
                OnPropertyChanged(nameof(CutVisibility));
            }
        }


        public Visibility CutVisibility { get; set; }
        #endregion

        #region 遮罩部分

        bool _isEditingCutBorder;
        /// <summary>
        /// EditingCutBorderString and EditingCutBorderColor below are derived from the same field.
        /// </summary>
        public bool IsEditingCutBorder
        {
            get => _isEditingCutBorder;
            set
            {
                SetProperty(ref _isEditingCutBorder, value);
                OnPropertyChanged(nameof(EditingCutBorderString));
                OnPropertyChanged(nameof(EditingCutBorderColor));
            }
        }

        public string EditingCutBorderString => _isEditingCutBorder ? "绘制中..." : "手动";

        public SolidColorBrush EditingCutBorderColor => _isEditingCutBorder
            ? new SolidColorBrush(Colors.Red)
            : new SolidColorBrush(Color.FromArgb(255, 101, 31, 101));

        /// <summary>
        /// One entry per pixel, row-major, index y * OriginalW + x; the fill methods require the
        /// length to equal OriginalH * OriginalW.
        /// </summary>
        bool[] _maskBytes;
        public bool[] MaskBytes
        {
            get => _maskBytes;
            set
            {
                SetProperty(ref _maskBytes, value);
                // Raised explicitly because reassigning the same array makes SetProperty see no
                // change; the fill methods rely on this after editing the array in place.
                OnPropertyChanged(nameof(MaskBytes));
                OnPropertyChanged(nameof(MaskSource));
            }
        }

        bool _useMask;
        public bool UseMask
        {
            get => _useMask;   //mask作为遮罩层，为False的情况下表示该像素应该被遮罩，
            // With UseMask on, ShiftBytes changes only pixels whose entry is true; toggling it
            // does not re-run any shift until a shift value is set again.
            set => SetProperty(ref _useMask, value);
        }

        bool _isMaskVisible;
        public bool IsMaskVisible
        {
            get => _isMaskVisible;
            set
            {
                SetProperty(ref _isMaskVisible, value);
                OnPropertyChanged(nameof(MaskVisibility));
                OnPropertyChanged(nameof(MaskBrushPreviewVisibility));
                OnPropertyChanged(nameof(CanvasCursor));
            }
        }

        public Visibility MaskVisibility => _isMaskVisible ? Visibility.Visible : Visibility.Collapsed;

        Color _maskColor = Color.FromArgb(150, 255, 0, 0);
        public Color MaskColor
        {
            get => _maskColor;
            set
            {
                SetProperty(ref _maskColor, value);
                OnPropertyChanged(nameof(MaskColorBrush));
                OnPropertyChanged(nameof(MaskSource));
            }
        }

        public SolidColorBrush MaskColorBrush => new SolidColorBrush(MaskColor);

        /// <summary>
        /// A new bitmap is built from the mask, the original size and MaskColor on every read, so
        /// any change to those must raise MaskSource.
        /// </summary>
        public BitmapSource MaskSource => XImage.FromMask(_maskBytes, OriginalH, OriginalW, _maskColor).BitmapSource;

        public const double MinMaskBrushRadius = 0.4;
        public const double MaxMaskBrushRadius = 60.0;
        public const double MaskBrushLogStep = 0.08;
        double _maskBrushRadius = 1.0;
        double _maskBrushCenterX;
        public double MaskBrushCenterX
        {
            get => _maskBrushCenterX;
            private set
            {
                if (SetProperty(ref _maskBrushCenterX, value))
                    OnPropertyChanged(nameof(MaskBrushPreviewLeft));
            }
        }

        double _maskBrushCenterY;
        public double MaskBrushCenterY
        {
            get => _maskBrushCenterY;
            private set
            {
                if (SetProperty(ref _maskBrushCenterY, value))
                    OnPropertyChanged(nameof(MaskBrushPreviewTop));
            }
        }

        bool _isMaskBrushPreviewVisible;
        public bool IsMaskBrushPreviewVisible
        {
            get => _isMaskBrushPreviewVisible;
            private set
            {
                if (SetProperty(ref _isMaskBrushPreviewVisible, value))
                    OnPropertyChanged(nameof(MaskBrushPreviewVisibility));
            }
        }

        public double MaskBrushPreviewDiameter => MaskBrushRadius * 2.0;
        public double MaskBrushPreviewLeft => MaskBrushCenterX - MaskBrushRadius;
        public double MaskBrushPreviewTop => MaskBrushCenterY - MaskBrushRadius;
        public Visibility MaskBrushPreviewVisibility => IsMaskVisible && UseMaskBrush && IsMaskBrushPreviewVisible
            ? Visibility.Visible
            : Visibility.Collapsed;

        /// <summary>
        /// Clamps the brush centre to pixel coordinates; Math.Max(0, ...) keeps the clamp range
        /// valid when a side is 0. The preview box is offset by the radius so its circle is centred
        /// on this point.
        /// </summary>
        public void SetMaskBrushPreview(double x, double y)
        {
            MaskBrushCenterX = Math.Clamp(x, 0.0, Math.Max(0, OriginalW - 1));
            MaskBrushCenterY = Math.Clamp(y, 0.0, Math.Max(0, OriginalH - 1));
            IsMaskBrushPreviewVisible = true;
        }

        public void HideMaskBrushPreview()
        {
            IsMaskBrushPreviewVisible = false;
        }

        /// <summary>
        /// Only the sign of the delta counts: each step multiplies the radius by about 1.2, since
        /// 10^0.08 is about 1.202, so 1.0 becomes about 1.20.
        /// </summary>
        public void AdjustMaskBrushRadiusByWheel(int wheelDelta)
        {
            if (wheelDelta == 0)
                return;

            LogMaskBrushRadius += wheelDelta > 0 ? MaskBrushLogStep : -MaskBrushLogStep;
        }

        bool _useMaskBrush;
        public bool UseMaskBrush
        {
            get => _useMaskBrush;
            set
            {
                SetProperty(ref _useMaskBrush, value);
                OnPropertyChanged(nameof(CanvasCursor));
                OnPropertyChanged(nameof(MaskBrushPreviewVisibility));
            }
        }

        /// <summary>
        /// About -0.398 and 1.778, the log bounds matching the 0.4 to 60 radius range.
        /// </summary>
        public double MinLogMaskBrushRadius => Math.Log10(MinMaskBrushRadius);
        public double MaxLogMaskBrushRadius => Math.Log10(MaxMaskBrushRadius);

        public double MaskBrushRadius
        {
            get => _maskBrushRadius;
            set
            {
                // Besides the clamp, the preview size and offsets are re-announced because they
                // are all derived from the radius.
                SetProperty(ref _maskBrushRadius, Math.Clamp(value, MinMaskBrushRadius, MaxMaskBrushRadius));
                OnPropertyChanged(nameof(MaskBrushRadiusString));
                OnPropertyChanged(nameof(LogMaskBrushRadius));
                OnPropertyChanged(nameof(MaskBrushPreviewDiameter));
                OnPropertyChanged(nameof(MaskBrushPreviewLeft));
                OnPropertyChanged(nameof(MaskBrushPreviewTop));
            }
        }

        public double LogMaskBrushRadius
        {
            get => Math.Log10(MaskBrushRadius);
            // Base 10 again through MaxScale; the value is clamped in log space and then again in
            // MaskBrushRadius.
            set => MaskBrushRadius = Math.Pow(MaxScale, Math.Clamp(value, MinLogMaskBrushRadius, MaxLogMaskBrushRadius));
        }

        public string MaskBrushRadiusString => $"{MaskBrushRadius:F1}";

        public System.Windows.Input.Cursor CanvasCursor
        {
            get
            {
                // The mask layer decides the cursor: brush mode shows a pen, box mode a cross, and
                // with the mask hidden an arrow.
                if (IsMaskVisible)
                    return UseMaskBrush ? System.Windows.Input.Cursors.Pen : System.Windows.Input.Cursors.Cross;

                return System.Windows.Input.Cursors.Arrow;
            }
        }

        Color _imageBackGroundColor = Colors.Black;
        public Color ImageBackGroundColor
        {
            get => _imageBackGroundColor;
            set
            {
                SetProperty(ref _imageBackGroundColor, value);
                OnPropertyChanged(nameof(ImageBackground));
            }
        }

        public SolidColorBrush ImageBackground => new SolidColorBrush(_imageBackGroundColor);
        #endregion
        #region 框住蒙版
        /// <summary>
        /// Box in original-image pixels that AddMask and RemoveMask fill; the constructor sets it
        /// to cover the whole image.
        /// </summary>
        Visibility _maskBorderVisibility = Visibility.Collapsed;
        public Visibility MaskBorderVisibility
        {
            get => _maskBorderVisibility;
            set => SetProperty(ref _maskBorderVisibility, value);
        }
        
        int _maskBorderX;
        public int MaskBorderX
        {
            get => _maskBorderX;
            set => SetProperty(ref _maskBorderX, value);
        }
        
        int _maskBorderY;
        public int MaskBorderY
        {
            get => _maskBorderY;
            set => SetProperty(ref _maskBorderY, value);
        }
        
        int _maskBorderW;
        public int MaskBorderW
        {
            get => _maskBorderW;
            set => SetProperty(ref _maskBorderW, value);
        }
        
        int _maskBorderH;
        public int MaskBorderH
        {
            get => _maskBorderH;
            set => SetProperty(ref _maskBorderH, value);
        }
        #endregion
        #region 图片
        bool _isProtectTransparent = true; // 增加对A通道的保护，保证原图A通道为0处亮度无论怎么调都不会不为0
        public bool IsProtectTransparent
        {
            get => _isProtectTransparent;
            set => SetProperty(ref _isProtectTransparent, value);
        }

        /// <summary>
        /// Full original size and unshifted values, rebuilt on every read.
        /// </summary>
        public XImage OriginalImage =>
            XImage.MergeChannels(_originalRBytes, _originalGBytes, _originalBBytes, _originalABytes, _originalH, _originalW);
        //可以理解为不改变原始图片的长宽

        public BitmapSource OriginalImageSource => OriginalImage.BitmapSource;


        XImage _mainImage;
        public XImage MainImage
        {
            get => _mainImage;
            set
            {
                // CurrentImage follows only while MainImage is the selected source; otherwise the
                // view keeps showing the original.
                SetProperty(ref _mainImage, value);
                OnPropertyChanged(nameof(MainImageSource));
                if (this.ImageSourceType == ImageSourceType.MainImage)
                    CurrentImage = MainImage;
            }
        }
        public BitmapSource MainImageSource => MainImage.BitmapSource;
        XImage _currentImage;
        XImage CurrentImage // 两种image的切换操作，主要用于显示，在进行 修改明暗、切换mask等操作时会自动根据ImageSourceType的选择刷新CurrentImage
        {
            get => _currentImage;
            set
            {
                SetProperty(ref _currentImage, value);
                OnPropertyChanged(nameof(CurrentImageSource));
            }
        }
        public BitmapSource? CurrentImageSource => CurrentImage?.BitmapSource;
        #endregion

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }

        protected virtual bool SetProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = "")
        {
            // Returns false and raises nothing when the value is unchanged, so setters that raise
            // dependent names afterwards still do so.
            if (Equals(field, value))
                return false;

            field = value;
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            return true;
        }
    }

    public partial class ImageEditorViewModel
    {
        #region Shift算法
        /// <summary>
        /// Untouched originals that every shift starts from, so repeated shifts never accumulate.
        /// </summary>
        byte[] _originalRBytes;
        byte[] _originalGBytes;
        byte[] _originalBBytes;
        byte[] _originalABytes;

        /// <summary>
        /// Working channels, replaced by new arrays from ShiftBytes and merged into MainImage.
        /// </summary>
        byte[] _rBytes;
        byte[] _gBytes;
        byte[] _bBytes;
        byte[] _aBytes;

        /// <summary>
        /// Shift values are truncated toward zero in ShiftBytes: 2.9 adds 2 and -2.9 subtracts 2.
        /// </summary>
        double _rShift;
        double _gShift;
        double _bShift;
        double _aShift;

        public double RShift
        {
            get => _rShift;
            set
            {
                SetProperty(ref _rShift, value);
                // Passes the current shifted alpha, so a pixel that AShift has made transparent
                // keeps its red value under transparency protection.
                _rBytes = ShiftBytes(_originalRBytes, _rShift, _aBytes);
                MainImage = XImage.MergeChannels(_rBytes, _gBytes, _bBytes, _aBytes, _originalH, _originalW);
            }
        }

        public double GShift
        {
            get => _gShift;
            set
            {
                SetProperty(ref _gShift, value);
                _gBytes = ShiftBytes(_originalGBytes, _gShift, _aBytes);
                MainImage = XImage.MergeChannels(_rBytes, _gBytes, _bBytes, _aBytes, _originalH, _originalW);
            }
        }

        public double BShift
        {
            get => _bShift;
            set
            {
                SetProperty(ref _bShift, value);
                _bBytes = ShiftBytes(_originalBBytes, _bShift, _aBytes);
                MainImage = XImage.MergeChannels(_rBytes, _gBytes, _bBytes, _aBytes, _originalH, _originalW);
            }
        }

        /// <summary>
        /// Alpha is tested against its own original values and floored at 1 under protection. The
        /// colour channels are not rebuilt here, so they keep results computed with the earlier
        /// alpha until their own shift is set.
        /// </summary>
        public double AShift
        {
            get => _aShift;
            set
            {
                SetProperty(ref _aShift, value);
                _aBytes = ShiftBytes(_originalABytes, _aShift, _originalABytes, true);
                MainImage = XImage.MergeChannels(_rBytes, _gBytes, _bBytes, _aBytes, _originalH, _originalW);
            }
        }

        public ImageEditorViewModel(XImage xImage)
        {
            // The field is set directly, so no change is raised; the view reads the initial image
            // through CurrentImage below.
            _mainImage = xImage.Copy();
            var channels = xImage.ExtractChannels();
            _originalRBytes = channels.Item1;
            _originalGBytes = channels.Item2;
            _originalBBytes = channels.Item3;
            _originalABytes = channels.Item4;

            _rBytes = CopyBytes(_originalRBytes);
            _gBytes = CopyBytes(_originalGBytes);
            _bBytes = CopyBytes(_originalBBytes);
            _aBytes = CopyBytes(_originalABytes);

            // Size must come before MaxHCut and MaxWCut, and those before the cuts, because each
            // cut clamps against them.
            OriginalH = xImage.Height;
            OriginalW = xImage.Width;
            MaxHCut = _originalH - 1;
            MaxWCut = _originalW - 1;
            LeftCut = 0;
            RightCut = 0;
            TopCut = 0;
            BottomCut = 0;
            IsCutVisible = false;

            CurrentImage = MainImage;
            // Fits the longer side to 200 units: a 400 x 300 image gets scale 0.5.
            OriginalCanvasScale = 200.0 / Math.Max(OriginalH, OriginalW);
            CanvasScale = OriginalCanvasScale;

            MinLogImageScale = -1.0;
            MaxLogImageScale = 1.0;
            LogImageScale = 0.0;

            // The mask starts all true, one entry per alpha byte, so a masked shift at first
            // reaches every pixel.
            _maskBytes = CreateMask(_originalABytes, true);
            MaskBorderX = 0;
            MaskBorderY = 0;
            MaskBorderW = OriginalW;
            MaskBorderH = OriginalH;
        }

        private static byte[] CopyBytes(byte[] bytes)
        {
            var result = new byte[bytes.Length];
            Array.Copy(bytes, result, bytes.Length);
            return result;
        }

        private static bool[] CreateMask(byte[] bytes, bool fill)
        {
            var result = new bool[bytes.Length];
            for (int i = 0; i < bytes.Length; i++)
                result[i] = fill;

            return result;
        }

        /// <summary>
        /// Throws if the mask length no longer matches the image size, instead of writing at wrong
        /// offsets.
        /// </summary>
        public void FillCroppedMask(int left, int top, int width, int height, bool fill)
        {
            if (MaskBytes.Length != OriginalH * OriginalW)
            {
                throw new ArgumentException("Fatal Error:蒙版尺寸不正确!");
            }
            // The box is clipped to the image and made at least one pixel each way: in a
            // 100-pixel-wide image, left 90 with width 50 fills columns 90 to 99, and width 0
            // fills one column.
            left = Math.Clamp(left, 0, OriginalW - 1);
            top = Math.Clamp(top, 0, OriginalH - 1);
            width = Math.Clamp(width, 1, OriginalW - left);
            height = Math.Clamp(height, 1, OriginalH - top);
            for (int y = top; y < top + height; y++)
            {
                int rowStart = y * OriginalW;
                for (int x = left; x < left + width; x++)
                {
                    MaskBytes[rowStart + x] = fill;
                }
            }
            // Re-assigns the same array only to raise MaskBytes and MaskSource after the in-place
            // edit.
            MaskBytes = MaskBytes;
        }

        public void AddMask()
        {
            FillCroppedMask(MaskBorderX, MaskBorderY, MaskBorderW, MaskBorderH, true);
        }
        
        public void RemoveMask()
        {
            FillCroppedMask(MaskBorderX, MaskBorderY, MaskBorderW, MaskBorderH, false);
        }

        public void FillBrushMask(int centerX, int centerY, double radius, bool fill)
        {
            if (MaskBytes.Length != OriginalH * OriginalW)
            {
                throw new ArgumentException("Fatal Error:蒙版尺寸不正确!");
            }

            centerX = Math.Clamp(centerX, 0, OriginalW - 1);
            centerY = Math.Clamp(centerY, 0, OriginalH - 1);

            // The bounding box is clamped to the image and truncated to whole pixels before the
            // distance test.
            int minX = (int)Math.Clamp(centerX - radius, 0, OriginalW - 1);
            int maxX = (int)Math.Clamp(centerX + radius, 0, OriginalW - 1);
            int minY = (int)Math.Clamp(centerY - radius, 0, OriginalH - 1);
            int maxY = (int)Math.Clamp(centerY + radius, 0, OriginalH - 1);
            double radiusSquared = radius * radius;

            for (int y = minY; y <= maxY; y++)
            {
                int rowStart = y * OriginalW;
                for (int x = minX; x <= maxX; x++)
                {
                    double dx = x - centerX;
                    double dy = y - centerY;
                    // Pixels are tested at their integer coordinates: radius 1.0 marks the centre
                    // and its four neighbours, while radius 0.4 marks only the centre.
                    if (dx * dx + dy * dy <= radiusSquared)
                        MaskBytes[rowStart + x] = fill;
                }
            }

            MaskBytes = MaskBytes;
        }

        /// <summary>
        /// Always returns a new array and leaves the input untouched; bytes, aBytes and the mask
        /// are indexed alike, so all must share one length.
        /// </summary>
        private byte[] ShiftBytes(byte[] bytes, double shift, byte[] aBytes, bool isABytes = false)
        {
            var result = new byte[bytes.Length];
            // Under protection, pixels whose reference alpha is 0 keep their value, and shifted
            // alpha never drops below 1: alpha 10 shifted by -20 becomes 1 here but 0 without
            // protection.
            if (IsProtectTransparent)
            {
                for (int i = 0; i < bytes.Length; i++)
                {
                    if (UseMask)
                    {
                        if (MaskBytes[i])
                        {
                            if (aBytes[i] == 0)
                            {
                                result[i] = bytes[i];
                                continue;
                            }
                            else
                            {
                                int shiftedValue = bytes[i] + (int)shift;
                                if (shiftedValue >= 255)
                                    shiftedValue = 255;
                                if (shiftedValue <= 0)
                                    shiftedValue = isABytes ? 1 : 0; // Alpha最低为1，避免原本不透明的像素变成完全透明
                                result[i] = (byte)shiftedValue;
                                continue;
                            }
                        }
                        else
                        {
                            // Pixels outside the mask are copied unchanged.
                            result[i] = bytes[i];
                            continue;
                        }
                    }
                    // 没有掩码的情况，根据aBytes判断是否透明
                    if (aBytes[i] == 0)
                    {
                        result[i] = bytes[i];
                        continue;
                    }
                    else
                    {
                        // Without a mask every visible pixel is shifted, clamped to 0..255.
                        int shiftedValue = bytes[i] + (int)shift;
                        if (shiftedValue >= 255)
                            shiftedValue = 255;
                        if (shiftedValue <= 0)
                            shiftedValue = isABytes ? 1 : 0; // Alpha最低为1，避免原本不透明的像素变成完全透明
                        result[i] = (byte)shiftedValue;
                        continue;
                    }
                }
            }
            else
            {
                // Without protection alpha is not consulted, and any shifted value, including
                // alpha, may reach 0.
                for (int i = 0; i < bytes.Length; i++)
                {
                    if (UseMask)
                    {
                        if (MaskBytes[i])
                        {
                            int shiftedValue = bytes[i] + (int)shift;
                            if (shiftedValue >= 255)
                                shiftedValue = 255;
                            if (shiftedValue <= 0)
                                shiftedValue = 0;
                            result[i] = (byte)shiftedValue;
                            continue;
                        }
                        else
                        {
                            // 超出遮蔽区域的，不作修改
                            result[i] = bytes[i];
                            continue;
                        }
                    }
                    else
                    {
                        // No mask and no protection: every pixel is shifted and clamped to 0..255.
                        int shiftedValue = bytes[i] + (int)shift;
                        if (shiftedValue >= 255)
                            shiftedValue = 255;
                        if (shiftedValue <= 0)
                            shiftedValue = 0;
                        result[i] = (byte)shiftedValue;
                        continue;
                    }
                }
            }
            return result;
        }

        #endregion

    }
}
