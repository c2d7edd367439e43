/*
 * The event arguments of InputParser.GetInput: one input event from the keyboard, the mouse, an
 * XInput pad or an SDL pad. Device says which, and only the fields that kind uses are filled:
 * keys carry State, Key, RawKey and KeyBoardMappingType; mouse buttons carry MouseButton and State;
 * movement carries ValueVector [raw dx, raw dy, cursor x, cursor y] and MoveState; the wheel
 * carries Value (the delta); pad buttons carry GamepadUserIdx, Flag, Flags and State; sticks carry
 * Side and ValueVector [x, y]; triggers carry Side and Value (0..255).
 */
using System.Text;
using MouseButtons = System.Windows.Forms.MouseButtons;

namespace FancyInput.Models
{
    public class InputArgs : EventArgs
    {
        public InputDevice Device { get; set; }
        /// <summary>
        /// 滚轮的增量（向上为正），或扳机的按压程度 0..255。
        /// </summary>
        public int? Value { get; set; }
        /// <summary>
        /// 鼠标移动：[原始 dx, 原始 dy, 光标 x, 光标 y]；摇杆：[x, y]，-32768..32767，向上为正。
        /// </summary>
        public int[]? ValueVector { get; set; }
        public MoveState? MoveState { get; set; }
        public MouseButtons? MouseButton { get; set; }
        public ButtonState? State { get; set; }
        /// <summary>
        /// 为 true 时，鼠标停止移动后小球元素回到中心。
        /// </summary>
        public bool PreventMouseCentering { get; set; }
        public GamepadUserIdx? GamepadUserIdx { get; set; }
        /// <summary>
        /// 状态改变的那个手柄按键。
        /// </summary>
        public FIPGamepadButtonflags? Flag { get; set; }
        /// <summary>
        /// 当前按住的全部手柄按键。
        /// </summary>
        public FIPGamepadButtonflags? Flags { get; set; }
        public Side? Side { get; set; }
        public KeyBoardMappingType? KeyBoardMappingType { get; set; }
        public FipKeys? Key { get; set; }
        public FipRawKeys? RawKey { get; set; }
        /// <summary>
        /// 原始输入的可读名称，用于无法转换时的提示。
        /// </summary>
        public string? Tag { get; set; }

        /// <summary>
        /// 设备名加上已填写的各项，供主窗口显示最近一次输入。
        /// </summary>
        public override string ToString()
        {
            var text = new StringBuilder(Device.ToString());
            void Add(string name, object? value)
            {
                if (value is not null) text.Append($" {name}={value}");
            }
            Add(nameof(GamepadUserIdx), GamepadUserIdx);
            Add(nameof(Key), Key);
            Add(nameof(RawKey), RawKey);
            Add(nameof(MouseButton), MouseButton);
            Add(nameof(Flag), Flag);
            Add(nameof(Side), Side);
            Add(nameof(State), State);
            Add(nameof(Value), Value);
            Add(nameof(ValueVector), ValueVector is null ? null : string.Join(",", ValueVector));
            Add(nameof(MoveState), MoveState);
            Add(nameof(Tag), Tag);
            return text.ToString();
        }
    }
}
