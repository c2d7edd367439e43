/*
 * Hosts a MacroWindowViewModel that lists macros and edits the selected macro's selected track.
 * Log messages from the view model are marshalled to the UI thread and written to the output tab,
 * which is brought forward each time. The record button toggles recording on the selected track
 * and empties the track when recording starts. A raw input hook is added on load; on close it is
 * removed, the log handler detached and any recording stopped, while the view model, which the
 * main window keeps, lives on, so its macros stay listed and enabled ones keep listening. Two
 * converters turn IsRecording into the record button's colour and label.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using FancyInput.ViewModels;
using FancyInput.Views.Controls;

namespace FancyInput.Views
{
    public partial class MacroWindow : Window
    {
        public MacroWindowViewModel MacroWindowViewModel { get; set; }

        public MacroWindow(MacroWindowViewModel macroWindowViewModel)
        {
            InitializeComponent();
            MacroWindowViewModel = macroWindowViewModel;
            // The handler is subscribed before the window shows, so messages raised during setup
            // also reach the output panel.
            MacroWindowViewModel.LogEvent += StdOutHandler;
            DataContext = MacroWindowViewModel;
        }

        private void StdOutHandler(MacroViewModel macro, string msg, OutputLevel level)
        {
            // Invoke runs the write on the UI thread and blocks the logging thread until it is
            // done. Index 1 is the output tab, so each message brings that tab into view.
            Application.Current.Dispatcher.Invoke(() =>
            {
                TerminalTabControl.SelectedIndex = 1;
                OutputTerminal.Write(msg, level);
            });
        }

        private void DeleteMacro(object sender, RoutedEventArgs e)
        {
            // The button lives in the list's item template, so its DataContext is the macro of
            // that row. The macro is disposed before it leaves the collection.
            IconButton iconButton = (IconButton)sender;
            MacroViewModel macro = (MacroViewModel)iconButton.DataContext;
            macro.Dispose();
            MacroWindowViewModel.Macros.Remove(macro);
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            WindowHelper.TryAddRawInputHook(this);
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            MacroWindowViewModel.LogEvent -= StdOutHandler;
            // The macros outlive the window, so a recording left running is stopped here.
            foreach (var macro in MacroWindowViewModel.Macros)
                foreach (var track in new[] { macro.PreMacroTrack, macro.OnMacroTrack, macro.PostMacroTrack })
                    if (track.IsRecording) track.IsRecording = false;
            WindowHelper.TryRemoveRawInputHook(this);
        }

        private void EditGrid_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // The actions area is the edit grid's width minus 130, but never less than 100: a
            // width of 600 gives 470, and 200 gives 100.
            MacroWindowViewModel.ActionsWidth =  Math.Max(EditGrid.ActualWidth - 130, 100);
        }

        /// <summary>
        /// Clears the previously selected track's action selection so only the newly chosen track
        /// keeps one. It does nothing when no macro is selected.
        /// </summary>
        private void ChangeTrack(object sender, RoutedEventArgs e)
        {
            if (MacroWindowViewModel.SelectedMacro == null) return;
            var track = (MacroTrackViewModel)((MacroTrack)sender).DataContext;
            if (MacroWindowViewModel.SelectedMacro.SelectedTrack != null)
            {
                MacroWindowViewModel.SelectedMacro.SelectedTrack.SelectedAction = null;
            }
            MacroWindowViewModel.SelectedMacro.SelectedTrack = track;
        }

        private void ClearActions(object sender, RoutedEventArgs e)
        {
            if (MacroWindowViewModel.SelectedMacro?.SelectedTrack == null) return;
            var track = MacroWindowViewModel.SelectedMacro.SelectedTrack;
            // The selection is cleared before the list, so it never points at an action that is no
            // longer in the track.
            track.SelectedAction = null;
            track.MacroActions.Clear();
        }

        private void RecordActions(object sender, RoutedEventArgs e)
        {
            if (MacroWindowViewModel.SelectedMacro?.SelectedTrack == null) return;
            var track = MacroWindowViewModel.SelectedMacro.SelectedTrack;
            // Starting a recording empties the track first, and its selection with it; stopping it
            // keeps what was recorded. Both paths reset RecordStartIdx to 0.
            if (!track.IsRecording)
            {
                track.SelectedAction = null;
                track.MacroActions.Clear();
            }
            // Clearing focus means later key presses are not delivered to the button that was just
            // clicked.
            Keyboard.ClearFocus();
            track.RecordStartIdx = 0;
            track.IsRecording = !track.IsRecording;
        }
    }

    /// <summary>
    /// One-way converter: true gives a red brush, while false, null or any non-bool gives the other
    /// brush. ConvertBack throws, so the binding must stay one-way.
    /// </summary>
    public class RecordBackgroundConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is bool isRecording && isRecording)
            {
                return new SolidColorBrush(System.Windows.Media.Color.FromArgb(230, 255, 0, 0)); // Red
            }

            return new SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 101, 31, 101));
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }

    /// <summary>
    /// One-way converter that returns the in-progress label for true and the re-record label for
    /// anything else. ConvertBack throws, so the binding must stay one-way.
    /// </summary>
    public class RecordTextConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is bool isRecording && isRecording)
            {
                return "录制中...";
            }

            return "重新录制";
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
