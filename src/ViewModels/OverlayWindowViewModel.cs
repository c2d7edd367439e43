/*
 * Drives an overlay window's geometry from bound properties in two modes chosen by
 * IsRemoveYellowBorder. In the default mode the window itself sits at Left/Top and is sized
 * InitialWidth/InitialHeight times 2 to the power Scale. With the border removed, the window
 * covers WindowWidth by WindowHeight plus a DEFAULT_MARGIN band on every side, starting at
 * (-margin, -margin), and Left/Top surface through ConditionalLeft/ConditionalTop instead.
 * UpdateWindowSize reapplies geometry after a mode, WindowWidth, WindowHeight or Margin change,
 * while the Scale, Left and Top setters write to the window directly only in the default mode. The
 * OverlayWindow given to the constructor is written from these setters, so it must be set before
 * any of them run.
 */
using FancyInput.Views;
using System.Windows;
using System.Windows.Media;

namespace FancyInput.ViewModels
{
    public class OverlayWindowViewModel : System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// A geometry write is skipped when the window is already within 0.5 of the target, so
        /// repeated updates with the same numbers leave the window untouched.
        /// </summary>
        private const double GeometryEpsilon = 0.5;
        /// <summary>
        /// Mode seen by the previous UpdateWindowSize call; comparing it with _isRemoveYellowBorder
        /// detects a switch. Both start false, so a first call in the default mode is not a switch.
        /// </summary>
        private bool _lastRemoveYellowBorderMode;

        public const double DEFAULT_MARGIN = 10;

