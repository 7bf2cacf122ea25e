/*
 * Plain options with defaults: WantYuv false, Prescale true and an empty PrescaleSize.
 */
namespace Ixvanor.RenderScript
{
    using System.Drawing;

    public class ScriptInterfaceDescriptor
    {
        public bool WantYuv;
        public bool Prescale = true;
        public Size PrescaleSize = Size.Empty;
    }
}
