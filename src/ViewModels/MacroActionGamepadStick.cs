/*
 * Gamepad stick step holding a Side and an X and Y position, with its own name and the gamepad
 * icon.
 */
using FancyInput.Common;
using FancyInput.Models;

namespace FancyInput.ViewModels
{
    /// <summary>
    /// 手柄摇杆位置设置宏动作
    /// </summary>
    public class MacroActionGamepadStick : MacroAction
    {
        private Side _side;
        private int _x;
        private int _y;
        public Side Side
        {
            get { return _side; }
            set
            {
                SetProperty(ref _side, value);
            }
        }
        /// <summary>
        /// X and Y are stored as given, with no range check. Both are read-write, so ToDto saves
        /// them along with Side.
        /// </summary>
        public int X
        {
            get { return _x; }
            set
            {
                SetProperty(ref _x, value);
            }
        }
        public int Y
        {
            get { return _y; }
            set
            {
                SetProperty(ref _y, value);
            }
        }

        public MacroActionGamepadStick()
        {
            Name = "手柄摇杆";
            Icon = PathDataGeometry.Gamepad;
        }
    }
}