        #region Property Change

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }

        protected virtual bool SetProperty<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
        {
            if (Equals(field, value))
            {
                return false;
            }

            field = value;
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            return true;
        }

        #endregion

        #region Window Layout

        private double _windowWidth = 300;

        private double _windowHeight = 300;

        private double _margin = DEFAULT_MARGIN;

        private bool _isRemoveYellowBorder = false;

        public bool IsRemoveYellowBorder
        {
            get => _isRemoveYellowBorder;
            // UpdateWindowSize runs even when SetProperty reports no change, so re-setting the
            // same mode still reapplies the geometry.
            set
            {
                SetProperty(ref _isRemoveYellowBorder, value);
                UpdateWindowSize();
            }
        }

        /// <summary>
        /// Computes the target rectangle for the current mode, notifies the dependent properties,
        /// then writes only the window fields that differ. Example with the border removed and a
        /// 300x300 window size: margin 10, window at (-10, -10), size 320x320. In the default mode
        /// with Scale 1 and initial size 100, the window goes to (Left, Top) at 200x200.
        /// </summary>
        private void UpdateWindowSize()
        {
            var modeTransition = _lastRemoveYellowBorderMode != _isRemoveYellowBorder;
            double margin, targetLeft, targetTop, targetWidth, targetHeight;

            if (_isRemoveYellowBorder)
            {
                margin = DEFAULT_MARGIN;
                targetLeft = -margin;
                targetTop = -margin;
                targetWidth = _windowWidth + margin * 2;
                targetHeight = _windowHeight + margin * 2;
            }
            else
            {
                margin = 0;
                targetLeft = Left;
                targetTop = Top;
                targetWidth = CurrentWidth;
                targetHeight = CurrentHeight;
            }

            // The mode decides _margin: 10 with the border removed and 0 otherwise. A value
            // assigned through the Margin setter is therefore replaced as soon as this call runs.
            _margin = margin;
            OnPropertyChanged(nameof(Margin));
            OnPropertyChanged(nameof(CurrentHeight));
            OnPropertyChanged(nameof(CurrentWidth));
            OnPropertyChanged(nameof(ConditionalLeft));
            OnPropertyChanged(nameof(ConditionalTop));

            // On a mode switch the window is made invisible before its size and position change.
            // It is shown again by a callback queued at Render priority, which runs after this
            // method returns.
            if (modeTransition)
            {
                OverlayWindow.Opacity = 0;
            }

            if (Math.Abs(OverlayWindow.Width - targetWidth) > GeometryEpsilon)
            {
                OverlayWindow.Width = targetWidth;
            }

            if (Math.Abs(OverlayWindow.Height - targetHeight) > GeometryEpsilon)
            {
                OverlayWindow.Height = targetHeight;
            }

            if (Math.Abs(OverlayWindow.Left - targetLeft) > GeometryEpsilon)
            {
                OverlayWindow.Left = targetLeft;
            }

            if (Math.Abs(OverlayWindow.Top - targetTop) > GeometryEpsilon)
            {
                OverlayWindow.Top = targetTop;
            }

            if (modeTransition)
            {
                OverlayWindow.Dispatcher.BeginInvoke(
                    System.Windows.Threading.DispatcherPriority.Render,
                    new Action(() => OverlayWindow.Opacity = 1));
            }

            _lastRemoveYellowBorderMode = _isRemoveYellowBorder;
        }

        public double WindowWidth
        {
            get => _windowWidth;
            set
            {
                SetProperty(ref _windowWidth, value);
                UpdateWindowSize();
            }
        }

        public double WindowHeight
        {
            get => _windowHeight;
            set
            {
                SetProperty(ref _windowHeight, value);
                UpdateWindowSize();
            }
        }

        public double Margin
        {
            get => _margin;
            set
            {
                SetProperty(ref _margin, value);
                UpdateWindowSize();
            }
        }

        private int _idx;
        public int Idx
        {
            get => _idx;
            set => SetProperty(ref _idx, value);
        }

        private bool _isClosed;
        public bool IsClosed
        {
            get => _isClosed;
            set => SetProperty(ref _isClosed, value);
        }

        private bool _isLocationFixed;
        /// <summary>
        /// Also notifies IsHitTestVisible and CanvasBackground, which are computed from this flag
        /// and have no setters of their own.
        /// </summary>
        public bool IsLocationFixed
        {
            get => _isLocationFixed;
            set
            {
                SetProperty(ref _isLocationFixed, value);
                OnPropertyChanged(nameof(IsHitTestVisible));
                OnPropertyChanged(nameof(CanvasBackground));
            }
        }

        public bool IsHitTestVisible => !IsLocationFixed;

        /// <summary>
        /// When not fixed, a black brush with alpha 1 is used, visually almost invisible but not
        /// fully transparent; when fixed, a fully transparent one. A new brush is created on every
        /// read.
        /// </summary>
        public Brush CanvasBackground
        {
            get
            {
                if (!IsLocationFixed)
                {
                    return new SolidColorBrush(Color.FromArgb(1, 0, 0, 0));
                }
                else
                {
                    return new SolidColorBrush(Colors.Transparent);
                }
            }
        }

        private bool _isTopMost = true;
        public bool IsTopMost
        {
            get => _isTopMost;
            set => SetProperty(ref _isTopMost, value);
        }

        private bool _isHide = false;
        public bool IsHide
        {
            get => _isHide;
            set
            {
                SetProperty(ref _isHide, value);
                OnPropertyChanged(nameof(CurrentVisibility));
            }
        }

        public Visibility CurrentVisibility
        {
            // Hidden rather than Collapsed, so the element is not drawn but still takes part in
            // layout.
            get => IsHide ? Visibility.Hidden : Visibility.Visible;
        }

        /// <summary>
        /// Zoom exponent: 0, the default, keeps the initial size, each +1 doubles it and each -1
        /// halves it. With the border removed only the notifications go out, and the window size
        /// stays as UpdateWindowSize set it.
        /// </summary>
        private double _scale;
        public double Scale
        {
            get => _scale;
            set
            {
                SetProperty(ref _scale, value);
                OnPropertyChanged(nameof(CurrentHeight));
                OnPropertyChanged(nameof(CurrentWidth));
                if (!_isRemoveYellowBorder)
                {
                    OverlayWindow.Width = CurrentWidth;
                    OverlayWindow.Height = CurrentHeight;
                }
            }
        }


        /// <summary>
        /// With the border removed the window itself no longer moves, so Left/Top are read through
        /// these. In the default mode they read 0 because the window itself is moved to Left/Top.
        /// </summary>
        public double ConditionalLeft => IsRemoveYellowBorder ? Left : 0;
        public double ConditionalTop => IsRemoveYellowBorder ? Top : 0;

        private double _left;
        public double Left
        {
            get => _left;
            set
            {
                SetProperty(ref _left, value);
                OnPropertyChanged(nameof(ConditionalLeft));
                if (!_isRemoveYellowBorder)
                {
                    OverlayWindow.Left = value;
                }
            }
        }

        private double _top;
        public double Top
        {
            get => _top;
            set
            {
                SetProperty(ref _top, value);
                OnPropertyChanged(nameof(ConditionalTop));
                if (!_isRemoveYellowBorder)
                {
                    OverlayWindow.Top = value;
                }
            }
        }

        /// <summary>
        /// Only notifies CurrentHeight; the window is resized on the next Scale change or
        /// UpdateWindowSize call.
        /// </summary>
        private double _initialHeight = 100;
        public double InitialHeight
        {
            get => _initialHeight;
            set
            {
                SetProperty(ref _initialHeight, value);
                OnPropertyChanged(nameof(CurrentHeight));
            }
        }

        private double _initialWidth = 100;
        public double InitialWidth
        {
            get => _initialWidth;
            set
            {
                SetProperty(ref _initialWidth, value);
                OnPropertyChanged(nameof(CurrentWidth));
            }
        }

        /// <summary>
        /// Example: InitialHeight 100 gives 50 at Scale -1 and 400 at Scale 2.
        /// </summary>
        public double CurrentHeight => InitialHeight * Math.Pow(2, Scale);
        public double CurrentWidth => InitialWidth * Math.Pow(2, Scale);

        private ElementTreeViewModel _elementTreeViewModel;
        public ElementTreeViewModel ElementTreeViewModel
        {
            get => _elementTreeViewModel;
            set => SetProperty(ref _elementTreeViewModel, value);
        }

        private OverlayWindow _overlayWindow;
        public OverlayWindow OverlayWindow => _overlayWindow;

        #endregion

        public OverlayWindowViewModel(OverlayWindow overlayWindow, ElementTreeViewModel elementTreeViewModel)
        {
            _overlayWindow = overlayWindow;
            _elementTreeViewModel = elementTreeViewModel;
        }
    }
}
