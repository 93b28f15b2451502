// One test per job of the plugin, through the plugin as its Awake joins it, then the branches they rest
// on. Harmony patches are process-wide: the plugin is loaded once, and the tests run one at a time.
using System;
using System.IO;
using System.Linq;
using BetterArmoryFix;
using GameNetcodeStuff;
using MoreShipUpgrades.Managers;
using Steamworks;
using Steamworks.Data;
using Unity.Netcode;
using UnityEngine;
using Xunit;
using Y4NGZUpgrades.Weapons;
using Y4NGZUpgrades.Weapons.Patches;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Each test checks one job of the plugin by reading what it prints and the state it leaves behind.
/// The plugin is loaded once, in the static constructor, and its startup output is kept for the
/// load test. xUnit builds a new instance for each test, so every test starts on a new
/// NetworkManager running as host, with the host player as the local controller. Log captures
/// console output around a single action. Shotgun and ClientStore build the equipped items and the
/// client-side upgrade stores that the tests act on.
/// </summary>
public class PluginTests
{
    /// <summary>
    /// The two ids key SavedUpgrades. Because they differ, a loaded set shows which player's
    /// upgrades were read.
    /// </summary>
    private const ulong HostSteamId = 76561198000000001, ClientSteamId = 76561198000000002;
    /// <summary>
    /// Filled once because the plugin can only be loaded once; tests read this text rather than
    /// loading it again.
    /// </summary>
    private static readonly string StartupLog;
    private readonly NetworkManager _network = new NetworkManager();
    private readonly PlayerControllerB _host = Player("Host", 0);

    static PluginTests()
    {
        // AddComponent runs the plugin's Awake, so everything it prints while loading ends up in
        // StartupLog.
        StartupLog = Log(() => new GameObject("BepInEx_Manager").AddComponent<Plugin>());
    }

    public PluginTests()
    {
        // Sets Singleton to this manager with local client id 0 and a fresh
        // CustomMessagingManager.
        _network.StartHost();
        GameNetworkManager.Instance = new GameNetworkManager { localPlayerController = _host };
    }

    private static string Log(Action action)
    {
        // The finally block puts the console back even when the action throws, such as a failed
        // Assert inside it.
        var console = Console.Out;
        var log = new StringWriter();
        Console.SetOut(log);
        try { action(); }
        finally { Console.SetOut(console); }
        return log.ToString();
    }

    private static PlayerControllerB Player(string name, ulong clientId)
    {
        var player = new GameObject(name).AddComponent<PlayerControllerB>();
        player.playerUsername = name;
        player.playerClientId = clientId;
        return player;
    }

    // A spawned item named Y4NGZ* (or not) carrying a ShotgunItem, a flamethrower driver if asked,
    // equipped by the host.
    private ShotgunItem Shotgun(string name = "Y4NGZ_Flamethrower", bool withDriver = true)
    {
        var item = new GameObject(name);
        item.AddComponent<NetworkObject>().Spawn();
        // The ShotgunItem has to be added before the driver, because the driver's Awake looks it
        // up; added in the other order, the driver's _shotgun stays null.
        var shotgun = item.AddComponent<ShotgunItem>();
        if (withDriver) item.AddComponent<FlamethrowerStreamDriver>();
        shotgun.playerHeldBy = _host;
        // Sets isHeld and clears isPocketed, which IsEquippedAndAlive needs before any use goes
        // through.
        _host.SwitchToItemSlot(0, shotgun);
        return shotgun;
    }

    [Fact]
    public void LoadReportsEveryTarget()
    {
        Assert.Contains("BetterArmoryFix cargado", StartupLog);
        // Exactly 11 startup lines must report a target as found.
        Assert.Equal(11, StartupLog.Split('\n').Count(line => line.Contains("[STARTUP]") && line.Contains("encontrado (OK)")));
    }

    [Fact]
    public void ReconnectRegistersHandlersOnTheNewConnection()
    {
        var driver = Shotgun().GetComponent<FlamethrowerStreamDriver>();
        FlamethrowerStreamDriver.RegisterNetworkHandlers();
        // The restart swaps in a new CustomMessagingManager with no handlers, while the driver
        // still holds the old manager, so the early return would leave the new one empty.
        _network.StartHost();

        var log = Log(FlamethrowerStreamDriver.RegisterNetworkHandlers);
        driver.SetLocalUse(true);

        Assert.Contains("Forzando re-registro", log);
        // Streaming can only turn on if the use message reached a handler registered on the new
        // manager.
        Assert.True(driver.IsStreaming);
    }

