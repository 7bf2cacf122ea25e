// Stand-in for MediaInfoDotNet (the .NET wrapper of the MediaInfo library, not served here): the
// MediaFile the player constructs to load the library up front. There is no MediaInfo library
// here to load; it keeps the name of the file it was given (the player passes an empty one).
namespace MediaInfoDotNet
{
    public class MediaFile
    {
        public readonly string filePath;

        public MediaFile(string filePath)
        {
            this.filePath = filePath;
        }
    }
}
