/*
 * A clickable UserControl with scale animations: hovering grows ButtonScale to 1.05, leaving
 * returns it to 1.0, and a left press plays a dip-then-bounce and raises its own bubbling Click.
 * Mouse enter and leave are also raised again as the BorderEnter and BorderLeave routed events, so
 * containers can react to hover. Every animation targets the same ScaleTransform, and each
 * BeginAnimation replaces whatever is running on ScaleX or ScaleY, starting from the current
 * value.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;


namespace FancyInput.Views.Controls
{
    /// <summary>
    /// MacroButton.xaml 的交互逻辑
    /// </summary>
    public partial class MacroButton : UserControl
    {

        public MacroButton()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Both axes animate to the same target over 300 ms with ease-out, which keeps the button's
        /// proportions. For example, going from 1.0 to 1.05 covers most of the distance early and
        /// then settles slowly.
        /// </summary>
        private void AnimateScale(double targetScale)
        {
            DoubleAnimation scaleAnimation = new DoubleAnimation(targetScale, TimeSpan.FromMilliseconds(300))
            {
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
            };

            ButtonScale.BeginAnimation(ScaleTransform.ScaleXProperty, scaleAnimation);
            ButtonScale.BeginAnimation(ScaleTransform.ScaleYProperty, scaleAnimation);
        }



        /// <summary>
        /// The sequence has two chained stages lasting 300 ms in total: 100 ms down to 0.95, then
        /// 200 ms up to 1.05. It ends at the hover size because the pointer is still over the
        /// button.
        /// </summary>
        private void AnimateScaleSequence()
        {
            // 第一阶段：按下
            DoubleAnimation pressAnimation = new DoubleAnimation(0.95, TimeSpan.FromMilliseconds(100))
            {
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
            };

            // 第二阶段：弹回
            pressAnimation.Completed += (s, e) =>
            {
                // This animation is built only after the press stage completes, so the bounce
                // starts from 0.95 instead of cutting the press short.
                DoubleAnimation bounceAnimation = new DoubleAnimation(1.05, TimeSpan.FromMilliseconds(200))
                {
                    EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
                };

                ButtonScale.BeginAnimation(ScaleTransform.ScaleXProperty, bounceAnimation);
                ButtonScale.BeginAnimation(ScaleTransform.ScaleYProperty, bounceAnimation);
            };

            // 启动第一阶段
            ButtonScale.BeginAnimation(ScaleTransform.ScaleXProperty, pressAnimation);
            ButtonScale.BeginAnimation(ScaleTransform.ScaleYProperty, pressAnimation);
        }



        /// <summary>
        /// Click is registered as a bubbling event, so handlers on the button or on any ancestor
        /// receive it. The CLR wrapper lets XAML attach handlers the same way as for a Button.
        /// </summary>
        public static readonly RoutedEvent ClickEvent =
            EventManager.RegisterRoutedEvent("Click", RoutingStrategy.Bubble,
                typeof(RoutedEventHandler), typeof(MacroButton));

        // 包装CLR事件
        public event RoutedEventHandler Click
        {
            add { AddHandler(ClickEvent, value); }
            remove { RemoveHandler(ClickEvent, value); }
        }

        // 鼠标按下事件处理
        private void Border_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {

            // A disabled button neither animates nor raises Click.
            if (!this.IsEnabled) return;
            this.Focus();
            AnimateScaleSequence();
            // Click fires when the button is pressed, not when it is released, and its source is
            // this control.
            RaiseEvent(new RoutedEventArgs(ClickEvent, this));

            // Marking the mouse event handled stops ancestors from also reacting to the same
            // press.
            e.Handled = true;

        }
        // 自定义鼠标进入事件
        public static readonly RoutedEvent BorderEnterEvent =
    EventManager.RegisterRoutedEvent("BorderEnter", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(MacroButton));

        public event RoutedEventHandler BorderEnter
        {
            add => AddHandler(BorderEnterEvent, value);
            remove => RemoveHandler(BorderEnterEvent, value);
        }

        // 自定义鼠标离开事件
        public static readonly RoutedEvent BorderLeaveEvent =
            EventManager.RegisterRoutedEvent("BorderLeave", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(MacroButton));

        public event RoutedEventHandler BorderLeave
        {
            add => AddHandler(BorderLeaveEvent, value);
            remove => RemoveHandler(BorderLeaveEvent, value);
        }

        // 事件处理程序
        private void Border_MouseEnter(object sender, MouseEventArgs e)
        {
            // A disabled button keeps its current size and does not raise BorderEnter.
            if (!this.IsEnabled) return;

            AnimateScale(1.05);
            RaiseEvent(new RoutedEventArgs(BorderEnterEvent, this));
        }

        /// <summary>
        /// This handler does not check IsEnabled, so a button that was disabled while hovered still
        /// returns to 1.0 when the pointer leaves.
        /// </summary>
        private void Border_MouseLeave(object sender, MouseEventArgs e)
        {
            AnimateScale(1.0);
            RaiseEvent(new RoutedEventArgs(BorderLeaveEvent, this));
        }
    }

}