    [Fact]
    public void SameConnectionSeenAgainClearsNothing()
    {
        FlamethrowerStreamDriver.RegisterNetworkHandlers();
        Assert.DoesNotContain("Forzando re-registro", Log(FlamethrowerStreamDriver.RegisterNetworkHandlers));
    }

    [Fact]
    public void StaleShotgunGetterReturnsNullWithOneNotice()
    {
        var item = new GameObject("Y4NGZ_OldWeapon");
        // Never spawned, so IsSpawned is false and the weapon's Shotgun getter throws.
        item.AddComponent<NetworkObject>();
        item.AddComponent<ShotgunItem>();
        var weapon = item.AddComponent<Y4NGZWeaponItem>();

        // Two separate captures joined together, so the single-notice check covers both reads.
        var log = Log(() => Assert.Null(weapon.Shotgun)) + Log(() => Assert.Null(weapon.Shotgun));

        Assert.Single(log.Split('\n'), line => line.Contains("Contuve un crash"));
    }

    [Fact]
    public void PressLogsTheFlamethrowerState()
    {
        var shotgun = Shotgun();
        // The value 3 appears in the expected diagnostic line.
        shotgun.shellsLoaded = 3;

        var log = Log(() => shotgun.GetComponent<FlamethrowerStreamDriver>().SetLocalUse(true));

        Assert.Contains("[DIAG] Intento de disparo -> shellsLoaded=3, IsEquippedAndAlive=True, IsLocalHolder=True, playerHeldBy=Host, localPlayer=Host", log);
    }

    [Fact]
    public void ReleaseAndMissingShotgunAreNotDiagnosedAsShots()
    {
        var driver = Shotgun().GetComponent<FlamethrowerStreamDriver>();
        FlamethrowerStreamDriver.RegisterNetworkHandlers();
        // A release is not a shot attempt and must print no diagnostics on either side.
        var release = Log(() => driver.SetLocalUse(false));
        Assert.DoesNotContain("[DIAG]", release);
        Assert.DoesNotContain("[DIAG4-HOST]", release);

        // No ShotgunItem on this object, so the driver's _shotgun is null on both the client and
        // the server paths.
        var bare = new GameObject("Y4NGZ_Bare");
        bare.AddComponent<NetworkObject>().Spawn();
        var bareDriver = bare.AddComponent<FlamethrowerStreamDriver>();
        Assert.Contains("[DIAG] Intento de disparo con _shotgun == null.", Log(() => bareDriver.SetLocalUse(true)));
        Assert.Contains("pero _shotgun == null en el servidor.", Log(() => bareDriver.ServerSetUse(0, true)));
    }

    [Fact]
    public void ClickReportsWhetherTheShotgunCarriesTheDriver()
    {
        var flamethrower = Shotgun();
        var plain = Shotgun("Shotgun", withDriver: false);

        Assert.Contains("[DIAG2] Clic en ShotgunItem -> GetComponent<FlamethrowerStreamDriver>() encontrado (OK)",
            Log(() => FlamethrowerPatches.ItemActivate_Prefix(flamethrower, true)));
        Assert.Contains("devolvió NULL", Log(() => FlamethrowerPatches.ItemActivate_Prefix(plain, true)));
    }

    [Fact]
    public void SendLogsTheCurrentMessagingManager()
    {
        var log = Log(() => Shotgun().GetComponent<FlamethrowerStreamDriver>().SendUse(true));

        // Comparing the hash against this test's manager shows the send went through the current
        // CustomMessagingManager.
        Assert.Contains("[DIAG3] SendUse(firing=True) -> NetworkManager.Singleton=OK, CustomMessagingManager=OK (hash="
            + _network.CustomMessagingManager.GetHashCode() + "), LocalClientId=0", log);
    }

    [Fact]
    public void HostLogsTheHolderChecksOfAReceivedShot()
    {
        var driver = Shotgun().GetComponent<FlamethrowerStreamDriver>();

        var log = Log(() => driver.ServerSetUse(0, true));

        // ChangeOwnership is never called, so the owner is 0. Sender 0, holder id 0 and owner 0
        // all match, and both checks pass.
        Assert.Contains("[DIAG4-HOST] ServerSetUse recibido de clientId=0 -> SenderOwnsHeldWeapon=True, ServerHolderValid=True, "
            + "playerHeldBy.playerClientId=0 (¿coincide con sender? True)", log);
        Assert.True(driver.IsStreaming);
    }

