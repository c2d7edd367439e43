/*
 * The element editors and InputHandler match one enum to another by name: a keyboard element's key
 * to FipKeys and FipRawKeys, a gamepad element's button (less a "HitBox_" prefix) to the pad's
 * button flags. A name missing on the other side throws while an overlay is indexed.
 */
using FancyInput.Models;
using Xunit;

namespace FancyInput.Tests
{
    public class EnumNameRulesTests
    {
        [Fact]
        public void EveryKeyboardElementKeyIsAVirtualKeyAndAScanCode()
        {
            foreach (var name in Enum.GetNames<KeyBoardCodeType>())
            {
                Assert.True(Enum.TryParse<FipKeys>(name, out _), name);
                Assert.True(Enum.TryParse<FipRawKeys>(name, out _), name);
            }
        }

        [Fact]
        public void EveryGamepadElementButtonIsAPadButtonAndStickClicksAreNot()
        {
            foreach (var name in Enum.GetNames<GamepadCodeType>())
                Assert.True(Enum.TryParse<FIPGamepadButtonflags>(name.Replace("HitBox_", ""), out _), name);
            // GamepadButton's detect shows the stick notice only when a stick click has no button.
            Assert.False(Enum.TryParse<GamepadCodeType>(nameof(FIPGamepadButtonflags.LeftThumb), out _));
            Assert.False(Enum.TryParse<GamepadCodeType>(nameof(FIPGamepadButtonflags.RightThumb), out _));
        }
    }
}
