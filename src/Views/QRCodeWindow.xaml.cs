/*
 * Code-behind for a fixed-size dialog whose XAML holds one empty grid. It only loads that layout
 * and sets no image or other content from code.
 */
using System.Windows;

namespace FancyInput.Views
{
    /// <summary>
    /// 二维码窗口
    /// 用于显示二维码
    /// </summary>
    public partial class QRCodeWindow : Window
    {
        /// <summary>
        /// 构造函数
        /// 初始化二维码窗口组件
        /// </summary>
        public QRCodeWindow()
        {
            InitializeComponent();
        }
    }
}
