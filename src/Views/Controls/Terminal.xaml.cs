/*
 * Shows a TerminalViewModel's commands in a scrolling list, keeping the view pinned to the bottom
 * and keyboard focus in the newest command's editable text box. New commands and output updates
 * both queue a deferred scroll on the dispatcher. Ctrl plus the mouse wheel changes the view
 * model's font size, and Ctrl+Delete asks the current command to cancel.
 */
using FancyInput.ViewModels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using TerminalCommand = FancyInput.ViewModels.TerminalCommandViewModel;

namespace FancyInput.Views.Controls
{
    /// <summary>
    /// Interaction logic for Terminal.xaml
    /// </summary>
    public partial class Terminal : UserControl
    {
        /// <summary>
        /// The constructor sets DataContext and subscribes to this instance; assigning a different
        /// view model afterwards leaves both still pointing at the original one.
        /// </summary>
        public TerminalViewModel ViewModel { get; set; } = new TerminalViewModel();

        public Terminal()
        {
            InitializeComponent();

            DataContext = ViewModel;

            // Subscribe to the Commands collection's CollectionChanged event
            ViewModel.Commands.CollectionChanged += Commands_CollectionChanged;
            ViewModel.StdOutErrUpdated += ViewModel_StdOutErrUpdated;
        }

        private void ViewModel_StdOutErrUpdated(TerminalCommand command)
        {
            // Queued at ApplicationIdle so that the scroll runs after pending layout work, when
            // the scroll extent already includes the new output.
            Dispatcher.BeginInvoke(new Action(() => { TerminalScroller.ScrollToEnd(); }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        }

        private void TerminalScroller_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // The equality test means Ctrl alone; with Shift or Alt also held, the wheel scrolls
            // normally.
            if (Keyboard.Modifiers == ModifierKeys.Control)
            {
                if (e.Delta > 0)
                {
                    // Each wheel notch changes the size by 1 whatever the delta's size, and the
                    // size never drops below 1.
                    ViewModel.FontSize += 1;
                }
                else if (e.Delta < 0 && ViewModel.FontSize > 1)
                {
                    ViewModel.FontSize -= 1;
                }
                // Marking the event handled keeps the ScrollViewer from also scrolling while
                // zooming.
                e.Handled = true;
            }
        }
        private void TerminalScroller_Loaded(object sender, RoutedEventArgs e)
        {
            Dispatcher.BeginInvoke(new Action(FocusAndScrollToLastCommand), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        }

        private void Commands_CollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Add)
            {
                // Only additions refocus; the item container for the new command is generated
                // during layout, so the search is deferred until the dispatcher is idle.
                Dispatcher.BeginInvoke(new Action(FocusAndScrollToLastCommand), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            }
        }
        private void FocusAndScrollToLastCommand()
        {
            if (ViewModel.Commands.Count == 0)
            {
                return;
            }

            int lastIndex = ViewModel.Commands.Count - 1;
            // This is null when no container exists yet for that index; focusing is then skipped,
            // but the scroll still runs.
            DependencyObject container = CommandItemsControl.ItemContainerGenerator.ContainerFromIndex(lastIndex);

            if (container is not null)
            {
                // Find the TextBox and focus on it
                TextBox? userInputTextBox = FindEditableTextBox(container);
                if (userInputTextBox is not null)
                {
                    userInputTextBox.Focus();
                    Keyboard.Focus(userInputTextBox);
                }
            }

            // Scroll to the end (bottom) of the ScrollViewer
            TerminalScroller.ScrollToEnd();
        }

        /// <summary>
        /// Searches the visual tree depth-first and returns the first TextBox that is not
        /// read-only, skipping any read-only text boxes in the same item.
        /// </summary>
        private static TextBox? FindEditableTextBox(DependencyObject parent)
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(parent, i);

                if (child is TextBox textBox && !textBox.IsReadOnly)
                {
                    return textBox;
                }

                TextBox? foundTextBox = FindEditableTextBox(child);
                if (foundTextBox is not null)
                {
                    return foundTextBox;
                }
            }

            return null;
        }

        private void TerminalScroller_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Clicking anywhere in the terminal returns focus to the newest command's input.
            FocusAndScrollToLastCommand();
        }

        private void TerminalScroller_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Matches Ctrl alone with Delete; the key event is not marked handled, so it still
            // reaches the focused control.
            if(e.KeyboardDevice.Modifiers == ModifierKeys.Control && e.Key == Key.Delete)
            {
                ViewModel.CurrentCommandViewModel?.CancelCommand();
            }
        }
    }
}
