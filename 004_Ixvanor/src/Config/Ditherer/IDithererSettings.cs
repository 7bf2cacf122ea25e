/*
 * A settings object that works as a factory, building an IDitherer when asked.
 */
namespace Ixvanor.Config.Ditherer
{
    public interface IDithererSettings
    {
        IDitherer CreateDitherer();
    }
}
