/*
 * Lets a stick element pick its side from input while detection is on: pressing a stick's button
 * (LS or RS), or moving an XInput stick that reports a side, sets SelectedSide and then turns
 * detection off, so only the first matching input counts.
 */
using FancyInput.Models;
using FancyInput.ViewModels;
using System.Windows;

namespace FancyInput.Views.Elements {
    public partial class AnalogStick : ElementBase {
        public AnalogStick(ElementViewModel elementViewModel) : base(elementViewModel) {
            InitializeComponent();
            GetInputWhenDetecting += HandleGetInputWhenDetecting;
        }
        protected void HandleGetInputWhenDetecting(InputArgs args) {
            var flag = args.Flag;
            var side = args.Side;
            if (args.Device == InputDevice.XInputButton && flag.HasValue) {
                if (flag.Value == FIPGamepadButtonflags.LeftThumb) {
                    ElementViewModel.SelectedSide = Side.Left;
                    StopDetecting();
                    return;
                } else if (flag.Value == FIPGamepadButtonflags.RightThumb) {
                    ElementViewModel.SelectedSide = Side.Right;
                    StopDetecting();
                    return;
                }
            }
            // Any other device, or a stick input without a side, is ignored and detection keeps
            // running.
            if (args.Device == InputDevice.XInputStick && side.HasValue) {
                ElementViewModel.SelectedSide = side.Value;
                StopDetecting();
            }
        }
    }
}
