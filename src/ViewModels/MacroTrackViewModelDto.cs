/*
 * Plain data holder for a track's saved settings and steps; ToDto fills it and CopyFrom rebuilds a
 * track from it.
 */
using System.Collections.Generic;
using FancyInput.Models;

namespace FancyInput.ViewModels
{
    public class MacroTrackViewModelDto
    {
        public string Name { get; set; } = "轨道";
        public int Idx { get; set; }
        public MacroAddDirection AddDirection { get; set; }
        public bool RecordMouseMove { get; set; }
        public List<MacroActionDto> MacroActionDtos { get; set; } = new();
    }
}
