/*
 * Turns a left mouse press on the page's "Create from empty" area into the bubbling
 * CreateFromEmptyClick routed event, so an ancestor can react without holding a reference to the
 * page. The file also declares ImageActionEventArgs, which ElementViewPanel uses to report which
 * panel was clicked.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace FancyInput.Views.Controls
{
    /// <summary>
    /// Routed event arguments that carry an index, which a shared handler uses to tell the raising
    /// panels apart.
    /// </summary>
    public class ImageActionEventArgs : RoutedEventArgs
    {
        public int Index { get; }

        public ImageActionEventArgs(RoutedEvent routedEvent, int index) : base(routedEvent)
        {
            Index = index;
        }
    }

    public partial class CreatePage : UserControl
    {
        public static readonly RoutedEvent CreateFromEmptyClickEvent =
            EventManager.RegisterRoutedEvent(
                nameof(CreateFromEmptyClick),
                RoutingStrategy.Bubble,
                typeof(RoutedEventHandler),
                typeof(CreatePage));

        public event RoutedEventHandler CreateFromEmptyClick
        {
            add => AddHandler(CreateFromEmptyClickEvent, value);
            remove => RemoveHandler(CreateFromEmptyClickEvent, value);
        }

        public CreatePage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Hooked to MouseLeftButtonDown on the Border. Its Transparent background makes the whole
        /// area, not just the text, respond to clicks.
        /// </summary>
        private void CreateFromEmpty(object sender, MouseButtonEventArgs e)
        {
            RaiseEvent(new RoutedEventArgs(CreateFromEmptyClickEvent));
        }
    }
}
