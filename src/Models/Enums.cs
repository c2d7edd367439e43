/*
 * The program's own enums for input, layouts and macros. They hold no WPF or Windows Forms type, so
 * the tests can link this file. Their numbers are written into .fip, .fipm and overlay JSON files,
 * so new members go at the end. Some are matched to one another by name: every KeyBoardCodeType
 * name is a FipKeys and a FipRawKeys name, every GamepadCodeType name (less a "HitBox_" prefix) is
 * an FIPGamepadButtonflags name, and every MouseCodeType name is a Windows Forms MouseButtons name.
 */
namespace FancyInput.Models
{
    /// <summary>
    /// 按键状态；数值即元素的帧序号（0 闲置，1 按下）。
    /// </summary>
    public enum ButtonState
    {
        Released = 0,
        Pressed = 1,
    }

    /// <summary>
    /// InputArgs 的输入来源。
    /// </summary>
    public enum InputDevice
    {
        Keyboard,
        MouseButton,
        MouseMove,
        MouseWheel,
        XInputButton,
        XInputStick,
        XInputTrigger,
        SDLButton,
        SDLStick,
        SDLTrigger,
        SDLGuide,
    }

    /// <summary>
    /// Windows：按 InputArgs.Key（虚拟键码）匹配；BIOS：按 InputArgs.RawKey（扫描码）匹配。
    /// </summary>
    public enum KeyBoardMappingType
    {
        Windows,
        BIOS,
    }

    /// <summary>
    /// 一段鼠标移动或滚轮的开始与结束；中间的采样不带 MoveState。
    /// </summary>
    public enum MoveState
    {
        StartMove,
        StopMove,
    }

    /// <summary>
    /// 手柄按键位，与 XInput 的 wButtons 位相同。
    /// </summary>
    [Flags]
    public enum FIPGamepadButtonflags
    {
        Up = 0x0001,
        Down = 0x0002,
        Left = 0x0004,
        Right = 0x0008,
        Start = 0x0010,
        Back = 0x0020,
        LeftThumb = 0x0040,
        RightThumb = 0x0080,
        LeftShoulder = 0x0100,
        RightShoulder = 0x0200,
        A = 0x1000,
        B = 0x2000,
        X = 0x4000,
        Y = 0x8000,
    }

    /// <summary>
    /// 手柄按键元素显示的按键；HitBox_ 前缀的与同名按键同时亮起。摇杆按下不在其中。
    /// </summary>
    public enum GamepadCodeType
    {
        A,
        B,
        X,
        Y,
        Up,
        Down,
        Left,
        Right,
        Start,
        Back,
        LeftShoulder,
        RightShoulder,
        HitBox_Up,
        HitBox_Down,
        HitBox_Left,
        HitBox_Right,
    }

    /// <summary>
    /// 键盘元素显示的按键。名称与 FipKeys、FipRawKeys 一一对应，按名称互相转换。
    /// </summary>
    public enum KeyBoardCodeType
    {
        ESC,
        F1,
        F2,
        F3,
        F4,
        F5,
        F6,
        F7,
        F8,
        F9,
        F10,
        F11,
        F12,
        GRAVE,
        KEY_1,
        KEY_2,
        KEY_3,
        KEY_4,
        KEY_5,
        KEY_6,
        KEY_7,
        KEY_8,
        KEY_9,
        KEY_0,
        MINUS,
        EQUALS,
        BACKSPACE,
        TAB,
        Q,
        W,
        E,
        R,
        T,
        Y,
        U,
        I,
        O,
        P,
        LBRACKET,
        RBRACKET,
        BACKSLASH,
        CAPSLOCK,
        A,
        S,
        D,
        F,
        G,
        H,
        J,
        K,
        L,
        SEMICOLON,
        APOSTROPHE,
        ENTER,
        LSHIFT,
        Z,
        X,
        C,
        V,
        B,
        N,
        M,
        COMMA,
        PERIOD,
        SLASH,
        RSHIFT,
        LCTRL,
        LWIN,
        LALT,
        SPACE,
        RALT,
        RWIN,
        APPS,
        RCTRL,
        PRINTSCREEN,
        SCROLLLOCK,
        PAUSE,
        INSERT,
        HOME,
        PAGEUP,
        DELETE,
        END,
        PAGEDOWN,
        UP,
        LEFT,
        DOWN,
        RIGHT,
        NUMLOCK,
        NUMPAD_DIVIDE,
        NUMPAD_MULTIPLY,
        NUMPAD_SUBTRACT,
        NUMPAD_ADD,
        NUMPAD_DECIMAL,
        NUMPAD0,
        NUMPAD1,
        NUMPAD2,
        NUMPAD3,
        NUMPAD4,
        NUMPAD5,
        NUMPAD6,
        NUMPAD7,
        NUMPAD8,
        NUMPAD9,
    }

