// Stand-in for the weapons mod (Y4NGZUpgrades.Weapons): the flamethrower's stream driver, which sends
// each press or release as a named message that the server turns into the flame stream, a weapon item
// whose Shotgun getter throws once its shotgun is stale, and the mod's Harmony prefix for a click.
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Netcode;
using UnityEngine;

namespace Y4NGZUpgrades.Weapons
{
    public class FlamethrowerStreamDriver : NetworkBehaviour
    {
        private const string UseMessageName = "Y4NGZ.FlamethrowerUse";
        private static readonly List<FlamethrowerStreamDriver> Drivers = new List<FlamethrowerStreamDriver>();
        private static CustomMessagingManager _registeredMessaging;

        private ShotgunItem _shotgun;
        private bool _localReloading;

        public bool IsStreaming { get; private set; }

        private void Awake()
        {
            _shotgun = GetComponent<ShotgunItem>();
            Drivers.Add(this);
        }

        // Registered once: while a manager is recorded, later calls return at once.
        public static void RegisterNetworkHandlers()
        {
            if (_registeredMessaging != null) return;
            var messaging = NetworkManager.Singleton.CustomMessagingManager;
            messaging.RegisterNamedMessageHandler(UseMessageName, (senderClientId, payload) =>
            {
                var (networkObjectId, firing) = ((ulong, bool))payload;
                Drivers.FirstOrDefault(d => d.NetworkObject?.NetworkObjectId == networkObjectId)?.ServerSetUse(senderClientId, firing);
            });
            _registeredMessaging = messaging;
        }

        public void SetLocalUse(bool firing)
        {
            if (!IsEquippedAndAlive() || _localReloading) return;
            SendUse(firing);
        }

        public void SendUse(bool firing)
        {
            NetworkManager.Singleton.CustomMessagingManager.SendNamedMessage(UseMessageName, (NetworkObject.NetworkObjectId, firing));
        }

        public void ServerSetUse(ulong senderClientId, bool firing)
        {
            if (SenderOwnsHeldWeapon(senderClientId) && ServerHolderValid()) IsStreaming = firing;
        }

        private bool SenderOwnsHeldWeapon(ulong senderClientId) =>
            _shotgun?.playerHeldBy?.playerClientId == senderClientId && _shotgun.OwnerClientId == senderClientId;

        private bool ServerHolderValid() => IsEquippedAndAlive() && _shotgun.playerHeldBy.currentlyHeldObjectServer == _shotgun;

        private bool IsEquippedAndAlive() =>
            _shotgun != null && _shotgun.isHeld && !_shotgun.isPocketed && _shotgun.playerHeldBy != null && !_shotgun.playerHeldBy.isPlayerDead;

        private bool IsLocalHolder() => _shotgun?.playerHeldBy != null && _shotgun.playerHeldBy == GameNetworkManager.Instance?.localPlayerController;
    }

    public class Y4NGZWeaponItem : MonoBehaviour
    {
        private ShotgunItem _shotgun;

        private void Awake() => _shotgun = GetComponent<ShotgunItem>();

        public ShotgunItem Shotgun => _shotgun.NetworkObject.IsSpawned
            ? _shotgun
            : throw new InvalidOperationException("The shotgun of this weapon is no longer spawned.");
    }
}

namespace Y4NGZUpgrades.Weapons.Patches
{
    public static class FlamethrowerPatches
    {
        // Prefix of ShotgunItem.ItemActivate: a shotgun that carries the driver is a flamethrower, and the
        // press or release goes to the driver instead of the shotgun's own shot.
        public static bool ItemActivate_Prefix(ShotgunItem __instance, bool buttonDown)
        {
            var driver = __instance.GetComponent<FlamethrowerStreamDriver>();
            if (driver == null) return true;
            driver.SetLocalUse(buttonDown);
            return false;
        }
    }
}
