/*
 * Holds the editing state for one overlay element: up to nine per-state images, its placement, its
 * atlas mapping rectangle and its type-specific input settings. Every setter raises
 * property-change notifications, so WPF bindings and the OverlayJSON preview refresh.
 * FromOverlayElement cuts the state images out of a shared texture, and ToOverlayElement writes
 * the settings back. ToDto and FromDto carry everything, with images stored as PNG or raw GIF
 * bytes. Anchor events let an element follow another element's offset. Segment edits run
 * SaveSegments, then ResetModifiedImageSources, which rebuilds the composited images.
 */
using FancyInput.Common;
using FancyInput.Models;
using FancyInput.Views.Controls;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Collections.ObjectModel;
using GeometryType = System.Windows.Media.Geometry;
using GeometryData = FancyInput.Common.PathDataGeometry;

namespace FancyInput.ViewModels
{
    public class ElementViewModel : INotifyPropertyChanged, IDisposable
    {
        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// Chooses how ResetModifiedImageSources combines the scaled and shifted segment
        /// rectangles. Union keeps every pixel of every segment. Intersection keeps only the area
        /// that all segments cover. Union is the default argument.
        /// </summary>
        public enum AlignRegionMode
        {
            Union,
            Intersection
        }

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Returns false and raises nothing when the value equals the current one under the default
        /// equality comparer. Most setters in this class ignore that result and raise their
        /// dependent property names anyway, so dependents are re-announced even on no-op
        /// assignments.
        /// </summary>
        protected virtual bool SetProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = "")
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
                return false;

            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        public AnimatedImage? AnimatedImageControl { get; set; }

        private Color _imageBackGroundColor = Colors.Black;

        public Color ImageBackGroundColor
        {
            get => _imageBackGroundColor;
            set
            {
                // The ImageBackground brush is computed from this field, so it must be
                // re-announced here for the binding to pick up the new colour.
                SetProperty(ref _imageBackGroundColor,value);
                OnPropertyChanged(nameof(ImageBackground));
            }
        }

        /// <summary>
        /// Builds a new brush on every read; bindings only reread it after the ImageBackground
        /// notification raised by ImageBackGroundColor.
        /// </summary>
        public SolidColorBrush ImageBackground => new SolidColorBrush(_imageBackGroundColor);

        public ElementType ElementType { get; set; }

        private GamepadUserIdx _gamepadUserIndex;

        public GamepadUserIdx GamepadUserIndex
        {
            get => _gamepadUserIndex;
            // No change notification is raised for this property itself. For GamepadPlayerId
            // elements, the enum's integer value becomes the displayed image slot. For example, a
            // value that casts to 2 shows image slot 2. The CurrentSourceIdx setter silently
            // ignores values outside 0 to 8.
            set
            {
                _gamepadUserIndex = value;
                if (ElementType == ElementType.GamepadPlayerId)
                    CurrentSourceIdx = (int)value;
            }
        }

