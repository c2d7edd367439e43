/*
 * Hosts the settings view and turns its about action into a bubbling AboutClick routed event that
 * enclosing elements can handle.
 */
using System.Windows;
using System.Windows.Controls;

namespace FancyInput.Views.Controls
{
    /// <summary>
    /// Interaction logic for SettingsPage.xaml
    /// </summary>
    public partial class SettingsPage : UserControl
    {
        public SettingsPage()
        {
            InitializeComponent();
        }

        // Define a custom routed event
        public static readonly RoutedEvent AboutClickEvent = EventManager.RegisterRoutedEvent(
            "AboutClick", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(SettingsPage));

        public event RoutedEventHandler AboutClick
        {
            add { AddHandler(AboutClickEvent, value); }
            remove { RemoveHandler(AboutClickEvent, value); }
        }

        /// <summary>
        /// Raised with this page as its source, so handlers on any ancestor receive it unless one
        /// of them marks it handled.
        /// </summary>
        private void About(object sender, RoutedEventArgs e)
        {
            // Raise the custom event
            RaiseEvent(new RoutedEventArgs(AboutClickEvent));
        }
    }
}
