/*
 * Displays the version, date and contact text that the caller passes in, copying each value into
 * its control as it is set, and opens the contact as a mailto link. The update-check and
 * update-history buttons only raise events for the owner to handle. The support and notice buttons
 * open modal child windows owned by this one.
 */
using System;
using System.Diagnostics;
using System.Windows;

namespace FancyInput.Views
{
    public partial class AboutWindow : Window
    {
        /// <summary>
        /// Each setter writes straight into its named control, so it can only run after
        /// InitializeComponent has created those controls.
        /// </summary>
        public string Version
        {
            get => _version;
            set
            {
                _version = value;
                VersionLabel.Content = _version;
            }
        }

        public string Date
        {
            get => _date;
            set
            {
                _date = value;
                DateLabel.Content = _date;
            }
        }

        public string Mail
        {
            get => _mail;
            set
            {
                _mail = value;
                MailButton.Content = _mail;
            }
        }

        public event Action? CheckUpdateRequested;
        public event Action? UpdateTimelineRequested;

        private string _version = "1.0.0";
        private string _date = "2026-2-11";
        private string _mail = "contact@support.example";

        public AboutWindow(string version, string date, string mail)
        {
            // Must come before the three assignments below, since their setters touch
            // VersionLabel, DateLabel and MailButton, which are null until this call.
            InitializeComponent();
            Version = version;
            Date = date;
            Mail = mail;

        }

        private void MailButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // UseShellExecute lets the shell open the mailto URI with its registered mail
                // handler; without it the URI would be treated as an executable path.
                var psi = new ProcessStartInfo
                {
                    FileName = $"mailto:{Mail}",
                    UseShellExecute = true
                };
                Process.Start(psi);
            }
            catch (Exception ex)
            {
                // If no handler is registered or the start fails, the exception's message is shown
                // instead of letting it escape the click handler.
                AppMessageBox.Show($"无法打开邮件客户端: {ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void CheckUpdateButton_Click(object sender, RoutedEventArgs e)
        {
            // With no subscriber the null-conditional invoke skips the call, so the click does
            // nothing.
            CheckUpdateRequested?.Invoke();
        }

        private void UpdateTimelineButton_Click(object sender, RoutedEventArgs e)
        {
            UpdateTimelineRequested?.Invoke();
        }

        private void SupportButton_Click(object sender, RoutedEventArgs e)
        {
            // Owner plus CenterOwner places the child over this window, and ShowDialog blocks here
            // until it is closed.
            var qrWindow = new QRCodeWindow
            {
                Owner = this,
                WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner
            };
            qrWindow.ShowDialog();
        }

        private void LicenseButton_Click(object sender, RoutedEventArgs e)
        {
            var licenseWindow = new OpenSourceStatementWindow
            {
                Owner = this,
                WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner
            };
            licenseWindow.ShowDialog();
        }
    }
}
