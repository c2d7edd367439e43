/*
 * Lets the user pick the macro folder with a Windows Forms folder dialog and writes the chosen
 * path into MacroPathTextBox. It also turns a request to open the macro editor into the bubbling
 * MacroWindowOpenClick routed event, so an ancestor element can respond without this panel
 * referring to it.
 */
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;


namespace FancyInput.Views.Controls
{
    /// <summary>
    /// WorkshopPanel.xaml 的交互逻辑
    /// </summary>
    public partial class WorkshopPanel : UserControl
    {
        public WorkshopPanel()
        {
            InitializeComponent();
        }


        /// <summary>
        /// The using block disposes the dialog, and if the user cancels, the text box keeps its
        /// previous value.
        /// </summary>
        private void ChangeMacroPath(object sender, RoutedEventArgs e)
        {
            using (System.Windows.Forms.FolderBrowserDialog folderBrowserDialog = new System.Windows.Forms.FolderBrowserDialog())
            {
                folderBrowserDialog.Description = "选择宏文件夹";

                if (folderBrowserDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {

                    MacroPathTextBox.Text = folderBrowserDialog.SelectedPath;
                }
            }
        }

        /// <summary>
        /// This event bubbles, so any ancestor can attach a handler to MacroWindowOpenClick.
        /// </summary>
        public static readonly RoutedEvent MacroWindowOpenClickEvent =
    EventManager.RegisterRoutedEvent(nameof(MacroWindowOpenClick), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(WorkshopPanel));

        public event RoutedEventHandler MacroWindowOpenClick
        {
            add => AddHandler(MacroWindowOpenClickEvent, value);
            remove => RemoveHandler(MacroWindowOpenClickEvent, value);
        }
        private void OpenMacroWindow(object sender, RoutedEventArgs e)
        {
            // The panel only raises the event and does not open anything itself.
            RaiseEvent(new RoutedEventArgs(MacroWindowOpenClickEvent));
        }
    }

}
