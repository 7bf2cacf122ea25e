/*
 * A configuration version whose new instances hold the current constants, 2.0. Both parts are
 * settable, so a loaded instance may differ from those constants.
 */
namespace Ixvanor.Config
{
    public class Version
    {
        public const int CONFIG_VER_MAJOR = 2;
        public const int CONFIG_VER_MINOR = 0;
        
        public int Major { get; set; }
        public int Minor { get; set; }

        public Version()
        {
            Major = CONFIG_VER_MAJOR;
            Minor = CONFIG_VER_MINOR;
        }
    }
}