    /// <summary>
    /// Windows 虚拟键码（Windows 映射）。
    /// </summary>
    public enum FipKeys
    {
        ESC = 0x1B,
        F1 = 0x70,
        F2 = 0x71,
        F3 = 0x72,
        F4 = 0x73,
        F5 = 0x74,
        F6 = 0x75,
        F7 = 0x76,
        F8 = 0x77,
        F9 = 0x78,
        F10 = 0x79,
        F11 = 0x7A,
        F12 = 0x7B,
        GRAVE = 0xC0,
        KEY_1 = 0x31,
        KEY_2 = 0x32,
        KEY_3 = 0x33,
        KEY_4 = 0x34,
        KEY_5 = 0x35,
        KEY_6 = 0x36,
        KEY_7 = 0x37,
        KEY_8 = 0x38,
        KEY_9 = 0x39,
        KEY_0 = 0x30,
        MINUS = 0xBD,
        EQUALS = 0xBB,
        BACKSPACE = 0x08,
        TAB = 0x09,
        Q = 0x51,
        W = 0x57,
        E = 0x45,
        R = 0x52,
        T = 0x54,
        Y = 0x59,
        U = 0x55,
        I = 0x49,
        O = 0x4F,
        P = 0x50,
        LBRACKET = 0xDB,
        RBRACKET = 0xDD,
        BACKSLASH = 0xDC,
        CAPSLOCK = 0x14,
        A = 0x41,
        S = 0x53,
        D = 0x44,
        F = 0x46,
        G = 0x47,
        H = 0x48,
        J = 0x4A,
        K = 0x4B,
        L = 0x4C,
        SEMICOLON = 0xBA,
        APOSTROPHE = 0xDE,
        ENTER = 0x0D,
        LSHIFT = 0xA0,
        Z = 0x5A,
        X = 0x58,
        C = 0x43,
        V = 0x56,
        B = 0x42,
        N = 0x4E,
        M = 0x4D,
        COMMA = 0xBC,
        PERIOD = 0xBE,
        SLASH = 0xBF,
        RSHIFT = 0xA1,
        LCTRL = 0xA2,
        LWIN = 0x5B,
        LALT = 0xA4,
        SPACE = 0x20,
        RALT = 0xA5,
        RWIN = 0x5C,
        APPS = 0x5D,
        RCTRL = 0xA3,
        PRINTSCREEN = 0x2C,
        SCROLLLOCK = 0x91,
        PAUSE = 0x13,
        INSERT = 0x2D,
        HOME = 0x24,
        PAGEUP = 0x21,
        DELETE = 0x2E,
        END = 0x23,
        PAGEDOWN = 0x22,
        UP = 0x26,
        LEFT = 0x25,
        DOWN = 0x28,
        RIGHT = 0x27,
        NUMLOCK = 0x90,
        NUMPAD_DIVIDE = 0x6F,
        NUMPAD_MULTIPLY = 0x6A,
        NUMPAD_SUBTRACT = 0x6D,
        NUMPAD_ADD = 0x6B,
        NUMPAD_DECIMAL = 0x6E,
        NUMPAD0 = 0x60,
        NUMPAD1 = 0x61,
        NUMPAD2 = 0x62,
        NUMPAD3 = 0x63,
        NUMPAD4 = 0x64,
        NUMPAD5 = 0x65,
        NUMPAD6 = 0x66,
        NUMPAD7 = 0x67,
        NUMPAD8 = 0x68,
        NUMPAD9 = 0x69,
    }

