/*
 * Hosts the texture panel for the given view model and doesn't subscribe to detected input.
 */
using FancyInput.ViewModels;

namespace FancyInput.Views.Elements
{
    /// <summary>
    /// Texture.xaml 的交互逻辑
    /// </summary>
    public partial class Texture : ElementBase
    {
        public Texture(ElementViewModel elementViewModel) : base(elementViewModel)
        {
            InitializeComponent();
        }
    }
   
}
