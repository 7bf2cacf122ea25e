// Stand-in for SharpDX.Windows.RenderForm (package SharpDX.Desktop, not served): the hidden
// window a device is created on. A plain WinForms form.
using System.Windows.Forms;

namespace SharpDX.Windows
{
    public class RenderForm : Form
    {
    }
}
