/*
 * Hosts the player-id panel for the given view model and doesn't subscribe to detected input.
 */
using FancyInput.ViewModels;
namespace FancyInput.Views.Elements
{
    /// <summary>
    /// GamepadPlayerId.xaml 的交互逻辑
    /// </summary>
    public partial class GamepadPlayerId : ElementBase
    {
        public GamepadPlayerId(ElementViewModel elementViewModel) : base(elementViewModel)
        {
            InitializeComponent();
        }
    }
}
