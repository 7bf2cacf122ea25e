/*
 * Carries the old and new player state of a change; both are fixed at construction.
 */
using System;

namespace Ixvanor
{
    public class PlayerStateEventArgs : EventArgs
    {
        public PlayerState OldState { get; private set; }
        public PlayerState NewState { get; private set; }

        public PlayerStateEventArgs(PlayerState oldState, PlayerState newState)
        {
            OldState = oldState;
            NewState = newState;
        }
    }
}
