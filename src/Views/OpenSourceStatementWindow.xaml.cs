/*
 * Shows a fixed table of third-party libraries with their repository link, license name, license
 * link and a modified flag. The constructor fills the ItemsControl once with rows from CreateRows.
 * Both hyperlink columns share one navigation handler that hands the URL to the operating system
 * shell. The close button only closes the window.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Navigation;
using System.Diagnostics;

namespace FancyInput.Views
{
    public partial class OpenSourceStatementWindow : Window
    {
        /// <summary>
        /// 构造函数
        /// 初始化组件，创建开源项目数据行集合并绑定到UI控件
        /// </summary>
        public OpenSourceStatementWindow()
        {
            // InitializeComponent must run first so that OpenSourceItemsControl exists before its
            // ItemsSource is assigned.
            InitializeComponent();
            OpenSourceItemsControl.ItemsSource = CreateRows();
        }

        /// <summary>
        /// 开源项目数据行内部类
        /// </summary>
        private sealed class OpenSourceRow
        {
            /// <summary>
            /// 获取或设置项目名称
            /// </summary>
            public string Name { get; set; }
            /// <summary>
            /// 获取或设置代码仓库链接
            /// </summary>
            public string RepoUrl { get; set; }
            /// <summary>
            /// 获取或设置开源协议名称
            /// </summary>
            public string License { get; set; }
            /// <summary>
            /// 获取或设置开源协议链接
            /// </summary>
            public string LicenseUrl { get; set; }
            /// <summary>
            /// 获取或设置是否被修改
            /// </summary>
            public string IsModified { get; set; }

            /// <summary>
            /// 构造函数
            /// </summary>
            /// <param name="name">项目名称</param>
            /// <param name="repoUrl">代码仓库链接</param>
            /// <param name="license">开源协议</param>
            /// <param name="licenseUrl">协议链接</param>
            /// <param name="isModified">是否被修改</param>
            public OpenSourceRow(string name, string repoUrl, string license, string licenseUrl, string isModified)
            {
                // Values are stored as given. IsModified is a display string rather than a bool,
                // so the XAML column shows the text directly.
                Name = name;
                RepoUrl = repoUrl;
                License = license;
                LicenseUrl = licenseUrl;
                IsModified = isModified;
            }
        }

        /// <summary>
        /// 创建开源项目数据行集合
        /// </summary>
        /// <returns>包含开源项目信息的列表</returns>
        private static List<OpenSourceRow> CreateRows()
        {
            // The rows have no change notification and the list is not observable. Edits made
            // after binding would not refresh the view, so the table is built complete here, and
            // this order is the display order.
            return new List<OpenSourceRow>
            {
                new OpenSourceRow("Hardcodet.NotifyIcon.Wpf","https://github.com/hardcodet/wpf-notifyicon","MIT","https://licenses.nuget.org/MIT","否"),
                new OpenSourceRow("MouseKeyHook","https://github.com/gmamaladze/globalmousekeyhook","MIT","https://github.com/gmamaladze/globalmousekeyhook/blob/vNext/LICENSE.txt","否"),
                new OpenSourceRow("SDL3-CS","https://github.com/edwardgushchin/SDL3-CS","Zlib","https://github.com/edwardgushchin/SDL3-CS/blob/main/LICENSE","否"),
                new OpenSourceRow("SDL3-CS.Native","https://github.com/edwardgushchin/SDL3-CS","Zlib","https://www.nuget.org/packages/SDL3-CS.Native/3.3.7/License","否"),
                new OpenSourceRow("SharpDX.XInput","https://github.com/sharpdx/SharpDX","MIT","https://github.com/sharpdx/SharpDX/blob/master/LICENSE","否"),
                new OpenSourceRow("WpfAnimatedGif","https://github.com/XamlAnimatedGif/WpfAnimatedGif","Apache-2.0","https://licenses.nuget.org/Apache-2.0","否"),
            };
        }

        /// <summary>
        /// 超链接导航请求处理方法
        /// 当用户点击超链接时，使用默认浏览器打开目标URL
        /// </summary>
        /// <param name="sender">触发事件的对象</param>
        /// <param name="e">导航事件参数，包含目标URL信息</param>
        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            try
            {
                // UseShellExecute is needed on .NET so that the URL is opened by the shell in the
                // default browser rather than started as an executable path.
                Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
                // The event is marked handled only after a successful start. On failure the
                // exception message goes to AppMessageBox.Show, and the event stays unhandled.
                e.Handled = true;
            }
            catch (Exception ex)
            {
                AppMessageBox.Show($"无法打开链接: {ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// 关闭按钮点击事件处理方法
        /// 点击关闭按钮时，关闭当前窗口
        /// </summary>
        /// <param name="sender">触发事件的对象</param>
        /// <param name="e">路由事件参数</param>
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
