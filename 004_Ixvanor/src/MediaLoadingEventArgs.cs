/*
 * Carries the file name being loaded, a factory that takes an IGraphBuilder and returns a custom
 * source filter, and an IMedia. All three are settable, so handlers can change or supply them.
 */
using System;
using DirectShowLib;

namespace Ixvanor
{
    public class MediaLoadingEventArgs : EventArgs
    {
        public MediaLoadingEventArgs(string filename)
        {
            Filename = filename;
        }

        public string Filename { get; set; }
        public Func<IGraphBuilder, ICustomSourceFilter> CustomSourceFilter { get; set; }
        public IMedia Media { get; set; }
    }
}
