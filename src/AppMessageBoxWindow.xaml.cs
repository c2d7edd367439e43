/*
 * A borderless dialog that works like a system message box. The constructor sets caption and
 * message, picks the icon and shows the copy button only for error icons. It fills the three
 * button slots from the right for the chosen button set, and each slot's Tag holds its result. A
 * click stores that result, while closing without a click gets a default for the button set in
 * OnClosing. The copy button writes the message to the clipboard through direct Win32 calls and
 * changes its own label to show success or failure.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Clipboard = System.Windows.Clipboard;

namespace FancyInput
{
    public partial class AppMessageBoxWindow : Window
    {
        /// <summary>
        /// Clipboard format handed to SetClipboardData; the buffer written for it is UTF-16 with a
        /// two-byte terminator.
        /// </summary>
        private const uint CfUnicodeText = 13;
        private const uint GmemMoveable = 0x0002;

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool OpenClipboard(IntPtr hWndNewOwner);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool CloseClipboard();

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool EmptyClipboard();

        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr SetClipboardData(uint uFormat, IntPtr hMem);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr GlobalAlloc(uint uFlags, nuint dwBytes);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr GlobalLock(IntPtr hMem);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GlobalUnlock(IntPtr hMem);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr GlobalFree(IntPtr hMem);

        /// <summary>
        /// Stays None until a click or OnClosing sets it; AppMessageBox.Show returns it after
        /// ShowDialog.
        /// </summary>
        public MessageBoxResult Result { get; private set; }

        private readonly MessageBoxButton _buttons;
        private readonly string _message;
        private readonly bool _isErrorDetails;
        /// <summary>
        /// Set only by a tagged button click, so OnClosing knows whether to fill in a default
        /// result.
        /// </summary>
        private bool _hasExplicitResult;

        public AppMessageBoxWindow(string message, string caption,
            MessageBoxButton buttons, MessageBoxImage icon)
        {
            // Must run first, because every named element used below is created here.
            InitializeComponent();
            _buttons = buttons;
            _message = message;
            _isErrorDetails = icon == MessageBoxImage.Error || icon == MessageBoxImage.Stop || icon == MessageBoxImage.Hand;

            // A blank or whitespace caption falls back to "提示"; CaptionText repeats the title
            // because WindowStyle None hides the native title bar.
            Title = string.IsNullOrWhiteSpace(caption) ? "提示" : caption;
            CaptionText.Text = Title;
            MessageText.Text = message;

            ApplyIcon(icon);
            ConfigureMessagePanel();
            BuildButtons(buttons);
        }

        private void ConfigureMessagePanel()
        {
            CopyDetailsBottomButton.Visibility = _isErrorDetails
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        /// <summary>
        /// Icon values are grouped as the enum aliases are, each group getting a circle colour and
        /// glyph; None and anything unmatched fall through to the last colour with "i".
        /// </summary>
        private void ApplyIcon(MessageBoxImage icon)
        {
            if (icon == MessageBoxImage.Error || icon == MessageBoxImage.Stop || icon == MessageBoxImage.Hand)
            {
                IconCircle.Background = new SolidColorBrush(Color.FromRgb(0xC6, 0x4A, 0x42));
                IconGlyph.Text = "x";
                return;
            }

            if (icon == MessageBoxImage.Warning || icon == MessageBoxImage.Exclamation)
            {
                IconCircle.Background = new SolidColorBrush(Color.FromRgb(0xE0, 0x99, 0x3A));
                IconGlyph.Text = "!";
                return;
            }

            if (icon == MessageBoxImage.Information || icon == MessageBoxImage.Asterisk)
            {
                IconCircle.Background = new SolidColorBrush(Color.FromRgb(0x4E, 0x8D, 0xD8));
                IconGlyph.Text = "i";
                return;
            }

            if (icon == MessageBoxImage.Question)
            {
                IconCircle.Background = new SolidColorBrush(Color.FromRgb(0x65, 0x1F, 0x65));
                IconGlyph.Text = "?";
                return;
            }

            IconCircle.Background = new SolidColorBrush(Color.FromRgb(0x7A, 0x82, 0x8C));
            IconGlyph.Text = "i";
        }

        /// <summary>
        /// All three slots are reset first, then filled from the right, so the default button is
        /// always Button3. YesNo sets no cancel button, so Esc does nothing and closing by other
        /// means gives No. An unknown value leaves no buttons at all.
        /// </summary>
        private void BuildButtons(MessageBoxButton buttons)
        {
            ShowButton(Button1, Visibility.Collapsed, string.Empty, MessageBoxResult.None);
            ShowButton(Button2, Visibility.Collapsed, string.Empty, MessageBoxResult.None);
            ShowButton(Button3, Visibility.Collapsed, string.Empty, MessageBoxResult.None);

            switch (buttons)
            {
                case MessageBoxButton.OK:
                    ShowButton(Button3, Visibility.Visible, "确定", MessageBoxResult.OK);
                    Button3.IsDefault = true;
                    Button3.IsCancel = true;
                    break;
                case MessageBoxButton.OKCancel:
                    ShowButton(Button2, Visibility.Visible, "取消", MessageBoxResult.Cancel);
                    ShowButton(Button3, Visibility.Visible, "确定", MessageBoxResult.OK);
                    Button3.IsDefault = true;
                    Button2.IsCancel = true;
                    break;
                case MessageBoxButton.YesNo:
                    ShowButton(Button2, Visibility.Visible, "否", MessageBoxResult.No);
                    ShowButton(Button3, Visibility.Visible, "是", MessageBoxResult.Yes);
                    Button3.IsDefault = true;
                    break;
                case MessageBoxButton.YesNoCancel:
                    ShowButton(Button1, Visibility.Visible, "取消", MessageBoxResult.Cancel);
                    ShowButton(Button2, Visibility.Visible, "否", MessageBoxResult.No);
                    ShowButton(Button3, Visibility.Visible, "是", MessageBoxResult.Yes);
                    Button3.IsDefault = true;
                    Button1.IsCancel = true;
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Clears IsDefault and IsCancel every time; BuildButtons sets them again after this call.
        /// </summary>
        private static void ShowButton(Button button, Visibility visibility, string text,
            MessageBoxResult result)
        {
            button.Visibility = visibility;
            button.Content = text;
            button.Tag = result;
            button.IsDefault = false;
            button.IsCancel = false;
        }

        /// <summary>
        /// A button with no MessageBoxResult tag closes the dialog without marking a result, so
        /// OnClosing still supplies the default.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is MessageBoxResult r)
            {
                Result = r;
                _hasExplicitResult = true;
            }
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// The label changes but the button stays enabled, so another click tries the copy again.
        /// </summary>
        private void CopyDetailsButton_Click(object sender, RoutedEventArgs e)
        {
            if (TrySetClipboardTextWin32(_message))
            {
                CopyDetailsBottomButton.Content = "已复制";
                return;
            }

            CopyDetailsBottomButton.Content = "复制失败";
        }

        /// <summary>
        /// Tries at most twice: a failed OpenClipboard waits 20 ms, and any later failure retries
        /// at once. The finally closes the clipboard on every attempt that opened it, including
        /// continue and return.
        /// </summary>
        private static bool TrySetClipboardTextWin32(string text)
        {
            for (int attempt = 0; attempt < 2; attempt++)
            {
                if (!OpenClipboard(IntPtr.Zero))
                {
                    Thread.Sleep(20);
                    continue;
                }

                try
                {
                    if (!EmptyClipboard())
                        continue;

                    // Two bytes per UTF-16 char plus a two-byte terminator, e.g. "abc" needs (3 +
                    // 1) * 2 = 8 bytes.
                    int bytes = (text.Length + 1) * 2;
                    IntPtr hMem = GlobalAlloc(GmemMoveable, (nuint)bytes);
                    if (hMem == IntPtr.Zero)
                        continue;

                    IntPtr ptr = GlobalLock(hMem);
                    if (ptr == IntPtr.Zero)
                    {
                        GlobalFree(hMem);
                        continue;
                    }

                    try
                    {
                        // Copies text.Length chars, then writes a zero Int16 at byte offset Length
                        // * 2, the last two bytes of the buffer.
                        Marshal.Copy(text.ToCharArray(), 0, ptr, text.Length);
                        Marshal.WriteInt16(ptr, text.Length * 2, 0);
                    }
                    finally
                    {
                        GlobalUnlock(hMem);
                    }

                    // On failure the block is still ours and is freed here before retrying.
                    IntPtr result = SetClipboardData(CfUnicodeText, hMem);
                    if (result == IntPtr.Zero)
                    {
                        GlobalFree(hMem);
                        continue;
                    }

                    // 成功后由系统接管 hMem，不可再手动释放
                    return true;
                }
                finally
                {
                    CloseClipboard();
                }
            }

            return false;
        }

        /// <summary>
        /// With no explicit click, a result is chosen per button set: OK gives OK, OKCancel and
        /// YesNoCancel give Cancel, YesNo gives No, and anything else gives None.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            if (!_hasExplicitResult)
            {
                switch (_buttons)
                {
                    case MessageBoxButton.OK:
                        Result = MessageBoxResult.OK;
                        break;
                    case MessageBoxButton.OKCancel:
                        Result = MessageBoxResult.Cancel;
                        break;
                    case MessageBoxButton.YesNo:
                        Result = MessageBoxResult.No;
                        break;
                    case MessageBoxButton.YesNoCancel:
                        Result = MessageBoxResult.Cancel;
                        break;
                    default:
                        Result = MessageBoxResult.None;
                        break;
                }
            }
            base.OnClosing(e);
        }
    }
}
