/*
 * Shows text output in a scrolling text box, appending each write and scrolling to the newest
 * line.
 */
using System.Windows;

namespace FancyInput.Views.Windows
{
    public partial class ConsoleWindow : Window
    {
        public ConsoleWindow()
        {
            InitializeComponent();
        }

        public void WriteLine(string text)
        {
            // Uses CR LF as the line ending, then scrolls so the last output stays in view.
            OutputBox.AppendText(text + "\r\n");
            OutputBox.ScrollToEnd();
        }

        public void Write(string text)
        {
            OutputBox.AppendText(text);
            OutputBox.ScrollToEnd();
        }
    }
}
