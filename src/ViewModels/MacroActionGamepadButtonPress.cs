/*
 * Gamepad press step holding one FIPGamepadButtonflags value and its own duration, with name and
 * gamepad icon set in the constructor.
 */
using FancyInput.Common;
using FancyInput.Models;

namespace FancyInput.ViewModels
{
    /// <summary>
    /// 手柄按键按下并保持指定时长后抬起的宏动作
    /// </summary>
    public class MacroActionGamepadButtonPress : MacroAction
    {
        private FIPGamepadButtonflags _button;

        public FIPGamepadButtonflags Button
        {
            get { return _button; }
            set
            {
                SetProperty(ref _button, value);
            }
        }

        /// <summary>
        /// Stores the duration exactly as given, with no clamp and no DurationVisibility notice,
        /// unlike the base setter.
        /// </summary>
        public override int Duration
        {
            get { return _duration; }
            set
            {
                SetProperty(ref _duration, value);
            }
        }



        public MacroActionGamepadButtonPress()
        {
            Name = "手柄点击";
            Icon = PathDataGeometry.Gamepad;
        }
    }
}
