/*
 * Plain data holder for one entry in a version history: the version string, release notes text and
 * download count, plus flags for the running version and the expanded state, and the download-count
 * and status texts the history list shows from them. The version defaults to empty and the notes
 * to a placeholder line.
 */
using System;

namespace FancyInput.Views
{
    /// <summary>
    /// 版本时间线条目类
    /// 表示一个软件版本及其相关信息
    /// </summary>
    public class VersionTimelineEntry
    {
        /// <summary>
        /// 获取或设置版本号
        /// 表示软件的版本标识
        /// </summary>
        public string Version { get; set; } = string.Empty;

        /// <summary>
        /// 获取或设置更新说明
        /// 描述该版本所做的更改和改进
        /// </summary>
        public string UpdateInfo { get; set; } = "暂无更新说明。";

        /// <summary>
        /// 获取或设置下载次数
        /// 表示该版本被下载的总次数统计
        /// </summary>
        public int DownloadCount { get; set; }

        /// <summary>
        /// 获取或设置是否为当前版本
        /// 标识该版本是否为用户当前使用的版本
        /// </summary>
        public bool IsCurrent { get; set; }
        
        public bool IsExpanded { get; set; }

        /// <summary>
        /// 下载次数的显示文本
        /// </summary>
        public string DownloadCountText => $"下载 {DownloadCount} 次";

        /// <summary>
        /// 是否为当前版本的显示文本
        /// </summary>
        public string StatusText => IsCurrent ? "当前版本" : "其他版本";
    }
}
