/*
 * Keyboard step that holds a FipRawKeys value plus down and up flags. It derives a short label and
 * two label visibilities for the timeline, and re-announces each derived property when Key, Down
 * or Up changes.
 */
using FancyInput.Models;
using System.Windows;
using System.Windows.Forms;

namespace FancyInput.ViewModels
{
    /// <summary>
    /// 键盘按键宏动作：按住或松开指定键盘按键
    /// </summary>
    public class MacroActionKeyboardButton : MacroAction
    {
        /// <summary>
        /// Both flags start true, so both labels show on a new step.
        /// </summary>
        private bool _down = true;
        private bool _up = true;
        private FipRawKeys _key;

        /// <summary>
        /// Builds a new array of all FipRawKeys values on each read. It is in the skip list, so it
        /// is never saved.
        /// </summary>
        public Array AvailableKeys
        {
            get { return Enum.GetValues(typeof(FipRawKeys)); }
        }

        public FipRawKeys Key
        {
            get { return _key; }
            set
            {
                SetProperty(ref _key, value);
                OnPropertyChanged(nameof(ShortName));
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

        public string ShortName
        {
            get
            {
                var keyName = Key.ToString();
                // Caps the label at four characters: a six-letter key name keeps its first four,
                // and names of four or fewer stay whole.
                return keyName.Length <= 4 ? keyName : keyName[..4];
            }
        }

        public MacroActionKeyboardButton()
        {
            Name = "键盘";
            ActionType = MacroActionType.Keyboard;
            Icon = Common.PathDataGeometry.KeyBoard;
            IsIconFilpped = true;
        }
    }
}
