/*
 * Extension contract that adds a list of Verb items to the extension UI members.
 */
namespace Ixvanor
{
    using System.Collections.Generic;

    public interface IPlayerExtension : IExtensionUi
    {
        IList<Verb> Verbs { get; }
    }
}