    private LguStore ClientStore(bool inLobby = true, ulong hostSteamId = HostSteamId)
    {
        // The manager becomes a client with local id 1, and IsServer turns false.
        _network.StartClient();
        // A null lobby stands for a client that is not in one.
        GameNetworkManager.Instance.currentLobby = inLobby ? new Lobby { Owner = new Friend { Id = new SteamId { Value = hostSteamId } } } : null;
        var store = new LguStore { playerID = ClientSteamId };
        store.SavedUpgrades[HostSteamId] = new() { "Bigger Lungs" };
        store.SavedUpgrades[ClientSteamId] = new() { "Stimpack" };
        return store;
    }

    [Fact]
    public void ClientLoadsTheHostsUpgrades()
    {
        var store = ClientStore();

        store.UpdateUpgradeBus();

        // The stub loads by playerID, so getting the host's set while playerID is back to
        // ClientSteamId afterwards means the id was switched for the load and then restored.
        Assert.Equal(new[] { "Bigger Lungs" }, store.LoadedUpgrades);
        Assert.Equal(ClientSteamId, store.playerID);
    }

    [Fact]
    public void HostMissingLobbyEqualIdsAndNonLocalCallsLeavePlayerIdAlone()
    {
        var host = ClientStore();
        // Back to host, so the store is expected to load its own Stimpack set.
        _network.StartHost();
        host.UpdateUpgradeBus();
        Assert.Equal(new[] { "Stimpack" }, host.LoadedUpgrades);

        var outsideLobby = ClientStore(inLobby: false);
        Assert.Contains("currentLobby=null", Log(() => outsideLobby.UpdateUpgradeBus()));
        Assert.Equal(new[] { "Stimpack" }, outsideLobby.LoadedUpgrades);

        // The lobby owner's id equals the client's own id, so no forcing is expected.
        var sameId = ClientStore(hostSteamId: ClientSteamId);
        Assert.DoesNotContain("Forzando", Log(() => sameId.UpdateUpgradeBus()));

        var nonLocal = ClientStore();
        // With false, the stub returns before loading anything, and no host-state line should be
        // printed.
        Assert.DoesNotContain("IsHost=", Log(() => nonLocal.UpdateUpgradeBus(false)));
    }

    [Fact]
    public void SpawnOfAY4NGZObjectIsLoggedAndOthersAreNot()
    {
        var flamethrower = Shotgun();
        var plain = Shotgun("Shotgun", withDriver: false);

        // IsOwner is True because OwnerClientId 0 equals the host's LocalClientId 0.
        Assert.Contains("[DIAG5-VISIBILIDAD] (HOST, miClientId=0) GrabbableObject.Start() para 'Y4NGZ_Flamethrower' -> NetworkObjectId="
            + flamethrower.NetworkObject.NetworkObjectId + ", IsSpawned=True, IsOwner=True, OwnerClientId=0", Log(flamethrower.Start));
        // A name without the Y4NGZ prefix prints nothing.
        Assert.Empty(Log(plain.Start));
    }

    [Fact]
    public void ServerGivesAnEquippedY4NGZItemToItsPlayer()
    {
        var player = Player("Guest", 1);
        var shotgun = Shotgun();

        // On the host-server, Guest (client 1) equipping the item should move both its holder and
        // its owner to Guest.
        var log = Log(() => player.SwitchToItemSlot(1, shotgun));

        Assert.Contains("Corregido mismatch de propiedad para 'Y4NGZ_Flamethrower'", log);
        Assert.Same(player, shotgun.playerHeldBy);
        Assert.Equal(1ul, shotgun.NetworkObject.OwnerClientId);
    }

    [Fact]
    public void OtherItemsAndClientsKeepTheirHolderAndOwner()
    {
        var player = Player("Guest", 1);
        var plain = Shotgun("Shotgun", withDriver: false);
        // A name without the Y4NGZ prefix is left alone, so the holder stays the host.
        player.SwitchToItemSlot(1, plain);
        Assert.Same(_host, plain.playerHeldBy);

        var shotgun = Shotgun();
        // Once the manager is a client, IsServer is false, and the owner is expected to stay 0.
        _network.StartClient();
        player.SwitchToItemSlot(1, shotgun);
        Assert.Equal(0ul, shotgun.NetworkObject.OwnerClientId);
    }
}
