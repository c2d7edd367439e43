/*
 * Collects either a PNG path and a JSON path, or a single project file path, into dependency
 * properties that the XAML TextBoxes bind two-way and update on every keystroke. Typing, dropping
 * a file or picking one in a dialog therefore all end in the same property. LoadMode decides which
 * group of inputs is visible through two converter instances, one per mode. Switching mode only
 * hides the other group, and the paths it holds are kept. The load and edit buttons do no file
 * work themselves: they raise bubbling routed events, and an ancestor that handles them reads the
 * paths and LoadMode from this control.
 */
namespace FancyInput.Views.Controls;

using FancyInput.ViewModels;
using Microsoft.Win32;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

[SuppressMessage("Style", "IDE0072")] // 无需将 switch 表达式的所有情况设为常量模式

/// <summary>
/// ReadPage.xaml 的交互逻辑
/// </summary>
public partial class ReadPage : UserControl
{
    #region 依赖属性
    /// <summary>
    /// PngFilePath 的依赖属性定义
    /// </summary>
    public static readonly DependencyProperty PngFilePathProperty =
        DependencyProperty.Register(
            nameof(PngFilePath),      // 属性名称
            typeof(string),             // 属性类型
            typeof(ReadPage),          // 所属控件类型
            new PropertyMetadata(string.Empty)); // 默认值

    /// <summary>
    /// 用户选择的 png 图像文件
    /// </summary>
    public string PngFilePath
    {
        // The property is registered under nameof(PngFilePath), so bindings find it by that name.
        // Its value is an empty string until a path is chosen.
        get { return (string)GetValue(PngFilePathProperty); }
        set { SetValue(PngFilePathProperty, value); }
    }

    /// <summary>
    /// JsonFilePath 依赖属性
    /// </summary>
    public static readonly DependencyProperty JsonFilePathProperty =
        DependencyProperty.Register(
            nameof(JsonFilePath),
            typeof(string),
            typeof(ReadPage),
            new PropertyMetadata(string.Empty));

    /// <summary>
    /// 用户选择的 json 配置文件
    /// </summary>
    public string JsonFilePath
    {
        get => (string)GetValue(JsonFilePathProperty);
        set => SetValue(JsonFilePathProperty, value);
    }

    /// <summary>
    /// ProjectFilePath 依赖属性
    /// </summary>
    public static readonly DependencyProperty ProjectFilePathProperty =
        DependencyProperty.Register(
            nameof(ProjectFilePath),
            typeof(string),
            typeof(ReadPage),
            new PropertyMetadata(string.Empty));

    /// <summary>
    /// 用户选择的 .fip 项目文件
    /// </summary>
    public string ProjectFilePath
    {
        get => (string)GetValue(ProjectFilePathProperty);
        set => SetValue(ProjectFilePathProperty, value);
    }

    /// <summary>
    /// LoadMode 依赖属性
    /// </summary>
    public static readonly DependencyProperty LoadModeProperty =
        DependencyProperty.Register(
            nameof(LoadMode),
            typeof(LoadMode),
            typeof(ReadPage),
            new PropertyMetadata(LoadMode.PngJson));

    /// <summary>
    /// 当前加载模式
    /// </summary>
    public LoadMode LoadMode
    {
        // Defaults to PngJson, so the PNG and JSON inputs are the ones shown when the page first
        // appears.
        get => (LoadMode)GetValue(LoadModeProperty);
        set => SetValue(LoadModeProperty, value);
    }
    #endregion

    #region 路由事件(通知父级元素)
    /// <summary>
    /// 声明左侧“载入配置”按钮点击路由事件
    /// </summary>
    public static readonly RoutedEvent ConfigLoadClickEvent =
        EventManager.RegisterRoutedEvent(
            "ConfigLoadClick", // 事件名称
            RoutingStrategy.Bubble, // 路由策略(冒泡)
            typeof(RoutedEventHandler), // 事件处理器类型
            typeof(ReadPage)); // 所属类型

    /// <summary>
    /// 供外部订阅的 ConfigLoadClick 事件
    /// </summary>
    public event RoutedEventHandler ConfigLoadClick
    {
        // Handlers attached here, or on an ancestor through ConfigLoadClickEvent, are called as
        // the event bubbles up from this control.
        add => AddHandler(ConfigLoadClickEvent, value);
        remove => RemoveHandler(ConfigLoadClickEvent, value);
    }

    /// <summary>
    /// 声明左侧“配置编辑”按钮点击路由事件
    /// </summary>
    public static readonly RoutedEvent ConfigEditClickEvent =
        EventManager.RegisterRoutedEvent(
            "ConfigEditClick",
            RoutingStrategy.Bubble,
            typeof(RoutedEventHandler),
            typeof(ReadPage));

    /// <summary>
    /// 供外部订阅的 ConfigEditClick 事件
    /// </summary>
    public event RoutedEventHandler ConfigEditClick
    {
        add => AddHandler(ConfigEditClickEvent, value);
        remove => RemoveHandler(ConfigEditClickEvent, value);
    }
    #endregion

