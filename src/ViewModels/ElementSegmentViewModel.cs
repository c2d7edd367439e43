/*
 * Holds the editing state of one image layer and keeps its scale, offset and opacity inside ranges
 * derived from the canvas and image sizes. A host calls ConfigureEditorRanges with the canvas
 * size. That call and an image of another size both run RecalculateEditorRanges, which sets the
 * limits and wheel steps and then reassigns each value through its own setter so the new limits
 * apply. The setters for scale, offset and opacity do nothing while the layer is locked. Scale and
 * offset changes raise SegmentChanged; opacity changes do not.
 */
using System;
using System.Windows.Media;
using FancyInput.Common;
using FancyInput.Models;

namespace FancyInput.ViewModels
{
    /// <summary>
    /// 矢量图元
    /// </summary>
    public class ElementSegmentViewModel : ViewModelBase
    {
        /// <summary>
        /// Used as the canvas size until ConfigureEditorRanges is called, so the ranges can be
        /// computed before any canvas is known.
        /// </summary>
        private const double DefaultCanvasSize = 100.0;
        private string _name = string.Empty;
        private XImage _image;
        private bool _isVisible = true;
        private bool _isLocked;
        private bool _isSelected;

        private double _canvasWidthForEditor = DefaultCanvasSize;
        private double _canvasHeightForEditor = DefaultCanvasSize;
        /// <summary>
        /// These starting limits and steps hold only until the first RecalculateEditorRanges run
        /// replaces them.
        /// </summary>
        private double _localScaleMin = 0.2;
        private double _localScaleMax = 4.0;
        private double _offsetXMin = -100.0;
        private double _offsetXMax = 100.0;
        private double _offsetYMin = -100.0;
        private double _offsetYMax = 100.0;
        private double _alphaMin;
        private double _alphaMax = 1.0;
        private double _localScaleWheelFactor = 1.03;
        private double _offsetXWheelStep = 1.0;
        private double _offsetYWheelStep = 1.0;
        private double _alphaWheelStep = 0.02;
        private double offsetX;
        private double offsetY;

        public string Name { get => _name; set => SetProperty(ref _name, value); }

        public XImage Image
        {
            get => _image;
            set
            {
                var oldImage = _image;
                SetProperty(ref _image, value);
                OnPropertyChanged(nameof(ImageSource));
                OnPropertyChanged(nameof(Width));
                OnPropertyChanged(nameof(Height));
                if (oldImage == null || value == null || oldImage.Width != value.Width || oldImage.Height != value.Height)
                {
                    RecalculateEditorRanges();
                }
            }
        }

        /// <summary>
        /// Width and Height are 0 when there is no image; RecalculateEditorRanges raises them to 1
        /// before dividing.
        /// </summary>
        public ImageSource ImageSource => Image?.BitmapSource;
        public double Width => Image != null ? Image.Width : 0;
        public double Height => Image != null ? Image.Height : 0;

        /// <summary>
        /// Raises change notifications for every property derived from the flag, because those are
        /// computed getters with no backing field of their own.
        /// </summary>
        public bool IsVisible { 
            get => _isVisible;
            set
            {
                SetProperty(ref _isVisible, value);
                OnPropertyChanged(nameof(SegmentVisibility));
                OnPropertyChanged(nameof(VisibilityIcon));
                OnPropertyChanged(nameof(VisibilityToolTip));
                OnPropertyChanged(nameof(VisibilityButtonBrush));
            }
        }
        // 不可见图元不在WrapPanel显示
        public System.Windows.Visibility SegmentVisibility => IsVisible ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;

        public Geometry VisibilityIcon => _isVisible ? PathDataGeometry.EyeOn : PathDataGeometry.EyeOff;
        public string VisibilityToolTip => _isVisible ? "隐藏" : "显示";
        /// <summary>
        /// Each read builds a new brush; a hidden layer shows a reddish button and a visible one
        /// shows white.
        /// </summary>
        public Brush VisibilityButtonBrush => _isVisible
            ? new SolidColorBrush(Colors.White)
            : new SolidColorBrush(Color.FromArgb(255, 244, 140, 140));

        public bool IsLocked
        { 
            get => _isLocked; 
            set
            {
                SetProperty(ref _isLocked, value);
                OnPropertyChanged(nameof(LockIcon));
                OnPropertyChanged(nameof(LockToolTip));
                OnPropertyChanged(nameof(LockButtonBrush));
                // IsHitTestVisible is derived from IsLocked, so it must be notified here too or
                // bound hit testing would not update.
                OnPropertyChanged(nameof(IsHitTestVisible));
            }
        }
        // 锁定时不能拖动和切换选中
        public bool IsHitTestVisible => !IsLocked;

