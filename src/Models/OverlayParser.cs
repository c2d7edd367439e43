/*
 * The overlay layout format: a JSON file beside a PNG atlas. OverlayRoot holds the elements and the
 * overlay's size; each OverlayElement holds its type, id, position, atlas rectangle and the
 * optional fields of its type. Member names are the JSON's own, and enum values are written as
 * numbers. Optional fields are null when absent and left out when written. OverlayParser reads a
 * layout file into an OverlayRoot.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FancyInput.Models
{
    /// <summary>
    /// Root of an overlay layout JSON file.
    /// </summary>
    public class OverlayRoot
    {
        public List<OverlayElement> elements { get; set; } = new List<OverlayElement>();
        public int overlay_width { get; set; }
        public int overlay_height { get; set; }
    }

    /// <summary>
    /// One element of an overlay layout: pos is [x, y], mapping is the atlas rectangle [u, v, w, h].
    /// </summary>
    public class OverlayElement
    {
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            WriteIndented = true,
        };

        public ElementType type { get; set; }
        public string id { get; set; } = string.Empty;
        public int[] pos { get; set; } = [];
        public int[] mapping { get; set; } = [];
        /// <summary>
        /// GamepadCodeType, KeyBoardCodeType or MouseCodeType value, by the element's type.
        /// </summary>
        public int? code { get; set; }
        public bool? trigger_mode { get; set; }
        public Side? side { get; set; }
        public Direction? direction { get; set; }
        public int? stick_radius { get; set; }
        public MouseMoveType? mouse_type { get; set; }
        public int? mouse_radius { get; set; }

        /// <summary>
        /// The element's JSON text as the layout file holds it, indented, without null fields.
        /// </summary>
        public string ToJSON() => JsonSerializer.Serialize(this, JsonOptions);
    }

    /// <summary>
    /// Reads overlay layout JSON files.
    /// </summary>
    public static class OverlayParser
    {
        /// <summary>
        /// Reads the layout file at jsonPath. Throws JsonException for text that is not a layout
        /// object, and InvalidDataException for a file holding null or no element list.
        /// </summary>
        public static OverlayRoot Parse(string jsonPath)
        {
            var root = JsonSerializer.Deserialize<OverlayRoot>(File.ReadAllText(jsonPath));
            if (root?.elements == null)
                throw new InvalidDataException($"不是有效的布局JSON文件：{jsonPath}");
            return root;
        }
    }
}
