/*
 * The program's one source of input events. A hidden message-only window receives the keyboard
 * and mouse through Raw Input (RawInputParser registers it, so input also arrives while another
 * program has the focus), and a 10 ms dispatcher timer polls the four XInput pads and the SDL
 * event queue. Each change becomes one InputArgs raised through GetInput; the window hook and the
 * timers run on the thread that created the parser, so handlers run on the UI thread. Mouse
 * movement and the wheel also get a StopMove once they rest. Pads that XInput reads are kept off
 * SDL, except for their guide button, which XInput does not report. Without SDL's native library
 * the parser runs without SDL pads.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using System.Windows.Threading;
using SDL;
using MouseButtons = System.Windows.Forms.MouseButtons;

namespace FancyInput.Models
{
    public class InputParser : IDisposable
    {
        /// <summary>
        /// 每个输入事件（键盘、鼠标、XInput 手柄、SDL 手柄）都在 UI 线程上由此发出。
        /// </summary>
        public event EventHandler<InputArgs>? GetInput;

        private const int WM_INPUT = 0x00FF;
        private const ushort RI_KEY_BREAK = 0x01;
        private const ushort RI_KEY_E0 = 0x02;
        private const ushort RI_KEY_E1 = 0x04;
        private const ushort RI_MOUSE_WHEEL = 0x0400;
        private const int ERROR_SUCCESS = 0;
        private const int XUSER_MAX_COUNT = 4;

        /// <summary>
        /// (按下位, 松开位, 按键)：RAWMOUSE.usButtonFlags 中每个鼠标按键的两位。
        /// </summary>
        private static readonly (ushort Down, ushort Up, MouseButtons Button)[] MouseButtonBits =
        [
            (0x0001, 0x0002, MouseButtons.Left),
            (0x0004, 0x0008, MouseButtons.Right),
            (0x0010, 0x0020, MouseButtons.Middle),
            (0x0040, 0x0080, MouseButtons.XButton1),
            (0x0100, 0x0200, MouseButtons.XButton2),
        ];

        private readonly HwndSource _window;
        private readonly DispatcherTimer _padTimer;
        private readonly DispatcherTimer _moveRestTimer;
        private readonly DispatcherTimer _wheelRestTimer;

        /// <summary>
        /// 当前按住的键（扫描码），用来丢弃按住不放时的自动重复。
        /// </summary>
        private readonly HashSet<int> _keysDown = new HashSet<int>();
        private bool _isMoving;
        private int _lastCursorX;
        private int _lastCursorY;

        private readonly XINPUT_GAMEPAD[] _xinputLast = new XINPUT_GAMEPAD[XUSER_MAX_COUNT];
        private readonly bool[] _xinputConnected = new bool[XUSER_MAX_COUNT];
        /// <summary>
        /// 未连接的 XInput 槽位每隔这么多次轮询才重新查询一次（查询未连接的槽位较慢）。
        /// </summary>
        private const int XINPUT_RECHECK_TICKS = 100;
        private int _xinputRecheck = XINPUT_RECHECK_TICKS;

        private readonly bool _sdlEnabled;
        /// <summary>
        /// 每个 SDL 手柄当前按住的按键，以及 [左 x, 左 y, 右 x, 右 y] 摇杆值（y 向上为正）。
        /// </summary>
        private readonly Dictionary<SDL_JoystickID, FIPGamepadButtonflags> _sdlHeld = new Dictionary<SDL_JoystickID, FIPGamepadButtonflags>();
        private readonly Dictionary<SDL_JoystickID, int[]> _sdlSticks = new Dictionary<SDL_JoystickID, int[]>();
        /// <summary>
        /// XInput 也能读到的 SDL 手柄，只转发其 Guide 键。
        /// </summary>
        private readonly HashSet<SDL_JoystickID> _sdlXInputPads = new HashSet<SDL_JoystickID>();

        public InputParser()
        {
            _window = new HwndSource(0, 0, 0, 0, 0, "FancyInputRawInput", new IntPtr(-3)); // HWND_MESSAGE
            _window.AddHook(WndProc);
            RawInputParser.Register(_window.Handle);

            _moveRestTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
            _moveRestTimer.Tick += MoveRestTimer_Tick;
            _wheelRestTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(150) };
            _wheelRestTimer.Tick += WheelRestTimer_Tick;

            _sdlEnabled = InitSdl();
            _padTimer = new DispatcherTimer(DispatcherPriority.Input) { Interval = TimeSpan.FromMilliseconds(10) };
            _padTimer.Tick += PadTimer_Tick;
            _padTimer.Start();
        }

        public void Dispose()
        {
            _padTimer.Stop();
            _moveRestTimer.Stop();
            _wheelRestTimer.Stop();
            RawInputParser.Unregister();
            _window.RemoveHook(WndProc);
            _window.Dispose();
            if (_sdlEnabled)
                SDL3.SDL_Quit();
        }

        private void Raise(InputArgs e) => GetInput?.Invoke(this, e);

        #region Keyboard and mouse (Raw Input)
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == WM_INPUT && RawInputParser.TryRead(lParam, out var input))
            {
                if (input.header.dwType == RawInputParser.RIM_TYPEKEYBOARD)
                    HandleKeyboard(input.data.keyboard);
                else if (input.header.dwType == RawInputParser.RIM_TYPEMOUSE)
                    HandleMouse(input.data.mouse);
            }
            return IntPtr.Zero;
        }

        /// <summary>
        /// RawKey 为扫描码（E0 扩展键带 0xE000，Pause 为 0xE11D），Key 为区分左右的虚拟键码。
        /// 按 BIOS 映射：扫描码对应实体按键，不受键盘布局和 NumLock 影响。
        /// </summary>
        private void HandleKeyboard(RawInputParser.RAWKEYBOARD kb)
        {
            // 0xFF marks the fake keys inside escape sequences (the shift around PrintScreen, the
            // second half of Pause).
            if (kb.VKey == 0xFF)
                return;
            bool isE0 = (kb.Flags & RI_KEY_E0) != 0;
            int rawKey = kb.MakeCode | (isE0 ? 0xE000 : 0) | ((kb.Flags & RI_KEY_E1) != 0 ? 0xE100 : 0);
            int vk = kb.VKey switch
            {
                0x10 => kb.MakeCode == 0x36 ? 0xA1 : 0xA0, // VK_SHIFT -> VK_RSHIFT / VK_LSHIFT
                0x11 => isE0 ? 0xA3 : 0xA2,                // VK_CONTROL -> VK_RCONTROL / VK_LCONTROL
                0x12 => isE0 ? 0xA5 : 0xA4,                // VK_MENU -> VK_RMENU / VK_LMENU
                _ => kb.VKey,
            };
            ButtonState state;
            if ((kb.Flags & RI_KEY_BREAK) != 0)
            {
                _keysDown.Remove(rawKey);
                state = ButtonState.Released;
            }
            else
            {
                if (!_keysDown.Add(rawKey))
                    return; // key repeat
                state = ButtonState.Pressed;
            }
            Raise(new InputArgs
            {
                Device = InputDevice.Keyboard,
                State = state,
                Key = (FipKeys)vk,
                RawKey = (FipRawKeys)rawKey,
                KeyBoardMappingType = KeyBoardMappingType.BIOS,
            });
        }

        private void HandleMouse(RawInputParser.RAWMOUSE mouse)
        {
            foreach (var (down, up, button) in MouseButtonBits)
            {
                if ((mouse.usButtonFlags & down) != 0)
                    Raise(new InputArgs { Device = InputDevice.MouseButton, MouseButton = button, State = ButtonState.Pressed, Tag = button.ToString() });
                if ((mouse.usButtonFlags & up) != 0)
                    Raise(new InputArgs { Device = InputDevice.MouseButton, MouseButton = button, State = ButtonState.Released, Tag = button.ToString() });
            }
            if ((mouse.usButtonFlags & RI_MOUSE_WHEEL) != 0)
            {
                _wheelRestTimer.Stop();
                _wheelRestTimer.Start();
                Raise(new InputArgs { Device = InputDevice.MouseWheel, Value = (short)mouse.usButtonData });
            }
            if (mouse.lLastX != 0 || mouse.lLastY != 0)
            {
                GetCursorPos(out var cursor);
                _lastCursorX = cursor.X;
                _lastCursorY = cursor.Y;
                _moveRestTimer.Stop();
                _moveRestTimer.Start();
                Raise(new InputArgs
                {
                    Device = InputDevice.MouseMove,
                    ValueVector = [mouse.lLastX, mouse.lLastY, cursor.X, cursor.Y],
                    MoveState = _isMoving ? null : MoveState.StartMove,
                });
                _isMoving = true;
            }
        }

        private void MoveRestTimer_Tick(object? sender, EventArgs e)
        {
            _moveRestTimer.Stop();
            _isMoving = false;
            Raise(new InputArgs
            {
                Device = InputDevice.MouseMove,
                ValueVector = [0, 0, _lastCursorX, _lastCursorY],
                MoveState = MoveState.StopMove,
            });
        }

        private void WheelRestTimer_Tick(object? sender, EventArgs e)
        {
            _wheelRestTimer.Stop();
            Raise(new InputArgs { Device = InputDevice.MouseWheel, MoveState = MoveState.StopMove });
        }
        #endregion

        private void PadTimer_Tick(object? sender, EventArgs e)
        {
            PollXInput();
            if (_sdlEnabled)
                PollSdl();
        }

        #region XInput
        /// <summary>
        /// 与上次状态比较：每个变化的按键一个事件，摇杆和扳机变化时各一个事件。断开的手柄按全部松开处理。
        /// </summary>
        private void PollXInput()
        {
            bool recheck = ++_xinputRecheck >= XINPUT_RECHECK_TICKS;
            if (recheck)
                _xinputRecheck = 0;
            for (int i = 0; i < XUSER_MAX_COUNT; i++)
            {
                if (!_xinputConnected[i] && !recheck)
                    continue;
                _xinputConnected[i] = XInputGetState(i, out var state) == ERROR_SUCCESS;
                var now = _xinputConnected[i] ? state.Gamepad : default;
                var last = _xinputLast[i];
                _xinputLast[i] = now;
                var user = (GamepadUserIdx)i;

                int changed = now.wButtons ^ last.wButtons;
                foreach (var flag in Enum.GetValues<FIPGamepadButtonflags>())
                {
                    if ((changed & (int)flag) == 0)
                        continue;
                    Raise(new InputArgs
                    {
                        Device = InputDevice.XInputButton,
                        GamepadUserIdx = user,
                        Flag = flag,
                        Flags = (FIPGamepadButtonflags)now.wButtons,
                        State = (now.wButtons & (int)flag) != 0 ? ButtonState.Pressed : ButtonState.Released,
                        Tag = flag.ToString(),
                    });
                }
                if (now.sThumbLX != last.sThumbLX || now.sThumbLY != last.sThumbLY)
                    Raise(new InputArgs { Device = InputDevice.XInputStick, GamepadUserIdx = user, Side = Side.Left, ValueVector = [now.sThumbLX, now.sThumbLY] });
                if (now.sThumbRX != last.sThumbRX || now.sThumbRY != last.sThumbRY)
                    Raise(new InputArgs { Device = InputDevice.XInputStick, GamepadUserIdx = user, Side = Side.Right, ValueVector = [now.sThumbRX, now.sThumbRY] });
                if (now.bLeftTrigger != last.bLeftTrigger)
                    Raise(new InputArgs { Device = InputDevice.XInputTrigger, GamepadUserIdx = user, Side = Side.Left, Value = now.bLeftTrigger });
                if (now.bRightTrigger != last.bRightTrigger)
                    Raise(new InputArgs { Device = InputDevice.XInputTrigger, GamepadUserIdx = user, Side = Side.Right, Value = now.bRightTrigger });
            }
        }
        #endregion

        #region SDL
        /// <summary>
        /// 初始化 SDL 手柄子系统；SDL 本地库无法加载时返回 false，此后不读取 SDL 手柄。
        /// </summary>
        private static bool InitSdl()
        {
            try
            {
                // Pads keep reporting while another program has the focus.
                SDL3.SDL_SetHint(SDL3.SDL_HINT_JOYSTICK_ALLOW_BACKGROUND_EVENTS, "1");
                return SDL3.SDL_Init(SDL_InitFlags.SDL_INIT_GAMEPAD);
            }
            catch (DllNotFoundException)
            {
                return false;
            }
        }

        private unsafe void PollSdl()
        {
            SDL_Event ev;
            while (SDL3.SDL_PollEvent(&ev))
            {
                switch (ev.Type)
                {
                    case SDL_EventType.SDL_EVENT_GAMEPAD_ADDED:
                        var type = SDL3.SDL_GetRealGamepadTypeForID(ev.gdevice.which);
                        if (type == SDL_GamepadType.SDL_GAMEPAD_TYPE_XBOX360 || type == SDL_GamepadType.SDL_GAMEPAD_TYPE_XBOXONE)
                            _sdlXInputPads.Add(ev.gdevice.which);
                        SDL3.SDL_OpenGamepad(ev.gdevice.which);
                        break;
                    case SDL_EventType.SDL_EVENT_GAMEPAD_REMOVED:
                        SDL3.SDL_CloseGamepad(SDL3.SDL_GetGamepadFromID(ev.gdevice.which));
                        _sdlXInputPads.Remove(ev.gdevice.which);
                        _sdlHeld.Remove(ev.gdevice.which);
                        _sdlSticks.Remove(ev.gdevice.which);
                        break;
                    case SDL_EventType.SDL_EVENT_GAMEPAD_BUTTON_DOWN:
                    case SDL_EventType.SDL_EVENT_GAMEPAD_BUTTON_UP:
                        HandleSdlButton(ev.gbutton.which, ev.gbutton.Button, ev.gbutton.down);
                        break;
                    case SDL_EventType.SDL_EVENT_GAMEPAD_AXIS_MOTION:
                        if (!_sdlXInputPads.Contains(ev.gaxis.which))
                            HandleSdlAxis(ev.gaxis.which, ev.gaxis.Axis, ev.gaxis.value);
                        break;
                }
            }
        }

        private static unsafe GamepadUserIdx SdlUser(SDL_JoystickID id)
        {
            return (GamepadUserIdx)Math.Clamp(SDL3.SDL_GetGamepadPlayerIndex(SDL3.SDL_GetGamepadFromID(id)), 0, 3);
        }

        private void HandleSdlButton(SDL_JoystickID id, SDL_GamepadButton button, bool down)
        {
            var state = down ? ButtonState.Pressed : ButtonState.Released;
            if (button == SDL_GamepadButton.SDL_GAMEPAD_BUTTON_GUIDE)
            {
                Raise(new InputArgs { Device = InputDevice.SDLGuide, GamepadUserIdx = SdlUser(id), State = state, Tag = button.ToString() });
                return;
            }
            if (_sdlXInputPads.Contains(id))
                return;
            FIPGamepadButtonflags? flag = button switch
            {
                SDL_GamepadButton.SDL_GAMEPAD_BUTTON_SOUTH => FIPGamepadButtonflags.A,
                SDL_GamepadButton.SDL_GAMEPAD_BUTTON_EAST => FIPGamepadButtonflags.B,
                SDL_GamepadButton.SDL_GAMEPAD_BUTTON_WEST => FIPGamepadButtonflags.X,
                SDL_GamepadButton.SDL_GAMEPAD_BUTTON_NORTH => FIPGamepadButtonflags.Y,
                SDL_GamepadButton.SDL_GAMEPAD_BUTTON_BACK => FIPGamepadButtonflags.Back,
                SDL_GamepadButton.SDL_GAMEPAD_BUTTON_START => FIPGamepadButtonflags.Start,
                SDL_GamepadButton.SDL_GAMEPAD_BUTTON_LEFT_STICK => FIPGamepadButtonflags.LeftThumb,
                SDL_GamepadButton.SDL_GAMEPAD_BUTTON_RIGHT_STICK => FIPGamepadButtonflags.RightThumb,
                SDL_GamepadButton.SDL_GAMEPAD_BUTTON_LEFT_SHOULDER => FIPGamepadButtonflags.LeftShoulder,
                SDL_GamepadButton.SDL_GAMEPAD_BUTTON_RIGHT_SHOULDER => FIPGamepadButtonflags.RightShoulder,
                SDL_GamepadButton.SDL_GAMEPAD_BUTTON_DPAD_UP => FIPGamepadButtonflags.Up,
                SDL_GamepadButton.SDL_GAMEPAD_BUTTON_DPAD_DOWN => FIPGamepadButtonflags.Down,
                SDL_GamepadButton.SDL_GAMEPAD_BUTTON_DPAD_LEFT => FIPGamepadButtonflags.Left,
                SDL_GamepadButton.SDL_GAMEPAD_BUTTON_DPAD_RIGHT => FIPGamepadButtonflags.Right,
                _ => null,
            };
            if (flag is not FIPGamepadButtonflags f)
                return;
            _sdlHeld.TryGetValue(id, out var held);
            held = down ? held | f : held & ~f;
            _sdlHeld[id] = held;
            Raise(new InputArgs
            {
                Device = InputDevice.SDLButton,
                GamepadUserIdx = SdlUser(id),
                Flag = f,
                Flags = held,
                State = state,
                Tag = button.ToString(),
            });
        }

        /// <summary>
        /// 与 XInput 同一刻度：摇杆 -32768..32767 且 y 向上为正（SDL 的 y 向下为正，取反），扳机 0..32767 换算为 0..255。
        /// </summary>
        private void HandleSdlAxis(SDL_JoystickID id, SDL_GamepadAxis axis, short value)
        {
            if (!_sdlSticks.TryGetValue(id, out var sticks))
                _sdlSticks[id] = sticks = new int[4];
            var user = SdlUser(id);
            switch (axis)
            {
                case SDL_GamepadAxis.SDL_GAMEPAD_AXIS_LEFT_TRIGGER:
                case SDL_GamepadAxis.SDL_GAMEPAD_AXIS_RIGHT_TRIGGER:
                    Raise(new InputArgs
                    {
                        Device = InputDevice.SDLTrigger,
                        GamepadUserIdx = user,
                        Side = axis == SDL_GamepadAxis.SDL_GAMEPAD_AXIS_LEFT_TRIGGER ? Side.Left : Side.Right,
                        Value = Math.Max((int)value, 0) * 255 / 32767,
                    });
                    return;
                case SDL_GamepadAxis.SDL_GAMEPAD_AXIS_LEFTX: sticks[0] = value; break;
                case SDL_GamepadAxis.SDL_GAMEPAD_AXIS_LEFTY: sticks[1] = Math.Min(-value, 32767); break;
                case SDL_GamepadAxis.SDL_GAMEPAD_AXIS_RIGHTX: sticks[2] = value; break;
                case SDL_GamepadAxis.SDL_GAMEPAD_AXIS_RIGHTY: sticks[3] = Math.Min(-value, 32767); break;
                default: return;
            }
            bool left = axis == SDL_GamepadAxis.SDL_GAMEPAD_AXIS_LEFTX || axis == SDL_GamepadAxis.SDL_GAMEPAD_AXIS_LEFTY;
            Raise(new InputArgs
            {
                Device = InputDevice.SDLStick,
                GamepadUserIdx = user,
                Side = left ? Side.Left : Side.Right,
                ValueVector = left ? [sticks[0], sticks[1]] : [sticks[2], sticks[3]],
            });
        }
        #endregion

        #region Win32
        [StructLayout(LayoutKind.Sequential)]
        private struct POINT
        {
            public int X;
            public int Y;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct XINPUT_GAMEPAD
        {
            public ushort wButtons;
            public byte bLeftTrigger;
            public byte bRightTrigger;
            public short sThumbLX;
            public short sThumbLY;
            public short sThumbRX;
            public short sThumbRY;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct XINPUT_STATE
        {
            public uint dwPacketNumber;
            public XINPUT_GAMEPAD Gamepad;
        }

        [DllImport("user32.dll")]
        private static extern bool GetCursorPos(out POINT lpPoint);

        [DllImport("xinput1_4.dll")]
        private static extern int XInputGetState(int dwUserIndex, out XINPUT_STATE pState);
        #endregion
    }
}