        public Geometry LockIcon => _isLocked ? PathDataGeometry.LockOn : PathDataGeometry.LockOff;
        public string LockToolTip => _isLocked ? "解锁" : "锁定";
        public Brush LockButtonBrush => _isLocked
            ? new SolidColorBrush(Color.FromArgb(255, 244, 140, 140))
            : new SolidColorBrush(Colors.White);
        public bool IsSelected
        { 
            get => _isSelected; 
            set
            {
                SetProperty(ref _isSelected, value);
                OnPropertyChanged(nameof(SelectionBorderBrush));
                OnPropertyChanged(nameof(SelectionBackgroundBrush));
            }
        }
        /// <summary>
        /// Both getters build a new brush on each read; only SelectionBackgroundBrush depends on the
        /// selection state, which gives a light tint when the layer is selected.
        /// </summary>
        public Brush SelectionBorderBrush { get => new SolidColorBrush(Colors.Gray); }
        public Brush SelectionBackgroundBrush { get => new SolidColorBrush(_isSelected ? Color.FromRgb(255, 242, 255) : Colors.White); }
        /// <summary>
        /// These range and step properties have private setters, so only RecalculateEditorRanges
        /// changes them; their notifications let bound sliders follow the new limits.
        /// </summary>
        public double LocalScaleMin
        {
            get => _localScaleMin;
            private set => SetProperty(ref _localScaleMin, value);
        }
        public double LocalScaleMax
        {
            get => _localScaleMax;
            private set => SetProperty(ref _localScaleMax, value);
        }
        public double OffsetXMin
        {
            get => _offsetXMin;
            private set => SetProperty(ref _offsetXMin, value);
        }
        public double OffsetXMax
        {
            get => _offsetXMax;
            private set => SetProperty(ref _offsetXMax, value);
        }
        public double OffsetYMin
        {
            get => _offsetYMin;
            private set => SetProperty(ref _offsetYMin, value);
        }
        public double OffsetYMax
        {
            get => _offsetYMax;
            private set => SetProperty(ref _offsetYMax, value);
        }
        public double AlphaMin
        {
            get => _alphaMin;
            private set => SetProperty(ref _alphaMin, value);
        }
        public double AlphaMax
        {
            get => _alphaMax;
            private set => SetProperty(ref _alphaMax, value);
        }
        public double LocalScaleWheelFactor
        {
            get => _localScaleWheelFactor;
            private set => SetProperty(ref _localScaleWheelFactor, value);
        }
        public double OffsetXWheelStep
        {
            get => _offsetXWheelStep;
            private set => SetProperty(ref _offsetXWheelStep, value);
        }
        public double OffsetYWheelStep
        {
            get => _offsetYWheelStep;
            private set => SetProperty(ref _offsetYWheelStep, value);
        }
        public double AlphaWheelStep
        {
            get => _alphaWheelStep;
            private set => SetProperty(ref _alphaWheelStep, value);
        }

        /// <summary>
        /// Starts at 0.5, inside the default 0–1 range, so the first clamp leaves it unchanged.
        /// </summary>
        private double _alpha = 0.5; // 透明度：0.0-1.0
        public double Alpha 
        { 
            get => _alpha; 
            set
            {
                if (IsLocked)
                    return; // 锁定时不能拖动
                // Changing opacity does not raise SegmentChanged, so listeners to that event see
                // only geometry changes.
                SetProperty(ref _alpha, Clamp(value, AlphaMin, AlphaMax));
            }
        }

        /// <summary>
        /// Raised only when SetProperty reports that scale or offset actually changed after
        /// clamping; setting the same or an equally clamped value raises nothing.
        /// </summary>
        public event Action SegmentChanged;
        private void OnSegmentChanged()
        {
            // 触发矢量图元变化
            SegmentChanged?.Invoke();
        }

