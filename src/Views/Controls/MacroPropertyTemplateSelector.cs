/*
 * Maps each macro action type to its own editing template, with one property per type, so every
 * kind of step gets a separate property editor. Items that are not a MacroAction, and action types
 * not listed, fall back to the base selector.
 */
using FancyInput.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace FancyInput.Views.Controls;

internal class MacroPropertyTemplateSelector : DataTemplateSelector
{
    public DataTemplate CommandTemplate { get; set; }
    public DataTemplate KeyboardTemplate { get; set; }
    public DataTemplate DelayTemplate { get; set; }
    public DataTemplate MouseButtonTemplate { get; set; }
    public DataTemplate MouseMoveTemplate { get; set; }
    public DataTemplate MouseWheelTemplate { get; set; }
    /// <summary>
    /// The result is simply the matching property, so an action type whose template was left unset
    /// gets null back.
    /// </summary>
    public override DataTemplate SelectTemplate(object item, DependencyObject container)
    {

        if (item is MacroAction action)
        {
            return action.ActionType switch
            {
                MacroActionType.Command => CommandTemplate,
                MacroActionType.MouseMove => MouseMoveTemplate,
                MacroActionType.MouseWheel => MouseWheelTemplate,
                MacroActionType.Keyboard => KeyboardTemplate,
                MacroActionType.MouseButton => MouseButtonTemplate,
                MacroActionType.Delay => DelayTemplate,
                _ => base.SelectTemplate(item, container)
            };
        }
        return base.SelectTemplate(item, container);
    }

}