    /// <summary>
    /// 初始化 ReadPage 实例
    /// </summary>
    public ReadPage()
    {
        this.InitializeComponent();
    }

    private void PngTextBox_Drop(object sender, DragEventArgs e)
    {
        // Only file drops are accepted. The same handler also serves the neighbouring button, so
        // dropping onto either control fills the PNG path.
        if (e.Data.GetDataPresent(DataFormats.FileDrop))
        {
            string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);
            if (files.Length > 0)
            {
                // When several files are dropped, only the first one is kept.
                this.PngFilePath = files[0]; // 取第一个文件
            }
        }
    }

    private void JsonTextBox_Drop(object sender, DragEventArgs e)
    {
        if (e.Data.GetDataPresent(DataFormats.FileDrop))
        {
            // Works the same way as the PNG drop, but fills the JSON path.
            string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);
            if (files.Length > 0)
            {
                this.JsonFilePath = files[0]; // 取第一个文件
            }
        }
    }
    private void ProjectFileTextBox_Drop(object sender, DragEventArgs e)
    {
        if (e.Data.GetDataPresent(DataFormats.FileDrop))
        {
            // Works the same way as the PNG drop, but fills the project file path.
            string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);
            if (files.Length > 0)
            {
                this.ProjectFilePath = files[0]; // 取第一个文件
            }
        }
    }

    /// <summary>
    /// Shared by all six drop targets. Marking the event handled in the preview phase overrides the
    /// TextBox's own text drag handling, which would otherwise refuse file drags so that Drop never
    /// fires.
    /// </summary>
    private void TextBox_PreviewDragOver(object sender, DragEventArgs e)
    {
        if (e.Data.GetDataPresent(DataFormats.FileDrop))
        {
            e.Effects = DragDropEffects.Copy;
        }
        else
        {
            e.Effects = DragDropEffects.None;
        }
        e.Handled = true;
    }

    private void TextureButton_Click(object sender, RoutedEventArgs e)
    {
        OpenFileDialog openFileDialog = new()
        {
            Filter = "PNG 图片 (*.png)|*.png",
            Title = "选择 PNG 文件"
        };
        // ShowDialog returns a nullable bool, so cancelling or closing the dialog leaves the
        // current path unchanged.
        if (openFileDialog.ShowDialog() == true)
        {
            this.PngFilePath = openFileDialog.FileName;
        }
    }

    private void ConfigButton_Click(object sender, RoutedEventArgs e)
    {
        OpenFileDialog openFileDialog = new()
        {
            Filter = "JSON 配置文件 (*.json)|*.json",
            Title = "选择 JSON 文件"
        };
        // As with the PNG picker, only a confirmed choice replaces the current JSON path.
        if (openFileDialog.ShowDialog() == true)
        {
            this.JsonFilePath = openFileDialog.FileName;
        }
    }

    private void ChooseProjectFile(object sender, RoutedEventArgs e)
    {
        OpenFileDialog openFileDialog = new()
        {
            Filter = "FancyInput 项目文件 (*.fip)|*.fip",
            Title = "选择 FancyInput 项目文件"
        };
        // Limits the choice to .fip files; cancelling keeps the existing project path.
        if (openFileDialog.ShowDialog() == true)
        {
            this.ProjectFilePath = openFileDialog.FileName;
        }
    }

    private void ChangeLoadMode(object sender, RoutedEventArgs e)
    {
        // Toggles between the two modes; any value other than PngJson switches to ProjectFile.
        this.LoadMode = this.LoadMode == LoadMode.PngJson
            ? LoadMode.ProjectFile
            : LoadMode.PngJson;
    }

    private void LoadConfig(object sender, RoutedEventArgs e)
    {
        // 构造事件实参
        RoutedEventArgs eventArgs = new(ConfigLoadClickEvent);
        // The event's source is this control, and it bubbles up to whichever ancestor handles
        // ConfigLoadClick.
        this.RaiseEvent(eventArgs);
    }

    private void EditConfig(object sender, RoutedEventArgs e)
    {
        // 构造事件实参
        RoutedEventArgs eventArgs = new(ConfigEditClickEvent);
        // Works the same way as LoadConfig, but raises ConfigEditClick.
        this.RaiseEvent(eventArgs);
    }
}

/// <summary>
/// Each instance is set to one TargetMode in XAML, so the two StackPanels use two instances to show
/// mutually exclusive input groups.
/// </summary>
public class LoadModeToVisibilityConverter : IValueConverter
{
    /// <summary>
    /// 输出为 Visibility.Visible 的目标 LoadMode 值
    /// </summary>
    public LoadMode TargetMode { get; set; }

    // ConvertMethod
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        // A null value or a value that is not a LoadMode collapses the panel, so neither group
        // shows until a mode is bound.
        if (value is LoadMode mode)
        {
            return mode == this.TargetMode ? Visibility.Visible : Visibility.Collapsed;
        }
        return Visibility.Collapsed;
    }

    // Convert 反向操作
    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        // Binding only runs one way, because Visibility cannot be mapped back to a mode.
        throw new NotSupportedException();
    }
}
