/*
 * The .fips overlay group file: a JSON array with one entry per loaded overlay, holding how its
 * layout is loaded (LoadMode and the paths) and where and how it sits on screen (position, scale,
 * fixed, top-most, hidden, yellow border removed). The main window's view model writes it from the
 * loaded overlays and reopens each entry.
 */
using System.IO;
using System.Text.Json;

namespace FancyInput.ViewModels
{
    public class OverlayGroupItemDto
    {
        public LoadMode LoadMode { get; set; }
        public string PngFilePath { get; set; } = string.Empty;
        public string JsonFilePath { get; set; } = string.Empty;
        public string ProjectFilePath { get; set; } = string.Empty;
        public double Left { get; set; }
        public double Top { get; set; }
        public double Scale { get; set; }
        public bool IsLocationFixed { get; set; }
        public bool IsTopMost { get; set; } = true;
        public bool IsHide { get; set; }
        public bool IsRemoveYellowBorder { get; set; }

        public static void WriteGroup(string path, IEnumerable<OverlayGroupItemDto> items) =>
            File.WriteAllText(path, JsonSerializer.Serialize(items, new JsonSerializerOptions { WriteIndented = true }));

        public static List<OverlayGroupItemDto> ReadGroup(string path) =>
            JsonSerializer.Deserialize<List<OverlayGroupItemDto>>(File.ReadAllText(path)) ?? [];
    }
}
