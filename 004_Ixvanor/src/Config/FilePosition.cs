/*
 * Pairs a file name with a long position; the empty constructor lets an instance be built first
 * and filled through the setters.
 */
namespace Ixvanor.Config
{
    public class FilePosition
    {
        public FilePosition()
        {
        }

        public FilePosition(string filename, long position)
        {
            FileName = filename;
            Position = position;
        }

        public string FileName { get; set; }
        public long Position { get; set; }
    }
}
