// Stand-in for the game's own classes that the plugin and its two mods reach: grabbable items, the
// shotgun, the player controller, the GameNetworkManager and the Steam lobby types it exposes.
// Fields and members only as far as the plugin reads them; no game logic beyond equipping an item.
using GameNetcodeStuff;
using Steamworks.Data;
using Unity.Netcode;

public class GrabbableObject : NetworkBehaviour
{
    public PlayerControllerB playerHeldBy;
    public bool isHeld;
    public bool isPocketed;

    // Called by the engine before the object's first frame.
    public virtual void Start()
    {
    }
}

public class ShotgunItem : GrabbableObject
{
    public int shellsLoaded;
}

public class GameNetworkManager
{
    public static GameNetworkManager Instance { get; set; }

    public PlayerControllerB localPlayerController;

    public Lobby? currentLobby { get; set; }
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public string playerUsername;
        public ulong playerClientId;
        public bool isPlayerDead;
        public GrabbableObject currentlyHeldObjectServer;

        // Equips the item put into the slot; the game's slot bookkeeping is left out.
        public void SwitchToItemSlot(int slot, GrabbableObject fillSlotWithItem = null)
        {
            if (fillSlotWithItem == null) return;
            currentlyHeldObjectServer = fillSlotWithItem;
            fillSlotWithItem.isHeld = true;
            fillSlotWithItem.isPocketed = false;
        }
    }
}

namespace Steamworks
{
    public struct SteamId
    {
        public ulong Value;
    }

    public struct Friend
    {
        public SteamId Id { get; set; }
    }
}

namespace Steamworks.Data
{
    public struct Lobby
    {
        public Friend Owner { get; set; }
    }
}
