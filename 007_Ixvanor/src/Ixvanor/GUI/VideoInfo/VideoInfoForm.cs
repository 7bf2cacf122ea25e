using System.Windows.Forms;

namespace Ixvanor.GUI.VideoInfo
{
    /// <summary>
    /// The Video Information window (View > Video Information).
    /// </summary>
    public class VideoInfoForm : Form
    {
    }
}
