/*
 * The icon shapes shown by IconButton and the macro steps, as simple path geometries on a 24 x 24
 * grid. Each is parsed once and frozen, so every user shares the same instance across threads.
 */
using System.Windows.Media;

namespace FancyInput.Common
{
    public static class PathDataGeometry
    {
        private static Geometry Make(string data)
        {
            var geometry = Geometry.Parse(data);
            geometry.Freeze();
            return geometry;
        }

        public static Geometry EyeOn { get; } = Make("M12,5 C6,5 2,12 2,12 C2,12 6,19 12,19 C18,19 22,12 22,12 C22,12 18,5 12,5 Z M12,9 A3,3 0 1 0 12,15 A3,3 0 1 0 12,9 Z");
        public static Geometry EyeOff { get; } = Make("M12,5 C6,5 2,12 2,12 C2,12 6,19 12,19 C18,19 22,12 22,12 C22,12 18,5 12,5 Z M3,4 L4.5,2.5 L21,19 L19.5,20.5 Z");
        public static Geometry LockOn { get; } = Make("M6,10 L6,7 A6,6 0 0 1 18,7 L18,10 L20,10 L20,22 L4,22 L4,10 Z M8.5,10 L15.5,10 L15.5,7 A3.5,3.5 0 0 0 8.5,7 Z");
        public static Geometry LockOff { get; } = Make("M6,10 L6,7 A6,6 0 0 1 17.5,4.5 L15.3,5.8 A3.5,3.5 0 0 0 8.5,7 L8.5,10 L20,10 L20,22 L4,22 L4,10 Z");
        public static Geometry TerminalRound { get; } = Make("M4,3 L20,3 A2,2 0 0 1 22,5 L22,19 A2,2 0 0 1 20,21 L4,21 A2,2 0 0 1 2,19 L2,5 A2,2 0 0 1 4,3 Z M5,8 L9.5,12 L5,16 L6.5,17.5 L12.5,12 L6.5,6.5 Z M12,16 L12,18 L19,18 L19,16 Z");
        public static Geometry Right { get; } = Make("M4,11 L16,11 L11,6 L12.5,4.5 L20,12 L12.5,19.5 L11,18 L16,13 L4,13 Z");
        public static Geometry Gamepad { get; } = Make("M7,6 L17,6 A5,5 0 0 1 22,11 L22,15 A3,3 0 0 1 16.8,17 L15,15 L9,15 L7.2,17 A3,3 0 0 1 2,15 L2,11 A5,5 0 0 1 7,6 Z");
        public static Geometry KeyBoard { get; } = Make("M2,6 L22,6 L22,18 L2,18 Z M4,8 L4,10 L6,10 L6,8 Z M8,8 L8,10 L10,10 L10,8 Z M12,8 L12,10 L14,10 L14,8 Z M16,8 L16,10 L18,10 L18,8 Z M6,14 L6,16 L18,16 L18,14 Z");
        public static Geometry Mouse { get; } = Make("M12,2 A6,6 0 0 1 18,8 L18,16 A6,6 0 0 1 6,16 L6,8 A6,6 0 0 1 12,2 Z M11,5 L11,10 L13,10 L13,5 Z");
        public static Geometry Cursor { get; } = Make("M5,2 L19,14 L12.5,14.5 L16,21 L13.5,22 L10,15.5 L5,20 Z");
        public static Geometry MouseScroll { get; } = Make("M12,1 L16,5 L8,5 Z M12,23 L8,19 L16,19 Z M9,7 L15,7 L15,17 L9,17 Z");
        public static Geometry CheckSolid { get; } = Make("M12,2 A10,10 0 1 1 11.99,2 Z M10,16.5 L17.5,9 L16,7.5 L10,13.5 L7.5,11 L6,12.5 Z");
        public static Geometry Copy { get; } = Make("M8,2 L20,2 L20,16 L8,16 Z M10,4 L10,14 L18,14 L18,4 Z M4,6 L6,6 L6,20 L16,20 L16,22 L4,22 Z");
    }
}
