/*
 * Holds an action's type and a map from property name to value, which CopyFrom turns back into
 * typed properties.
 */
using System.Text.Json.Serialization;

namespace FancyInput.ViewModels
{
    /// <summary>
    /// 可序列化的 MacroAction 传输对象。
    /// 仅保存可持久化的属性值，不保存 Icon、IsSelected 等运行时 UI 状态。
    /// </summary>
    public class MacroActionDto
    {
        public MacroActionType ActionType { get; set; }

        public Dictionary<string, object?> Properties { get; set; } = [];
    }
}
