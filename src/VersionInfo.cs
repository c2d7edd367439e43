/*
 * Provides the version string shown by the app, formatted from the executing assembly's version,
 * next to constant strings for the release date, feedback contact and service endpoints used
 * elsewhere.
 */
using System.Reflection;

namespace FancyInput
{
    /// <summary>
    /// 应用程序版本信息。
    /// </summary>
    public static class VersionInfo
    {
        /// <summary>
        /// 当前软件版本号（取自程序集版本）。
        /// </summary>
        public static string CurrentVersion
        {
            get
            {
                // The executing assembly is the one holding this class, so the number comes from
                // the program's own assembly version.
                var ver = Assembly.GetExecutingAssembly().GetName().Version;
                if (ver is null) return "1.0.0";
                return $"{ver.Major}.{ver.Minor}.{ver.Build}";
            }
        }

        /// <summary>当前版本对应的发布日期（手动维护）。</summary>
        public const string Date = "2026-6-27";

        /// <summary>反馈邮箱。</summary>
        public const string Mail = "contact@evbera.com";

        /// <summary>后端健康检查地址。</summary>
        public const string HealthAPI = "http://evbera.com/api/fancyinput/health";

        /// <summary>最新版本号查询地址。</summary>
        public const string LatestVersionAPI = "http://evbera.com/api/fancyinput/latest-version";

        /// <summary>最新版本下载地址。</summary>
        public const string LatestDownloadUrl =
            "http://evbera.com/api/fancyinput/latest-download-url";

        /// <summary>按版本号查询更新信息的 API 地址前缀。</summary>
        public const string UpdateInfoUrlPrefix =
            "http://evbera.com/api/fancyinput/update-info/";

        /// <summary>下载计数 API 地址。</summary>
        public const string DownloadCountAllAPI =
            "http://evbera.com/api/fancyinput/download-count/all";
    }
}
