/*
 * Attaches RawInputParser.WndDragProc to a WPF window's native message hook and detaches it again,
 * swallowing every exception so callers need no error handling.
 */
using System.Windows;
using System.Windows.Interop;
using FancyInput.Models;

namespace FancyInput
{
    /// <summary>
    /// 窗口拖动辅助：为窗口注册/移除 Raw Input 拖动消息钩子
    /// </summary>
    public static class WindowHelper
    {
        /// <summary>
        /// 为窗口 HwndSource 注册拖动消息处理
        /// </summary>
        public static void TryAddRawInputHook(Window window)
        {
            try
            {
                // The handle is read at call time, so the hook can only attach once the window has
                // a native handle; when no HwndSource is found the ?. turns the call into a no-op.
                var source = HwndSource.FromHwnd(new WindowInteropHelper(window).Handle);
                source?.AddHook(RawInputParser.WndDragProc);
            }
            catch { }
        }

        /// <summary>
        /// 移除钩子
        /// </summary>
        public static void TryRemoveRawInputHook(Window window)
        {
            try
            {
                var source = HwndSource.FromHwnd(new WindowInteropHelper(window).Handle);
                // The same static method group is passed as to AddHook, so this detaches the
                // handler that TryAddRawInputHook attached to this window.
                source?.RemoveHook(RawInputParser.WndDragProc);
            }
            catch { }
        }
    }
}