        private double _localScale = 1.1;
        public double LocalScale
        {
            get => _localScale; set
            {
                if (IsLocked)
                    return; // 锁定时不能拖动
                if (SetProperty(ref _localScale, Clamp(value, LocalScaleMin, LocalScaleMax)))
                {
                    OnSegmentChanged(); // 触发矢量图元变化
                }
            }
        }
        public double OffsetX
        {
            get => offsetX; set
            {
                if (IsLocked)
                    return; // 锁定时不能拖动
                // A value outside the current range is stored as the nearest bound. For example,
                // 1500 with OffsetXMax 960 stores 960.
                if (SetProperty(ref offsetX, Clamp(value, OffsetXMin, OffsetXMax)))
                {
                    OnSegmentChanged(); // 触发矢量图元变化
                }
            }
        }
        public double OffsetY
        {
            get => offsetY; set
            {
                if (IsLocked)
                    return; // 锁定时不能拖动
                if (SetProperty(ref offsetY, Clamp(value, OffsetYMin, OffsetYMax)))
                {
                    OnSegmentChanged(); // 触发矢量图元变化
                }
            }
        }

        /// <summary>
        /// Sizes below 1 (zero or negative) become 1, so later divisions in RecalculateEditorRanges
        /// never divide by zero.
        /// </summary>
        public void ConfigureEditorRanges(double canvasWidth, double canvasHeight)
        {
            _canvasWidthForEditor = Math.Max(1.0, canvasWidth);
            _canvasHeightForEditor = Math.Max(1.0, canvasHeight);
            RecalculateEditorRanges();
        }

        /// <summary>
        /// Worked example: canvas 800×600, image 400×400 gives fitScale min(2, 1.5) = 1.5,
        /// LocalScaleMin 0.375, LocalScaleMax 12, offset bounds ±960 on X and ±720 on Y, wheel
        /// factor 1.03, and wheel steps 4.8 and 3.6.
        /// </summary>
        private void RecalculateEditorRanges()
        {
            var imageW = Math.Max(1.0, Width);
            var imageH = Math.Max(1.0, Height);
            var canvasW = Math.Max(1.0, _canvasWidthForEditor);
            var canvasH = Math.Max(1.0, _canvasHeightForEditor);

            var fitScale = Math.Min(canvasW / imageW, canvasH / imageH);
            // Math.Max passes NaN through and allows infinity, so a NaN or infinite canvas size
            // from ConfigureEditorRanges would reach here; fitScale then falls back to 1.0.
            if (double.IsNaN(fitScale) || double.IsInfinity(fitScale) || fitScale <= 0)
            {
                fitScale = 1.0;
            }

            // The minimum scale is a quarter of the fit scale, kept between 0.05 and 1.0, so a
            // very large image can still shrink to fit.
            var localScaleMinCandidate = fitScale * 0.25;
            LocalScaleMin = Clamp(localScaleMinCandidate, 0.05, 1.0);

            // The maximum scale is eight times the fit scale, kept between 1.5 and 20.0.
            var localScaleMaxCandidate = fitScale * 8.0;
            LocalScaleMax = Clamp(localScaleMaxCandidate, 1.5, 20.0);
            if (LocalScaleMax < LocalScaleMin * 1.5)
            {
                LocalScaleMax = LocalScaleMin * 1.5;
            }

            // Allows the layer to move 20% beyond the larger of canvas and image on each side, so
            // it can be pushed fully off the canvas.
            var translationBoundX = Math.Max(canvasW, imageW) * 1.2;
            var translationBoundY = Math.Max(canvasH, imageH) * 1.2;
            OffsetXMin = -translationBoundX;
            OffsetXMax = translationBoundX;
            OffsetYMin = -translationBoundY;
            OffsetYMax = translationBoundY;

            AlphaMin = 0.0;
            AlphaMax = 1.0;
            // Uses a slightly larger wheel factor when the image had to shrink by more than a
            // quarter to fit.
            LocalScaleWheelFactor = fitScale < 0.75 ? 1.035 : 1.03;
            // One wheel notch moves 1/200 of the bound, never less than one unit; a bound of 960
            // gives 4.8.
            OffsetXWheelStep = Math.Max(1.0, translationBoundX / 200.0);
            OffsetYWheelStep = Math.Max(1.0, translationBoundY / 200.0);
            AlphaWheelStep = 0.02;

            // 触发一次约束
            LocalScale = LocalScale;
            OffsetX = OffsetX;
            OffsetY = OffsetY;
            Alpha = Alpha;
        }

        /// <summary>
        /// Checks the lower bound first, so a value below min always returns min.
        /// </summary>
        private static double Clamp(double value, double min, double max)
        {
            if (value < min) return min;
            if (value > max) return max;
            return value;
        }
    }
}
