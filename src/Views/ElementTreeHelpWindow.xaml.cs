/*
 * Help window that fills its text block with the running assembly's version when constructed.
 */
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;

namespace FancyInput.Views
{
    /// <summary>
    /// ElementTreeHelpWindow.xaml 的交互逻辑
    /// </summary>
    public partial class ElementTreeHelpWindow : Window
    {
        public ElementTreeHelpWindow()
        {
            InitializeComponent();
            // The version comes from the executing assembly's metadata, not from any value passed
            // in.
            VersionTextBlock.Text = $"当前版本: {Assembly.GetExecutingAssembly().GetName().Version}";
        }
    }
}
