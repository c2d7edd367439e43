/*
 * Chooses a display template for each macro step by its action type. Command, mouse-move and
 * mouse-wheel steps share IconTemplate, keyboard and mouse-button steps share ButtonTemplate, and
 * delays use DelayTemplate.
 */
using FancyInput.ViewModels;
using System.Windows;
using System.Windows.Controls;


namespace FancyInput.Views.Controls;

public class MacroButtonTemplateSelector : DataTemplateSelector
{
    public DataTemplate IconTemplate { get; set; }
    public DataTemplate ButtonTemplate { get; set; }
    public DataTemplate DelayTemplate { get; set; }
    /// <summary>
    /// Items that are not a MacroAction, or that have an unlisted action type, fall back to the
    /// base selector. A template property that was never set is returned as null.
    /// </summary>
    public override DataTemplate SelectTemplate(object item, DependencyObject container)
    {
        if (item is MacroAction action)
        {
            return action.ActionType switch
            {
                MacroActionType.Command => IconTemplate,
                MacroActionType.MouseMove => IconTemplate,
                MacroActionType.MouseWheel => IconTemplate,
                MacroActionType.Keyboard => ButtonTemplate,
                MacroActionType.MouseButton=> ButtonTemplate,
                MacroActionType.Delay => DelayTemplate,
                _ => base.SelectTemplate(item, container)
            };
        }
        return base.SelectTemplate(item, container);
    }
}
