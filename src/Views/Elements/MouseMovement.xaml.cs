/*
 * Shows the mouse-movement panel and subscribes to detection input, but its handler does nothing
 * with it, so detected input never changes the view model's selection.
 */
using FancyInput.ViewModels;
using FancyInput.Models;
namespace FancyInput.Views.Elements
{
    /// <summary>
    /// MouseMovement.xaml 的交互逻辑
    /// </summary>
    public partial class MouseMovement : ElementBase
    {
        public MouseMovement(ElementViewModel elementViewModel) : base(elementViewModel)
        {
            InitializeComponent();
            this.GetInputWhenDetecting += HandleGetInputWhenDetecting;
        }
        protected void HandleGetInputWhenDetecting(InputArgs args)
        {

        }
    }
}
