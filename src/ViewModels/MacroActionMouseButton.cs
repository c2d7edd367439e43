/*
 * Mouse button step that holds a Windows Forms MouseButtons value plus down and up flags. It
 * derives a short timeline label and two label visibilities, re-announcing each derived property
 * when its source changes.
 */
using System.Windows;
using System.Windows.Forms;

namespace FancyInput.ViewModels
{
    /// <summary>
    /// 鼠标按键宏动作：按住或松开鼠标按键
    /// </summary>
    public class MacroActionMouseButton : MacroAction
    {
        /// <summary>
        /// Both flags start true. _button starts at the enum's zero value, MouseButtons.None, whose
        /// label falls through to its name.
        /// </summary>
        private bool _down = true;
        private bool _up = true;
        private MouseButtons _button;
        /// <summary>
        /// Builds a new array of all MouseButtons values on each read. It is listed in
        /// DtoSkipProperties, so it is never saved.
        /// </summary>
        public Array AvailableButtons
        {
            get { return Enum.GetValues(typeof(MouseButtons)); }
        }

        public MouseButtons Button
        {
            get { return _button; }
            set
            {
                SetProperty(ref _button, value);
                OnPropertyChanged(nameof(ShortName));
            }
        }

        /// <summary>
        /// 按键简写用于时间轴显示
        /// </summary>
        public string ShortName
        {
            get
            {
                // The five standard buttons map to one- or two-letter codes. Any other value,
                // including None or a combined flags value, uses ToString, so None gives "None".
                return _button switch {
                    MouseButtons.Left => "L",
                    MouseButtons.Right => "R",
                    MouseButtons.Middle => "M",
                    MouseButtons.XButton1 => "X1",
                    MouseButtons.XButton2 => "X2",
                    _ => _button.ToString()
                };
            }
        }

        public bool Down
        {
            get { return _down; }
            set
            {   
                SetProperty(ref _down, value);
                OnPropertyChanged(nameof(DownLabelVisibility));
            }
        }

        public bool Up
        {
            get { return _up; }
            set
            {
                SetProperty(ref _up, value);
                OnPropertyChanged(nameof(UpLabelVisibility));
            }
        }

        public Visibility DownLabelVisibility
        {
            get
            {
                return _down ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        public Visibility UpLabelVisibility
        {
            get
            {
                return _up ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        public MacroActionMouseButton()
        {
            Name = "鼠标按键";
            ActionType = MacroActionType.MouseButton;
            Icon = Common.PathDataGeometry.Mouse;
        }
    }
}
