// Stand-in for the ship-upgrades mod (MoreShipUpgrades): a store that keeps the upgrades saved per
// player id and loads the set saved under its playerID.
using System.Collections.Generic;

namespace MoreShipUpgrades.Managers
{
    public class LguStore
    {
        public ulong playerID;
        public readonly Dictionary<ulong, HashSet<string>> SavedUpgrades = new Dictionary<ulong, HashSet<string>>();

        public HashSet<string> LoadedUpgrades { get; private set; }

        public void UpdateUpgradeBus(bool UseLocalSteamID = true)
        {
            if (!UseLocalSteamID) return;
            LoadedUpgrades = SavedUpgrades.TryGetValue(playerID, out var upgrades) ? upgrades : new HashSet<string>();
        }
    }
}
