/*
 * Gamepad button-down step holding one FIPGamepadButtonflags value, with its own name and the
 * gamepad icon. It adds nothing to the base timing fields.
 */
using FancyInput.Common;
using FancyInput.Models;

namespace FancyInput.ViewModels
{
    /// <summary>
    /// 手柄按键按下宏动作
    /// </summary>
    public class MacroActionGamepadButtonDown : MacroAction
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



        public MacroActionGamepadButtonDown()
        {
            Name = "手柄按下";
            Icon = PathDataGeometry.Gamepad;
        }
    }
}
