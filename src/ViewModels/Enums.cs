/*
 * View-model enums: how a layout is loaded, the kind of a macro step and which main-window page is
 * shown. MacroActionType is written into .fipm files as a number, so new members go at the end.
 */
namespace FancyInput.ViewModels
{
    /// <summary>
    /// PngJson：图集 PNG 加布局 JSON；ProjectFile：.fip 工程文件。
    /// </summary>
    public enum LoadMode
    {
        PngJson,
        ProjectFile,
    }

    /// <summary>
    /// 宏步骤的种类，决定 MacroAction.CreateInstance 创建的子类和显示模板。
    /// </summary>
    public enum MacroActionType
    {
        Command,
        Keyboard,
        MouseButton,
        MouseMove,
        MouseWheel,
        Delay,
    }

    /// <summary>
    /// 主窗口的页面；按钮的 Tag 不是本类型时取 0。
    /// </summary>
    public enum MainWindowPanelType
    {
        Read,
        Create,
        Manage,
        Workshop,
        Settings,
    }
}
