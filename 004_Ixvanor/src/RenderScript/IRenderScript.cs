/*
 * A render script exposes a ScriptInterfaceDescriptor and a parameterless Update call.
 */
namespace Ixvanor.RenderScript
{
    public interface IRenderScript : IScript
    {
        ScriptInterfaceDescriptor Descriptor { get; }

        void Update();
    }
}
