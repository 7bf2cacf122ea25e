/*
 * Carries a file name to open, fixed at construction, and a Handled flag that handlers may set.
 */
using System;

namespace Ixvanor
{
    public class CommandLineFileOpenEventArgs : EventArgs
    {
        public string Filename { get; private set; }
        public bool Handled { get; set; }

        public CommandLineFileOpenEventArgs(string filename)
        {
            Filename = filename;
        }
    }
}
