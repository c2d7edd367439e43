/*
 * Code-behind for an 800x600 window holding one empty Image named MainImage. It only loads the
 * XAML.
 */
using System.Windows;

namespace FancyInput.Views
{
    /// <summary>
    /// 测试窗口类
    /// 用于显示图像
    /// </summary>
    public partial class TestWindow : Window
    {
        public TestWindow()
        {
            InitializeComponent();
        }
    }
}
