/*
 * Gamepad trigger step holding a Side and an int Value, with its own name and the gamepad icon.
 */
using FancyInput.Common;
using FancyInput.Models;

namespace FancyInput.ViewModels
{
    /// <summary>
    /// 手柄扳机设置宏动作
    /// </summary>
    public class MacroActionGamepadTrigger : MacroAction
    {
        private Side _side;
        private int _value;
        public Side Side
        {
            get { return _side; }
            set
            {
                SetProperty(ref _side, value);
            }
        }
        /// <summary>
        /// Stored without a range check. Being read-write, it is saved by ToDto along with Side.
        /// </summary>
        public int Value
        {
            get { return _value; }
            set
            {
                SetProperty(ref _value, value);
            }
        }
        public MacroActionGamepadTrigger()
        {
            Name = "手柄扳机";
            Icon = PathDataGeometry.Gamepad;
        }
    }
}
