/*
 * Mouse move step with start and end coordinates, a move mode and a step count. Two commands let
 * the user pick either point on screen through a full-screen mask dialog. The chosen X and Y go
 * back through the normal setters, which apply no range check to coordinates.
 */
using FancyInput.Common;
using FancyInput.Models;
using FancyInput.Views;
using System.Drawing;
using System.Windows;
using System.Windows.Input;

namespace FancyInput.ViewModels
{
    /// <summary>
    /// 鼠标移动宏动作：将鼠标从起始偏移坐标移动到目标偏移坐标
    /// </summary>
    public class MacroActionMouseMove : MacroAction
    {
        private MouseMoveMode _moveMode;
        private int _fromX = 0;
        private int _fromY = 0;
        private int _toX = 0;
        private int _toY = 0;
        /// <summary>
        /// Starts at 10, and the setter keeps it in 1..100, so 0 becomes 1 and 250 becomes 100.
        /// </summary>
        private int _steps = 10;

        public Array AvailableMoveModes
        {
            get { return Enum.GetValues(typeof(MouseMoveMode)); }
        }

        public MouseMoveMode MoveMode
        {
            get { return _moveMode; }
            set
            {
                SetProperty(ref _moveMode, value);
            }
        }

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
                var clamped = Math.Min(Math.Max(1, value), 100);
                SetProperty(ref _steps, clamped);
            }
        }
        /// <summary>
        /// Both commands are getter-only and named in DtoSkipProperties, so ToDto never saves them.
        /// Each instance, a clone included, builds its own in the constructor.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public ICommand CaptureFromCommand { get; }
        [System.Text.Json.Serialization.JsonIgnore]
        public ICommand CaptureToCommand { get; }

        public MacroActionMouseMove()
        {
            Name = "鼠标移动";
            ActionType = MacroActionType.MouseMove;
            Icon = Common.PathDataGeometry.Cursor;

            // Opens the mask modally with a cross cursor. Only a true DialogResult copies its X
            // and Y, so closing it any other way leaves FromX and FromY unchanged.
            CaptureFromCommand = new RelayCommand(() =>
            {
                var mask = new FullScreenMask();
                mask.Cursor = Cursors.Cross;
                mask.ShowDialog();
                if (mask.DialogResult == true)
                {
                    FromX = mask.X;
                    FromY = mask.Y;
                }
            });

            // Same flow as the capture above, but the result goes to ToX and ToY.
            CaptureToCommand = new RelayCommand(() =>
            {
                var mask = new FullScreenMask();
                mask.Cursor = Cursors.Cross;
                mask.ShowDialog();
                if (mask.DialogResult == true)
                {
                    ToX = mask.X;
                    ToY = mask.Y;
                }
            });
        }
    }
}
