/*
 * Tests of the overlay layout format: OverlayParser.Parse reads a layout file that the test writes,
 * and refuses a file that is not a layout.
 */
using FancyInput.Models;
using Xunit;

namespace FancyInput.Tests
{
    /// <summary>
    /// Writes layout JSON to uniquely named temp files, runs OverlayParser.Parse on each one, and
    /// deletes the file in a finally block so a failed assertion leaves nothing behind. One test
    /// checks that numbers in the file come back as the enum members the assertions name, and that
    /// fields an element leaves out come back null. The other test checks that a JSON null document
    /// is refused with InvalidDataException rather than giving back a null root.
    /// </summary>
    public class OverlayParserTests
    {
        private static string WriteTemp(string text)
        {
            // A random file name keeps the tests from overwriting each other's files; the caller
            // owns the returned path and must delete it.
            var path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".json");
            File.WriteAllText(path, text);
            return path;
        }

        [Fact]
        public void Parse_ReadsEachElementWithItsOptionalFields()
        {
            // The five elements cover keyboard, trigger, stick, mouse and texture types, each with
            // only its own optional fields; the texture has a two-entry mapping and no optional
            // fields, which the null checks below rely on.
            var path = WriteTemp("""
                {
                  "elements": [
                    { "type": 1, "id": "W", "pos": [10, 20], "mapping": [0, 0, 32, 32], "code": 22 },
                    { "type": 6, "id": "LT", "pos": [5, 6], "mapping": [1, 2, 3, 4],
                      "trigger_mode": true, "side": 1, "direction": 4 },
                    { "type": 7, "id": "LS", "pos": [7, 8], "mapping": [9, 9, 40, 40], "side": 0, "stick_radius": 12 },
                    { "type": 4, "id": "M", "pos": [1, 1], "mapping": [0, 0, 8, 8], "mouse_type": 2, "mouse_radius": 30 },
                    { "type": 0, "id": "bg", "pos": [0, 0], "mapping": [0, 0] }
                  ],
                  "overlay_width": 300,
                  "overlay_height": 200
                }
                """);
            try
            {
                var root = OverlayParser.Parse(path);

                Assert.Equal(300, root.overlay_width);
                Assert.Equal(200, root.overlay_height);
                Assert.Equal(5, root.elements.Count);

                var key = root.elements[0];
                Assert.Equal((ElementType.KeyboardButton, "W", 22), (key.type, key.id, key.code));
                Assert.Equal(new[] { 10, 20 }, key.pos);
                Assert.Equal(new[] { 0, 0, 32, 32 }, key.mapping);

                var trigger = root.elements[1];
                Assert.Equal(ElementType.GamepadTrigger, trigger.type);
                // Expects side 1 to read as Side.Right and direction 4 as Direction.Right.
                Assert.Equal((true, Side.Right, Direction.Right), (trigger.trigger_mode, trigger.side, trigger.direction));

                var stick = root.elements[2];
                Assert.Equal((ElementType.AnalogStick, Side.Left, 12), (stick.type, stick.side, stick.stick_radius));

                var mouse = root.elements[3];
                Assert.Equal((ElementType.MouseMovement, MouseMoveType.TRIGGER, 30), (mouse.type, mouse.mouse_type, mouse.mouse_radius));

                var texture = root.elements[4];
                Assert.Equal((ElementType.Texture, "bg"), (texture.type, texture.id));
                Assert.Equal(new[] { 0, 0 }, texture.mapping);
                // Each null check shows that a missing key stays null instead of defaulting to
                // zero or false.
                Assert.Null(texture.code);
                Assert.Null(texture.trigger_mode);
                Assert.Null(texture.side);
                Assert.Null(texture.direction);
                Assert.Null(texture.stick_radius);
                Assert.Null(texture.mouse_type);
                Assert.Null(texture.mouse_radius);
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void Parse_ThrowsForAFileThatIsNotALayout()
        {
            // The text null is well-formed JSON with no object in it, so the expected exception
            // comes from the missing layout, not from a syntax error.
            var path = WriteTemp("null");
            try
            {
                Assert.Throws<InvalidDataException>(() => OverlayParser.Parse(path));
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
