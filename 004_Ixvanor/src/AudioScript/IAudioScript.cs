/*
 * A script kind whose Update call is handed an IAudio to work on.
 */
namespace Ixvanor.AudioScript
{
    public interface IAudioScript : IScript
    {
        void Update(IAudio audio);
    }
}
