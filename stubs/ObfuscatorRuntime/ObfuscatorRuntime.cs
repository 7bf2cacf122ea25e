// Stand-in for the obfuscator's runtime that the options frames still call at the start of their
// constructors (ap.gv.eit(), Startup.Loader.Initialize()): empty calls. Nothing is decoded.
namespace ap
{
    public static class gv
    {
        public static void eit()
        {
        }
    }
}

namespace Startup
{
    public static class Loader
    {
        public static void Initialize()
        {
        }
    }
}
