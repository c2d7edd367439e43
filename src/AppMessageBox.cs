/*
 * Gives the MessageBox.Show overloads that take text, caption, button and icon, all funnelled into
 * the four-argument form. That form runs itself on the UI thread and chooses an owner window. It
 * then shows AppMessageBoxWindow modally and returns the Result the window recorded.
 */
using System.Linq;
using System.Windows;

namespace FancyInput
{
    /// <summary>
    /// 应用统一的标题栏样式弹窗。通过 AppMessageBoxWindow.xaml 实现，
    /// API 与 WPF 原生 MessageBox.Show() 保持一致，返回 MessageBoxResult。
    /// 说明：WPF 原生 MessageBox 的标题栏无法修改，因此用自定义窗口模拟。
    /// </summary>
    public static class AppMessageBox
    {
        /// <summary>
        /// Defaults are the "提示" caption, a single OK button and no icon; the next two overloads
        /// fill only the parameters left out.
        /// </summary>
        public static MessageBoxResult Show(string messageBoxText)
            => Show(messageBoxText, "提示", MessageBoxButton.OK, MessageBoxImage.None);

        public static MessageBoxResult Show(string messageBoxText, string caption)
            => Show(messageBoxText, caption, MessageBoxButton.OK, MessageBoxImage.None);

        public static MessageBoxResult Show(string messageBoxText, string caption,
            MessageBoxButton button)
            => Show(messageBoxText, caption, button, MessageBoxImage.None);

        public static MessageBoxResult Show(string messageBoxText, string caption,
            MessageBoxButton button, MessageBoxImage icon)
        {
            // Application.Current 为 null 时降级到系统 MessageBox（极少数早期调用场景）
            if (Application.Current == null)
                return MessageBox.Show(messageBoxText, caption, button, icon);

            // On any other thread, Invoke re-enters Show on the UI thread and blocks the caller
            // until the dialog closes and its result comes back.
            if (!Application.Current.Dispatcher.CheckAccess())
                return Application.Current.Dispatcher.Invoke(
                    () => Show(messageBoxText, caption, button, icon));

            var visibleWindows = Application.Current.Windows.OfType<Window>()
                .Where(w => w.IsVisible)
                .ToList();

            // Owner order: the active visible window first, then the visible main window, then any
            // visible window; with none, the dialog is centred on screen.
            Window? owner = Application.Current.MainWindow is { IsVisible: true } main
                ? main
                : null;
            owner = visibleWindows.FirstOrDefault(w => w.IsActive) ?? owner ?? visibleWindows.FirstOrDefault();

            var w = new AppMessageBoxWindow(messageBoxText, caption, button, icon);
            if (owner != null)
            {
                w.Owner = owner;
                w.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            else
            {
                w.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }
            // Blocks until the window closes; Result is filled either by a button click or by the
            // window's OnClosing default.
            w.ShowDialog();
            return w.Result;
        }
    }
}
