/*
 * Turns a detected XInput button or trigger input into this panel's gamepad button by matching the
 * flag's enum name against GamepadCodeType. Stick presses and trigger sides instead show a notice
 * that points to the stick or trigger element. Input from any other device is ignored.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using FancyInput.ViewModels;
using FancyInput.Models;

namespace FancyInput.Views.Elements
{
    /// <summary>
    /// GamepadButton.xaml 的交互逻辑
    /// </summary>
    public partial class GamepadButton : ElementBase
    {
        public GamepadButton(ElementViewModel elementViewModel) : base(elementViewModel)
        {
            InitializeComponent();
            this.GetInputWhenDetecting += HandleGetInputWhenDetecting;
        }
        protected void HandleGetInputWhenDetecting(InputArgs args)
        {
            if (args.Device == InputDevice.XInputButton || args.Device == InputDevice.XInputTrigger)
            {
                // Flag and Side are checked separately, so one input that carries both still sets
                // the button and then shows the trigger notice.
                if (args.Flag != null)
                {
                    //检测到按键，且转换为类型存在
                    if (Enum.TryParse(args.Flag.Value.ToString(), out GamepadCodeType result))
                    {
                        // The match is by name only, so a flag maps only when GamepadCodeType has
                        // a member of the same name.
                        ElementViewModel.SelectedGamepadButton = result;
                    }
                    //按下摇杆
                    else if (args.Flag == FIPGamepadButtonflags.LeftThumb || args.Flag == FIPGamepadButtonflags.RightThumb)
                    {
                        AppMessageBox.Show("摇杆按下的输入请通过“手柄摇杆”元素来设置，此页面用于创建“手柄按键”。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    //检测到按键，但转换失败
                    else
                    {
                        AppMessageBox.Show("无法将检测到的按键转换为GamepadCodeType:" + args.Tag, "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }
                if (args.Side != null)
                {
                    AppMessageBox.Show("扳机按下的输入请通过“手柄扳机”元素来设置，此页面用于创建“手柄按键”", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                // Detection ends even when neither Flag nor Side is set, which leaves the
                // selection unchanged.
                StopDetecting();
            }
        }
    }
}
