/*
 * Routed event arguments for moving one loaded overlay up or down in the Manage page's list; Index
 * is that overlay's position.
 */
using System.Windows;

namespace FancyInput.Views.Controls
{
    public class ElementMoveActionEventArgs : RoutedEventArgs
    {
        public int Index { get; }

        public ElementMoveActionEventArgs(RoutedEvent routedEvent, int index) : base(routedEvent)
        {
            Index = index;
        }
    }
}
