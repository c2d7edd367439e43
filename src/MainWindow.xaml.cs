/*
 * Main window code-behind that ties together startup, tray behaviour, update checks and overlay
 * windows. On construction it loads settings through the view model, loads macros from the saved
 * folder, and subscribes to the shared input parser so detected input can be shown. It then opens
 * any project file passed on the command line. The Loaded handler deals with elevation, switches
 * the input language to English, runs a launch-time update check and adds the raw input hook. Each
 * overlay window opened here subscribes to the same input parser and joins the view model's
 * overlay list, then unsubscribes and leaves the list when it closes.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using FancyInput.Models;
using FancyInput.Views;
using FancyInput.ViewModels;
using System.Runtime.Versioning;
using H.NotifyIcon;
using System.Windows.Input;
using Image = FancyInput.Models.XImage;
using InputDevice = FancyInput.Models.InputDevice;
using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;
using MessageBox = System.Windows.MessageBox;
using Path = System.IO.Path;

namespace FancyInput;

public partial class FancyInputMainWindow : Window
{
    /// <summary>
    /// Set by AllowExit before a real close; OnClosing reads it to choose between hiding to the
    /// tray and actually closing.
    /// </summary>
    private bool _isExit = false;
    /// <summary>
    /// Stays false through construction and becomes true near the end of the Loaded handler, after
    /// the elevation logic and before the update check.
    /// </summary>
    public bool IsConfigLoaded = false;
    
    public MainWindowViewModel ViewModel { get; set; }

    public FancyInputMainWindow()
    {
        InitializeComponent();
        ViewModel = new MainWindowViewModel(this);
        // Runs before the macro folder check and ParseArgs, both of which read values held by the
        // view model.
        ViewModel.LoadConfig();

        // 启动自动加载宏所在文件夹
        if (!string.IsNullOrEmpty(ViewModel.MacroSavePath))
            if (Directory.Exists(ViewModel.MacroSavePath))
                ViewModel.MacroWindowViewModel.LoadMacroFromFolder(ViewModel.MacroSavePath);
        
        ViewModel.CurrentVersion = VersionInfo.CurrentVersion;
        Title = $"FancyInput v{VersionInfo.CurrentVersion}";
        
        ViewModel.PanelType = MainWindowPanelType.Read;
        // Every input the parser raises reaches ShowDetectedInput, which only displays it while
        // detection is switched on.
        ViewModel.InputParser.GetInput += ShowDetectedInput;
        // May call LoadConfig and open an overlay window before DataContext is set and before this
        // window is shown.
        ParseArgs();

        DataContext = ViewModel;
        // Elevation handling, the input language switch, the launch update check and the raw input
        // hook are all deferred until the window has loaded.
        Loaded += FancyInputMainWindow_Loaded;
    }
    
    private void ShowDetectedInput(object? sender, InputArgs e)
    {
        // While DetectInput is false nothing is written, so the last detected text stays on
        // screen.
        if (ViewModel.DetectInput)
        {
            ViewModel.InputDetectString = $"{e}";
        }
    }
    
    // 引入虚拟设备的静态方法
    private static bool TryMirrorRealGamepadToVirtual(InputArgs e)
    {
        // Turns a physical gamepad event into the matching virtual XInput call and returns whether
        // anything was sent; false means the device kind is not handled or the event lacks the
        // data needed.
        switch (e.Device)
        {
            // 按钮来源强制转换为虚拟手柄按钮
            case InputDevice.XInputButton:
            case InputDevice.SDLButton:
                // A button event with no flag has nothing to press, so nothing is sent.
                if (!e.Flag.HasValue)
                {
                    return false;
                }

                // RightThumb is never forwarded as itself; it presses A and X together with the
                // same state, e.g. right thumb down sends A down and then X down.
                if (e.Flag.Value == FIPGamepadButtonflags.RightThumb)
                {
                    // A missing state becomes the default value of its type before being sent.
                    var state = e.State.GetValueOrDefault();
                    InputGenerator.SendXInputButton(FIPGamepadButtonflags.A, state);
                    InputGenerator.SendXInputButton(FIPGamepadButtonflags.X, state);
                    return true;
                }

                InputGenerator.SendXInputButton(e.Flag.Value, e.State.GetValueOrDefault());
                return true;

            case InputDevice.XInputStick:
            case InputDevice.SDLStick:
                // Needs a side and at least two values; elements 0 and 1 are passed as the stick's
                // two axes and any further elements are ignored.
                if (!e.Side.HasValue || e.ValueVector is null || e.ValueVector.Length < 2)
                {
                    return false;
                }
                InputGenerator.SendXInputStick(e.ValueVector[0], e.ValueVector[1], e.Side.Value);
                return true;
            
            case InputDevice.XInputTrigger:
            case InputDevice.SDLTrigger:
                // A trigger needs both a side and a value; otherwise nothing is sent.
                if (!e.Side.HasValue || !e.Value.HasValue)
                {
                    return false;
                }
                
                InputGenerator.SendXInputTrigger(e.Value.Value, e.Side.Value);
                return true;
            
            // Any other device kind is not mirrored.
            default:
                return false;
        }
    }

    private void ShowMainWindow(object sender, RoutedEventArgs e)
    {
        Show();
        // A minimized window is restored before Activate so that showing it from the tray leaves
        // it visible and focused.
        if (WindowState == WindowState.Minimized)
        {
            WindowState = WindowState.Normal;
        }

        Activate();
    }

    private void Exit_Click(object sender, RoutedEventArgs e)
    {
        // 将 _isExit 设置为 true，让 OnClosing 知道这是正常退出，而不是关闭到托盘
        AllowExit();
        Close();
    }

    /// <summary>
    /// After this call the next Close is not cancelled, regardless of the MinimizeToTray setting.
    /// </summary>
    public void AllowExit()
    {
        _isExit = true;
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // Only a close without AllowExit and with MinimizeToTray on is cancelled and turned into
        // hiding; every other close hides and disposes the tray icon and stops input detection.
        if (!_isExit && ViewModel.MinimizeToTray)
        {
            // 如果 _isExit 不为真，表明用户尝试关闭窗口，而不是选择托盘菜单中的退出选项
            e.Cancel = true; // 取消关闭操作
            Hide(); // 隐藏窗口，使其退到托盘
        }
        else{
            // 设置图标不可见
            ViewModel.TrayIconVisibility = Visibility.Collapsed;
            // 清理
            NotifyIcon.Dispose();
            ViewModel.DetectInput = false;
            
        }
        // The base handler still runs when the close was cancelled, receiving the same cancelled
        // args.
        base.OnClosing(e); // 继续处理窗口关闭事件
    }


    /// <summary>
    /// Declared async void because it is an event handler; it awaits the update check and only
    /// afterwards adds the raw input hook.
    /// </summary>
    private async void FancyInputMainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        if (ViewModel.RunAsAdmin)
        {
            if (!MainWindowViewModel.IsRunAsAdmin())
            {
                // Restart arguments are the configured admin argument followed by each original
                // argument in quotes, e.g. admin argument "-x" and original argument a.fip give:
                // -x "a.fip".
                var arg = ViewModel.AdminRestartArg;
                var args = Environment.GetCommandLineArgs().Skip(1).ToArray();
                var argLine = string.Join(" ", args.Select(a => "\"" + a + "\""));
                // Trim drops the leading space when the admin argument is empty.
                arg = (arg + " " + argLine).Trim();
                // Starts the same executable again through the shell with the built argument line.
                Process.Start(new ProcessStartInfo { FileName = Process.GetCurrentProcess().MainModule.FileName, UseShellExecute = true ,Arguments = arg});
            }
        }
        else
        {
            // If the process is already elevated while the setting is off, the setting is switched
            // on to match.
            if (MainWindowViewModel.IsRunAsAdmin())
            {
                ViewModel.RunAsAdmin = true;
            }
        }
        IsConfigLoaded = true;

        //  拼音强制英文
        var enUS = new System.Globalization.CultureInfo("en-US");
        // Sets the application's keyboard input language to en-US.
        System.Windows.Input.InputLanguageManager.Current.CurrentInputLanguage = enUS;
        
        // At launch latestRemind is false, so "already latest" and error results stay silent,
        // while isLaunch makes the ignored-version list apply.
        await CheckForUpdateAsync(false, true);
        WindowHelper.TryAddRawInputHook(this);
    }

    private void OpenMacroWindow(object sender, RoutedEventArgs e)
    {
        // Shares MacroWindowViewModel, so macro edits made in the dialog remain on the main view
        // model after it closes.
        var window = new MacroWindow(ViewModel.MacroWindowViewModel)
        {
            Owner = this ,WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        window.ShowDialog();
    }
    
    /// <summary>
    /// Fetches the latest version record, validates the download link, compares versions and shows
    /// a prompt window; with latestRemind false, only the "newer version available" prompt is ever
    /// shown.
    /// </summary>
    private async Task CheckForUpdateAsync(bool latestRemind, bool isLaunch = false)
    {
        try
        {
            using var httpClient = new HttpClient();

            const string url = "https://vendor.example/api/fancyinput/latest-download-url";
            var response = await httpClient.GetAsync(url);

            response.EnsureSuccessStatusCode();

            await using var jsonStream = await response.Content.ReadAsStreamAsync();
            var jsonElement = await JsonSerializer.DeserializeAsync<JsonElement>(jsonStream);
            var latestVersion = jsonElement.GetProperty("version").GetString()!;
            var downloadLink = jsonElement.GetProperty("url").GetString()!;
            // Only an absolute https link is accepted; anything else throws into the catch below,
            // where it is reported only when latestRemind is true.
            if (!Uri.TryCreate(downloadLink.Trim(), UriKind.Absolute, out var downloadUri) ||
                downloadUri.Scheme != Uri.UriSchemeHttps)
            {
                throw new FormatException("下载地址无效");
            }
            var updateInfo = jsonElement.GetProperty("update_info").GetString()!;
            // Trimmed before both the version comparison and the ignore-list match.
            latestVersion= latestVersion.Trim();
            // 对比版本
            if (IsNewerVersion(latestVersion, VersionInfo.CurrentVersion))
            {
                if (isLaunch)
                {
                    var ignored = false;
                    // An exact string match against any saved ignored version suppresses the
                    // prompt at launch only; a manual check still shows it.
                    foreach (var item in ViewModel.LaunchUpdateIgnoreVersions)
                    {
                        if (latestVersion == item)
                        {
                            ignored = true;
                            break;
                        }
                    }

                    if (ignored)
                    {
                        return;
                    }
                }
                var window = new UpdatePromptWindow(
                    UpdatePromptMode.Available,
                    currentVersion: VersionInfo.CurrentVersion,
                    latestVersion: latestVersion,
                    bodyText: NormalizeUpdateInfo(updateInfo),
                    canIgnoreOnLaunch: isLaunch)
                {
                    Owner = this,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner
                };
                window.ShowDialog();

                // On Download the window is allowed to exit and closed, then the link is opened
                // through the shell.
                if (window.Action == UpdatePromptAction.Download)
                {
                    AllowExit();
                    Close();
                    Process.Start(new ProcessStartInfo { FileName = downloadUri.AbsoluteUri, UseShellExecute = true });
                    return;
                }

                if (isLaunch && window.IgnoreThisVersionOnLaunch)
                {
                    // Builds a new array with the version appended and saves the config so the
                    // version stays ignored on later launches.
                    ViewModel.LaunchUpdateIgnoreVersions = [.. ViewModel.LaunchUpdateIgnoreVersions, latestVersion];
                    ViewModel.SaveConfig();
                }
            }
            else
            {
                // Without latestRemind an up-to-date result shows nothing.
                if (latestRemind)
                {
                    var window = new UpdatePromptWindow(
                        UpdatePromptMode.Latest,
                        currentVersion: VersionInfo.CurrentVersion,
                        latestVersion: latestVersion,
                        bodyText: string.Empty,
                        canIgnoreOnLaunch: false)
                    {
                        Owner = this,
                        WindowStartupLocation = WindowStartupLocation.CenterOwner
                    };
                    window.ShowDialog();
                }
            }
        }
        catch (Exception ex)
        {
            // Network, HTTP status, JSON and link errors are all swallowed silently unless a
            // manual check requested the reminder.
            if (latestRemind)
            {
                var window = new UpdatePromptWindow(
                    UpdatePromptMode.Error,
                    currentVersion: VersionInfo.CurrentVersion,
                    latestVersion: "未知",
                    bodyText: ex.Message,
                    canIgnoreOnLaunch: false)
                {
                    Owner = this,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner
                };
                window.ShowDialog();
            }
        }
    }

    /// <summary>
    /// Returns a fixed placeholder for null, empty or whitespace text. Otherwise converts literal
    /// backslash-n sequences and CRLF to LF, replacing the literal backslash-r-backslash-n form
    /// first so no stray text is left. If no line break remains, a break is added after every ASCII
    /// or full-width semicolon, e.g. "a;b" becomes "a;" and "b" on two lines.
    /// </summary>
    private static string NormalizeUpdateInfo(string updateInfo)
    {
        if (string.IsNullOrWhiteSpace(updateInfo))
        {
            return "暂无更新说明。";
        }

        var normalized = updateInfo
            .Replace("\\r\\n", "\n")
            .Replace("\\n", "\n")
            .Replace("\r\n", "\n")
            .Trim();

        // 如果服务端将换行存成了分号，这里优先按业务文本习惯拆分成易读视图。
        if (!normalized.Contains('\n'))
        {
            normalized = normalized
                .Replace("；", "；\n")
                .Replace(";", ";\n");
        }

        return normalized;
    }

    /// <summary>
    /// Version.TryParse accepts two to four numeric parts, so "1.3.0" against "1.2.9" is newer,
    /// while a value such as "1.3-beta" fails to parse and is treated as no update.
    /// </summary>
    private bool IsNewerVersion(string latest, string current)
    {
        // 安全的版本比较
        if (Version.TryParse(latest, out var lv) && Version.TryParse(current, out var cv))
            return lv > cv;
        return false; // 格式异常就当作没有更新
    }
    
    //命令行解析
    public void ParseArgs()
    {
        // Element 0 is the executable path; only element 1 is used, and further arguments are
        // ignored.
        var args = Environment.GetCommandLineArgs();
        if (args.Length > 1)
        {
            var filePath = args[1];
            OpenProjectFile(filePath);
        }
    }
    
    // 打开.fip项目文件
    public void OpenProjectFile(string filePath)
    {
        // A missing file or an unrecognised extension loads nothing, but the window is still
        // activated.
        if (File.Exists(filePath))
        {
            if (filePath.EndsWith(".fip", StringComparison.OrdinalIgnoreCase))
            {
                //打开.fip项目文件
                ViewModel.LoadMode = LoadMode.ProjectFile;
                ViewModel.ProjectFilePath = filePath;
                LoadConfig();
            }
            else if (filePath.EndsWith(".fips", StringComparison.OrdinalIgnoreCase))
            {
                // 打开.fips
                ViewModel.OpenFips(filePath); 
            }
        }
        Activate();
    }
    
    #region Panels

    private void ReadPage_ConfigLoadClick(object sender, RoutedEventArgs e)
    {
        LoadConfig();
    }
    
    private void ReadPage_ConfigEditClick(object sender, RoutedEventArgs e)
    {
        try
        {
            // PngJson mode edits the PNG and JSON pair; every other mode edits the project file
            // path. The editor shares the main input parser.
            var window = new ElementTreeWindow(ViewModel.LoadMode == LoadMode.PngJson
                ? new ElementTreeViewModel(ViewModel.PngFilePath, ViewModel.JsonFilePath)
                : new ElementTreeViewModel(ViewModel.ProjectFilePath))
            {
                ElementTreeViewModel = { InputParser = ViewModel.InputParser },
                Owner = this
            };
            window.ShowDialog();
        }
        catch (Exception ex)
        {
           AppMessageBox.Show($"发生错误：{ex.Message}\n\n详细信息：\n{ex}", "加载失败", MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }
    
    #endregion

    #region 公用程序
    
    // 加载ui配置（指定根PNG和布局JSON）PngJson/指定词条模板包FIP加载
    public OverlayWindowViewModel? LoadConfig()
    {
        // Builds an element tree from the current load mode, opens it as an overlay window,
        // registers it with the shared parser and overlay list, and updates the status indicator.
        // Returns the overlay's view model, or null after showing the error when anything throws.
        try
        {
            //加载ui配置
            var mode = ViewModel.LoadMode;
            ElementTreeViewModel vm;
            switch (mode)
            {
                case LoadMode.PngJson:
                    var image = new Image(ViewModel.PngFilePath);
                    var elements = OverlayParser.Parse(ViewModel.JsonFilePath);
                    vm = new ElementTreeViewModel(elements, image);
                    break;
                case LoadMode.ProjectFile:
                    vm = new ElementTreeViewModel(ViewModel.ProjectFilePath);
                    break;
                default:
                    // An unrecognised mode throws and ends up in the catch below like any other
                    // load failure.
                    throw new Exception($"无法识别的加载类型:{mode}");
            }
            // All three paths are copied whichever mode was used, so the overlay's view model
            // carries the full load settings.
            vm.LoadMode = mode;
            vm.PngFilePath = ViewModel.PngFilePath;
            vm.JsonFilePath = ViewModel.JsonFilePath;
            vm.ProjectFilePath = ViewModel.ProjectFilePath;
            
            var overlayWindow = new OverlayWindow(vm);
            overlayWindow.Show();
            
            // The Closed handler below removes this subscription, so a closed overlay stops
            // receiving input.
            ViewModel.InputParser.GetInput += overlayWindow.ElementTreeViewModel.InputParser_GetInput;
            
            overlayWindow.Closed += (s, e) =>
            {
                overlayWindow.Dispose();
                // Removal by Idx relies on RefreshOverlayIndices keeping each Idx equal to its
                // list position, which is why indices are refreshed after every add and remove.
                ViewModel.OverlayWindowViewModels.RemoveAt(overlayWindow.OverlayWindowViewModel.Idx);
                ViewModel.InputParser.GetInput -= overlayWindow.ElementTreeViewModel.InputParser_GetInput;
                ViewModel.RefreshOverlayIndices();
            };

            ViewModel.OverlayWindowViewModels.Add(overlayWindow.OverlayWindowViewModel);
            ViewModel.RefreshOverlayIndices();

            // 调试日志
            var pngName = Path.GetFileName(ViewModel.PngFilePath)??string.Empty;
            var jsonName = Path.GetFileName(ViewModel.JsonFilePath)??string.Empty;
            var projectName = Path.GetFileName(ViewModel.ProjectFilePath)??string.Empty;
            ViewModel.DebugCircleFill = new SolidColorBrush(Colors.Green);
            ViewModel.DebugLabelString = mode is LoadMode.PngJson ? "已加载:"+pngName+","+jsonName: "已加载:"+projectName;
            return overlayWindow.OverlayWindowViewModel;
        }
        catch (Exception ex)
        {
            ViewModel.DebugCircleFill = new SolidColorBrush(Colors.Red);
            ViewModel.DebugLabelString = "加载出错:"+ex.Message;
            AppMessageBox.Show($"发生错误：{ex.Message}\n\n详细信息：\n{ex}", "加载失败", MessageBoxButton.OK, MessageBoxImage.Error);
            return null;
        }
    }

    // 根据ElementTreeViewModel创建悬浮窗
    public OverlayWindowViewModel? LoadElementTreeViewModel(ElementTreeViewModel vm)
    {
        // Same open, subscribe and register steps as LoadConfig but without the status label or
        // error handling, so exceptions reach the caller.
        var overlayWindow = new OverlayWindow(vm);
        overlayWindow.Show();
            
        ViewModel.InputParser.GetInput += overlayWindow.ElementTreeViewModel.InputParser_GetInput;
            
        overlayWindow.Closed += (s, e) =>
        {
            overlayWindow.Dispose();
            ViewModel.OverlayWindowViewModels.RemoveAt(overlayWindow.OverlayWindowViewModel.Idx);
            ViewModel.InputParser.GetInput -= overlayWindow.ElementTreeViewModel.InputParser_GetInput;
            ViewModel.RefreshOverlayIndices();
        };

        ViewModel.OverlayWindowViewModels.Add(overlayWindow.OverlayWindowViewModel);
        ViewModel.RefreshOverlayIndices();

        return overlayWindow.OverlayWindowViewModel;
    }
    #endregion

    private void Window_Closed(object sender, EventArgs e)
    {
        if (ViewModel == null)
            return;
        // Goes backwards because each Close fires the overlay's Closed handler, which removes it
        // from this list; a forward loop would skip entries. The parser is disposed only after all
        // overlays have unsubscribed.
        for (var i = ViewModel.OverlayWindowViewModels.Count - 1; i >= 0; i--)
            ViewModel.OverlayWindowViewModels[i].OverlayWindow.Close();

        ViewModel.InputParser.Dispose();
    }

    private void ChangePanel(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button) return;
        // A Tag that is not a panel type selects the enum's zero value.
        ViewModel.PanelType = button.Tag is MainWindowPanelType p ? p : 0;
    }

    private void CreatePage_CreateFromEmptyClick(object sender, RoutedEventArgs e)
    {
        // Opens an empty element tree editor that listens to the same input parser as the main
        // window.
        var viewmodel = new ElementTreeViewModel();
        var window =  new ElementTreeWindow(viewmodel)
        {
            ElementTreeViewModel =
            {
                InputParser = ViewModel.InputParser
            },
            DataContext = viewmodel,
            Owner = this
        };
        window.ShowDialog();
    }

    private void About(object sender, RoutedEventArgs e)
    {
        var window = new AboutWindow(VersionInfo.CurrentVersion, VersionInfo.Date, "contact@vendor.example")
        {
            Owner = this,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        // The About window's check passes latestRemind true, so up-to-date and error results are
        // shown as well.
        window.CheckUpdateRequested += async () => await this.CheckForUpdateAsync(true);
        window.UpdateTimelineRequested += async () => await this.ShowUpdateTimelineWindowAsync();
        window.ShowDialog();
    }

    private async Task ShowUpdateTimelineWindowAsync()
    {
        var entries = await FetchTimelineEntriesAsync();
        var window = new UpdateTimelineWindow(
            currentVersion: VersionInfo.CurrentVersion,
            date: VersionInfo.Date,
            timelineEntries: entries)
        {
            Owner = this,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        window.ShowDialog();
    }

    /// <summary>
    /// Makes one request for the version list and then one more per listed version for its notes,
    /// awaited one after another, so N versions cost N+1 requests. Items without a version or with
    /// a blank version are skipped, and a missing or non-integer download count becomes 0. If no
    /// entry survives, or any exception is thrown, the single local fallback entry is returned.
    /// </summary>
    private async Task<IReadOnlyList<VersionTimelineEntry>> FetchTimelineEntriesAsync()
    {
        try
        {
            using var httpClient = new HttpClient();
            const string url = "https://vendor.example/api/fancyinput/download-count/all";
            var response = await httpClient.GetAsync(url);
            response.EnsureSuccessStatusCode();

            await using var stream = await response.Content.ReadAsStreamAsync();
            var root = await JsonSerializer.DeserializeAsync<JsonElement>(stream);
            var entries = new List<VersionTimelineEntry>();

            if (root.TryGetProperty("versions", out var versions) && versions.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in versions.EnumerateArray())
                {
                    if (!item.TryGetProperty("version", out var versionElement))
                    {
                        continue;
                    }

                    var version = (versionElement.GetString() ?? string.Empty).Trim();
                    if (string.IsNullOrWhiteSpace(version))
                    {
                        continue;
                    }

                    var downloads = 0;
                    if (item.TryGetProperty("downloads", out var downloadsElement) &&
                        downloadsElement.TryGetInt32(out var parsedDownloads))
                    {
                        downloads = parsedDownloads;
                    }

                    var updateInfo = await TryFetchUpdateInfoAsync(httpClient, version);

                    entries.Add(new VersionTimelineEntry
                    {
                        Version = version,
                        DownloadCount = downloads,
                        UpdateInfo = NormalizeUpdateInfo(updateInfo),
                        IsCurrent = version == VersionInfo.CurrentVersion,
                        IsExpanded = version == VersionInfo.CurrentVersion
                    });
                }
            }

            if (entries.Count == 0)
            {
                return BuildFallbackTimelineEntries();
            }

            // When the server list lacks the running version, a local entry is inserted at the top
            // so the current version always appears.
            if (!entries.Any(e => e.IsCurrent))
            {
                entries.Insert(0, new VersionTimelineEntry
                {
                    Version = VersionInfo.CurrentVersion,
                    DownloadCount = 0,
                    UpdateInfo = NormalizeUpdateInfo(ReadLocalUpdateInfo()),
                    IsCurrent = true,
                    IsExpanded = true
                });
            }

            return entries;
        }
        catch
        {
            return BuildFallbackTimelineEntries();
        }
    }

    /// <summary>
    /// Never throws: a non-success status, a missing or null info field, or any exception all
    /// return the same placeholder text.
    /// </summary>
    private async Task<string> TryFetchUpdateInfoAsync(HttpClient httpClient, string version)
    {
        try
        {
            var url = "https://vendor.example/api/fancyinput/update-info/" + Uri.EscapeDataString(version);
            var response = await httpClient.GetAsync(url);
            if (!response.IsSuccessStatusCode)
            {
                return "暂无更新说明。";
            }

            await using var stream = await response.Content.ReadAsStreamAsync();
            var root = await JsonSerializer.DeserializeAsync<JsonElement>(stream);
            if (root.TryGetProperty("info", out var infoElement))
            {
                return infoElement.GetString() ?? "暂无更新说明。";
            }

            return "暂无更新说明。";
        }
        catch
        {
            return "暂无更新说明。";
        }
    }

    private IReadOnlyList<VersionTimelineEntry> BuildFallbackTimelineEntries()
    {
        return new List<VersionTimelineEntry>
        {
            new()
            {
                Version = VersionInfo.CurrentVersion,
                DownloadCount = 0,
                UpdateInfo = NormalizeUpdateInfo(ReadLocalUpdateInfo()),
                IsCurrent = true,
                IsExpanded = true
            }
        };
    }

    /// <summary>
    /// Checks the application base directory first and then the working directory; the first
    /// existing file wins, and when neither exists a placeholder is returned.
    /// </summary>
    private static string ReadLocalUpdateInfo()
    {
        var candidatePaths = new[]
        {
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Update.txt"),
            Path.Combine(Environment.CurrentDirectory, "Update.txt")
        };

        foreach (var path in candidatePaths)
        {
            if (File.Exists(path))
            {
                return File.ReadAllText(path);
            }
        }

        return "暂无本地更新说明。";
    }

    #region ManagePage
    
    private void ManagePage_SaveGroupClick(object sender, RoutedEventArgs e)
    {
        ViewModel.SaveLoadedGroup();
    }

    private void ManagePage_LoadGroupClick(object sender, RoutedEventArgs e)
    {
        ViewModel.AddLoadedGroup();
    }

    private void ManagePage_UpMoveClick(object sender, Views.Controls.ElementMoveActionEventArgs e)
    {
        // The index comes from the list control's event args and is passed to the view model
        // unchanged.
        ViewModel.UpMoveAt(e.Index);
    }

    private void ManagePage_DownMoveClick(object sender, Views.Controls.ElementMoveActionEventArgs e)
    {
        ViewModel.DownMoveAt(e.Index);
    }
    #endregion
}