        private bool _isSelected = false;

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                // SelectionBorderBrush and SelectionBackgroundBrush both depend on this flag and
                // build new brushes, so both are re-announced.
                SetProperty(ref _isSelected,value);
                OnPropertyChanged(nameof(SelectionBorderBrush));
                OnPropertyChanged(nameof(SelectionBackgroundBrush));
            }
        }

        public SolidColorBrush SelectionBorderBrush => new SolidColorBrush(
            _isSelected ? Color.FromArgb(255, 101, 31, 101) : Colors.Gray);
        
        public SolidColorBrush SelectionBackgroundBrush => new SolidColorBrush(
            _isSelected ? Color.FromArgb(0xAA, 101, 31, 101) : Color.FromArgb(0x33, 61, 60, 62));

        private string _id = string.Empty;

        public string Id
        {
            get => _id;
            set => SetProperty(ref _id , value);
        }
        /// <summary>
        /// Fixed size of _images, _modifiedImages and the three Segments* arrays. DPad uses all
        /// nine slots; other types use the first ImagesCount entries.
        /// </summary>
        public const int MAX_IMAGE_NUM = 9;

        private bool _isVisible = true;

        public bool IsVisible
        {
            get => _isVisible;
            set
            {
                // Four derived display properties read this flag, so each must be re-announced or
                // the icon, tooltip, brush and visibility would go stale.
                SetProperty(ref _isVisible, value);
                OnPropertyChanged(nameof(ElementVisibility));
                OnPropertyChanged(nameof(VisibilityIcon));
                OnPropertyChanged(nameof(VisibilityToolTip));
                OnPropertyChanged(nameof(VisibilityButtonBrush));
            }
        }       
        public Visibility ElementVisibility => !IsVisible
            ? Visibility.Collapsed
            : Visibility.Visible;
        
        public GeometryType VisibilityIcon => !_isVisible 
            ? GeometryData.EyeOff 
            : GeometryData.EyeOn;
        
        public string VisibilityToolTip => !_isVisible 
            ? "显示" 
            : "隐藏";

        public Brush VisibilityButtonBrush => !_isVisible
            ? new SolidColorBrush(Color.FromArgb(255, 244, 140, 140))
            : new SolidColorBrush(Colors.White);

        private bool _isLocked = false;
        /// <summary>
        /// Pixel gap between neighbouring state images in the packed texture. FromOverlayElement
        /// steps by mapping width or height plus this gap when it cuts consecutive states.
        /// </summary>
        public const int SPACE_BETWEEN_IMAGES = 3;

        public bool IsLocked
        {
            get => _isLocked;
            set
            {
                SetProperty(ref _isLocked,value);
                OnPropertyChanged(nameof(LockIcon));
                OnPropertyChanged(nameof(LockToolTip));
                OnPropertyChanged(nameof(LockButtonBrush));
                // IsHitTestVisible is the inverse of IsLocked, so a locked element stops taking
                // mouse hits as soon as this notification is processed.
                OnPropertyChanged(nameof(IsHitTestVisible));
            }
        }

        public bool IsHitTestVisible => !IsLocked;
        
        public GeometryType LockIcon => !_isLocked
            ? GeometryData.LockOff
            : GeometryData.LockOn;
        
        public string LockToolTip => !_isLocked
            ? "锁定"
            : "解锁";

        public Brush LockButtonBrush => !_isLocked
            ? new SolidColorBrush(Colors.White)
            : new SolidColorBrush(Color.FromArgb(255, 244, 140, 140));

        /// <summary>
        /// Base-10 exponent of the element scale, so 0 means 1x, -1 means 0.1x and 1 means 10x.
        /// </summary>
        private double _logScale = 0;

        public double Scale => Math.Pow(10.0, _logScale);

        public string ScaleString
        {
            get => Math.Pow(10.0, _logScale).ToString("0.##");

            set
            {
                // Unparsable or non-positive text is ignored without any notification. Accepted
                // text is clamped to the range 0.1 to 10 through its logarithm. For example, "50"
                // gives log 1.699, which is clamped to 1, so Scale becomes 10 and ScaleString
                // reads "10". The LogScale setter below applies no such clamp.
                if (double.TryParse(value, out var scale) && scale > 0)
                {
                    var logScale = Math.Log10(scale);
                    if (logScale < -1)
                        logScale = -1;
                    else if (logScale > 1)
                        logScale = 1;
                    // The field is written directly rather than through SetProperty, so all three
                    // views of the scale are raised explicitly.
                    _logScale = logScale;
                    OnPropertyChanged(nameof(LogScale));
                    OnPropertyChanged(nameof(Scale));
                    OnPropertyChanged(nameof(ScaleString));
                }
            }
        }
        
        public double LogScale
        {
            get => _logScale;
            set
            {
                SetProperty(ref _logScale , value);
                OnPropertyChanged(nameof(Scale));
                OnPropertyChanged(nameof(ScaleString));
            }
        }

        private int _posX = 0;

        public int PosX
        {
            get => _posX;
            set
            {
                SetProperty(ref _posX, value);
                OnPropertyChanged(nameof(VisualPosX));
                // OverlayJSON serialises PosX, so any position change must refresh the JSON
                // preview. VisualPosX adds the anchor offset on top.
                OnPropertyChanged(nameof(OverlayJSON));
            }
        }

        private int _posY = 0;

        public int PosY
        {
            get => _posY;
            set
            {
                SetProperty(ref _posY, value);
                OnPropertyChanged(nameof(VisualPosY));
                OnPropertyChanged(nameof(OverlayJSON));
            }
        }

        public event Action<int>? OffsetXChanged;
        public event Action<int>? OffsetYChanged;

        private void OnOffsetXChanged(int offsetX)
        {
            OffsetXChanged?.Invoke(offsetX);
        }

        private void OnOffsetYChanged(int offsetY)
        {
            OffsetYChanged?.Invoke(offsetY);
        }

        private void HandleOffsetXChanged(int offsetX)
        {
            OffsetX = offsetX;
        }

        private void HandleOffsetYChanged(int offsetY)
        {
            OffsetY = offsetY;
        }

        /// <summary>
        /// The offset inherited from the anchor element. It is kept apart from PosX so that the
        /// saved position stays independent of the anchor.
        /// </summary>
        private int offsetX = 0;

        public int OffsetX
        {
            get => offsetX;
            set
            {
                // Only a real change propagates. OffsetXChanged then notifies every element
                // anchored to this one, and they copy the value and fire their own event, so a
                // shift flows down an anchor chain A to B to C. Without this equality gate, equal
                // values would still re-fire down the whole chain.
                if (SetProperty(ref offsetX, value)){
                    OnPropertyChanged(nameof(OffsetX));
                    OnPropertyChanged(nameof(VisualPosX));
                    OnPropertyChanged(nameof(OverlayJSON));
                    OnOffsetXChanged(offsetX);
                }
            }
        }

        private int offsetY = 0;

        public int OffsetY
        {
            get => offsetY;
            set
            {
                if (SetProperty(ref offsetY, value))
                {
                    OnPropertyChanged(nameof(OffsetY));
                    OnPropertyChanged(nameof(VisualPosY));
                    OnPropertyChanged(nameof(OverlayJSON));
                    OnOffsetYChanged(offsetY);
                }
            }
        }

        /// <summary>
        /// Drawn position, equal to the saved position plus the inherited offset. For example, PosX
        /// 100 with OffsetX 20 draws at 120, while ToOverlayElement still writes 100.
        /// </summary>
        public int VisualPosX => _posX + offsetX;

        public int VisualPosY => _posY + offsetY;

        /// <summary>
        /// Elements anchored to this one subscribe to this event, so their OffsetAnchorIdx display
        /// follows when this element is renumbered.
        /// </summary>
        public event Action? IdxChanged;

        private void OnIdxChanged()
        {
            IdxChanged?.Invoke();
        }

        private void HandleOffsetAnchorIdxChanged()
        {
            OnPropertyChanged(nameof(OffsetAnchorIdx));
        }

        /// <summary>
        /// -1 until the element is numbered. ToDto stores the anchor's Idx as the saved link, so
        /// numbering has to be stable before saving.
        /// </summary>
        private int idx = -1;

        public int Idx
        {
            get => idx;
            set
            {
                if(SetProperty(ref idx, value)){
                    OnIdxChanged();
                    OnPropertyChanged(nameof(IdxString));
                }
            }
        }

        public string IdxString => idx.ToString();

        /// <summary>
        /// Null when there is no anchor. ToDto saves this value, not OffsetAnchorSavedIdx, as the
        /// anchor link.
        /// </summary>
        public int? OffsetAnchorIdx => _offsetAnchorViewModel?.Idx;

        /// <summary>
        /// The anchor number read back by FromDto or copied by CopyFrom. Nothing in this class
        /// turns it back into an OffsetAnchorViewModel reference.
        /// </summary>
        public int? OffsetAnchorSavedIdx { get; set; }

        private ObservableCollection<ElementViewModel>? _parentCollection;

        public ObservableCollection<ElementViewModel>? ParentCollection
        {
            get => _parentCollection;
            set => SetProperty(ref _parentCollection, value);
        }

        private ElementViewModel? _offsetAnchorViewModel = null;
        public const int MAX_OFFSET_ANCHOR_CHAIN_DEPTH = 100;

        /// <summary>
        /// Writes the anchor field directly. This skips the self and cycle checks, event
        /// subscription, offset sync and notifications. Offset changes on that anchor therefore do
        /// not reach this element, and a later assignment to OffsetAnchorViewModel takes the
        /// replace branch and unsubscribes handlers that were never added.
        /// </summary>
        public void SetPrivateOffsetAnchor(ElementViewModel? anchor)
        {
            _offsetAnchorViewModel = anchor;
        }

        public ElementViewModel? OffsetAnchorViewModel
        {
            get => _offsetAnchorViewModel;
            set
            {
                if (ReferenceEquals(_offsetAnchorViewModel, value))
                {
                    return;
                }

                if (ReferenceEquals(this, value))
                {
                    return;
                }

                // A depth of -1 means the candidate's chain leads back to this element, already
                // loops, or is longer than MAX_OFFSET_ANCHOR_CHAIN_DEPTH. Such an anchor is
                // refused silently.
                if (value is not null && GetOffsetAnchorChainDepth(value) == -1)
                {
                    return;
                }

                if (_offsetAnchorViewModel is null && value is not null)
                {
                    // Set: sync offset and subscribe to future offset changes
                    value.OffsetXChanged -= HandleOffsetXChanged;
                    value.OffsetYChanged -= HandleOffsetYChanged;
                    value.IdxChanged -= HandleOffsetAnchorIdxChanged;
                    value.OffsetXChanged += HandleOffsetXChanged;
                    value.OffsetYChanged += HandleOffsetYChanged;
                    value.IdxChanged += HandleOffsetAnchorIdxChanged;

                    if(SetProperty(ref _offsetAnchorViewModel, value))
                    {
                        // Copying the anchor's offset goes through the OffsetX setter, which fires
                        // this element's own OffsetXChanged, so elements anchored to this one pick
                        // up the new offset immediately.
                        OffsetX = value.OffsetX;
                        OffsetY = value.OffsetY;
                        HandleOffsetAnchorIdxChanged();
                    }
                }
                else if (_offsetAnchorViewModel is not null && value is null)
                {
                    // Unset: clear handlers and reset offsets
                    _offsetAnchorViewModel.OffsetXChanged -= HandleOffsetXChanged;
                    _offsetAnchorViewModel.OffsetYChanged -= HandleOffsetYChanged;
                    _offsetAnchorViewModel.IdxChanged -= HandleOffsetAnchorIdxChanged;

                    if (SetProperty(ref _offsetAnchorViewModel, value))
                    {
                        // Clearing the anchor drops the inherited offset, so VisualPosX falls back
                        // to PosX and dependents are told through OffsetXChanged.
                        OffsetX = 0;
                        OffsetY = 0;
                        HandleOffsetAnchorIdxChanged();
                    }
                }
                else if(_offsetAnchorViewModel is not null && value is not null)
                {
                    // Replace: clear from old, set on new, sync offset
                    _offsetAnchorViewModel.OffsetXChanged -= HandleOffsetXChanged;
                    _offsetAnchorViewModel.OffsetYChanged -= HandleOffsetYChanged;
                    _offsetAnchorViewModel.IdxChanged -= HandleOffsetAnchorIdxChanged;
                    value.OffsetXChanged -= HandleOffsetXChanged;
                    value.OffsetYChanged -= HandleOffsetYChanged;
                    value.IdxChanged -= HandleOffsetAnchorIdxChanged;
                    value.OffsetXChanged += HandleOffsetXChanged;
                    value.OffsetYChanged += HandleOffsetYChanged;
                    value.IdxChanged += HandleOffsetAnchorIdxChanged;

                    if (SetProperty(ref _offsetAnchorViewModel, value))
                    {
                        OffsetX = value.OffsetX;
                        OffsetY = value.OffsetY;
                        HandleOffsetAnchorIdxChanged();
                    }
                }
            }
        }

        /// <summary>
        /// Walks upward from the candidate anchor through each element's OffsetAnchorViewModel and
        /// counts the elements visited. It returns -1 if the walk reaches this element, which would
        /// form a loop, revisits an element in an existing loop, or passes 100 links. For example,
        /// if this is A, the candidate B is anchored to C, and C has no anchor, the depth is 2. If
        /// C were anchored to A, the result would be -1.
        /// </summary>
        public int GetOffsetAnchorChainDepth(ElementViewModel vmAnchor)
        {
            int depth = 1;
            ElementViewModel? current = vmAnchor;
            var visited = new HashSet<ElementViewModel>();

            while (current is not null)
            {
                if (ReferenceEquals(current, this))
                {
                    return -1;
                }

                if (!visited.Add(current))
                {
                    return -1;
                }

                current = current.OffsetAnchorViewModel;
                if (current is not null)
                {
                    depth++;
                    if (depth > MAX_OFFSET_ANCHOR_CHAIN_DEPTH)
                    {
                        return -1;
                    }
                }
            }

            return depth;
        }

        /// <summary>
        /// Not carried by Copy, CopyFrom, ToOverlayElement or ToDto.
        /// </summary>
        private double _rotateAngle = 0;

        public double RotateAngle
        {
            get => _rotateAngle;
            set
            {
                SetProperty(ref _rotateAngle , value);
            }
        }

        /// <summary>
        /// The left edge of the first state image inside the packed texture. Together with V, W and
        /// H it is written to the overlay element's mapping array.
        /// </summary>
        private int _mappingU = 0;

        public int MappingU
        {
            get => _mappingU;
            set
            {
                SetProperty(ref _mappingU, value);
                OnPropertyChanged(nameof(OverlayJSON));
            }
        }

        private int _mappingV = 0;

        public int MappingV
        {
            get => _mappingV;
            set
            {
                SetProperty(ref _mappingV, value);
                OnPropertyChanged(nameof(OverlayJSON));
            }
        }

        private int _mappingW = 0;

        public int MappingW
        {
            get => _mappingW;
            set
            {
                SetProperty(ref _mappingW, value);
                OnPropertyChanged(nameof(MaxRadius));
                OnPropertyChanged(nameof(OverlayJSON));
                // 确保摇杆半径不超过新尺寸的最大值
                Radius = Math.Min(Radius, MaxRadius);
            }
        }
        private int _mappingH = 0;

        public int MappingH
        {
            get => _mappingH;
            set
            {
                SetProperty(ref _mappingH, value);
                OnPropertyChanged(nameof(MaxRadius));
                OnPropertyChanged(nameof(OverlayJSON));
                // 确保摇杆半径不超过新尺寸的最大值
                Radius = Math.Min(Radius, MaxRadius);
            }
        }

        /// <summary>
        /// Considers only the counted slots; an empty slot counts as 0, so an element with no
        /// image gives 0.
        /// </summary>
        public int MaxHeight => _images.Take(ImagesCount[ElementType]).Max(img => img?.Height ?? 0);

        public int MaxWidth => _images.Take(ImagesCount[ElementType]).Max(img => img?.Width ?? 0);

        private int _radius = 0;

        /// <summary>
        /// 最大运动半径（像素）
        /// </summary>
        public int Radius
        {
            get => _radius;
            set
            {
                SetProperty(ref _radius, value);
                OnPropertyChanged(nameof(RadiusString));
                OnPropertyChanged(nameof(OverlayJSON));
            }
        }

        public string RadiusString => _radius.ToString();
        
        /// <summary>
        /// 半径最大值（直径）
        /// </summary>

        public int MaxRadius => Math.Max(MappingW, MappingH) * 2;

        private int _mouseRadius = 0;

        /// <summary>
        /// 最大运动速度
        /// </summary>
        public int MouseRadius
        {
            get => _mouseRadius;
            set
            {
                SetProperty(ref _mouseRadius, value);
                OnPropertyChanged(nameof(OverlayJSON));
                OnPropertyChanged(nameof(MouseRadiusString));
            }
        }

        public string MouseRadiusString => _mouseRadius.ToString();

        /// <summary>
        /// Slot 0 is the main image. The count of meaningful slots for the current type comes from
        /// ImagesCount; later slots may still hold images from an earlier type.
        /// </summary>
        private readonly XImage[] _images = new XImage[MAX_IMAGE_NUM];

        public XImage[] Images => _images;

        public XImage this[int index]
        {
            get => _images[index];

            set
            {
                // Reference comparison, so assigning the same XImage again does nothing.
                if (_images[index] != value)
                {
                    _images[index] = value;
                    OnPropertyChanged($"Image{index}Source");
                    // The mapping size is reset from the currently displayed slot, not from the
                    // slot just assigned, and falls back to 1 when that slot has no image. Each
                    // mapping assignment also caps Radius, so with no current image the radius is
                    // reduced to 2. FromOverlayElement and FromDto assign images after the
                    // mapping, so these lines replace the file's W and H with the pixel size of
                    // the current image.
                    MappingH = CurrentImageSource?.PixelHeight ?? 1;
                    MappingW = CurrentImageSource?.PixelWidth ?? 1;
                    OnPropertyChanged(nameof(MaxHeight));
                    OnPropertyChanged(nameof(MaxWidth));
                    OnPropertyChanged(nameof(CurrentImageSource));
                }
            }
        }

        private int _stopwatchMilliseconds = 50;

        public bool IsMainImageLoaded => _images[0]!=null;

        public bool IsImagesLoaded
        {
            get
            {
                // True only when every counted slot holds an image. This is the gate used by both
                // resize-to-main and resize-to-max.
                for (int i = 0; i < ImagesCount[ElementType]; i++)
                {
                    if (_images[i] == null)
                    {
                        return false;
                    }
                }
                return true;
            }
        }

        public bool IsAllSameShape
        {
            get{
                var imageList = _images.Take(ImagesCount[ElementType]).Where(img => img != null).ToList();
                // No images counts as the same shape, so an empty element does not report a
                // mismatch.
                if(imageList.Count == 0) return true;
                int width = imageList[0].Width;
                int height = imageList[0].Height;
                return imageList.All( img => img.Width == width && img.Height == height);
            }
        }

        /// <summary>
        /// Scans all nine slots, including any outside the current type's count.
        /// </summary>
        public bool IsGIFExist => _images.Any(img => img!=null && img.ImageType == XImageType.GIF);
        
        /// <summary>
        /// 用主图片填充所有缺失的子图片
        /// 在设置图片或resize时执行
        /// </summary>
        public void FillMissingImagesWithMainImage()
        {
            // 遍历所有图片位置
            for (int i = 0; i < ImagesCount[ElementType]; i++)
            {
                // Empty counted slots receive the same XImage instance as slot 0. If slot 0 is
                // empty, the empty slots stay empty because null equals null. Each real fill runs
                // the indexer side effects, including the mapping reset.
                if (this[i] == null)
                {
                    this[i] = this[0];
                }
            }
        }

        /// <summary>
        /// 用主图片尺寸对其所有其他子图片
        /// </summary>
        public void ResizeAllImagesToMainImage()
        {
            if(!IsImagesLoaded) return;
          // 使用短路运算符?.安全访问属性，为null时返回2
            int main_width  = this[0]?.Width  ?? 2;
            int main_height = this[0]?.Height ?? 2;
            // Starts at slot 1, since slot 0 is the target size. GIF slots are left untouched, so
            // they may keep a different size afterwards.
            for (int i = 1; i < ImagesCount[ElementType]; i++)
            {
                if (_images[i] is not null)
                {
                    if (_images[i]?.ImageType != XImageType.GIF)
                    {
                        this[i] = this[i]?.ReSize(main_height, main_width);
                    }
                }
            }
        }

        /// <summary>
        /// 将所有子图片调整到指定最大尺寸
        /// </summary>
        public void ResizeAllImagesToMaxSize()
        {
            if(!IsImagesLoaded) return;
            
            // 找出最大的宽高范围
            int maxWidth  = this._images.Take(ImagesCount[ElementType]).Max(img => img?.Width  ?? 0);
            int maxHeight = this._images.Take(ImagesCount[ElementType]).Max(img => img?.Height ?? 0);
            
            // 确保最大值不为0
            maxWidth  = Math.Max(maxWidth,  2);
            maxHeight = Math.Max(maxHeight, 2);
            for (int i = 0; i < ImagesCount[ElementType]; i++)
            {
                if (_images[i] is not null)
                {
                    if (_images[i]?.ImageType != XImageType.GIF)
                    {
                        this[i] = this[i]?.ReSize(maxHeight, maxWidth);
                    }
                }
            }
        }

        public void ResizeAllImagesToFirstGIF()
        {
            // Takes the first GIF in slot order across all nine slots, not just the counted ones.
            // For example, a 64x64 GIF in slot 1 makes every counted non-GIF image 64x64. Without
            // a GIF, nothing changes.
            var firstGif = _images.FirstOrDefault(img => img != null && img.ImageType == XImageType.GIF);
            if (firstGif == null)
                return;

            int width = firstGif.Width;
            int height = firstGif.Height;

            for (int i = 0; i < ImagesCount[ElementType]; i++)
            {
                if (_images[i] is not null)
                {
                    if (_images[i]?.ImageType != XImageType.GIF)
                    {
                        this[i] = this[i]?.ReSize(height, width); 
                    }
                }
            }
        }

        public BitmapSource GetImageSource(int index)
        {
            // Once trigger frames are built, the index selects a generated frame instead of a raw
            // image. Frames are stored direction by direction: index = (direction - 1) *
            // (frameRange + 1) + step. With frameRange 9, index 13 is direction 2, step 3.
            if (ElementType == ElementType.GamepadTrigger && _triggerCacheImages != null)
            {
                return _triggerCacheImages[index].BitmapSource;
            }
            return _images[index]?.BitmapSource;
        }

        private int _currentSourceIdx = 0;

        public int CurrentSourceIdx
        {
            get => _currentSourceIdx;
            set
            {
                // 检查索引有效性
                if (ElementType == ElementType.GamepadTrigger && _triggerCacheImages != null)
                {
                    // 触发器模式：使用缓存图片
                    if (value < 0 || value >= _triggerCacheImages.Count)
                        return;
                }
                else
                {
                    // 普通模式（以及尚未生成缓存的扳机）：使用原始图片
                    if (value < 0 || value >= MAX_IMAGE_NUM)
                        return;
                }
                SetProperty(ref _currentSourceIdx , value);
                // The mapping size follows the displayed image, falling back to 1 when the slot is
                // empty, which also caps Radius.
                MappingH = CurrentImageSource?.PixelHeight ?? 1;
                MappingW = CurrentImageSource?.PixelWidth ?? 1;
                OnPropertyChanged(nameof(CurrentImageSource));
                OnPropertyChanged(nameof(CurrentModifiedImageSource));
                OnPropertyChanged(nameof(CurrentModifiedImageWidth));
                OnPropertyChanged(nameof(CurrentModifiedImageHeight));
                OnPropertyChanged(nameof(ModifiedCanvasWidth));
                OnPropertyChanged(nameof(ModifiedCanvasHeight));
            }
        }

        /// <summary>
        /// Merged trigger frames built from raw slots 0 and 1 by MakeCache. Null until it runs,
        /// which keeps GetImageSource on the raw images.
        /// </summary>
        private List<XImage>? _triggerCacheImages;
        
        private bool _useStopwatch = false;

        public bool UseStopwatch
        {
            get => _useStopwatch;
            set
            {
                SetProperty(ref _useStopwatch , value);
                OnPropertyChanged(nameof(StopwatchVisibility));
            }
        }
        public Visibility StopwatchVisibility
        {
            get
            {
                return _useStopwatch ? Visibility.Visible : Visibility.Collapsed;
            }
        }
        public int StopwatchMilliseconds
        {
            get => _stopwatchMilliseconds;
            set
            {
                // Only values from 50 to 5000 inclusive are stored. Others are dropped without
                // notice, so FromDto or CopyFrom with an out-of-range value keeps the default of
                // 50.
                if (value >= 50 && value <= 5000)
                { 
                    SetProperty(ref _stopwatchMilliseconds , value);
                }
            }
        }

        private Stopwatch? _stopwatch;

        /// <summary>
        /// Created on first access and reused afterwards.
        /// </summary>
        public Stopwatch Stopwatch => _stopwatch ??= new Stopwatch();

        public List<XImage>? TriggerCacheImages
        {
            get => _triggerCacheImages;
        }
        public BitmapSource? MainImageSource => GetImageSource(0);

        public BitmapSource? CurrentImageSource => GetImageSource(_currentSourceIdx);
        public BitmapSource? Image0Source => GetImageSource(0);
        public BitmapSource? Image1Source => GetImageSource(1);
        public BitmapSource? Image2Source => GetImageSource(2);
        public BitmapSource? Image3Source => GetImageSource(3);
        public BitmapSource? Image4Source => GetImageSource(4);
        public BitmapSource? Image5Source => GetImageSource(5);
        public BitmapSource? Image6Source => GetImageSource(6);
        public BitmapSource? Image7Source => GetImageSource(7);
        public BitmapSource? Image8Source => GetImageSource(8);

        /// <summary>
        /// Every ElementType used with this class needs an entry. All per-type loops index this
        /// dictionary, which throws KeyNotFoundException for a missing key.
        /// </summary>
        public static readonly Dictionary<ElementType, int> ImagesCount = new()
        {
            { ElementType.Texture, 1},
            { ElementType.MouseMovement, 1 },
            { ElementType.KeyboardButton, 2},
            { ElementType.GamepadButton, 2 },
            { ElementType.MouseButton, 2},
            { ElementType.GamepadTrigger, 2 },
            { ElementType.AnalogStick, 2 },
            { ElementType.MouseWheel, 4 },
            { ElementType.GamepadPlayerId , 5},
            { ElementType.DPad, 9 }
        };

        /// <summary>
        /// GetSegments takes the first min(titles length, ImagesCount) titles.
        /// </summary>
        private static readonly string[] DefaultTwoStateTitles = { "闲置", "按下" };
        private static readonly string[] DPadTitles = { "闲置", "左", "右", "上", "下", "左上", "右上", "左下", "右下" };
        private static readonly string[] MouseWheelTitles = { "闲置", "按下", "向上", "向下" };
        private static readonly string[] GamepadPlayerIdTitles = { "玩家1", "玩家2", "玩家3", "玩家4", "GUIDE" };
        private static readonly string[] SingleTextureTitle = { "贴图" };

        /// <summary>
        /// Returns without changes unless this is a trigger and slots 0 and 1 both hold images. For
        /// each of Direction values 1 to 4, it merges frameRange + 1 steps at level step /
        /// frameRange. For example, frameRange 4 gives levels 0, 0.25, 0.5, 0.75 and 1 per
        /// direction, 20 frames in all. The mapping size and the displayed image are then refreshed
        /// from the new frames.
        /// </summary>
        public void MakeCache(int frameRange) // from 0 to N inclusive
        {
            if (ElementType != ElementType.GamepadTrigger)
                return;

            var img0 = this[0];
            var img1 = this[1];
            if (img0 == null || img1 == null)
                return;

            if (_triggerCacheImages != null)
            {
                // Clearing the old list in place also empties it for anyone holding the list from
                // TriggerCacheImages.
                _triggerCacheImages.Clear();
            }
            int UpCount = frameRange + 1;
            
            _triggerCacheImages = new List<XImage>();
            for (int direction = 1; direction <= 4; direction++)
            {
                var d = (Direction)direction;
                for (int i = 0; i < UpCount; i++)
                {
                    double level = (double)i / frameRange;
                    var img = XImage.Merge(img0, img1, d, level);
                    _triggerCacheImages.Add(img);
                }
            }
            // Re-running the setter refreshes MappingW/H and CurrentImageSource from the new frames.
            CurrentSourceIdx = _currentSourceIdx;
        }

        public ElementViewModel Copy()
        {
            // The object initializer runs through the public setters, so clamps, mapping caps and
            // notifications all apply. The copy shares this element's anchor and subscribes to it.
            // RotateAngle, IsLocked, GamepadUserIndex and Segments are not carried over. The
            // copy's segments come from the constructor, before ElementType is set, so callers
            // rebuild them with GetSegments.
            var copy = new ElementViewModel
            {
                ElementType = ElementType,
                Id = Id,
                Idx = Idx,
                PosX = PosX,
                PosY = PosY,
                IsVisible = IsVisible,
                OffsetAnchorViewModel = OffsetAnchorViewModel,
                OffsetAnchorSavedIdx = OffsetAnchorSavedIdx,
                MappingU = MappingU,
                MappingV = MappingV,
                MappingW = MappingW,
                MappingH = MappingH,
                LogScale = LogScale,
                Radius = Radius,
                MouseRadius = MouseRadius,
                IsTriggerMode = IsTriggerMode,
                ImageBackGroundColor = ImageBackGroundColor,
                UseStopwatch = UseStopwatch,
                StopwatchMilliseconds = StopwatchMilliseconds,
                SelectedDirection = SelectedDirection,
                SelectedSide = SelectedSide,
                SelectedGamepadButton = SelectedGamepadButton,
                SelectedKeyBoardButton = SelectedKeyBoardButton,
                SelectedMouseButton = SelectedMouseButton,
                SelectedMouseMoveType = SelectedMouseMoveType
            };

            for (int i = 0; i < MAX_IMAGE_NUM; i++)
            {
                // Image assignment resets the copy's MappingW and MappingH from its displayed
                // slot, overriding the mapping values set above.
                copy[i] = this[i]?.Copy();
                copy.SegmentsScales[i] = SegmentsScales[i];
                copy.SegmentsOffsetX[i] = SegmentsOffsetX[i];
                copy.SegmentsOffsetY[i] = SegmentsOffsetY[i];
            }
            return copy;
        }

        public void CopyFrom(ElementViewModel viewModel, bool changeIdx = false)
        {
            // ElementType is set first because the image loop below depends on it through
            // CurrentImageSource.
            ElementType = viewModel.ElementType;
            Id = viewModel.Id;
            PosX = viewModel.PosX;
            PosY = viewModel.PosY;
            IsVisible = viewModel.IsVisible;
            OffsetAnchorViewModel = viewModel.OffsetAnchorViewModel;
            OffsetAnchorSavedIdx = viewModel.OffsetAnchorSavedIdx;
            MappingU = viewModel.MappingU;
            MappingV = viewModel.MappingV;
            MappingW = viewModel.MappingW;
            MappingH = viewModel.MappingH;
            LogScale = viewModel.LogScale;
            Radius = viewModel.Radius;
            MouseRadius = viewModel.MouseRadius;
            IsTriggerMode = viewModel.IsTriggerMode;
            ImageBackGroundColor = viewModel.ImageBackGroundColor;
            UseStopwatch = viewModel.UseStopwatch;
            StopwatchMilliseconds = viewModel.StopwatchMilliseconds;
            SelectedDirection = viewModel.SelectedDirection;
            SelectedSide = viewModel.SelectedSide;
            SelectedKeyBoardButton = viewModel.SelectedKeyBoardButton;
            SelectedGamepadButton = viewModel.SelectedGamepadButton;
            SelectedMouseButton = viewModel.SelectedMouseButton;
            SelectedMouseMoveType = viewModel.SelectedMouseMoveType;

            for (int i = 0; i < MAX_IMAGE_NUM; i++)
            {
                this[i] = viewModel[i]?.Copy();
                SegmentsScales[i] = viewModel.SegmentsScales[i];
                SegmentsOffsetX[i] = viewModel.SegmentsOffsetX[i];
                SegmentsOffsetY[i] = viewModel.SegmentsOffsetY[i];
            }

            // Idx is kept unless asked otherwise, so an element refilled from another keeps its
            // own number and its anchored followers.
            if (changeIdx)
            {
                Idx = viewModel.Idx;
            }
        }

        public static ElementViewModel FromOverlayElement(OverlayElement overlayElement, XImage texture)
        {
            // Missing pos or mapping entries default to 0. Width and height default to the whole
            // texture size. The code values are cast to the enums without a range check.
            var vm = new ElementViewModel
            {
                ElementType = overlayElement.type,
                Id = overlayElement.id,
                PosX = overlayElement.pos.Length > 0 ? overlayElement.pos[0] : 0,
                PosY = overlayElement.pos.Length > 1 ? overlayElement.pos[1] : 0,
                MappingU = overlayElement.mapping.Length > 0 ? overlayElement.mapping[0] : 0,
                MappingV = overlayElement.mapping.Length > 1 ? overlayElement.mapping[1] : 0,
                MappingW = overlayElement.mapping.Length > 2 ? overlayElement.mapping[2] : texture.Width,
                MappingH = overlayElement.mapping.Length > 3 ? overlayElement.mapping[3] : texture.Height
            };

            switch (overlayElement.type)
            {
                case ElementType.GamepadButton:
                    if (overlayElement.code.HasValue)
                        vm.SelectedGamepadButton = (GamepadCodeType)overlayElement.code.Value;
                    break;
                case ElementType.KeyboardButton:
                    if (overlayElement.code.HasValue)
                        vm.SelectedKeyBoardButton = (KeyBoardCodeType)overlayElement.code.Value;
                    break;
                case ElementType.MouseButton:
                    if (overlayElement.code.HasValue)
                        vm.SelectedMouseButton = (MouseCodeType)overlayElement.code.Value;
                    break;
                case ElementType.GamepadTrigger:
                    if (overlayElement.trigger_mode.HasValue)
                        vm.IsTriggerMode = overlayElement.trigger_mode.Value;
                    if (overlayElement.side.HasValue)
                        vm.SelectedSide = overlayElement.side.Value;
                    if (overlayElement.direction.HasValue)
                        vm.SelectedDirection = overlayElement.direction.Value;
                    break;
                case ElementType.AnalogStick:
                    if (overlayElement.side.HasValue)
                        vm.SelectedSide = overlayElement.side.Value;
                    if (overlayElement.stick_radius.HasValue)
                        vm.Radius = overlayElement.stick_radius.Value;
                    break;
                case ElementType.MouseMovement:
                    if (overlayElement.mouse_type.HasValue)
                        vm.SelectedMouseMoveType = overlayElement.mouse_type.Value;
                    if (overlayElement.mouse_radius.HasValue)
                        vm.MouseRadius = overlayElement.mouse_radius.Value;
                    break;
                case ElementType.Texture:
                    break;
            }

            switch (overlayElement.type)
            {
                case ElementType.KeyboardButton:
                case ElementType.GamepadButton:
                case ElementType.MouseButton:
                case ElementType.AnalogStick:
                case ElementType.GamepadTrigger:
                    // Two-state types are stacked vertically. The second state starts H + 3 pixels
                    // lower. For example, with U 10, V 20 and H 30, idle is cut at (10,20) and
                    // pressed at (10,53).
                    vm[0] = texture.Crop(vm.MappingU, vm.MappingV, vm.MappingW, vm.MappingH);
                    vm[1] = texture.Crop(vm.MappingU, vm.MappingV + vm.MappingH + SPACE_BETWEEN_IMAGES, vm.MappingW, vm.MappingH);
                    break;
                case ElementType.MouseWheel:
                    for (int i = 0; i < 4; i++)
                    {
                        // Multi-state types are laid out horizontally. State i starts at U + i *
                        // (W + 3). For example, with W 40, DPad state 8 starts 344 pixels right of
                        // U.
                        vm[i] = texture.Crop(vm.MappingU + i * (vm.MappingW + SPACE_BETWEEN_IMAGES), vm.MappingV, vm.MappingW, vm.MappingH);
                    }
                    break;
                case ElementType.DPad:
                    for (int i = 0; i < 9; i++)
                    {
                        vm[i] = texture.Crop(vm.MappingU + i * (vm.MappingW + SPACE_BETWEEN_IMAGES), vm.MappingV, vm.MappingW, vm.MappingH);
                    }
                    break;
                case ElementType.Texture:
                    vm[0] = texture.Crop(vm.MappingU, vm.MappingV, vm.MappingW, vm.MappingH);
                    break;
                case ElementType.GamepadPlayerId:
                    for (int i = 0; i < 5; i++)
                    {
                        vm[i] = texture.Crop(vm.MappingU + i * (vm.MappingW + SPACE_BETWEEN_IMAGES), vm.MappingV, vm.MappingW, vm.MappingH);
                    }
                    break;
                case ElementType.MouseMovement:
                    vm[0] = texture.Crop(vm.MappingU, vm.MappingV, vm.MappingW, vm.MappingH);
                    break;
            }

            return vm;
        }

        public OverlayElement ToOverlayElement()
        {
            // Writes PosX and PosY without the anchor offset, along with the stored mapping
            // rectangle. Only the fields for the element's type are filled. OverlayJSON calls this
            // on every read.
            var element = new OverlayElement
            {
                type = ElementType,
                id = Id,
                pos = new int[] { PosX, PosY },
                mapping = new int[] { MappingU, MappingV, MappingW, MappingH }
            };

            switch (ElementType)
            {
                case ElementType.GamepadButton:
                    element.code = (int)SelectedGamepadButton;
                    break;
                case ElementType.KeyboardButton:
                    element.code = (int)SelectedKeyBoardButton;
                    break;
                case ElementType.MouseButton:
                    element.code = (int)SelectedMouseButton;
                    break;
                case ElementType.GamepadTrigger:
                    element.trigger_mode = IsTriggerMode;
                    element.side = SelectedSide;
                    element.direction = SelectedDirection;
                    break;
                case ElementType.AnalogStick:
                    element.side = SelectedSide;
                    element.stick_radius = Radius;
                    break;
                case ElementType.MouseMovement:
                    element.mouse_type = SelectedMouseMoveType;
                    element.mouse_radius = MouseRadius;
                    break;
                case ElementType.Texture:
                    break;
            }

            return element;
        }

        public static ElementViewModelDto ToDto(ElementViewModel vm)
        {
            // The anchor link is saved as the current anchor's Idx, so it depends on elements
            // being numbered before saving. Colour is stored as four bytes in A, R, G, B order,
            // matching the order FromDto reads back.
            var dto = new ElementViewModelDto
            {
                ElementType = vm.ElementType,
                Idx = vm.Idx,
                Id = vm.Id,
                PosX = vm.PosX,
                PosY = vm.PosY,
                IsVisible = vm.IsVisible,
                OffsetAnchorSavedIdx = vm.OffsetAnchorIdx,
                MappingU = vm.MappingU,
                MappingV = vm.MappingV,
                MappingW = vm.MappingW,
                MappingH = vm.MappingH,
                LogScale = vm.LogScale,
                Radius = vm.Radius,
                MouseRadius = vm.MouseRadius,
                IsTriggerMode = vm.IsTriggerMode,
                ImageBackGroundColor = new byte[]
                {
                    vm.ImageBackGroundColor.A,
                    vm.ImageBackGroundColor.R,
                    vm.ImageBackGroundColor.G,
                    vm.ImageBackGroundColor.B
                },
                UseStopwatch = vm.UseStopwatch,
                StopwatchMilliseconds = vm.StopwatchMilliseconds,
                SelectedGamepadButton = vm.SelectedGamepadButton,
                SelectedKeyBoardButton = vm.SelectedKeyBoardButton,
                SelectedMouseButton = vm.SelectedMouseButton,
                SelectedSide = vm.SelectedSide,
                SelectedDirection = vm.SelectedDirection,
                SelectedMouseMoveType = vm.SelectedMouseMoveType,
                Images = new List<byte[]>(),
                ImagesGifRaw = new List<byte[]>()
            };

            // Both lists always get exactly nine entries, with a null in whichever list does not
            // apply, so a slot's position in each list stays its slot number.
            for (int i = 0; i < MAX_IMAGE_NUM; i++)
            {
                var image = vm[i];
                if (image == null)
                {
                    dto.Images.Add(null);
                    dto.ImagesGifRaw.Add(null);
                }
                else if (image.ImageType == XImageType.GIF)
                {
                    // Raw bytes are kept only for GIFs whose source is a BitmapImage carrying raw
                    // bytes. Otherwise both entries are null, and FromDto leaves that slot empty.
                    if (image.BitmapSource is BitmapImage && image.GifRawBytes != null)
                    {
                        dto.ImagesGifRaw.Add(image.GifRawBytes);
                    }
                    else
                    {
                        dto.ImagesGifRaw.Add(null);
                    }
                    dto.Images.Add(null);
                }
                else
                {
                    using var stream = new MemoryStream();
                    var encoder = new PngBitmapEncoder();
                    // Non-GIF images are stored as PNG frames encoded from their BitmapSource.
                    encoder.Frames.Add(BitmapFrame.Create(image.BitmapSource));
                    encoder.Save(stream);
                    dto.Images.Add(stream.ToArray());
                    dto.ImagesGifRaw.Add(null);
                }
            }

            return dto;
        }

        public static ElementViewModel FromDto(ElementViewModelDto dto)
        {
            // Colour is restored only from exactly four bytes and otherwise defaults to black. The
            // anchor reference itself is not rebuilt; only OffsetAnchorSavedIdx is filled.
            // Segments and trigger frames are not rebuilt here either.
            var vm = new ElementViewModel
            {
                ElementType = dto.ElementType,
                Idx = dto.Idx,
                Id = dto.Id,
                PosX = dto.PosX,
                PosY = dto.PosY,
                IsVisible = dto.IsVisible,
                OffsetAnchorSavedIdx = dto.OffsetAnchorSavedIdx,
                MappingU = dto.MappingU,
                MappingV = dto.MappingV,
                MappingW = dto.MappingW,
                MappingH = dto.MappingH,
                LogScale = dto.LogScale,
                Radius = dto.Radius,
                MouseRadius = dto.MouseRadius,
                IsTriggerMode = dto.IsTriggerMode,
                ImageBackGroundColor = dto.ImageBackGroundColor.Length == 4
                    ? Color.FromArgb(dto.ImageBackGroundColor[0], dto.ImageBackGroundColor[1], dto.ImageBackGroundColor[2], dto.ImageBackGroundColor[3])
                    : Colors.Black,
                UseStopwatch = dto.UseStopwatch,
                StopwatchMilliseconds = dto.StopwatchMilliseconds,
                SelectedGamepadButton = dto.SelectedGamepadButton,
                SelectedKeyBoardButton = dto.SelectedKeyBoardButton,
                SelectedMouseButton = dto.SelectedMouseButton,
                SelectedSide = dto.SelectedSide,
                SelectedDirection = dto.SelectedDirection,
                SelectedMouseMoveType = dto.SelectedMouseMoveType
            };

            for (int i = 0; i < MAX_IMAGE_NUM; i++)
            {
                // GIF bytes win over PNG bytes for the same slot. Empty arrays are treated as
                // missing.
                if (dto.ImagesGifRaw.Count > i && dto.ImagesGifRaw[i] != null && dto.ImagesGifRaw[i].Length != 0)
                {
                    var gifStream = new MemoryStream(dto.ImagesGifRaw[i]);
                    var bitmap = new BitmapImage();
                    bitmap.BeginInit();
                    // OnLoad makes the bitmap decode the whole stream during EndInit.
                    bitmap.CacheOption = BitmapCacheOption.OnLoad;
                    bitmap.StreamSource = gifStream;
                    bitmap.EndInit();
                    vm[i] = new XImage(bitmap, XImageType.GIF, dto.ImagesGifRaw[i]);
                }
                else if (dto.Images.Count > i && dto.Images[i] != null && dto.Images[i].Length != 0)
                {
                    using var pngStream = new MemoryStream(dto.Images[i]);
                    // OnLoad decodes all data in this call, so the PNG stream can be closed when
                    // the using scope ends.
                    var decoder = new PngBitmapDecoder(pngStream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                    vm[i] = new XImage(decoder.Frames[0], XImageType.PNG, null);
                }
                else
                {
                    vm[i] = null;
                }
            }

            return vm;
        }

        private bool _isTriggerMode = false;

        public bool IsTriggerMode
        {
            get => _isTriggerMode;
            set
            {
                SetProperty(ref _isTriggerMode , value);
                OnPropertyChanged(nameof(IsNonTriggerMode));
                OnPropertyChanged(nameof(TriggerCursor));
            }
        }

        public bool IsNonTriggerMode => !_isTriggerMode;

        public Cursor TriggerCursor => _isTriggerMode
            ? Cursors.No
            : Cursors.Arrow;

        private GamepadCodeType _selectedGamepadButton = GamepadCodeType.A;

        /// <summary>
        /// All values of the enum, read fresh on each access, for use as a picker's item list. The
        /// other *List properties work the same way.
        /// </summary>
        public Array GamepadButtonList => Enum.GetValues(typeof(GamepadCodeType));

        public GamepadCodeType SelectedGamepadButton
        {
            get => _selectedGamepadButton;
            set
            {
                SetProperty(ref _selectedGamepadButton , value);
                OnPropertyChanged(nameof(OverlayJSON));
            }
        }

        private KeyBoardCodeType _selectedKeyBoardButton = KeyBoardCodeType.KEY_1;
        public Array KeyBoardButtonList => Enum.GetValues(typeof(KeyBoardCodeType));

        public KeyBoardCodeType SelectedKeyBoardButton
        {
            get => _selectedKeyBoardButton;
            set
            {
                SetProperty(ref _selectedKeyBoardButton , value);
                OnPropertyChanged(nameof(OverlayJSON));
            }
        }

        private Side _selectedSide = Side.Left;

        public Array SideList => Enum.GetValues(typeof(Side));

        public Side SelectedSide
        {
            get => _selectedSide;
            set
            {
                SetProperty(ref _selectedSide , value);
                OnPropertyChanged(nameof(OverlayJSON));
            }
        }

        private MouseCodeType _selectedMouseButton = MouseCodeType.Left;
        public Array MouseButtonList => Enum.GetValues(typeof(MouseCodeType));

        public MouseCodeType SelectedMouseButton
        {
            get => _selectedMouseButton;
            set
            {
                SetProperty(ref _selectedMouseButton , value);
                OnPropertyChanged(nameof(OverlayJSON));
            }
        }

        public Array DirectionList => Enum.GetValues(typeof(Direction));

        private Direction _selectedDirection = Direction.Up;

        public Direction SelectedDirection
        {
            get => _selectedDirection;
            set
            {
                SetProperty(ref _selectedDirection , value);
                OnPropertyChanged(nameof(OverlayJSON));
            }
        }

        public Array MouseMoveList => Enum.GetValues(typeof(MouseMoveType));
        private MouseMoveType _selectedMouseMoveType = MouseMoveType.TRIGGER;

        public MouseMoveType SelectedMouseMoveType
        {
            get => _selectedMouseMoveType;
            set
            {
                SetProperty(ref _selectedMouseMoveType , value);
                OnPropertyChanged(nameof(OverlayJSON));
            }
        }


        /// <summary>
        /// SegmentsScales[Idx]: Segments[Idx] 的scale
        /// </summary>
        public double[] SegmentsScales = Enumerable.Repeat(1.0, MAX_IMAGE_NUM).ToArray();
        public double[] SegmentsOffsetX = Enumerable.Repeat(0.0, MAX_IMAGE_NUM).ToArray();
        public double[] SegmentsOffsetY = Enumerable.Repeat(0.0, MAX_IMAGE_NUM).ToArray();
        public ObservableCollection<ElementSegmentViewModel> Segments { get; } = new();
        /// <summary>
        /// Selection order matters: the first entry is the primary segment that
        /// SelectedSegmentViewModel, the erase preview and its size properties use.
        /// </summary>
        public ObservableCollection<ElementSegmentViewModel> SelectedSegmentViewModels { get; } = new();
        private double _canvasWidth = 100;
        private double _canvasHeight = 100;
        private bool _allowTesting = false;
        /// <summary>
        /// The segment being erased and its working copy. Edits stay here until CommitErasePreview
        /// writes them back.
        /// </summary>
        private ElementSegmentViewModel? _erasePreviewOwnerSegment;
        private XImage? _erasePreviewImage;

        public override string ToString()
        {
            if (ParentCollection is not null)
            {
                // The Idx is shown only while the element belongs to a collection; otherwise the
                // text is "无".
                return "编号: " + Idx;
            }
            else
            {
                return "无";
            }
        }

        public ElementViewModel()
        {
            // The constructor runs before any object initializer, so these first segments are
            // built for the default ElementType with empty images. Callers must run GetSegments
            // again once type and images are set.
            GetSegments();
        }

        public void Dispose()
        {
            // Going through the setter unsubscribes this element's handlers from its anchor.
            // Clearing the events below drops notifications to any elements still anchored to this
            // one, while their anchor references remain.
            OffsetAnchorViewModel = null;
            AnimatedImageControl = null;
            PropertyChanged = null;
            OffsetXChanged = null;
            OffsetYChanged = null;
            IdxChanged = null;
            ParentCollection = null;
        }

        /// <summary>
        /// Serialises a fresh OverlayElement on every read. Setters that affect the output raise
        /// this name.
        /// </summary>
        public string OverlayJSON => ToOverlayElement().ToJSON();

        private bool _isDetectingInput = false;

        public bool IsDetectingInput
        {
            get => _isDetectingInput;
            set
            {
                SetProperty(ref _isDetectingInput, value);
                OnPropertyChanged(nameof(DetectingString));
                OnPropertyChanged(nameof(DetectingColor));
            }
        }
        public string DetectingString => IsDetectingInput ? "检测中..." : "检测";

        public SolidColorBrush DetectingColor => IsDetectingInput ? new (Colors.Red) : new(Color.FromArgb(255, 101, 31, 101));

        public double CanvasWidth
        {
            get => _canvasWidth;
            set => SetProperty(ref _canvasWidth , value);
        }

        public double CanvasHeight
        {
            get => _canvasHeight;
            set => SetProperty(ref _canvasHeight , value);
        }

        /// <summary>
        /// 根据当前图片初始化画布尺寸
        /// </summary>
        public void InitCanvasSize()
        {
            // Canvas size is the largest counted image width and height, taken separately, or 100
            // by 100 with no images. GetSegments passes the canvas size to each segment's
            // ConfigureEditorRanges, so call this first.
            var imageList = _images.Take(ImagesCount[ElementType])
                       .Where(img => img != null).ToList();
            if (imageList.Count == 0)
            {
                // 没有图片，使用默认尺寸
                CanvasWidth = 100;
                CanvasHeight = 100;
                return;
            }
            
            // 找出最大尺寸
            int maxWidth = imageList.Max(img => img.Width);
            int maxHeight = imageList.Max(img => img.Height);
            
            CanvasWidth = maxWidth;
            CanvasHeight = maxHeight;
        }

        public bool AllowTesting
        {
            get => _allowTesting;
            set => SetProperty(ref _allowTesting , value);
        }

        public bool HasSelectedSegment => SelectedSegmentViewModels.Count > 0;

        public bool HasMultipleSelectedSegments => SelectedSegmentViewModels.Count > 1;

        public Visibility HasSelectedSegmentVisibility => HasSelectedSegment ? Visibility.Visible : Visibility.Collapsed;
        public Visibility HasMultipleSelectedSegmentsVisibility => HasMultipleSelectedSegments ? Visibility.Visible : Visibility.Collapsed;

        public ElementSegmentViewModel? SelectedSegmentViewModel => HasSelectedSegment ? SelectedSegmentViewModels[0] : null;

        public bool HasPendingErase => _erasePreviewImage is not null;

        public ImageSource? SelectedSegmentSource => _erasePreviewImage?.BitmapSource ?? SelectedSegmentViewModel?.ImageSource;

        public double SelectedSegmentWidth => _erasePreviewImage?.Width ?? SelectedSegmentViewModel?.Width ?? 0;

        public double SelectedSegmentHeight => _erasePreviewImage?.Height ?? SelectedSegmentViewModel?.Height ?? 0;

        /// <summary>
        /// Fifteen percent of the larger canvas side. For example, a 200x100 canvas allows up to
        /// 30. The EraseBrushRadius setter applies no clamp itself; both limits are only exposed.
        /// </summary>
        public double MaxEraseBrushRadius => Math.Max(CanvasWidth, CanvasHeight) / 2.0 * 0.3;

        public double MinEraseBrushRadius => 0.5;

        public double _eraseBrushRadius = 2;

        public double EraseBrushRadius
        {
            get => _eraseBrushRadius;
            set
            {
                if (SetProperty(ref _eraseBrushRadius, value))
                {
                    OnPropertyChanged(nameof(EraseBrushDiameter));
                    OnPropertyChanged(nameof(EraseBrushPreviewLeft));
                    OnPropertyChanged(nameof(EraseBrushPreviewTop));
                }
            }
        }

        private double _eraseBrushCenterX;

        public double EraseBrushCenterX
        {
            get => _eraseBrushCenterX;
            private set
            {
                if (SetProperty(ref _eraseBrushCenterX, value))
                {
                    OnPropertyChanged(nameof(EraseBrushPreviewLeft));
                }
            }
        }

        private double _eraseBrushCenterY;

        public double EraseBrushCenterY
        {
            get => _eraseBrushCenterY;
            private set
            {
                if (SetProperty(ref _eraseBrushCenterY, value))
                {
                    OnPropertyChanged(nameof(EraseBrushPreviewTop));
                }
            }
        }

        private bool _isEraseBrushPreviewVisible;

        public bool IsEraseBrushPreviewVisible
        {
            get => _isEraseBrushPreviewVisible;
            private set
            {
                if (SetProperty(ref _isEraseBrushPreviewVisible, value))
                {
                    OnPropertyChanged(nameof(EraseBrushPreviewVisibility));
                }
            }
        }

        public double EraseBrushDiameter => EraseBrushRadius * 2;

        /// <summary>
        /// Top-left corner of the brush circle's bounding box. For example, centre 50 with radius 2
        /// places the left edge at 48 with diameter 4.
        /// </summary>
        public double EraseBrushPreviewLeft => EraseBrushCenterX - EraseBrushRadius;

        public double EraseBrushPreviewTop => EraseBrushCenterY - EraseBrushRadius;

        /// <summary>
        /// The brush outline is drawn only while there is a primary segment to erase on.
        /// </summary>
        public Visibility EraseBrushPreviewVisibility => IsEraseBrushPreviewVisible && HasSelectedSegment
            ? Visibility.Visible
            : Visibility.Collapsed;

        public void SetEraseBrushPreview(double centerX, double centerY)
        {
            EraseBrushCenterX = centerX;
            EraseBrushCenterY = centerY;
            IsEraseBrushPreviewVisible = true;
        }

        public void HideEraseBrushPreview()
        {
            IsEraseBrushPreviewVisible = false;
        }

        // ★★ 框选矩形模型：坐标与画布一致，单位像素 ★★
        //   - SelectionRectLeft/Top : 矩形左上角（画布坐标系）
        //   - SelectionRectWidth/Height : 矩形宽高（画布坐标系）
        //   - SelectionRectVisibility : 是否在画布上绘制矩形
        private double _selectionRectLeft;

        public double SelectionRectLeft
        {
            get => _selectionRectLeft;
            set => SetProperty(ref _selectionRectLeft, value);
        }

        private double _selectionRectTop;

        public double SelectionRectTop
        {
            get => _selectionRectTop;
            set => SetProperty(ref _selectionRectTop, value);
        }

        private double _selectionRectWidth;

        public double SelectionRectWidth
        {
            get => _selectionRectWidth;
            set => SetProperty(ref _selectionRectWidth, value);
        }

        private double _selectionRectHeight;

        public double SelectionRectHeight
        {
            get => _selectionRectHeight;
            set => SetProperty(ref _selectionRectHeight, value);
        }

        private Visibility _selectionRectVisibility = Visibility.Collapsed;

        public Visibility SelectionRectVisibility
        {
            get => _selectionRectVisibility;
            set => SetProperty(ref _selectionRectVisibility, value);
        }

        /// <summary>
        /// Copies the selection list onto each segment's IsSelected flag. A pending erase belonging
        /// to a segment that is no longer primary is dropped, so it cannot be applied to the wrong
        /// segment.
        /// </summary>
        public void SyncSelectedSegmentState()
        {
            foreach (var segment in Segments)
            {
                segment.IsSelected = SelectedSegmentViewModels.Contains(segment);
            }

            if (_erasePreviewOwnerSegment is not null && !ReferenceEquals(_erasePreviewOwnerSegment, SelectedSegmentViewModel))
            {
                DiscardErasePreview();
            }

            OnPropertyChanged(nameof(HasSelectedSegment));
            OnPropertyChanged(nameof(HasMultipleSelectedSegments));
            OnPropertyChanged(nameof(HasSelectedSegmentVisibility));
            OnPropertyChanged(nameof(HasMultipleSelectedSegmentsVisibility));
            OnPropertyChanged(nameof(HasPendingErase));
            OnPropertyChanged(nameof(EraseBrushPreviewVisibility));
            OnPropertyChanged(nameof(SelectedSegmentViewModel));
            OnPropertyChanged(nameof(SelectedSegmentSource));
            OnPropertyChanged(nameof(SelectedSegmentWidth));
            OnPropertyChanged(nameof(SelectedSegmentHeight));
        }

        public bool TryStartOrContinueErasePreview(ElementSegmentViewModel segment)
        {
            if (segment.Image is null)
            {
                return false;
            }

            // A new working copy is taken only when the target segment changes or nothing is
            // pending. Repeated strokes on the same segment build on earlier erasures.
            if (!ReferenceEquals(_erasePreviewOwnerSegment, segment) || _erasePreviewImage is null)
            {
                _erasePreviewOwnerSegment = segment;
                _erasePreviewImage = segment.Image.Copy();
            }

            OnPropertyChanged(nameof(HasPendingErase));
            OnPropertyChanged(nameof(SelectedSegmentSource));
            OnPropertyChanged(nameof(SelectedSegmentWidth));
            OnPropertyChanged(nameof(SelectedSegmentHeight));
            return true;
        }

        public bool TryApplyEraseToPreview(double centerX, double centerY, double radius)
        {
            if (_erasePreviewImage is null)
            {
                return false;
            }

            // Each stroke replaces the working copy with the EraseCircle result. The segment's own
            // image is untouched until CommitErasePreview.
            _erasePreviewImage = _erasePreviewImage.EraseCircle(centerX, centerY, radius);
            OnPropertyChanged(nameof(SelectedSegmentSource));
            OnPropertyChanged(nameof(SelectedSegmentWidth));
            OnPropertyChanged(nameof(SelectedSegmentHeight));
            return true;
        }

        public bool CommitErasePreview()
        {
            if (_erasePreviewOwnerSegment is null || _erasePreviewImage is null)
            {
                return false;
            }

            // The segment receives a copy, so it keeps no reference to the working image that
            // DiscardErasePreview clears next.
            _erasePreviewOwnerSegment.Image = _erasePreviewImage.Copy();
            DiscardErasePreview();
            return true;
        }

        public void DiscardErasePreview()
        {
            // Returns early when nothing is pending, so repeated calls raise no notifications.
            if (_erasePreviewOwnerSegment is null && _erasePreviewImage is null)
            {
                return;
            }

            _erasePreviewOwnerSegment = null;
            _erasePreviewImage = null;
            OnPropertyChanged(nameof(HasPendingErase));
            OnPropertyChanged(nameof(SelectedSegmentSource));
            OnPropertyChanged(nameof(SelectedSegmentWidth));
            OnPropertyChanged(nameof(SelectedSegmentHeight));
        }

        public void RemoveLockedSelectedSegments()
        {
            // Walking backwards means RemoveAt does not shift any entry that has not been checked
            // yet.
            for (int i = SelectedSegmentViewModels.Count - 1; i >= 0; i--)
            {
                if (SelectedSegmentViewModels[i].IsLocked)
                {
                    SelectedSegmentViewModels.RemoveAt(i);
                }
            }

            SyncSelectedSegmentState();
        }


        public void AttachSegmentChangeHandler()
        {
            foreach (var item in Segments)
            {
                // Removing before adding keeps ChangeModifiedVisual attached at most once per
                // segment, even if this runs repeatedly.
                item.SegmentChanged -= ChangeModifiedVisual;
                item.SegmentChanged += ChangeModifiedVisual;
            }
        }

        public void DetachSegmentChangeHandler()
        {
            foreach (var item in Segments)
            {
                item.SegmentChanged -= ChangeModifiedVisual;
            }
        }

        public void ChangeModifiedVisual()
        {
            // Segment values must reach the Segments* arrays before compositing, because
            // ResetModifiedImageSources reads those arrays, not the segments.
            SaveSegments();
            ResetModifiedImageSources();
            OnPropertyChanged(nameof(CurrentModifiedImageSource));
            OnPropertyChanged(nameof(CurrentModifiedImageWidth));
            OnPropertyChanged(nameof(CurrentModifiedImageHeight));
            OnPropertyChanged(nameof(ModifiedCanvasWidth));
            OnPropertyChanged(nameof(ModifiedCanvasHeight));
        }
        public void GetSegments()
        {
            // Old segments are detached and any pending erase or selection is dropped before the
            // list is cleared, since each of them refers to segments that are about to be
            // replaced.
            DetachSegmentChangeHandler();
            DiscardErasePreview();
            SelectedSegmentViewModels.Clear();
            Segments.Clear();
            string[]? titles = ElementType switch
            {
                ElementType.KeyboardButton => DefaultTwoStateTitles,
                ElementType.MouseButton => DefaultTwoStateTitles,
                ElementType.GamepadButton => DefaultTwoStateTitles,
                ElementType.GamepadTrigger => DefaultTwoStateTitles,
                ElementType.AnalogStick => DefaultTwoStateTitles,
                ElementType.DPad => DPadTitles,
                ElementType.MouseWheel => MouseWheelTitles,
                ElementType.GamepadPlayerId => GamepadPlayerIdTitles,
                ElementType.MouseMovement => SingleTextureTitle,
                ElementType.Texture => SingleTextureTitle,
                _ => null
            };

            if (titles == null) return;

            int count = Math.Min(titles.Length, ImagesCount[ElementType]);

            for (int i = 0; i < count; i++)
            {
                // Each new segment gets the current image reference for its slot and the saved
                // scale and offsets for that slot.
                var segVm = new ElementSegmentViewModel
                {
                    Name = titles[i],
                    Image = _images[i],
                    LocalScale = SegmentsScales[i],
                    OffsetX = SegmentsOffsetX[i],
                    OffsetY = SegmentsOffsetY[i]
                };

                segVm.ConfigureEditorRanges(CanvasWidth, CanvasHeight);

                Segments.Add(segVm);
            }

            AttachSegmentChangeHandler();
        }


        /// <summary>
        /// 保存Segments的参数（包括对齐边界参数）
        /// </summary>
        public void SaveSegments()
        {
            for (int i = 0; i < Segments.Count; i++)
            {
                // Slots beyond the type's count are never written, so saved values for unused
                // slots survive a rebuild.
                if (i < ImagesCount[ElementType])
                {
                    SegmentsScales[i] = Segments[i].LocalScale;
                    SegmentsOffsetX[i] = Segments[i].OffsetX;
                    SegmentsOffsetY[i] = Segments[i].OffsetY;
                }
            }
        }

        /// <summary>
        /// Composited results of ResetModifiedImageSources, indexed like _images. Slots are null
        /// when their segment has no image or when no composite could be formed.
        /// </summary>
        private readonly XImage?[] _modifiedImages = new XImage?[MAX_IMAGE_NUM];

        public XImage?[] ModifiedImages => _modifiedImages;
        private List<XImage>? _modifiedTriggerCacheImages;

        /// <summary>
        /// Same frame layout as MakeCache, but built from composited slots 0 and 1.
        /// ResetModifiedImageSources calls it with TRIGGER_CACHE_RANGE (9), giving 10 levels for each
        /// of four directions, 40 frames in all.
        /// </summary>
        public void MakeModifiedCache(int frameRange)
        {
            if (ElementType != ElementType.GamepadTrigger)
                return;

            var img0 = _modifiedImages[0];
            var img1 = _modifiedImages[1];
            if (img0 == null || img1 == null)
                return;

            if (_modifiedTriggerCacheImages != null)
            {
                _modifiedTriggerCacheImages.Clear();
            }
            int UpCount = frameRange + 1;
            
            _modifiedTriggerCacheImages = new List<XImage>();
            for (int direction = 1; direction <= 4; direction++)
            {
                var d = (Direction)direction;
                for (int i = 0; i < UpCount; i++)
                {
                    double level = (double)i / frameRange;
                    var img = XImage.Merge(img0, img1, d, level);
                    _modifiedTriggerCacheImages.Add(img);
                }
            }
        }

        public BitmapSource? GetModifiedImageSource(int index)
        {
            if (ElementType == ElementType.GamepadTrigger && _modifiedTriggerCacheImages != null)
            {
                return _modifiedTriggerCacheImages[index].BitmapSource;
            }
            // A trigger frame index above 8 has no composited slot until the frames are built.
            return index < MAX_IMAGE_NUM ? _modifiedImages[index]?.BitmapSource : null;
        }

        public BitmapSource? CurrentModifiedImageSource => GetModifiedImageSource(_currentSourceIdx);

        public double CurrentModifiedImageWidth => CurrentModifiedImageSource?.PixelWidth ?? 0;

        public double CurrentModifiedImageHeight => CurrentModifiedImageSource?.PixelHeight ?? 0;
        /// <summary>
        /// Looks at all nine slots. DefaultIfEmpty avoids an exception when every slot is null, and
        /// the result is never below 1.
        /// </summary>
        public double ModifiedCanvasWidth => Math.Max(
            1,
            _modifiedImages
                .Where(img => img is not null)
                .Select(img => (double)img!.Width)
                .DefaultIfEmpty(0)
                .Max()
        );

        public double ModifiedCanvasHeight => Math.Max(
            1,
            _modifiedImages
                .Where(img => img is not null)
                .Select(img => (double)img!.Height)
                .DefaultIfEmpty(0)
                .Max()
        );

        /// <summary>
        /// 根据当前 _modifiedImages 反推出联合有效区域（全部图所有 alpha&gt;0 点的外接矩形的并集）。
        /// </summary>
        private bool TryGetUnionValidRectFromModifiedImages(out int left, out int top, out int right, out int bottom)
        {
            left = 0;
            top = 0;
            right = 0;
            bottom = 0;

            bool hasValidRegion = false;

            foreach (var image in _modifiedImages)
            {
                if (image is null)
                {
                    continue;
                }

                int width = image.Width;
                int height = image.Height;

                // ExtractChannels 返回 4 个 byte 数组，Item4 是 alpha 通道；长度 = width * height，按行优先存储。
                var channels = image.ExtractChannels();
                byte[] alpha = channels.Item4;

                int minX = width;
                int minY = height;
                int maxX = -1;
                int maxY = -1;

                for (int y = 0; y < height; y++)
                {
                    int rowStart = y * width;
                    for (int x = 0; x < width; x++)
                    {
                        if (alpha[rowStart + x] == 0)
                        {
                            continue;
                        }

                        if (x < minX) minX = x;
                        if (y < minY) minY = y;
                        if (x > maxX) maxX = x;
                        if (y > maxY) maxY = y;
                    }
                }

                // maxX stays -1 when no pixel is visible, so a fully transparent image adds
                // nothing to the union.
                if (maxX < minX || maxY < minY)
                {
                    continue;
                }

                if (!hasValidRegion)
                {
                    left = minX;
                    top = minY;
                    right = maxX + 1;
                    bottom = maxY + 1;
                    hasValidRegion = true;
                }
                else
                {
                    if (minX < left) left = minX;
                    if (minY < top) top = minY;
                    if (maxX + 1 > right) right = maxX + 1;
                    if (maxY + 1 > bottom) bottom = maxY + 1;
                }
            }

            return hasValidRegion;
        }

        /// <summary>
        /// 重新生成 _modifiedImages：根据各子图的 Scale/OffsetX/OffsetY 把原图缩放、平移，
        /// 然后根据 mode 决定最终对齐矩形：
        ///     AlignRegionMode.Union        —— 所有缩放平移后的图形外接矩形的并集；
        ///     AlignRegionMode.Intersection —— 所有缩放平移后的图形外接矩形的交集。
        /// 最后再把所有图裁切到全部 alpha&gt;0 点外接矩形的并集。
        ///
        /// 平移处理：当子图 i 的图片左上角为 (OffsetX_i, OffsetY_i) 时，
        ///   - 并集模式：最终区域原点 = (min_i OffsetX_i, min_i OffsetY_i)，内部直接 Crop。
        ///   - 交集模式：最终区域原点 = (max_i OffsetX_i, max_i OffsetY_i)，
        ///              每张图用 Crop(originX - offset_i, originY - offset_i, w, h) 从缩放图内部截取重叠区域。
        /// </summary>
        public void ResetModifiedImageSources(AlignRegionMode mode = AlignRegionMode.Union)
        {
            // 1. 把所有槽位和扳机帧缓存先清空，避免旧缓存遗留导致 UI 拿到上一轮的图
            Array.Clear(_modifiedImages, 0, _modifiedImages.Length);
            _modifiedTriggerCacheImages = null;

            int count = ImagesCount[ElementType];

            // 2. 先对每个子图执行“缩放 + 平移”，得到自己的矩形
            var pieces = new List<(
                int Index,
                XImage Image,
                int OffsetX,
                int OffsetY,
                int Right,
                int Bottom)>();

            for (int i = 0; i < count; i++)
            {
                // Expects Segments to hold at least ImagesCount entries, as GetSegments builds
                // them.
                if (Segments[i].Image is null)
                {
                    continue;
                }

                var seg = Segments[i];
                // A zero or negative saved scale is treated as 1.
                double scale = (SegmentsScales[i] > 0) ? SegmentsScales[i] : 1.0;

                // Scales within 1e-9 of 1 reuse the segment's image instead of rescaling.
                XImage source = Math.Abs(scale - 1.0) < 1e-9 ? seg.Image : seg.Image.Scale(scale);

                // Offsets are rounded to whole pixels using Math.Round's default to-even rule. For
                // example, 2.5 becomes 2 and 3.5 becomes 4.
                int ox = (int)Math.Round(SegmentsOffsetX[i]);
                int oy = (int)Math.Round(SegmentsOffsetY[i]);

                int right = ox + source.Width;
                int bottom = oy + source.Height;

                pieces.Add((i, source, ox, oy, right, bottom));
            }

            if (pieces.Count == 0)
            {
                // With no segment images, every slot stays null and the trigger frames are not
                // rebuilt.
                return;
            }

            // 3. 计算全局矩形原点 (finalX, finalY) 和宽高
            int finalX, finalY, finalRightExclusive, finalBottomExclusive;

            if (mode == AlignRegionMode.Intersection)
            {
                // 交集：max(left) / max(top) / min(right) / min(bottom)
                finalX = pieces.Max(p => p.OffsetX);
                finalY = pieces.Max(p => p.OffsetY);
                finalRightExclusive = pieces.Min(p => p.Right);
                finalBottomExclusive = pieces.Min(p => p.Bottom);

                // If the rectangles share no area, the method returns with all slots empty.
                if (finalRightExclusive <= finalX || finalBottomExclusive <= finalY)
                {
                    return;
                }
            }
            else
            {
                // 并集：min(left) / min(top) / max(right) / max(bottom)
                finalX = pieces.Min(p => p.OffsetX);
                finalY = pieces.Min(p => p.OffsetY);
                finalRightExclusive = pieces.Max(p => p.Right);
                finalBottomExclusive = pieces.Max(p => p.Bottom);
            }

            // For example, a 40x40 segment at (0,0) and a 50x50 scaled segment at (-5,-5) give a
            // union of (-5,-5) to (45,45), which is 50x50. The intersection is (0,0) to (40,40),
            // which is 40x40.
            int finalWidth = finalRightExclusive - finalX;
            int finalHeight = finalBottomExclusive - finalY;

            // 4. 把每个 piece 裁切到全局最终尺寸（自然形成平移）
            foreach (var p in pieces)
            {
                // The crop origin is the region origin relative to the piece's own corner. In the
                // union example, the first piece is cropped from (-5,-5) and the second from
                // (0,0). In the intersection, they are cropped from (0,0) and (5,5).
                int cropX = finalX - p.OffsetX;
                int cropY = finalY - p.OffsetY;

                _modifiedImages[p.Index] = p.Image.Crop(cropX, cropY, finalWidth, finalHeight);
            }

            // 5. 再裁切到有效像素区域的并集
            if (TryGetUnionValidRectFromModifiedImages(out int validLeft, out int validTop, out int validRight, out int validBottom))
            {
                int validWidth = validRight - validLeft;
                int validHeight = validBottom - validTop;
                // Every composite is cropped to the same visible-pixel rectangle, so all states
                // keep one size and the same alignment.
                for (int i = 0; i < _modifiedImages.Length; i++)
                {
                    if (_modifiedImages[i] is not null)
                    {
                        _modifiedImages[i] = _modifiedImages[i]!.Crop(validLeft, validTop, validWidth, validHeight);
                    }
                }
            }

            // Trigger frames are rebuilt from the new composites. This does nothing for other
            // element types.
            MakeModifiedCache(InputHandler.TRIGGER_CACHE_RANGE);
        }
    }
}
