/*
 * A plain data holder for one macro: its name, description, trigger device and key, mouse or
 * gamepad button, trigger timing and mode, condition text, threshold and log flag, plus three
 * track DTOs. Every property has a public setter, and the initializers give a newly created object
 * usable defaults.
 */
using FancyInput.Models;
using System.Windows.Forms;

namespace FancyInput.ViewModels
{
    public class MacroViewModelDto
    {
        public int Idx { get; set; }
        public string Name { get; set; } = "宏";
        public string Description { get; set; } = string.Empty;
        public InputDevice SelectedTriggerDevice { get; set; }

        public FipRawKeys SelectedTriggerKey { get; set; }
        public MouseButtons SelectedMouseButton { get; set; }
        public FIPGamepadButtonflags SelectedGamepadButton { get; set; } = FIPGamepadButtonflags.A;
        public TriggerTiming SelectedTriggerTiming { get; set; }
        public TriggerMode SelectedTriggerMode { get; set; }

        public string TriggerConditionString { get; set; } = string.Empty;

        public int ShortTimeThreshold { get; set; } = 200;
        public bool EnableLog { get; set; } = true;

        /// <summary>
        /// Each track DTO starts as its own new instance, so a new object never holds a null track.
        /// </summary>
        public MacroTrackViewModelDto PreMacroTrackDto { get; set; } = new MacroTrackViewModelDto();
        public MacroTrackViewModelDto OnMacroTrackDto { get; set; } = new MacroTrackViewModelDto();
        public MacroTrackViewModelDto PostMacroTrackDto { get; set; } = new MacroTrackViewModelDto();
    }
}
