/*
 * Sets the trigger side from detected input and stops detection once a side arrives; input without
 * a side, such as a button flag, is ignored. It also blocks left clicks on a combo box while the
 * view model is in trigger mode.
 */
using FancyInput.ViewModels;
using FancyInput.Models;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows;

namespace FancyInput.Views.Elements
{
    /// <summary>
    /// GamepadTrigger.xaml 的交互逻辑
    /// </summary>
    public partial class GamepadTrigger : ElementBase
    {
        public GamepadTrigger(ElementViewModel elementViewModel) : base(elementViewModel)
        {
            InitializeComponent();
            this.GetInputWhenDetecting += HandleGetInputWhenDetecting;
        }
        protected void HandleGetInputWhenDetecting(InputArgs args)
        {
            if (args.Side != null)
            {
                ElementViewModel.SelectedSide = args.Side.Value;
                StopDetecting();
            }
        }
        private void ComboBox_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // 拦截鼠标左键按下事件
            if (ElementViewModel.IsTriggerMode)
            {
                // Handling the tunnelling preview event keeps the attached combo box from getting
                // the click, so its selection can't be changed by mouse.
                e.Handled = true; // 设置事件已处理，阻止事件继续传播
            }
        }
    }
}
