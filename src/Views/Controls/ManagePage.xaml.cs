/*
 * Lists the loaded overlays given as ItemsSource, each with its placement switches bound two-way to
 * the overlay's view model. Its buttons do no work themselves: they raise bubbling routed events,
 * UpMoveClick and DownMoveClick with the row's index (the overlay's Idx, held in the button's Tag)
 * and SaveGroupClick and LoadGroupClick, for an ancestor to handle.
 */
using System.Collections;
using System.Windows;
using System.Windows.Controls;

namespace FancyInput.Views.Controls
{
    public partial class ManagePage : UserControl
    {
        public static readonly DependencyProperty ItemsSourceProperty =
            DependencyProperty.Register(nameof(ItemsSource), typeof(IEnumerable), typeof(ManagePage),
                new PropertyMetadata(null));

        /// <summary>
        /// 已加载的悬浮窗列表
        /// </summary>
        public IEnumerable? ItemsSource
        {
            get => (IEnumerable?)GetValue(ItemsSourceProperty);
            set => SetValue(ItemsSourceProperty, value);
        }

        public static readonly RoutedEvent UpMoveClickEvent = EventManager.RegisterRoutedEvent(
            nameof(UpMoveClick), RoutingStrategy.Bubble, typeof(EventHandler<ElementMoveActionEventArgs>), typeof(ManagePage));

        public static readonly RoutedEvent DownMoveClickEvent = EventManager.RegisterRoutedEvent(
            nameof(DownMoveClick), RoutingStrategy.Bubble, typeof(EventHandler<ElementMoveActionEventArgs>), typeof(ManagePage));

        public static readonly RoutedEvent SaveGroupClickEvent = EventManager.RegisterRoutedEvent(
            nameof(SaveGroupClick), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(ManagePage));

        public static readonly RoutedEvent LoadGroupClickEvent = EventManager.RegisterRoutedEvent(
            nameof(LoadGroupClick), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(ManagePage));

        public event EventHandler<ElementMoveActionEventArgs> UpMoveClick
        {
            add => AddHandler(UpMoveClickEvent, value);
            remove => RemoveHandler(UpMoveClickEvent, value);
        }

        public event EventHandler<ElementMoveActionEventArgs> DownMoveClick
        {
            add => AddHandler(DownMoveClickEvent, value);
            remove => RemoveHandler(DownMoveClickEvent, value);
        }

        public event RoutedEventHandler SaveGroupClick
        {
            add => AddHandler(SaveGroupClickEvent, value);
            remove => RemoveHandler(SaveGroupClickEvent, value);
        }

        public event RoutedEventHandler LoadGroupClick
        {
            add => AddHandler(LoadGroupClickEvent, value);
            remove => RemoveHandler(LoadGroupClickEvent, value);
        }

        public ManagePage()
        {
            InitializeComponent();
        }

        private void UpMove(object sender, RoutedEventArgs e)
        {
            RaiseEvent(new ElementMoveActionEventArgs(UpMoveClickEvent, (int)((Button)sender).Tag));
        }

        private void DownMove(object sender, RoutedEventArgs e)
        {
            RaiseEvent(new ElementMoveActionEventArgs(DownMoveClickEvent, (int)((Button)sender).Tag));
        }

        private void SaveGroup(object sender, RoutedEventArgs e)
        {
            RaiseEvent(new RoutedEventArgs(SaveGroupClickEvent));
        }

        private void LoadGroup(object sender, RoutedEventArgs e)
        {
            RaiseEvent(new RoutedEventArgs(LoadGroupClickEvent));
        }
    }
}
