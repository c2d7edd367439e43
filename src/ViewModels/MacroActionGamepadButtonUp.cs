/*
 * Gamepad button-up step holding one FIPGamepadButtonflags value, with its own name and the
 * gamepad icon. It adds nothing to the base timing fields.
 */
using FancyInput.Common;
using FancyInput.Models;

namespace FancyInput.ViewModels
{
    /// <summary>
    /// 手柄按键抬起宏动作
    /// </summary>
    public class MacroActionGamepadButtonUp : MacroAction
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



        public MacroActionGamepadButtonUp()
        {
            Name = "手柄抬起";
            Icon = PathDataGeometry.Gamepad;
        }
    }
}
