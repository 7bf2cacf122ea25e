/*
 * Three plain enums for player state, media track kind and menu item style, valued from zero in
 * declaration order.
 */
namespace Ixvanor
{
    public enum PlayerState
    {
        Closed,
        Stopped,
        Playing,
        Paused
    }

    public enum MediaTrackType
    {
        Audio,
        Video,
        Subtitle
    }

    public enum PlayerMenuItemType
    {
        Standard,
        Radio
    }
}
