/*
 * The Win32 Raw Input side of input capture. It registers the keyboard and the mouse for the
 * InputParser's hidden window with RIDEV_INPUTSINK, so WM_INPUT keeps arriving while another
 * program has the focus, and reads one WM_INPUT message into a RAWINPUT. The mouse registration
 * can be removed and restored around a drag: the overlay does it itself, and WndDragProc does it
 * for the program's other windows while the system moves them. ScreenCenterX/Y give the primary
 * screen's centre in the units of GetCursorPos.
 */
using System;
using System.Runtime.InteropServices;

namespace FancyInput.Models
{
    public static class RawInputParser
    {
        private const int WM_ENTERSIZEMOVE = 0x0231;
        private const int WM_EXITSIZEMOVE = 0x0232;
        private const uint RIDEV_REMOVE = 0x00000001;
        private const uint RIDEV_INPUTSINK = 0x00000100;
        private const uint RID_INPUT = 0x10000003;
        private const ushort USAGE_MOUSE = 0x02;
        private const ushort USAGE_KEYBOARD = 0x06;
        internal const uint RIM_TYPEMOUSE = 0;
        internal const uint RIM_TYPEKEYBOARD = 1;

        /// <summary>
        /// 接收 WM_INPUT 的窗口（当前 InputParser 的隐藏窗口）。
        /// </summary>
        private static IntPtr _target = IntPtr.Zero;

        /// <summary>
        /// 主屏幕中心的横坐标，与光标坐标同一像素单位。
        /// </summary>
        public static double ScreenCenterX => GetSystemMetrics(SM_CXSCREEN) / 2.0;
        /// <summary>
        /// 主屏幕中心的纵坐标，与光标坐标同一像素单位。
        /// </summary>
        public static double ScreenCenterY => GetSystemMetrics(SM_CYSCREEN) / 2.0;

        /// <summary>
        /// 将键盘和鼠标的原始输入注册到指定窗口（后台也接收）。
        /// </summary>
        internal static void Register(IntPtr hwnd)
        {
            _target = hwnd;
            RegisterDevice(USAGE_KEYBOARD, RIDEV_INPUTSINK, hwnd);
            RegisterDevice(USAGE_MOUSE, RIDEV_INPUTSINK, hwnd);
        }

        /// <summary>
        /// 移除键盘和鼠标的原始输入注册。
        /// </summary>
        internal static void Unregister()
        {
            RegisterDevice(USAGE_KEYBOARD, RIDEV_REMOVE, IntPtr.Zero);
            RegisterDevice(USAGE_MOUSE, RIDEV_REMOVE, IntPtr.Zero);
            _target = IntPtr.Zero;
        }

        /// <summary>
        /// 恢复鼠标原始输入（拖动结束后）。
        /// </summary>
        public static void RegisterRawInputMouse()
        {
            if (_target != IntPtr.Zero)
                RegisterDevice(USAGE_MOUSE, RIDEV_INPUTSINK, _target);
        }

        /// <summary>
        /// 暂停鼠标原始输入（拖动期间）。
        /// </summary>
        public static void UnregisterRawInputMouse()
        {
            if (_target != IntPtr.Zero)
                RegisterDevice(USAGE_MOUSE, RIDEV_REMOVE, IntPtr.Zero);
        }

        /// <summary>
        /// 窗口拖动消息钩子：系统移动或缩放窗口期间暂停鼠标原始输入，结束后恢复。
        /// </summary>
        public static IntPtr WndDragProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == WM_ENTERSIZEMOVE)
                UnregisterRawInputMouse();
            else if (msg == WM_EXITSIZEMOVE)
                RegisterRawInputMouse();
            return IntPtr.Zero;
        }

        /// <summary>
        /// 读取一条 WM_INPUT 消息（lParam 为 HRAWINPUT）。
        /// </summary>
        internal static bool TryRead(IntPtr lParam, out RAWINPUT input)
        {
            uint size = (uint)Marshal.SizeOf<RAWINPUT>();
            uint read = GetRawInputData(lParam, RID_INPUT, out input, ref size, (uint)Marshal.SizeOf<RAWINPUTHEADER>());
            return read != uint.MaxValue && read != 0;
        }

        private static void RegisterDevice(ushort usage, uint flags, IntPtr hwnd)
        {
            var device = new RAWINPUTDEVICE { usUsagePage = 0x01, usUsage = usage, dwFlags = flags, hwndTarget = hwnd };
            RegisterRawInputDevices([device], 1, (uint)Marshal.SizeOf<RAWINPUTDEVICE>());
        }

        #region Win32
        private const int SM_CXSCREEN = 0;
        private const int SM_CYSCREEN = 1;

        [StructLayout(LayoutKind.Sequential)]
        private struct RAWINPUTDEVICE
        {
            public ushort usUsagePage;
            public ushort usUsage;
            public uint dwFlags;
            public IntPtr hwndTarget;
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct RAWINPUTHEADER
        {
            public uint dwType;
            public uint dwSize;
            public IntPtr hDevice;
            public IntPtr wParam;
        }

        [StructLayout(LayoutKind.Explicit)]
        internal struct RAWMOUSE
        {
            [FieldOffset(0)] public ushort usFlags;
            [FieldOffset(4)] public ushort usButtonFlags;
            [FieldOffset(6)] public ushort usButtonData;
            [FieldOffset(8)] public uint ulRawButtons;
            [FieldOffset(12)] public int lLastX;
            [FieldOffset(16)] public int lLastY;
            [FieldOffset(20)] public uint ulExtraInformation;
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct RAWKEYBOARD
        {
            public ushort MakeCode;
            public ushort Flags;
            public ushort Reserved;
            public ushort VKey;
            public uint Message;
            public uint ExtraInformation;
        }

        [StructLayout(LayoutKind.Explicit)]
        internal struct RAWINPUTDATA
        {
            [FieldOffset(0)] public RAWMOUSE mouse;
            [FieldOffset(0)] public RAWKEYBOARD keyboard;
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct RAWINPUT
        {
            public RAWINPUTHEADER header;
            public RAWINPUTDATA data;
        }

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool RegisterRawInputDevices(RAWINPUTDEVICE[] pRawInputDevices, uint uiNumDevices, uint cbSize);

        [DllImport("user32.dll")]
        private static extern uint GetRawInputData(IntPtr hRawInput, uint uiCommand, out RAWINPUT pData, ref uint pcbSize, uint cbSizeHeader);

        [DllImport("user32.dll")]
        private static extern int GetSystemMetrics(int nIndex);
        #endregion
    }
}
