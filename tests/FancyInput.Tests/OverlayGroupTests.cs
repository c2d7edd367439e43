/*
 * Tests of the .fips overlay group format: a group of two overlays written by WriteGroup comes back
 * from ReadGroup with each overlay's load mode, paths and placement, the mode stored as a number.
 */
using FancyInput.ViewModels;
using Xunit;

namespace FancyInput.Tests
{
    public class OverlayGroupTests
    {
        [Fact]
        public void WrittenGroupReadsBackEachOverlayInOrder()
        {
            var path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".fips");
            try
            {
                OverlayGroupItemDto.WriteGroup(path, [
                    new() { LoadMode = LoadMode.PngJson, PngFilePath = "a.png", JsonFilePath = "a.json", Left = 10, Top = 20, Scale = -1, IsHide = true },
                    new() { LoadMode = LoadMode.ProjectFile, ProjectFilePath = "b.fip", Left = 5.5, IsLocationFixed = true, IsTopMost = false, IsRemoveYellowBorder = true },
                ]);
                Assert.Contains("\"LoadMode\": 1", File.ReadAllText(path));

                var group = OverlayGroupItemDto.ReadGroup(path);

                Assert.Equal(2, group.Count);
                var (a, b) = (group[0], group[1]);
                Assert.Equal((LoadMode.PngJson, "a.png", "a.json"), (a.LoadMode, a.PngFilePath, a.JsonFilePath));
                Assert.Equal((10.0, 20.0, -1.0, true, true), (a.Left, a.Top, a.Scale, a.IsHide, a.IsTopMost));
                Assert.Equal((LoadMode.ProjectFile, "b.fip", 5.5), (b.LoadMode, b.ProjectFilePath, b.Left));
                Assert.Equal((true, false, true, false), (b.IsLocationFixed, b.IsTopMost, b.IsRemoveYellowBorder, b.IsHide));
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
