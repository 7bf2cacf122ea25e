/*
 * Mutable public fields identify an extension; Guid starts as Guid.Empty and the strings as null.
 */
namespace Ixvanor
{
    using System;

    public class ExtensionUiDescriptor
    {
        public Guid Guid = Guid.Empty;
        public string Name;
        public string Description;
        public string Copyright;
    }
}
