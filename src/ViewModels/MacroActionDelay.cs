/*
 * Delay step whose Duration override keeps the lower bound of 0 but drops the base cap of 60000.
 */
using FancyInput.Common;

namespace FancyInput.ViewModels
{
    /// <summary>
    /// 延时动作
    /// </summary>
    public class MacroActionDelay : MacroAction
    {
        public override int Duration
        {
            get { return _duration; }
            set
            {
                // Clamps only negatives, so -10 becomes 0 and 90000 stays. Unlike the base setter,
                // it raises no DurationVisibility notice.
                var clamped = Math.Max(0, value);
                SetProperty(ref _duration, clamped);
            }
        }

        public MacroActionDelay()
        {
            Name = "延时";
            ActionType = MacroActionType.Delay;
            Icon = Common.PathDataGeometry.Right;
        }
    }
}
