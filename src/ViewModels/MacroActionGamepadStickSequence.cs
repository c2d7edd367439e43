/*
 * Gamepad stick sequence step holding a Side, start and end X/Y positions, a step count and its
 * own duration, with name and gamepad icon set in the constructor. Every one of these is public
 * and read-write, so ToDto saves all of them and CopyFrom restores them through their setters.
 */
using FancyInput.Common;
using FancyInput.Models;

namespace FancyInput.ViewModels
{
    /// <summary>
    /// 手柄摇杆 X/Y 从 From 过渡到 To 的宏动作
    /// </summary>
    public class MacroActionGamepadStickSequence : MacroAction
    {
        private Side _side;
        private int _fromX;
        private int _fromY;
        private int _toX;
        private int _toY;
        /// <summary>
        /// Steps starts at 10, while the four coordinate fields and Side start at their zero
        /// values.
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
        /// The four coordinates are stored exactly as given, with no range check on either axis.
        /// </summary>
        public int FromX
        {
            get { return _fromX; }
            set
            {
                SetProperty(ref _fromX, value);
            }
        }

        public int FromY
        {
            get { return _fromY; }
            set
            {
                SetProperty(ref _fromY, value);
            }
        }

        public int ToX
        {
            get { return _toX; }
            set
            {
                SetProperty(ref _toX, value);
            }
        }

        public int ToY
        {
            get { return _toY; }
            set
            {
                SetProperty(ref _toY, value);
            }
        }

        public int Steps
        {
            get { return _steps; }
            set
            {
                // Clamped to 1..100, so -3 becomes 1 and 150 becomes 100, the same range as the
                // other sequence and mouse steps.
                var clamped = Math.Min(Math.Max(1, value), 100);
                SetProperty(ref _steps, clamped);
            }
        }

        public override int Duration
        {
            get { return _duration; }
            set
            {
                // Stores the duration as given, without the base 0..60000 clamp or the
                // DurationVisibility notice that the base setter raises.
                SetProperty(ref _duration, value);
            }
        }

        public MacroActionGamepadStickSequence()
        {
            Name = "手柄摇杆序列";
            Icon = PathDataGeometry.Gamepad;
        }
    }
}
