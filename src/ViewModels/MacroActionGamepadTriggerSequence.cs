/*
 * Gamepad trigger sequence step holding a Side, From and To trigger values, a step count and its
 * own duration. Its name and gamepad icon are set in the constructor.
 */
using FancyInput.Common;
using FancyInput.Models;

namespace FancyInput.ViewModels
{
    /// <summary>
    /// 手柄扳机从 From 过渡到 To 的宏动作
    /// </summary>
    public class MacroActionGamepadTriggerSequence : MacroAction
    {
        private Side _side;
        private int _from;
        private int _to;
        /// <summary>
        /// Starts at 10, and the setter keeps it in 1..100, so 0 becomes 1 and 500 becomes 100.
        /// </summary>
        private int _steps = 10;

        public Side Side
        {
            get { return _side; }
            set
            {
                SetProperty(ref _side, value);
            }
        }

        /// <summary>
        /// From and To are both stored as given, without any range check.
        /// </summary>
        public int From
        {
            get { return _from; }
            set
            {
                SetProperty(ref _from, value);
            }
        }

        public int To
        {
            get { return _to; }
            set
            {
                SetProperty(ref _to, value);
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

        /// <summary>
        /// Stores the duration as given, without the base 0..60000 clamp or a DurationVisibility
        /// notice.
        /// </summary>
        public override int Duration
        {
            get { return _duration; }
            set
            {
                SetProperty(ref _duration, value);
            }
        }

        public MacroActionGamepadTriggerSequence()
        {
            Name = "手柄扳机序列";
            Icon = PathDataGeometry.Gamepad;
        }
    }
}
