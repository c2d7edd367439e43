/*
 * Fills the version-history window from the caller's version text, date and timeline entries,
 * binding the entries to the item list and showing one entry's update notes in the feature panel.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace FancyInput.Views {
    public partial class UpdateTimelineWindow : Window {
        public UpdateTimelineWindow(string currentVersion, string date,
            IReadOnlyList<VersionTimelineEntry>? timelineEntries) {
            InitializeComponent();

            CurrentVersionLine.Text = $"当前版本: {currentVersion}    发布时间: {date}";
            FeatureTitle.Text = $"{currentVersion} 版本特点";
            FeatureSubTitle.Text = "这里展示当前版本的重点变化与使用建议。";

            // A null or empty list becomes a single placeholder entry for the current version, so
            // the list and the First() call below always have an item.
            var entries = timelineEntries?.ToList() ?? new List<VersionTimelineEntry>();
            if (entries.Count == 0) {
                entries.Add(new VersionTimelineEntry {
                    Version = currentVersion,
                    DownloadCount = 0,
                    IsCurrent = true,
                    IsExpanded = true,
                    UpdateInfo = "暂无可展示的版本脉络。"
                });
            }

            TimelineItemsControl.ItemsSource = entries;

            var selectedEntry = entries.FirstOrDefault(e => e.IsCurrent) ?? entries.First();
            FeatureText.Text = string.IsNullOrWhiteSpace(selectedEntry.UpdateInfo)
                ? "暂无更新说明。"
                : selectedEntry.UpdateInfo;
        }
    }
}
