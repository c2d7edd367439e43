/*
 * Hosts the mouse-wheel panel for the given view model and doesn't subscribe to detected input.
 */
using FancyInput.ViewModels;

namespace FancyInput.Views.Elements
{
    /// <summary>
    /// MouseWheel.xaml 的交互逻辑
    /// </summary>
    public partial class MouseWheel : ElementBase
    {
        public MouseWheel(ElementViewModel elementViewModel) : base(elementViewModel)
        {
            InitializeComponent();
        }
    }
}
