/*
 * One dialog layout is reshaped for three outcomes of an update check: a newer version is
 * available, the current version is the latest, or the check failed. The constructor stores the
 * mode and calls Configure once. Configure sets the texts and dot color and decides whether the
 * notes card, error card, ignore checkbox and secondary button are shown. For an available update,
 * the body is split into numbered items when it has item markers, and otherwise falls back to one
 * formatted text block. After closing, the caller reads Action, DialogResult and
 * IgnoreThisVersionOnLaunch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace FancyInput.Views
{
    /// <summary>
    /// 更新检查的结果：有新版本、已是最新，或检查失败。
    /// </summary>
    public enum UpdatePromptMode
    {
        Available,
        Latest,
        Error,
    }

    /// <summary>
    /// 用户的选择；以其他方式关闭窗口时保持默认的 Close。
    /// </summary>
    public enum UpdatePromptAction
    {
        Close,
        Download,
    }

    public partial class UpdatePromptWindow : Window
    {
        /// <summary>
        /// Read-only row for the notes list. Number holds the captured digits as text, and the XAML
        /// template appends the period.
        /// </summary>
        private sealed class UpdateNoteItem
        {
            public string Number { get; }
            public string Content { get; }

            public UpdateNoteItem(string number, string content)
            {
                Number = number;
                Content = content;
            }
        }

        /// <summary>
        /// The mode is kept so that the primary button can choose between download and close after
        /// Configure has run.
        /// </summary>
        private readonly UpdatePromptMode _mode;

        /// <summary>
        /// Set only by the two button handlers. Closing the window another way leaves Action at its
        /// default.
        /// </summary>
        public UpdatePromptAction Action { get; private set; }

        /// <summary>
        /// True only when the checkbox was shown and ticked. It is shown only in Available mode
        /// with canIgnoreOnLaunch, and a null IsChecked counts as false.
        /// </summary>
        public bool IgnoreThisVersionOnLaunch =>
            IgnoreVersionCheckBox.Visibility == Visibility.Visible && IgnoreVersionCheckBox.IsChecked == true;

        public UpdatePromptWindow(
            UpdatePromptMode mode,
            string currentVersion,
            string latestVersion,
            string bodyText,
            bool canIgnoreOnLaunch)
        {
            InitializeComponent();
            _mode = mode;
            Configure(mode, currentVersion, latestVersion, bodyText, canIgnoreOnLaunch);
        }

        private void Configure(
            UpdatePromptMode mode,
            string currentVersion,
            string latestVersion,
            string bodyText,
            bool canIgnoreOnLaunch)
        {
            CurrentVersionText.Text = "当前版本: " + currentVersion;
            LatestVersionText.Text = "最新版本: " + latestVersion;

            if (mode == UpdatePromptMode.Available)
            {
                Title = "发现新版本";
                TitleText.Text = "发现新版本";
                SubTitleText.Text = "以下为新版本功能。";
                NotesTitleText.Text = "新版本功能";
                // Numbered parsing is tried first. An empty result means the body had no item
                // markers or only empty items, and the whole body is then shown as formatted text.
                var noteItems = ParseUpdateNoteItems(bodyText);
                if (noteItems.Count > 0)
                {
                    UpdateItemsControl.ItemsSource = noteItems;
                    UpdateItemsControl.Visibility = Visibility.Visible;
                    UpdateInfoText.Visibility = Visibility.Collapsed;
                }
                else
                {
                    UpdateItemsControl.ItemsSource = null;
                    UpdateItemsControl.Visibility = Visibility.Collapsed;
                    UpdateInfoText.Visibility = Visibility.Visible;
                    UpdateInfoText.Text = FormatUpdateNotes(bodyText);
                }
                NotesCard.Visibility = Visibility.Visible;
                ErrorCard.Visibility = Visibility.Collapsed;
                IgnoreVersionCheckBox.Visibility = canIgnoreOnLaunch ? Visibility.Visible : Visibility.Collapsed;

                SecondaryButton.Visibility = Visibility.Visible;
                PrimaryButton.Content = "立即下载";
                SecondaryButton.Content = "稍后";
                ModeDot.Background = new SolidColorBrush(Color.FromRgb(101, 31, 101));
                return;
            }

            // Latest and failure modes share this reset. It hides everything specific to release
            // notes and leaves a single primary button.
            IgnoreVersionCheckBox.Visibility = Visibility.Collapsed;
            NotesCard.Visibility = Visibility.Collapsed;
            SecondaryButton.Visibility = Visibility.Collapsed;
            UpdateItemsControl.ItemsSource = null;
            UpdateItemsControl.Visibility = Visibility.Collapsed;
            UpdateInfoText.Visibility = Visibility.Collapsed;

            if (mode == UpdatePromptMode.Latest)
            {
                Title = "检查更新";
                TitleText.Text = "已是最新版本";
                SubTitleText.Text = "当前版本已是可用的最新版本。";
                ErrorCard.Visibility = Visibility.Collapsed;
                PrimaryButton.Content = "我知道了";
                ModeDot.Background = new SolidColorBrush(Color.FromRgb(41, 132, 90));
                return;
            }

            // Any mode other than Available or Latest falls through to this failure layout, where
            // bodyText is shown unchanged as the error message.
            Title = "检查更新失败";
            TitleText.Text = "检查更新失败";
            SubTitleText.Text = "网络或服务器异常，暂时无法获取版本信息。";
            ErrorCard.Visibility = Visibility.Visible;
            ErrorText.Text = bodyText;
            PrimaryButton.Content = "关闭";
            ModeDot.Background = new SolidColorBrush(Color.FromRgb(180, 64, 64));
        }

        private static string FormatUpdateNotes(string bodyText)
        {
            if (string.IsNullOrWhiteSpace(bodyText))
            {
                return "暂无详细更新说明。";
            }

            // Line endings are unified, and every line break together with its surrounding
            // whitespace collapses to one space, so numbering split across lines still matches.
            string normalized = bodyText.Trim().Replace("\r\n", "\n").Replace('\r', '\n');
            // 将纯换行改成空格
            normalized = Regex.Replace(normalized, @"\s*\n\s*", " ").Trim();
            // An item marker is digits followed by a period or 、 that is not itself followed by a
            // digit, so 1.2 inside a version string is not split. For example, "1. Fix crash 2.
            // Add theme" gives two markers.
            Regex itemRegex = new Regex(@"\d+[\.、](?!\d)\s*");
            var matches = itemRegex.Matches(normalized);
            // A single marker does not count as a list; with fewer than two the text is split on
            // semicolons instead. Each item runs from its marker to the next marker, so the number
            // stays in the text, and items are joined with a blank line.
            if (matches.Count >= 2)
            {
                var lines = new List<string>(matches.Count);
                for (int i = 0; i < matches.Count; i++)
                {
                    int start = matches[i].Index;
                    int end = i + 1 < matches.Count ? matches[i + 1].Index : normalized.Length;
                    string item = normalized.Substring(start, end - start).Trim();
                    if (!string.IsNullOrWhiteSpace(item))
                    {
                        lines.Add(item);
                    }
                }

                return string.Join("\n\n", lines);
            }

            // Without a list, a line break follows each ASCII or full-width semicolon, so "a; b"
            // becomes "a;" and "b" on separate lines.
            return Regex.Replace(normalized, @"([；;])\s*", "$1\n").Trim();
        }

        private static List<UpdateNoteItem> ParseUpdateNoteItems(string bodyText)
        {
            var result = new List<UpdateNoteItem>();
            if (string.IsNullOrWhiteSpace(bodyText))
            {
                return result;
            }

            string normalized = bodyText.Trim().Replace("\r\n", "\n").Replace('\r', '\n');
            normalized = Regex.Replace(normalized, @"\s*\n\s*", " ").Trim();
            // Uses the same normalization and marker rule as FormatUpdateNotes, but one marker is
            // enough here, and the number is captured in its own group.
            Regex itemRegex = new Regex(@"(?<num>\d+)[\.、](?!\d)\s*");
            var matches = itemRegex.Matches(normalized);
            if (matches.Count == 0)
            {
                return result;
            }

            for (int i = 0; i < matches.Count; i++)
            {
                // Content starts after the marker, so the number is stripped from the text. For
                // example, "1. Fix crash 2. Add theme" yields (1, Fix crash) and (2, Add theme).
                // Text before the first marker is dropped, and markers with nothing after them are
                // skipped.
                int start = matches[i].Index + matches[i].Length;
                int end = i + 1 < matches.Count ? matches[i + 1].Index : normalized.Length;
                string content = normalized.Substring(start, end - start).Trim();
                if (string.IsNullOrWhiteSpace(content))
                {
                    continue;
                }

                result.Add(new UpdateNoteItem(matches[i].Groups["num"].Value, content));
            }

            return result;
        }

        private void PrimaryButton_Click(object sender, RoutedEventArgs e)
        {
            // Only Available mode maps the primary button to Download. In Latest and failure modes
            // it closes with DialogResult true.
            Action = _mode == UpdatePromptMode.Available ? UpdatePromptAction.Download : UpdatePromptAction.Close;
            DialogResult = true;
            Close();
        }

        private void SecondaryButton_Click(object sender, RoutedEventArgs e)
        {
            // Closes with DialogResult false. This button is visible only in Available mode.
            Action = UpdatePromptAction.Close;
            DialogResult = false;
            Close();
        }
    }
}
