/*
 * Carries one display element's saved settings as plain get/set properties with defaults, so it
 * can be written out and read back as data. It holds the element's position, source mapping,
 * scale, image data, timing and the selected gamepad, keyboard or mouse input.
 */
using System.Text.Json.Serialization;
using FancyInput.Models;

namespace FancyInput.ViewModels
{
    public class ElementViewModelDto
    {
        public ElementType ElementType { get; set; }

        public string Id { get; set; } = string.Empty;
        public int Idx { get; set; }
        /// <summary>
        /// A newly created or restored element is visible unless the stored value says otherwise.
        /// </summary>
        public bool IsVisible { get; set; } = true;

        public int PosX { get; set; }
        public int PosY { get; set; }
        /// <summary>
        /// Stays null when no anchor index is stored.
        /// </summary>
        public int? OffsetAnchorSavedIdx { get; set; }

        public int MappingU { get; set; }
        public int MappingV { get; set; }
        public int MappingW { get; set; }
        public int MappingH { get; set; }

        public double LogScale { get; set; }
        /// <summary>
        /// Byte arrays and lists start empty instead of null, so readers can enumerate them without
        /// a null check.
        /// </summary>
        public byte[] ImageBackGroundColor { get; set; } = [];

        /// <summary>
        /// Falls back to 50 milliseconds when the stored data leaves this out.
        /// </summary>
        public int StopwatchMilliseconds { get; set; } = 50;

        public List<byte[]> Images { get; set; } = [];
        public List<byte[]> ImagesGifRaw { get; set; } = [];

        public int Radius { get; set; }
        public int MouseRadius { get; set; }

        public bool IsTriggerMode { get; set; }
        public bool UseStopwatch { get; set; }

        public GamepadCodeType SelectedGamepadButton { get; set; }
        public KeyBoardCodeType SelectedKeyBoardButton { get; set; }
        public MouseCodeType SelectedMouseButton { get; set; }

        public Side SelectedSide { get; set; }
        public Direction SelectedDirection { get; set; }

        public MouseMoveType SelectedMouseMoveType { get; set; }
    }
}
