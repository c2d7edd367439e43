/*
 * Mouse wheel step holding a scroll direction and a step count kept in 1..100, with a default of
 * 10. The constructor sets its name, type and scroll icon.
 */
using FancyInput.Common;
using FancyInput.Models;
using System.Windows;

namespace FancyInput.ViewModels
{
    /// <summary>
    /// 鼠标滚轮宏动作：按指定方向滚动鼠标滚轮
    /// </summary>
    public class MacroActionMouseWheel : MacroAction
    {
        private int _steps = 10;
        private MouseWheelDirection _wheelDirection;

        /// <summary>
        /// Built fresh on each read and skipped by ToDto.
        /// </summary>
        public Array AvailableWheelDirections
        {
            get { return Enum.GetValues(typeof(MouseWheelDirection)); }
        }

        public MouseWheelDirection WheelDirection
        {
            get { return _wheelDirection; }
            set
            {
                SetProperty(ref _wheelDirection, value);
            }
        }

        public int Steps
        {
            get { return _steps; }
            set
            {
                var clamped = Math.Min(Math.Max(1, value), 100);
                SetProperty(ref _steps, clamped);
            }
        }

        public MacroActionMouseWheel()
        {
            Name = "鼠标滚轮";
            ActionType = MacroActionType.MouseWheel;
            Icon = PathDataGeometry.MouseScroll;
            // Shifts the icon by -2 on X. IconShiftX is read-write and not skipped, so this value
            // is saved too.
            IconShiftX = -2;
        }
    }
}
