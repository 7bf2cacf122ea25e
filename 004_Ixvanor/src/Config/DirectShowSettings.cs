/*
 * DirectShow graph options. By default both extra filter lists are empty, subtitle loading and the
 * XySubFilter flag are on, and aliasing reduction is off. AudioRenderer and its device path stay
 * null until set, and the lists have public setters, so they can be replaced, even with null.
 */
using System;
using System.Collections.Generic;

namespace Ixvanor.Config
{
    public class DirectShowSettings
    {
        public Guid? AudioRenderer { get; set; }
        public string AudioRendererDevicePath { get; set; }
        public List<Guid> ExtraAudioFilters { get; set; }
        public List<Guid> ExtraVideoFilters { get; set; }
        public bool LoadSubtitles { get; set; }
        public bool UseXySubFilter { get; set; }
        public bool ReduceXySubAliasing { get; set; }

        public DirectShowSettings()
        {
            ExtraAudioFilters = new List<Guid>();
            ExtraVideoFilters = new List<Guid>();
            LoadSubtitles = true;
            UseXySubFilter = true;
            ReduceXySubAliasing = false;
        }
    }
}
