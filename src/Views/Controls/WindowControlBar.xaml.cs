/*
 * Custom title bar that acts on the window given in ParentWindow: its buttons close, minimise,
 * maximise and restore that window, and pressing then moving over the drag label moves it. The
 * maximise and restore buttons swap visibility so only the relevant one shows, and ResizeMode
 * hides both when resizing is off. Dragging a maximised window first restores it beneath the
 * pointer. During each drag, a per-frame Rendering handler re-syncs the buttons in case the window
 * ends up maximised.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace FancyInput.Views.Controls
{
    /// <summary>
    /// Interaction logic for WindowControlBar.xaml
    /// </summary>
    public partial class WindowControlBar : UserControl
    {
        public WindowControlBar()
        {
            InitializeComponent();
        }

        // Define the ParentWindow DependencyProperty
        public static readonly DependencyProperty ParentWindowProperty =
            DependencyProperty.Register(nameof(ParentWindow), typeof(Window), typeof(WindowControlBar), new PropertyMetadata(null));

        /// <summary>
        /// Every button and drag handler does nothing while this is null, so it must be set before
        /// the bar has any effect.
        /// </summary>
        public Window ParentWindow
        {
            get { return (Window)GetValue(ParentWindowProperty); }
            set { SetValue(ParentWindowProperty, value); }
        }

        // Define the ResizeMode DependencyProperty
        public static readonly DependencyProperty ResizeModeProperty =
            DependencyProperty.Register(nameof(ResizeMode), typeof(ResizeMode), typeof(WindowControlBar), new PropertyMetadata(ResizeMode.CanResize, OnResizeModeChanged));

        public ResizeMode ResizeMode
        {
            get { return (ResizeMode)GetValue(ResizeModeProperty); }
            set { SetValue(ResizeModeProperty, value); }
        }

        /// <summary>
        /// Only NoResize and CanResize change anything; CanMinimize and CanResizeWithGrip leave the
        /// buttons as they were. The default of CanResize does not run this callback, so the
        /// initial visibility comes from the markup until a value is set.
        /// </summary>
        private static void OnResizeModeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            WindowControlBar control = (WindowControlBar)d;
            ResizeMode newResizeMode = (ResizeMode)e.NewValue;

            if (newResizeMode == ResizeMode.NoResize)
            {
                control.MaximizeButton.Visibility = Visibility.Collapsed;
                control.RestoreButton.Visibility = Visibility.Collapsed;
            }
            else if (newResizeMode == ResizeMode.CanResize)
            {
                // Only the button for the other window state shows, as the click handlers leave it.
                bool maximized = control.ParentWindow?.WindowState == WindowState.Maximized;
                control.MaximizeButton.Visibility = maximized ? Visibility.Collapsed : Visibility.Visible;
                control.RestoreButton.Visibility = maximized ? Visibility.Visible : Visibility.Collapsed;
                // Minimise is moved to grid column 1 only in the CanResize branch; NoResize leaves
                // its column unchanged.
                Grid.SetColumn(control.MinimizeButton, 1);
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            if (ParentWindow is not null)
            {
                ParentWindow.Close();
            }
        }

        private void MinimizeButton_Click(object sender, RoutedEventArgs e)
        {
            if (ParentWindow is not null)
            {
                ParentWindow.WindowState = WindowState.Minimized;
            }
        }

        private void MaximizeButton_Click(object sender, RoutedEventArgs e)
        {
            if (ParentWindow is not null)
            {
                // The two buttons swap, so the one for the opposite action is shown.
                this.RestoreButton.Visibility = Visibility.Visible;
                this.MaximizeButton.Visibility = Visibility.Collapsed;

                ParentWindow.WindowState = WindowState.Maximized;
            }
        }

        private void RestoreButton_Click(object sender, RoutedEventArgs e)
        {
            if (ParentWindow is not null)
            {
                this.RestoreButton.Visibility = Visibility.Collapsed;
                this.MaximizeButton.Visibility = Visibility.Visible;

                ParentWindow.WindowState = WindowState.Normal;
            }
        }

        #region Main Drag Label
        /// <summary>
        /// Armed by a left press on the label and disarmed by release, entering or leaving, so a
        /// drag begins only from a move that follows a press made inside the label.
        /// </summary>
        bool _isMousePressed = false;

        private void DragLabel_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            _isMousePressed = true;
        }

        /// <summary>
        /// Subscribed to CompositionTarget.Rendering only around DragMove, which does not return
        /// until the button is released. While the drag runs, this shows the restore button
        /// whenever the window has become maximised, for example by being dragged against the top
        /// of the screen.
        /// </summary>
        public void WindowControlBar_Rendering(object? sender, EventArgs e)
        {
            if (ParentWindow is not null)
            {
                if (ParentWindow.WindowState == WindowState.Maximized)
                {
                    this.RestoreButton.Visibility = Visibility.Visible;
                    this.MaximizeButton.Visibility = Visibility.Collapsed;
                }
            }
        }

        private void DragLabel_MouseMove(object sender, MouseEventArgs e)
        {
            if (ParentWindow is null)
            {
                return;
            }

            if (_isMousePressed)
            {
                if (ParentWindow.WindowState != WindowState.Maximized)
                {
                    // Subscribed before the blocking DragMove and removed right after it, so the
                    // per-frame check runs only during this drag.
                    CompositionTarget.Rendering += WindowControlBar_Rendering;

                    if (e.LeftButton == MouseButtonState.Pressed && ParentWindow is not null)
                    {
                        ParentWindow.DragMove();
                    }

                    CompositionTarget.Rendering -= WindowControlBar_Rendering;
                }
                else //Restore the maximized window and keep dragging it
                {
                    //Calculates how much of the App Window is covered by the mouse cursor along the X-Axis
                    //Calculated with:  The window coordinates from 0 (left window edge) to 1 (right window edge),
                    //                  followed by multiplication with the window's Width.
                    var posOnWindow = e.GetPosition(this);
                    // The pointer's screen position and the window width are read before
                    // restoring, while the window still has its maximised width.
                    var pointOnScreen = PointToScreen(posOnWindow);
                    var prevWindowWidth = ParentWindow.ActualWidth;

                    //Restore Window
                    this.RestoreButton.Visibility = Visibility.Collapsed;
                    this.MaximizeButton.Visibility = Visibility.Visible;
                    ParentWindow.WindowState = WindowState.Normal;

                    // The ratio of restored to maximised width places the window so the pointer
                    // keeps its relative X position. Example: a window maximised at screen X 0 and
                    // 1920 wide, restored to 960, with the pointer at X 1000, gives factor 0.5 and
                    // Left = 1000 - 500 = 500, so the pointer sits 500 into the 960 window, about
                    // 52% across as before.
                    float resizeFactor = (float)ParentWindow.ActualWidth / (float)prevWindowWidth;
                    double pointOnNewWindow = pointOnScreen.X - ((int)(pointOnScreen.X * resizeFactor));

                    ParentWindow.Left = pointOnNewWindow;
                    // The top edge goes to the pointer's height, so the pointer lands on the top
                    // of the restored window.
                    ParentWindow.Top = pointOnScreen.Y;


                    CompositionTarget.Rendering += WindowControlBar_Rendering;

                    // DragMove requires the left button to be down, so this check skips the drag
                    // if the button was released while the window was being restored.
                    if (e.LeftButton == MouseButtonState.Pressed)
                    {
                        ParentWindow.DragMove();
                    }

                    CompositionTarget.Rendering -= WindowControlBar_Rendering;
                }
            }
        }

        private void DragLabel_MouseEnter(object sender, MouseEventArgs e)
        {
            if (_isMousePressed)
            {
                _isMousePressed = false;
            }
        }

        private void DragLabel_MouseLeave(object sender, MouseEventArgs e)
        {
            if (_isMousePressed)
            {
                _isMousePressed = false;
            }
        }

        private void DragLabel_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            _isMousePressed = false;
        }
        #endregion
    }
}