    /// <summary>
    /// 键盘扫描码（BIOS 映射）；扩展键带 0xE000（Pause 为 0xE11D）。
    /// </summary>
    public enum FipRawKeys
    {
        ESC = 0x01,
        F1 = 0x3B,
        F2 = 0x3C,
        F3 = 0x3D,
        F4 = 0x3E,
        F5 = 0x3F,
        F6 = 0x40,
        F7 = 0x41,
        F8 = 0x42,
        F9 = 0x43,
        F10 = 0x44,
        F11 = 0x57,
        F12 = 0x58,
        GRAVE = 0x29,
        KEY_1 = 0x02,
        KEY_2 = 0x03,
        KEY_3 = 0x04,
        KEY_4 = 0x05,
        KEY_5 = 0x06,
        KEY_6 = 0x07,
        KEY_7 = 0x08,
        KEY_8 = 0x09,
        KEY_9 = 0x0A,
        KEY_0 = 0x0B,
        MINUS = 0x0C,
        EQUALS = 0x0D,
        BACKSPACE = 0x0E,
        TAB = 0x0F,
        Q = 0x10,
        W = 0x11,
        E = 0x12,
        R = 0x13,
        T = 0x14,
        Y = 0x15,
        U = 0x16,
        I = 0x17,
        O = 0x18,
        P = 0x19,
        LBRACKET = 0x1A,
        RBRACKET = 0x1B,
        BACKSLASH = 0x2B,
        CAPSLOCK = 0x3A,
        A = 0x1E,
        S = 0x1F,
        D = 0x20,
        F = 0x21,
        G = 0x22,
        H = 0x23,
        J = 0x24,
        K = 0x25,
        L = 0x26,
        SEMICOLON = 0x27,
        APOSTROPHE = 0x28,
        ENTER = 0x1C,
        LSHIFT = 0x2A,
        Z = 0x2C,
        X = 0x2D,
        C = 0x2E,
        V = 0x2F,
        B = 0x30,
        N = 0x31,
        M = 0x32,
        COMMA = 0x33,
        PERIOD = 0x34,
        SLASH = 0x35,
        RSHIFT = 0x36,
        LCTRL = 0x1D,
        LWIN = 0xE05B,
        LALT = 0x38,
        SPACE = 0x39,
        RALT = 0xE038,
        RWIN = 0xE05C,
        APPS = 0xE05D,
        RCTRL = 0xE01D,
        PRINTSCREEN = 0xE037,
        SCROLLLOCK = 0x46,
        PAUSE = 0xE11D,
        INSERT = 0xE052,
        HOME = 0xE047,
        PAGEUP = 0xE049,
        DELETE = 0xE053,
        END = 0xE04F,
        PAGEDOWN = 0xE051,
        UP = 0xE048,
        LEFT = 0xE04B,
        DOWN = 0xE050,
        RIGHT = 0xE04D,
        NUMLOCK = 0x45,
        NUMPAD_DIVIDE = 0xE035,
        NUMPAD_MULTIPLY = 0x37,
        NUMPAD_SUBTRACT = 0x4A,
        NUMPAD_ADD = 0x4E,
        NUMPAD_DECIMAL = 0x53,
        NUMPAD0 = 0x52,
        NUMPAD1 = 0x4F,
        NUMPAD2 = 0x50,
        NUMPAD3 = 0x51,
        NUMPAD4 = 0x4B,
        NUMPAD5 = 0x4C,
        NUMPAD6 = 0x4D,
        NUMPAD7 = 0x47,
        NUMPAD8 = 0x48,
        NUMPAD9 = 0x49,
    }

    /// <summary>
    /// 鼠标元素显示的按键，名称与 MouseButtons 相同。
    /// </summary>
    public enum MouseCodeType
    {
        Left,
        Right,
        Middle,
        XButton1,
        XButton2,
    }

    /// <summary>
    /// 玩家（手柄）序号，数值即玩家 ID 元素的帧序号。
    /// </summary>
    public enum GamepadUserIdx
    {
        Player1 = 0,
        Player2 = 1,
        Player3 = 2,
        Player4 = 3,
    }

    public enum Side
    {
        Left,
        Right,
    }

    /// <summary>
    /// 扳机图像从闲置到按下的填充方向；Up,Down,Left,Right = 1,2,3,4，没有 0。
    /// </summary>
    public enum Direction
    {
        Up = 1,
        Down = 2,
        Left = 3,
        Right = 4,
    }

    public enum ElementType
    {
        Texture,
        KeyboardButton,
        MouseButton,
        MouseWheel,
        MouseMovement,
        GamepadButton,
        GamepadTrigger,
        AnalogStick,
        DPad,
        GamepadPlayerId,
    }

    /// <summary>
    /// 导出格式；菜单项没有 Tag 时取 0。
    /// </summary>
    public enum ExportType
    {
        ProjectFile,
        JsonAndPng,
    }

    /// <summary>
    /// Arrow：图像转向鼠标移动的方向；Ball：图像在半径内随鼠标偏移。
    /// </summary>
    public enum MouseMoveType
    {
        Arrow,
        Ball,
        TRIGGER,
    }

    /// <summary>
    /// 图像编辑器显示编辑后的图像还是原图。
    /// </summary>
    public enum ImageSourceType
    {
        MainImage,
        Original,
    }

    public enum MouseWheelDirection
    {
        Up,
        Down,
    }

    /// <summary>
    /// Absolute：起点与终点是屏幕坐标；Relative：相对开始时光标位置的偏移。
    /// </summary>
    public enum MouseMoveMode
    {
        Absolute,
        Relative,
    }

    /// <summary>
    /// Once：触发一次；Hold：按住时循环；Toggle：每次触发开始或停止循环。
    /// </summary>
    public enum TriggerMode
    {
        Once,
        Hold,
        Toggle,
    }

    /// <summary>
    /// 按下或松开时触发。
    /// </summary>
    public enum TriggerTiming
    {
        Press,
        Release,
    }

    public enum TriggerCommand
    {
        Start,
        Stop,
    }

    /// <summary>
    /// 在右键的宏步骤之后（Right）或之前（Left）插入。
    /// </summary>
    public enum MacroAddDirection
    {
        Right,
        Left,
    }

    /// <summary>
    /// PNG 也代表 .jpg、.jpeg 与 .bmp；GIF 保留原始字节以播放动画。
    /// </summary>
    public enum XImageType
    {
        PNG,
        GIF,
        Unknown,
    }

    /// <summary>
    /// 编辑窗口是由保存还是放弃关闭的。
    /// </summary>
    public enum WindowCloseType
    {
        Discard,
        Save,
    }

    /// <summary>
    /// 终端运行命令所用的外壳。
    /// </summary>
    public enum CommandBackEnd
    {
        Cmd,
        PowerShell,
    }
}
