/*
 * Sets the selected mouse button from detected mouse-button input by matching the button's enum
 * name against MouseCodeType. When no name matches, it shows a warning that includes the input's
 * tag. Input from other devices is ignored and leaves detection running.
 */
using System;
using System.Windows;
using FancyInput.ViewModels;
using FancyInput.Models;
using System.Windows.Controls;
using System.Windows.Forms;

namespace FancyInput.Views.Elements
{
    /// <summary>
    /// MouseButton.xaml 的交互逻辑
    /// </summary>
    public partial class MouseButton : ElementBase
    {
        public MouseButton(ElementViewModel elementViewModel) : base(elementViewModel)
        {
            InitializeComponent();
            this.GetInputWhenDetecting += HandleGetInputWhenDetecting;
        }
        protected void HandleGetInputWhenDetecting(InputArgs args)
        {
            if (args.Device == InputDevice.MouseButton)
            {
                if (args.MouseButton != null)
                {
                    //检测到按键，且转换为类型存在
                    if (Enum.TryParse(args.MouseButton.Value.ToString(), out MouseCodeType result))
                    {
                        ElementViewModel.SelectedMouseButton = result;
                    }
                    //检测到按键，但转换失败
                    else
                    {
                        AppMessageBox.Show("无法将检测到的按键转换为MouseCodeType:" + args.Tag, "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }
                // Detection ends for any mouse-button input, even one without a MouseButton value,
                // which leaves the selection unchanged.
                StopDetecting();
            }
            
        }
    }
}
