/*
 * Shows one macro track as a user control and edits its list of MacroAction items in response to
 * clicks, keys and two popups. The add popup appends a new action at the end of the list. The
 * right-click popup remembers which MacroButton was clicked, then deletes it, copies it, inserts a
 * new action beside it, or starts recording at that position. Selection and arrow/Delete
 * navigation go through the MacroTrackViewModel in DataContext, while the popup handlers edit the
 * MacroActions property. Hover and press feedback animate the TrackScale transform.
 */
using FancyInput.Models;
using FancyInput.ViewModels;
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace FancyInput.Views.Controls
{
    public partial class MacroTrack : UserControl
    {
        public MacroTrack()
        {
            InitializeComponent();
            // Both handlers are registered with handledEventsToo set to true, so they run even
            // when another element has already marked the press handled; the outside-click event
            // is only raised while a popup child holds mouse capture, which the two Opened
            // handlers set up.
            AddTypePopup.AddHandler(Mouse.PreviewMouseDownOutsideCapturedElementEvent, new MouseButtonEventHandler(AddTypePopup_OutsideClick), true);
            MacroButtonPopup.AddHandler(Mouse.PreviewMouseDownOutsideCapturedElementEvent, new MouseButtonEventHandler(MacroButtonPopup_OutsideClick), true);
        }

        #region 依赖属性定义

        public static readonly DependencyProperty DisplayNameProperty = DependencyProperty.Register(nameof(DisplayName), typeof(string), typeof(MacroTrack));
        public string DisplayName
        {
            get => (string)GetValue(DisplayNameProperty);
            set => SetValue(DisplayNameProperty, value);
        }

        /// <summary>
        /// Default sizes are 30 for the title, 600 for the actions area and 20 for both button
        /// kinds; they apply until a binding or setter supplies another value.
        /// </summary>
        public static readonly DependencyProperty TitleWidthProperty = DependencyProperty.Register(nameof(TitleWidth), typeof(double), typeof(MacroTrack), new PropertyMetadata(30.0));
        public double TitleWidth
        {
            get => (double)GetValue(TitleWidthProperty);
            set => SetValue(TitleWidthProperty, value);
        }

        public static readonly DependencyProperty MaxActionsWidthProperty = DependencyProperty.Register(nameof(MaxActionsWidth), typeof(double), typeof(MacroTrack), new PropertyMetadata(600.0));
        public double MaxActionsWidth
        {
            get => (double)GetValue(MaxActionsWidthProperty);
            set => SetValue(MaxActionsWidthProperty, value);
        }


        public static readonly DependencyProperty MacroButtonSizeProperty = DependencyProperty.Register(nameof(MacroButtonSize), typeof(double), typeof(MacroTrack), new PropertyMetadata(20.0));
        public double MacroButtonSize
        {
            get => (double)GetValue(MacroButtonSizeProperty);
            set => SetValue(MacroButtonSizeProperty, value);
        }


        public static readonly DependencyProperty AddButtonSizeProperty = DependencyProperty.Register(nameof(AddButtonSize), typeof(double), typeof(MacroTrack), new PropertyMetadata(20.0));
        public double AddButtonSize
        {
            get => (double)GetValue(AddButtonSizeProperty);
            set => SetValue(AddButtonSizeProperty, value);
        }

        /// <summary>
        /// Registered under the name MacroActions, so XAML refers to it as MacroActions; it has no
        /// default, so it must be set before the popup handlers run, since they call Add, Insert and
        /// IndexOf on it directly.
        /// </summary>
        public static readonly DependencyProperty MacroActionsProperty = DependencyProperty.Register(nameof(MacroActions), typeof(ObservableCollection<MacroAction>), typeof(MacroTrack));
        public ObservableCollection<MacroAction> MacroActions
        {
            get => (ObservableCollection<MacroAction>)GetValue(MacroActionsProperty);
            set => SetValue(MacroActionsProperty, value);
        }

        #endregion


        #region 动画部分
        /// <summary>
        /// Animates both axes of TrackScale to the same target over 300 ms with ease-out, starting
        /// from the current animated value, so reversing a hover mid-animation continues smoothly
        /// instead of jumping.
        /// </summary>
        void AnimateScale(double targetScale)
        {

            var scaleAnimation = new DoubleAnimation(targetScale, TimeSpan.FromMilliseconds(300))
            {
                EasingFunction = new QuadraticEase() { EasingMode = EasingMode.EaseOut }
            };
            TrackScale.BeginAnimation(ScaleTransform.ScaleXProperty, scaleAnimation);
            TrackScale.BeginAnimation(ScaleTransform.ScaleYProperty, scaleAnimation);
        }

        /// <summary>
        /// Press feedback: a quick 100 ms dip to 0.995, then a 200 ms rise to 1.005, chained
        /// through Completed rather than run at the same time.
        /// </summary>
        private void AnimateScaleSequence()
        {
            // 第一阶段：缩小动画
            DoubleAnimation shrinkAnimation = new DoubleAnimation
            {
                To = 0.995,
                Duration = TimeSpan.FromMilliseconds(100),
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
            };

            // 第二阶段：放大动画
            shrinkAnimation.Completed += (s, e) =>
            {
                // Because the default FillBehavior holds the end value, the track stays at 1.005
                // after this animation until a later one, such as the mouse-leave animation back
                // to 1, replaces it.
                DoubleAnimation growAnimation = new DoubleAnimation
                {
                    To = 1.005,
                    Duration = TimeSpan.FromMilliseconds(200),
                    EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
                };
                TrackScale.BeginAnimation(ScaleTransform.ScaleXProperty, growAnimation);
                TrackScale.BeginAnimation(ScaleTransform.ScaleYProperty, growAnimation);
            };

            // 应用缩小动画
            TrackScale.BeginAnimation(ScaleTransform.ScaleXProperty, shrinkAnimation);
            TrackScale.BeginAnimation(ScaleTransform.ScaleYProperty, shrinkAnimation);
        }

        public bool IsRecording
        {
            get { return (bool)GetValue(IsRecordingProperty); }
            set { SetValue(IsRecordingProperty, value); }
        }

        public static readonly DependencyProperty IsRecordingProperty =
            DependencyProperty.Register("IsRecording", typeof(bool), typeof(MacroTrack), new PropertyMetadata(false));

        public bool IsAddPopOpen
        {
            get { return (bool)GetValue(IsAddPopOpenProperty); }
            set { SetValue(IsAddPopOpenProperty, value); }
        }

        public static readonly DependencyProperty IsAddPopOpenProperty =
            DependencyProperty.Register("IsAddPopOpen", typeof(bool), typeof(MacroTrack), new PropertyMetadata(false));

        #endregion


        #region 事件定义

        public static readonly RoutedEvent ClickEvent =
            EventManager.RegisterRoutedEvent("Click", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(MacroTrack));

        public event RoutedEventHandler Click
        {
            add { AddHandler(ClickEvent, value); }
            remove { RemoveHandler(ClickEvent, value); }
        }

        #endregion

        /// <summary>
        /// Raises the control's own Click routed event, so a parent can react to a press anywhere
        /// on the track border.
        /// </summary>
        private void Border_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            AnimateScaleSequence();
            RaiseEvent(new RoutedEventArgs(ClickEvent, this));
            e.Handled = true; // 防止事件冒泡到父级

        }

        private void MacroButton_Click(object sender, RoutedEventArgs e)
        {
            MacroButton btn = (MacroButton)sender;
            MacroAction action = btn.DataContext as MacroAction;
            MacroTrackViewModel viewModel = DataContext as MacroTrackViewModel;
 

            if (viewModel == null || action == null)
            {
                return;
            }
            // Click is raised before SelectedAction changes, so a Click handler that reads the
            // view model still sees the previous selection.
            RaiseEvent(new RoutedEventArgs(ClickEvent, this));
            viewModel.SelectedAction = action;

        }

        /// <summary>
        /// Arrow keys move the selection one step within the view model's list and Delete removes
        /// the selected action; all three need a selected action that is still in that list.
        /// </summary>
        private void MacroButton_KeyDown(object sender, KeyEventArgs e)
        {
            MacroTrackViewModel viewModel = DataContext as MacroTrackViewModel;
            if (viewModel == null)
            {
                return;
            }

            // With no selection, or with a selected action that is no longer in the list, the
            // handler returns without marking the key handled.
            if (viewModel.SelectedAction == null || !viewModel.MacroActions.Contains(viewModel.SelectedAction))
            {
                return;
            }

            var currentIdx = viewModel.MacroActions.IndexOf(viewModel.SelectedAction);
            if (e.Key == Key.Left)
            {
                if (currentIdx > 0)
                {
                    viewModel.SelectedAction = viewModel.MacroActions[currentIdx - 1];
                }
            }
            else if (e.Key == Key.Right)
            {

                // At either end of the list the selection stays put, for example Right on the last
                // of 4 actions (index 3) does nothing.
                if (currentIdx < viewModel.MacroActions.Count - 1)
                {
                    viewModel.SelectedAction = viewModel.MacroActions[currentIdx + 1];
                }
            }
            // Delete
            else if (e.Key == Key.Delete)
            {
                // After removal the neighbour at the same index is selected, clamped to the new
                // end: deleting index 2 of 3 leaves 2 items and selects index Math.Min(2, 1) = 1;
                // deleting the only item leaves the selection null.
                viewModel.MacroActions.Remove(viewModel.SelectedAction);
                viewModel.SelectedAction = null;

                var newCount = viewModel.MacroActions.Count;
                if (newCount > 0)
                {
                    viewModel.SelectedAction = viewModel.MacroActions[Math.Min(currentIdx, newCount - 1)];
                }
            }

            // Any key that reaches this point is marked handled, including keys other than Left,
            // Right and Delete.
            e.Handled = true;

        }

        /// <summary>
        /// 宏 按钮的鼠标事件
        /// </summary>
        private void Border_MouseEnter(object sender, MouseEventArgs e)
        {
            // Hover grows the track slightly and MouseLeave returns it to 1, both through the 300
            // ms animation.
            AnimateScale(1.005);
        }

        private void Border_MouseLeave(object sender, MouseEventArgs e)
        {
            AnimateScale(1);
        }

        /// <summary>
        /// 添加 按钮的鼠标点击事件
        /// </summary>
        private void TogglePopup(object sender, RoutedEventArgs e)
        {
            IsAddPopOpen = !IsAddPopOpen;
        }

        private void IconButton_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Marks the press handled so ancestor handlers that ignore handled events, such as a
            // track-level MouseLeftButtonDown, do not also react to it.
            e.Handled = true;
        }

        private void AddTypePopup_Opened(object sender, EventArgs e)
        {
            // SubTree capture lets clicks inside the popup's content behave normally, while any
            // press outside that subtree raises PreviewMouseDownOutsideCapturedElement.
            Mouse.Capture(AddTypePopup.Child, CaptureMode.SubTree);
        }

        private void AddTypePopup_OutsideClick(object sender, MouseButtonEventArgs e)
        {
            ClosePopUp();
            // Capture is released after closing so the rest of the window receives mouse input
            // again.
            Mouse.Capture(null);
        }


        /// <summary>
        /// 右键菜单 列表
        /// </summary>

        public bool IsMacroButtonPopupOpen
        {
            get { return (bool)GetValue(IsMacroButtonPopupOpenProperty); }
            set { SetValue(IsMacroButtonPopupOpenProperty, value); }
        }

        public static readonly DependencyProperty IsMacroButtonPopupOpenProperty =
            DependencyProperty.Register("IsMacroButtonPopupOpen", typeof(bool), typeof(MacroTrack), new PropertyMetadata(false));

        /// <summary>
        /// Set on every right-click and read by the delete, insert, copy and insert-record
        /// handlers; it is never cleared, so those handlers always act on the most recently
        /// right-clicked button.
        /// </summary>
        private MacroButton _rightClickedButton;

        private void MacroButton_RightClick(object sender, MouseButtonEventArgs e)
        {
            _rightClickedButton = sender as MacroButton;
            // Handling the right-click keeps it from also reaching ancestor handlers.
            IsMacroButtonPopupOpen = true;
            e.Handled = true;
        }

        /// <summary>
        /// 右键菜单的鼠标事件
        /// </summary>
        private void MacroButtonPopup_Opened(object sender, EventArgs e)
        {
            Mouse.Capture(MacroButtonPopup.Child, CaptureMode.SubTree);
        }

        private void MacroButtonPopup_OutsideClick(object sender, MouseButtonEventArgs e)
        {
            ClosePopUp();
            Mouse.Capture(null);
        }


        /// <summary>
        /// 删除右键选中的宏
        /// </summary>
        private void DeleteMacroActionFromPopup(object sender, RoutedEventArgs e)
        {
            ClosePopUp();

            var action = _rightClickedButton?.DataContext as MacroAction;
            if (action != null)
            {
                // The selected flag is cleared before removal so the removed action does not keep
                // it, and the step panel lets go of it when it was the selected step.
                action.IsSelected = false;
                if (DataContext is MacroTrackViewModel viewModel && viewModel.SelectedAction == action)
                    viewModel.SelectedAction = null;
                MacroActions.Remove(action);
            }
        }

        private void ClosePopUp()
        {
            IsAddPopOpen = false;
            IsMacroButtonPopupOpen = false;
        }


        /// <summary>
        /// Maps each action type to a new, default-constructed action; any unmapped value gives
        /// null, which both callers treat as "add nothing".
        /// </summary>
        private MacroAction GetActionFromActionType(MacroActionType type)
        {
            switch (type)
            {
                case MacroActionType.Command:
                    return new MacroActionCommand();
                case MacroActionType.Keyboard:
                    return new MacroActionKeyboardButton();
                case MacroActionType.MouseButton:
                    return new MacroActionMouseButton();
                case MacroActionType.MouseMove:
                    return new MacroActionMouseMove();
                case MacroActionType.MouseWheel:
                    return new MacroActionMouseWheel();
                case MacroActionType.Delay:
                    return new MacroActionDelay();
                default:
                    return null;
            }

        }

        /// <summary>
        /// 添加新的宏
        /// </summary>
        private void AddMacroAction(object sender, RoutedEventArgs e)
        {
            ClosePopUp();
            // The button's Tag must hold a MacroActionType or be null; null leaves HasValue false
            // and nothing is added, while a Tag of another type makes the cast throw.
            var button = (IconButton)sender;

            //新建宏
            MacroActionType? actionType = (MacroActionType?)button.Tag;
            // 判断是否为空并且是否具有值
            if (!actionType.HasValue)
            {
                return;
            }

            MacroAction newAction = GetActionFromActionType(actionType.Value);
            if (newAction == null)
            {
                return;
            }

            // New actions from the add popup always go to the end of the list.
            MacroActions.Add(newAction);
        }

        private void InsertMacroAction(object sender, RoutedEventArgs e)
        {
            ClosePopUp();

            var action = _rightClickedButton?.DataContext as MacroAction;
            if (action != null)
            {

                // The new action's position is relative to the right-clicked action's current
                // index, looked up at the time of the click on the popup item.
                int index = MacroActions.IndexOf(action);

                var button = (IconButton)sender;

                //新建宏
                MacroActionType? actionType = (MacroActionType?)button.Tag;
                // 判断是否为空并且是否具有值
                if (!actionType.HasValue)
                {
                    return;
                }

                MacroAction newAction = GetActionFromActionType(actionType.Value);
                if (newAction == null)
                {
                    return;
                }


                var viewmodel = DataContext as MacroTrackViewModel;
                // Without a view model in DataContext, insertion falls back to the right side.
                var insertDirection = viewmodel?.AddDirection ?? MacroAddDirection.Right;



                // With the right-clicked action at index 2, Right inserts at 3 (just after it) and
                // Left inserts at 2, pushing the clicked action to 3.
                switch (insertDirection)
                {
                    case MacroAddDirection.Right:
                        MacroActions.Insert(index + 1, newAction);
                        break;
                    case MacroAddDirection.Left:
                        MacroActions.Insert(index, newAction);
                        break;

                }




            }
        }

        private void CopyMacroAction(object sender, RoutedEventArgs e)
        {
            ClosePopUp();

            var action = _rightClickedButton?.DataContext as MacroAction;
            if (action != null)
            {
                int index = MacroActions.IndexOf(action);
                // The clone is placed directly after its source, so copying the action at index 1
                // puts the copy at index 2.
                MacroActions.Insert(index + 1, action.Clone());
            }

        }
        private void StopRecordMacroActions(object sender, RoutedEventArgs e)
        {
            // Clearing IsRecording is the only stop step here; the recorded actions themselves are
            // not handled in this control.
            IsRecording = false;
        }
        private void StartAppendRecordActions(object sender, RoutedEventArgs e)
        {
            Keyboard.ClearFocus();
            ClosePopUp();

            // Only one recording may run at a time; a second start shows a message and leaves the
            // running one untouched.
            if (IsRecording)
            {
                AppMessageBox.Show("正在录制中，请先停止当前录制");
                return;
            }
            var viewmodel = DataContext as MacroTrackViewModel;

            if (viewmodel == null)
            {
                return;
            }

            // Appending starts recording at the current count, so with 4 actions RecordStartIdx
            // becomes 4, the slot after the last item.
            viewmodel.RecordStartIdx = viewmodel.MacroActions.Count;

            IsRecording = true;

        }

        private void StartInsertRecordActions(object sender, RoutedEventArgs e)
        {
            Keyboard.ClearFocus();
            ClosePopUp();

            if (IsRecording)
            {
                AppMessageBox.Show("正在录制中，请先停止当前录制");
                return;
            }
            var action = _rightClickedButton?.DataContext as MacroAction;
            if (action != null)
            {
                int index = MacroActions.IndexOf(action);
                var viewmodel = DataContext as MacroTrackViewModel;

                if (viewmodel == null)
                {
                    return;
                }

                var isRight = viewmodel.AddDirection == MacroAddDirection.Right;

                // Mirrors InsertMacroAction: with the clicked action at index 2, Right gives a
                // start index of 3 and Left gives 2.
                viewmodel.RecordStartIdx = index + (isRight ? 1 : 0);

                IsRecording = true;


            }
        }


    }


    /// <summary>
    /// Carries the clicked MacroButton and its MacroAction; Action is null when the button is null
    /// or its DataContext is not a MacroAction.
    /// </summary>
    public class MacroButtonClickEventArgs : RoutedEventArgs
    {
        public MacroButton Button { get; }
        public MacroAction Action { get; }

        public MacroButtonClickEventArgs(RoutedEvent routedEvent, object source, MacroButton button)
            : base(routedEvent, source)
        {
            Button = button;
            Action = button?.DataContext as MacroAction;
        }
    }

    /// <summary>
    /// Only a boxed true gives Visible; false, null or a non-bool all give Collapsed, never Hidden.
    /// </summary>
    public class BoolToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is bool b && b)
                return Visibility.Visible;
            return Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Only Visible maps back to true; Hidden and Collapsed both give false.
            if (value is Visibility vis && vis == Visibility.Visible)
                return true;
            return false;
        }
    }


}
