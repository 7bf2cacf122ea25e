/*
 * Five grouping values, File = 0 through Help = 4, numbered by declaration order.
 */
namespace Ixvanor
{
    public enum Category
    {
        File = 0,
        View,
        Play,
        Window,
        Help
    }
}
