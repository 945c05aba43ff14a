// Stand-in for the game's SNetwork players and for GTFO-API's asset event.
using System;

namespace SNetwork
{
    public class SNet_Player
    {
        public SNet_Player(string nickName, bool isLocal)
        {
            NickName = nickName;
            IsLocal = isLocal;
        }

        public string NickName { get; }

        public bool IsLocal { get; }
    }
}

namespace GTFO.API
{
    public static class EventAPI
    {
        public static event Action OnAssetsLoaded;

        // The host raises this once the game data has loaded.
        public static void InvokeAssetsLoaded()
        {
            OnAssetsLoaded?.Invoke();
        }
    }
}
