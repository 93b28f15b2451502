// The host's part: BepInEx loads the plugin, then the game plays one session that reaches each of the
// plugin's patches, printing after each step the value that shows its result.
using System;
using BetterArmoryFix;
using GameNetcodeStuff;
using MoreShipUpgrades.Managers;
using Steamworks;
using Steamworks.Data;
using Unity.Netcode;
using UnityEngine;
using Y4NGZUpgrades.Weapons;
using Y4NGZUpgrades.Weapons.Patches;

const ulong HostSteamId = 76561198000000001, ClientSteamId = 76561198000000002;

new GameObject("BepInEx_Manager").AddComponent<Plugin>();

var network = new NetworkManager();
network.StartHost();
FlamethrowerStreamDriver.RegisterNetworkHandlers();
var host = new GameObject("Player0").AddComponent<PlayerControllerB>();
host.playerUsername = "Host";
GameNetworkManager.Instance = new GameNetworkManager { localPlayerController = host };

// A flamethrower spawns (job 9).
var flamethrowerObject = new GameObject("Y4NGZ_Flamethrower");
var flamethrowerNetwork = flamethrowerObject.AddComponent<NetworkObject>();
var shotgun = flamethrowerObject.AddComponent<ShotgunItem>();
var driver = flamethrowerObject.AddComponent<FlamethrowerStreamDriver>();
shotgun.shellsLoaded = 3;
flamethrowerNetwork.Spawn();
shotgun.Start();

// The host equips it while its holder and owner still name a player who left (job 10).
var playerWhoLeft = new GameObject("Player2").AddComponent<PlayerControllerB>();
playerWhoLeft.playerUsername = "Left";
playerWhoLeft.playerClientId = 2;
shotgun.playerHeldBy = playerWhoLeft;
flamethrowerNetwork.ChangeOwnership(2);
host.SwitchToItemSlot(0, shotgun);
Console.WriteLine($"-> playerHeldBy={shotgun.playerHeldBy.playerUsername}, OwnerClientId={flamethrowerNetwork.OwnerClientId}");

// A click fires it through the mod's prefix (jobs 5, 4, 6, 7).
FlamethrowerPatches.ItemActivate_Prefix(shotgun, true);
Console.WriteLine($"-> flame stream running on the host: {driver.IsStreaming}");
FlamethrowerPatches.ItemActivate_Prefix(shotgun, false);

// The connection restarts and it fires again (job 2).
network.StartHost();
FlamethrowerStreamDriver.RegisterNetworkHandlers();
FlamethrowerPatches.ItemActivate_Prefix(shotgun, true);
Console.WriteLine($"-> flame stream running after the restart: {driver.IsStreaming}");

// A weapon whose shotgun is no longer spawned is read (job 3).
var staleObject = new GameObject("Y4NGZ_OldWeapon");
var staleNetwork = staleObject.AddComponent<NetworkObject>();
staleObject.AddComponent<ShotgunItem>();
var staleWeapon = staleObject.AddComponent<Y4NGZWeaponItem>();
staleNetwork.Spawn();
staleNetwork.Despawn();
Console.WriteLine($"-> Shotgun of the stale weapon: {staleWeapon.Shotgun?.ToString() ?? "null"}");

// A client in the host's lobby loads its upgrades (job 8).
network.StartClient();
GameNetworkManager.Instance.currentLobby = new Lobby { Owner = new Friend { Id = new SteamId { Value = HostSteamId } } };
var store = new LguStore { playerID = ClientSteamId };
store.SavedUpgrades[HostSteamId] = new() { "Bigger Lungs", "Protein Powder" };
store.SavedUpgrades[ClientSteamId] = new() { "Stimpack" };
store.UpdateUpgradeBus();
Console.WriteLine($"-> upgrades loaded: {string.Join(", ", store.LoadedUpgrades)}; playerID={store.playerID}");
