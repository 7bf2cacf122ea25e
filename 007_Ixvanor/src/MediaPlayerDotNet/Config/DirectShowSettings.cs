/*
 * Holds DirectShow playback options: an optional audio renderer id and device path, lists of extra
 * audio and video filter ids, and subtitle switches. The constructor calls CheckRuntime, then
 * InitializeSettings on the instance, then assigns defaults, so those defaults replace whatever
 * InitializeSettings gave the same properties.
 */
using System;
using System.Collections.Generic;

namespace MediaPlayerDotNet.Config
{
    public partial class DirectShowSettings
    {
        /// <summary>
        /// Nullable, and the constructor never assigns it, so it stays null unless
        /// InitializeSettings or a caller sets it.
        /// </summary>
        private Guid? audioRenderer;
        private string audioRendererDevicePath;
        private List<Guid> extraAudioFilters;
        private List<Guid> extraVideoFilters;
        private bool loadSubtitles;
        private bool useXySubFilter;
        private bool reduceXySubAliasing;
        private bool subtitleChangeImmediate;

        public Guid? AudioRenderer
        {
            get { return audioRenderer; }
            set { audioRenderer = value; }
        }

        public string AudioRendererDevicePath
        {
            get { return audioRendererDevicePath; }
            set { audioRendererDevicePath = value; }
        }

        /// <summary>
        /// The getter hands back the stored list itself, so adding to it changes these settings;
        /// the setter also accepts null.
        /// </summary>
        public List<Guid> ExtraAudioFilters
        {
            get { return extraAudioFilters; }
            set { extraAudioFilters = value; }
        }

        public List<Guid> ExtraVideoFilters
        {
            get { return extraVideoFilters; }
            set { extraVideoFilters = value; }
        }

        public bool LoadSubtitles
        {
            get { return loadSubtitles; }
            set { loadSubtitles = value; }
        }

        public bool UseXySubFilter
        {
            get { return useXySubFilter; }
            set { useXySubFilter = value; }
        }

        public bool ReduceXySubAliasing
        {
            get { return reduceXySubAliasing; }
            set { reduceXySubAliasing = value; }
        }

        public bool SubtitleChangeImmediate
        {
            get { return subtitleChangeImmediate; }
            set { subtitleChangeImmediate = value; }
        }

        public DirectShowSettings()
        {
            CheckRuntime();
            InitializeSettings(this);
            // Creating new lists for each instance keeps two settings objects from sharing one
            // filter list.
            ExtraAudioFilters = new List<Guid>();
            ExtraVideoFilters = new List<Guid>();
            LoadSubtitles = true;
            UseXySubFilter = false;
            ReduceXySubAliasing = false;
            SubtitleChangeImmediate = false;
        }

        internal static void CheckRuntime()
        {
            g.bc.don();
        }
    }
}
