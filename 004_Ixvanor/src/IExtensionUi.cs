/*
 * Extension contract: a version number, a descriptor, Initialize and Destroy calls, and an
 * optional config dialog shown over an owner window.
 */
namespace Ixvanor
{
    using System.Windows.Forms;

    public interface IExtensionUi
    {
        int Version { get; }
        ExtensionUiDescriptor Descriptor { get; }

        void Initialize();
        void Destroy();

        bool HasConfigDialog();
        bool ShowConfigDialog(IWin32Window owner);
    }
}
