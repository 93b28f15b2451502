/*
 * Registers Harmony patches that reach another mod's flamethrower and weapon types, a ship-upgrade
 * store and base game types only by name through reflection, so a patch whose target is absent is
 * skipped rather than failing. Awake stores the logger in a static field that every patch and the
 * startup report write through, applies the patches, then logs which target methods resolved. Four
 * patches change state: one clears a static registration field when Netcode's
 * CustomMessagingManager instance changes, one swallows exceptions from a getter, one swaps the
 * store's playerID for the lobby owner's id around UpdateUpgradeBus, and one realigns holder and
 * network ownership on equip. The other five only log state when firing, sending, receiving,
 * spawning or starting objects.
 */
using System;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace BetterArmoryFix
{
    /// <summary>
    /// The hard dependency keeps BepInEx from loading this plugin unless that plugin is loaded; the
    /// soft one only orders loading after it when it is present.
    /// </summary>
    [BepInPlugin(Guid, "BetterArmory Fix", Version)]
    [BepInDependency("com.y4ngz.betterarmory", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.malco.lethalcompany.moreshipupgrades", BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony instance id, so every patch from this assembly is grouped under
        /// this one id.
        /// </summary>
        public const string Guid = "local.betterarmoryfix";
        public const string Version = "2.4.1";

        /// <summary>
        /// Shared by every static patch class below; it is assigned in Awake before any patching,
        /// so patched methods always find it set.
        /// </summary>
        internal static ManualLogSource Log;

        private void Awake()
        {
            // Assigned before PatchAll and the startup report so that anything that logs during or
            // after patching goes through a non-null logger.
            Log = Logger;

            var harmony = new Harmony(Guid);
            // For each [HarmonyPatch] class, Harmony calls Prepare and only patches the method
            // from TargetMethod when Prepare returns true.
            harmony.PatchAll(Assembly.GetExecutingAssembly());

            Log.LogInfo("BetterArmoryFix cargado. Revisando qué parches lograron engancharse...");
            // Runs after patching and only logs; it has no effect on which patches were applied.
            StartupDiagnostics.ReportAll();
        }
    }

    /// <summary>
    /// Al arrancar, informa en el log qué métodos que BetterArmoryFix necesita
    /// (directamente o en parches de otros mods) sí existen y cuáles no.
    /// </summary>
    internal static class StartupDiagnostics
    {
        /// <summary>
        /// The checks are independent of one another and of the patches; they cover the patch
        /// targets plus SenderOwnsHeldWeapon and ServerHolderValid, which the ServerSetUse
        /// diagnostic invokes by reflection.
        /// </summary>
        public static void ReportAll()
        {
            Check("Y4NGZUpgrades.Weapons.FlamethrowerStreamDriver", "RegisterNetworkHandlers");
            Check("Y4NGZUpgrades.Weapons.FlamethrowerStreamDriver", "SetLocalUse");
            Check("Y4NGZUpgrades.Weapons.FlamethrowerStreamDriver", "SendUse");
            Check("Y4NGZUpgrades.Weapons.FlamethrowerStreamDriver", "ServerSetUse");
            Check("Y4NGZUpgrades.Weapons.FlamethrowerStreamDriver", "SenderOwnsHeldWeapon");
            Check("Y4NGZUpgrades.Weapons.FlamethrowerStreamDriver", "ServerHolderValid");
            Check("Y4NGZUpgrades.Weapons.Patches.FlamethrowerPatches", "ItemActivate_Prefix");
            // get_Shotgun is the accessor method behind a Shotgun property, which is the name
            // AccessTools.Method needs to find a property getter.
            Check("Y4NGZUpgrades.Weapons.Y4NGZWeaponItem", "get_Shotgun");
            Check("MoreShipUpgrades.Managers.LguStore", "UpdateUpgradeBus");
            Check("GrabbableObject", "Start");
            Check("GameNetcodeStuff.PlayerControllerB", "SwitchToItemSlot");
        }

        /// <summary>
        /// Two outcomes per pair: a missing type logs a warning and stops, while a found type
        /// always logs one info line saying whether the method resolved, e.g. an existing class
        /// with a renamed method prints the not-found text.
        /// </summary>
        private static void Check(string typeName, string methodName)
        {
            var type = AccessTools.TypeByName(typeName);
            if (type == null)
            {
                Plugin.Log.LogWarning($"[BetterArmoryFix][STARTUP] Clase NO encontrada: {typeName} (mod ausente o cambió de nombre)");
                return;
            }

            var method = AccessTools.Method(type, methodName);
            Plugin.Log.LogInfo($"[BetterArmoryFix][STARTUP] {typeName}.{methodName} -> {(method != null ? "encontrado (OK)" : "NO ENCONTRADO (¡revisar!)")}");
        }
    }

    /// <summary>
    /// Respaldo por si BetterArmory ignora la bandera interna que ya usa (_registeredMessaging):
    /// cada vez que se detecta un CustomMessagingManager NUEVO, se borra esa bandera para que el
    /// método RegisterNetworkHandlers vuelva a registrar los mensajes del lanzallamas en la
    /// conexión actual, en vez de darlos por hechos y salirse sin hacer nada.
    /// </summary>
    [HarmonyPatch]
    public static class FlamethrowerRegisterHandlersPatch
    {
        /// <summary>
        /// Compared by reference, so a new manager object after a reconnect triggers a reset; it
        /// starts null, so the first call that sees a non-null manager always resets.
        /// </summary>
        private static CustomMessagingManager _lastSeenMessagingManager;
        /// <summary>
        /// Resolved lazily on the first reset and then reused; it can stay null for the rest of the
        /// session.
        /// </summary>
        private static FieldInfo _registeredManagerField;
        /// <summary>
        /// Set even when the lookup fails, so the field search and its warning happen only once.
        /// </summary>
        private static bool _resolvedOnce;

        /// <summary>
        /// Returning false makes Harmony skip this class entirely, so the plugin still loads when
        /// the driver type or method is absent.
        /// </summary>
        public static bool Prepare() => TargetMethod() != null;

        public static MethodBase TargetMethod()
        {
            var type = AccessTools.TypeByName("Y4NGZUpgrades.Weapons.FlamethrowerStreamDriver");
            // Returning null for a missing type or method makes Prepare return false, so Harmony
            // skips this patch instead of failing and the plugin still loads without that mod.
            return type == null ? null : AccessTools.Method(type, "RegisterNetworkHandlers");
        }

        /// <summary>
        /// Runs before every RegisterNetworkHandlers call; the early returns leave
        /// _lastSeenMessagingManager unchanged, so the comparison simply happens on the next call
        /// that sees a manager.
        /// </summary>
        public static void Prefix()
        {
            var nm = NetworkManager.Singleton;
            if (nm == null) return;

            var current = nm.CustomMessagingManager;
            if (current == null) return;

            // Example: first call sees manager A, null differs so reset and store A; a second call
            // with A does nothing; after a reconnect manager B differs from A, so reset again and
            // store B.
            if (!ReferenceEquals(current, _lastSeenMessagingManager))
            {
                ResetFlamethrowerNetworkRegistration();
                _lastSeenMessagingManager = current;
            }
        }

        private static void ResetFlamethrowerNetworkRegistration()
        {
            if (!_resolvedOnce)
            {
                var driverType = AccessTools.TypeByName("Y4NGZUpgrades.Weapons.FlamethrowerStreamDriver");
                // Tries _registeredMessaging first and falls back to _registeredManager, so either
                // field name is accepted.
                _registeredManagerField =
                    AccessTools.Field(driverType, "_registeredMessaging")
                    ?? AccessTools.Field(driverType, "_registeredManager");
                _resolvedOnce = true;

                if (_registeredManagerField == null)
                    Plugin.Log.LogWarning("[BetterArmoryFix] No encontré _registeredMessaging ni _registeredManager en FlamethrowerStreamDriver. " +
                                          "Este respaldo no podrá actuar (probablemente no haga falta si BetterArmory ya trae su propio fix).");
            }

            // Without the field there is nothing to clear, and the original method runs as it
            // would unpatched.
            if (_registeredManagerField == null) return;

            // A null target makes this a static field write; because this runs in a prefix, the
            // field is already null when RegisterNetworkHandlers starts.
            _registeredManagerField.SetValue(null, null);
            Plugin.Log.LogInfo("[BetterArmoryFix] Nuevo CustomMessagingManager detectado (reconexión). " +
                              "Forzando re-registro de los handlers del lanzallamas (respaldo).");
        }
    }

    /// <summary>
    /// Evita el crash del getter get_Shotgun (arma con referencia obsoleta): si aparece,
    /// devuelve null de forma segura en vez de dejarlo reventar.
    /// </summary>
    [HarmonyPatch]
    public static class ShotgunGetterSafetyPatch
    {
        /// <summary>
        /// Static, so the message below is written at most once while the game process runs.
        /// </summary>
        private static bool _loggedOnce;

        public static bool Prepare() => TargetMethod() != null;

        public static MethodBase TargetMethod()
        {
            var type = AccessTools.TypeByName("Y4NGZUpgrades.Weapons.Y4NGZWeaponItem");
            return type == null ? null : AccessTools.Method(type, "get_Shotgun");
        }

        /// <summary>
        /// A Harmony finalizer runs after the getter whether or not it threw; __exception is null
        /// on success, and then __result is left as the getter produced it.
        /// </summary>
        [HarmonyFinalizer]
        public static Exception Finalizer(Exception __exception, ref object __result)
        {
            if (__exception != null)
            {
                // Only on failure is the result replaced, so callers receive null instead of the
                // exception.
                __result = null;
                if (!_loggedOnce)
                {
                    _loggedOnce = true;
                    Plugin.Log.LogInfo("[BetterArmoryFix] Contuve un crash en Y4NGZWeaponItem.get_Shotgun() (arma con referencia obsoleta). Devolviendo null de forma segura. (Este aviso solo se muestra una vez por sesión.)");
                }
            }
            // Returning null tells Harmony to suppress the exception rather than rethrow it.
            return null; // no propaga la excepción
        }
    }

    /// <summary>
    /// Diagnóstico (no altera nada): al presionar el botón de disparar, registra en el log
    /// qué tiene el Lanzallamas en ese momento (cuántas recargas quedan, considerado "equipado"
    /// o no, si se está recargando, etc.). Sirve para entender por qué no se dispara y compartir
    /// evidencia; no cambia el comportamiento del mod.
    /// </summary>
    [HarmonyPatch]
    public static class SetLocalUseDiagnosticPatch
    {
        public static bool Prepare() => TargetMethod() != null;

        public static MethodBase TargetMethod()
        {
            var type = AccessTools.TypeByName("Y4NGZUpgrades.Weapons.FlamethrowerStreamDriver");
            return type == null ? null : AccessTools.Method(type, "SetLocalUse");
        }

        /// <summary>
        /// Harmony binds firing by parameter name to the target's argument; only presses with
        /// firing true are logged, and nothing the original uses is modified.
        /// </summary>
        public static void Prefix(object __instance, bool firing)
        {
            if (!firing) return;

            // The outer catch turns any reflection failure into a warning so nothing escapes into
            // SetLocalUse.
            try
            {
                var type = __instance.GetType();
                var shotgunField = AccessTools.Field(type, "_shotgun");
                var shotgun = shotgunField != null ? shotgunField.GetValue(__instance) : null;

                if (shotgun == null)
                {
                    Plugin.Log.LogInfo("[BetterArmoryFix][DIAG] Intento de disparo con _shotgun == null.");
                    return;
                }

                var shotgunType = shotgun.GetType();
                var shellsField = AccessTools.Field(shotgunType, "shellsLoaded");
                var shellsLoaded = shellsField?.GetValue(shotgun);

                // A missing method or field yields null through ?., and string concatenation
                // prints null as empty text, so the log then shows e.g. "IsLocalHolder=" with no
                // value.
                var isEquipped = AccessTools.Method(type, "IsEquippedAndAlive")?.Invoke(__instance, null);
                var localReloading = AccessTools.Field(type, "_localReloading")?.GetValue(__instance);
                var isLocalHolder = AccessTools.Method(type, "IsLocalHolder")?.Invoke(__instance, null);

                // ¿Quién sostiene realmente ESTE arma (el objeto concreto al que se le aprieta el
                // botón), y quién es el LocalPlayer ahora mismo?
                string heldByName = "N/A";
                string localPlayerName = "N/A";
                // A failure here leaves both names as "N/A" while the rest of the log line is
                // still written.
                try
                {
                    var heldByField = AccessTools.Field(shotgunType, "playerHeldBy");
                    var heldByValue = heldByField?.GetValue(shotgun);
                    // Prints "null" when nobody holds the weapon, otherwise the playerUsername
                    // field, falling back to the holder object's ToString when that field is
                    // absent.
                    heldByName = heldByValue == null ? "null" :
                        (AccessTools.Field(heldByValue.GetType(), "playerUsername")?.GetValue(heldByValue)?.ToString() ?? heldByValue.ToString());

                    var gnmType = AccessTools.TypeByName("GameNetworkManager");
                    // Instance is a static property, so its getter is invoked with a null target.
                    var gnmInstance = AccessTools.PropertyGetter(gnmType, "Instance")?.Invoke(null, null);
                    var localPlayerField = gnmInstance != null ? AccessTools.Field(gnmType, "localPlayerController") : null;
                    var localPlayerValue = localPlayerField?.GetValue(gnmInstance);
                    localPlayerName = localPlayerValue == null ? "null" :
                        (AccessTools.Field(localPlayerValue.GetType(), "playerUsername")?.GetValue(localPlayerValue)?.ToString() ?? localPlayerValue.ToString());
                }
                catch { }

                // ¿Hay inconsistencia de identidad de red? Lee NetworkObjectId, IsOwner y
                // OwnerClientId del lanzallamas.
                string shotgunNetObjectId = "N/A";
                string shotgunIsOwner = "N/A";
                string shotgunOwnerClientId = "N/A";
                try
                {
                    // The property is taken from NetworkBehaviour and read from the shotgun
                    // object; if that read throws, the inner catch keeps all three values at
                    // "N/A".
                    var netObjProp = AccessTools.Property(AccessTools.TypeByName("Unity.Netcode.NetworkBehaviour"), "NetworkObject");
                    var netObj = netObjProp?.GetValue(shotgun);
                    if (netObj != null)
                    {
                        var netObjType = netObj.GetType();
                        shotgunNetObjectId = AccessTools.Property(netObjType, "NetworkObjectId")?.GetValue(netObj)?.ToString() ?? "N/A";
                        shotgunOwnerClientId = AccessTools.Property(netObjType, "OwnerClientId")?.GetValue(netObj)?.ToString() ?? "N/A";
                    }
                    // Read from the shotgun itself, so it can still be filled when the
                    // NetworkObject lookup gave null.
                    shotgunIsOwner = AccessTools.Property(shotgunType, "IsOwner")?.GetValue(shotgun)?.ToString() ?? "N/A";
                }
                catch { }

                Plugin.Log.LogInfo("[BetterArmoryFix][DIAG] Intento de disparo -> shellsLoaded="
                    + shellsLoaded + ", IsEquippedAndAlive=" + isEquipped
                    + ", IsLocalHolder=" + isLocalHolder
                    + ", playerHeldBy=" + heldByName
                    + ", localPlayer=" + localPlayerName
                    + ", _localReloading=" + localReloading
                    + ", NetworkObjectId=" + shotgunNetObjectId
                    + ", IsOwner=" + shotgunIsOwner
                    + ", OwnerClientId=" + shotgunOwnerClientId);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[BetterArmoryFix][DIAG] No se pudo leer el diagnóstico: " + e.Message);
            }
        }
    }

    /// <summary>
    /// Diagnóstico (no altera nada): al hacer clic con el arma, informa si
    /// GetComponent&lt;FlamethrowerStreamDriver&gt;() sobre el objeto encuentra el driver,
    /// devuelve null o lanza una excepción.
    /// </summary>
    [HarmonyPatch]
    public static class ItemActivateDiagnosticPatch
    {
        public static bool Prepare() => TargetMethod() != null;

        public static MethodBase TargetMethod()
        {
            var type = AccessTools.TypeByName("Y4NGZUpgrades.Weapons.Patches.FlamethrowerPatches");
            return type == null ? null : AccessTools.Method(type, "ItemActivate_Prefix");
        }

        /// <summary>
        /// __0 binds by position to the first argument of ItemActivate_Prefix, while buttonDown
        /// binds by name; only presses with buttonDown true are logged.
        /// </summary>
        public static void Prefix(object __0, bool buttonDown)
        {
            if (!buttonDown) return;

            try
            {
                object driver = null;
                bool threw = false;
                string errorMessage = null;
                try
                {
                    // Builds Component.GetComponent<T>() with T set to the driver type;
                    // Type.EmptyTypes selects the parameterless overload, and an unresolved driver
                    // type makes MakeGenericMethod throw into the catch below.
                    var getComponentGeneric = typeof(Component)
                        .GetMethod("GetComponent", Type.EmptyTypes)
                        ?.MakeGenericMethod(AccessTools.TypeByName("Y4NGZUpgrades.Weapons.FlamethrowerStreamDriver"));
                    driver = getComponentGeneric?.Invoke(__0, null);
                }
                catch (Exception caught)
                {
                    threw = true;
                    // MethodInfo.Invoke wraps exceptions from the called method in
                    // TargetInvocationException, so the inner message is preferred when present.
                    errorMessage = caught.InnerException?.Message ?? caught.Message;
                }

                // The log reports one of three outcomes, checked in order: threw, found, or
                // returned null.
                bool found = driver != null;
                Plugin.Log.LogInfo("[BetterArmoryFix][DIAG2] Clic en ShotgunItem -> GetComponent<FlamethrowerStreamDriver>() "
                    + (threw ? "LANZÓ EXCEPCIÓN: " + errorMessage
                             : (found ? "encontrado (OK)" : "devolvió NULL (bug probable)")));
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[BetterArmoryFix][DIAG2] No se pudo leer el diagnóstico: " + e.Message);
            }
        }
    }

    /// <summary>
    /// Diagnóstico (no altera nada): registra en cada cliente, al enviar el uso del arma, a qué
    /// CustomMessagingManager apunta el NetworkManager EN ESE MOMENTO (vía propiedad pública,
    /// sin depender de campos privados que se renombran), para comprobar si el puntero tiene
    /// el mismo problema de referencia obsoleta en el lado del envío que el que sí se arregla
    /// por el lado de la recepción (ResetFlamethrowerNetworkRegistration).
    /// </summary>
    [HarmonyPatch]
    public static class SendUseDiagnosticPatch
    {
        public static bool Prepare() => TargetMethod() != null;

        public static MethodBase TargetMethod()
        {
            var type = AccessTools.TypeByName("Y4NGZUpgrades.Weapons.FlamethrowerStreamDriver");
            return type == null ? null : AccessTools.Method(type, "SendUse");
        }

        /// <summary>
        /// Unlike the other diagnostics this logs every call, with firing true or false, so presses
        /// and releases both appear.
        /// </summary>
        public static void Prefix(bool firing)
        {
            try
            {
                var nm = NetworkManager.Singleton;
                var messagingNow = nm?.CustomMessagingManager;
                // The hash is printed so lines from before and after a reconnect can be compared
                // for the same manager object.
                Plugin.Log.LogInfo("[BetterArmoryFix][DIAG3] SendUse(firing=" + firing + ") -> "
                    + "NetworkManager.Singleton=" + (nm == null ? "null" : "OK")
                    + ", CustomMessagingManager=" + (messagingNow == null ? "null (¡acá estaría el problema!)"
                        : "OK (hash=" + messagingNow.GetHashCode() + ")")
                    + ", LocalClientId=" + (nm?.LocalClientId.ToString() ?? "N/A"));
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[BetterArmoryFix][DIAG3] No se pudo leer el diagnóstico: " + e.Message);
            }
        }
    }

    /// <summary>
    /// Diagnóstico (no altera nada): en el lado del HOST (servidor), al recibir el pedido
    /// ServerSetUse antes de que el mod lo procese, se registra si SenderOwnsHeldWeapon y
    /// ServerHolderValid se cumplen y el estado de quien sostiene el arma según el host.
    /// </summary>
    [HarmonyPatch]
    public static class ServerSetUseDiagnosticPatch
    {
        public static bool Prepare() => TargetMethod() != null;

        public static MethodBase TargetMethod()
        {
            var type = AccessTools.TypeByName("Y4NGZUpgrades.Weapons.FlamethrowerStreamDriver");
            return type == null ? null : AccessTools.Method(type, "ServerSetUse");
        }

        /// <summary>
        /// senderClientId and firing bind by name to ServerSetUse's parameters; only requests with
        /// firing true are logged.
        /// </summary>
        public static void Prefix(object __instance, ulong senderClientId, bool firing)
        {
            if (!firing) return;

            try
            {
                var type = __instance.GetType();

                var senderOwnsMethod = AccessTools.Method(type, "SenderOwnsHeldWeapon");
                // Calls the driver's own checks an extra time before the original runs, passing
                // the sender id as the only argument.
                var ownsResult = senderOwnsMethod?.Invoke(__instance, new object[] { senderClientId });
                var holderValidMethod = AccessTools.Method(type, "ServerHolderValid");
                var holderValidResult = holderValidMethod?.Invoke(__instance, null);

                var shotgunField = AccessTools.Field(type, "_shotgun");
                var shotgun = shotgunField != null ? shotgunField.GetValue(__instance) : null;

                // Every value starts as "N/A" so any lookup that fails still leaves printable
                // text.
                string holderClientIdStr = "N/A", holderIsHeld = "N/A", holderIsPocketed = "N/A",
                       holderIsDead = "N/A", holderMatchesShotgun = "N/A";

                if (shotgun != null)
                {
                    var shotgunType = shotgun.GetType();
                    var heldByField = AccessTools.Field(shotgunType, "playerHeldBy");
                    var heldBy = heldByField?.GetValue(shotgun);

                    holderIsHeld = AccessTools.Field(shotgunType, "isHeld")?.GetValue(shotgun)?.ToString() ?? "N/A";
                    holderIsPocketed = AccessTools.Field(shotgunType, "isPocketed")?.GetValue(shotgun)?.ToString() ?? "N/A";

                    if (heldBy != null)
                    {
                        var holderType = heldBy.GetType();
                        holderClientIdStr = AccessTools.Field(holderType, "playerClientId")?.GetValue(heldBy)?.ToString() ?? "N/A";
                        holderIsDead = AccessTools.Field(holderType, "isPlayerDead")?.GetValue(heldBy)?.ToString() ?? "N/A";
                        var holderShotgunRef = AccessTools.Field(holderType, "currentlyHeldObjectServer")?.GetValue(heldBy);
                        // True only when the holder's currentlyHeldObjectServer is the very same
                        // object as _shotgun.
                        holderMatchesShotgun = ReferenceEquals(holderShotgunRef, shotgun) ? "True" : "False";
                    }
                    else holderClientIdStr = "null (¡nadie sostiene el arma según el host!)";
                }
                else
                {
                    Plugin.Log.LogInfo("[BetterArmoryFix][DIAG4-HOST] ServerSetUse recibido de clientId="
                        + senderClientId + " pero _shotgun == null en el servidor.");
                    // With no _shotgun there is no holder to inspect, so a shorter line is logged
                    // instead.
                    return;
                }

                Plugin.Log.LogInfo("[BetterArmoryFix][DIAG4-HOST] ServerSetUse recibido de clientId=" + senderClientId
                    + " -> SenderOwnsHeldWeapon=" + ownsResult
                    + ", ServerHolderValid=" + holderValidResult
                    + ", playerHeldBy.playerClientId=" + holderClientIdStr
                    + " (¿coincide con sender? " + (holderClientIdStr == senderClientId.ToString()) + "), isHeld=" + holderIsHeld
                    + ", isPocketed=" + holderIsPocketed + ", isPlayerDead=" + holderIsDead
                    + ", currentlyHeldObjectServer==_shotgun=" + holderMatchesShotgun);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[BetterArmoryFix][DIAG4-HOST] No se pudo leer el diagnóstico: " + e.Message);
            }
        }
    }

    /// <summary>
    /// Fix por estadísticas distintas: LguStore.UpdateUpgradeBus carga las mejoras indexadas
    /// por playerID. Cuando se pide usar el SteamID local y NO somos el host, mientras se
    /// ejecuta UpdateUpgradeBus se usa el SteamID del dueño del lobby (el host) como playerID
    /// temporal, para que el cliente cargue las stats del host en vez de su copia personal.
    /// Al terminar se restaura el playerID original.
    /// </summary>
    [HarmonyPatch]
    public static class LguStoreUseHostSaveDataPatch
    {
        /// <summary>
        /// Cached from the first instance's type and reused for every later call.
        /// </summary>
        private static FieldInfo _playerIdField;
        /// <summary>
        /// A single static slot carries the id from Prefix to Postfix, so each Prefix/Postfix pair
        /// must finish before the next Prefix overwrites it.
        /// </summary>
        private static ulong _originalPlayerId;
        private static bool _didSwap;

        public static bool Prepare() => TargetMethod() != null;

        public static MethodBase TargetMethod()
        {
            var type = AccessTools.TypeByName("MoreShipUpgrades.Managers.LguStore");
            return type == null ? null : AccessTools.Method(type, "UpdateUpgradeBus");
        }

        /// <summary>
        /// UseLocalSteamID binds by name to the target's parameter; _didSwap is cleared first so a
        /// Postfix after any early return restores nothing.
        /// </summary>
        public static void Prefix(object __instance, bool UseLocalSteamID)
        {
            _didSwap = false;

            Plugin.Log.LogInfo("[BetterArmoryFix][DIAG-LGU] UpdateUpgradeBus llamado con UseLocalSteamID=" + UseLocalSteamID);
            if (!UseLocalSteamID) return;

            try
            {
                var isHost = IsHost();
                Plugin.Log.LogInfo("[BetterArmoryFix][DIAG-LGU] IsHost=" + isHost);
                // The host keeps its own playerID; only a non-host client gets the swap.
                if (isHost) return;

                var hostSteamId = GetHostSteamId(out var trace);
                Plugin.Log.LogInfo("[BetterArmoryFix][DIAG-LGU] Búsqueda de SteamID del host: " + trace);

                // With no host id the original method runs with the client's own playerID.
                if (hostSteamId == null)
                {
                    // Sin el SteamID del host no se puede forzar nada; se deja el flujo original.
                    Plugin.Log.LogWarning("[BetterArmoryFix][DIAG-LGU] No pude determinar el SteamID del host; no se pudo forzar la sincronización de stats.");
                    return;
                }

                var type = __instance.GetType();
                if (_playerIdField == null)
                    _playerIdField = AccessTools.Field(type, "playerID");

                if (_playerIdField == null)
                {
                    Plugin.Log.LogWarning("[BetterArmoryFix][DIAG-LGU] No encontré el campo 'playerID' en LguStore.");
                    return;
                }

                // The cast unboxes, so it succeeds only when playerID holds a ulong; otherwise
                // InvalidCastException reaches the catch and only a warning is logged.
                _originalPlayerId = (ulong)_playerIdField.GetValue(__instance);
                Plugin.Log.LogInfo("[BetterArmoryFix][DIAG-LGU] playerID propio=" + _originalPlayerId + ", SteamID host=" + hostSteamId.Value);

                // Equal ids leave _didSwap false, so Postfix does nothing.
                if (_originalPlayerId == hostSteamId.Value)
                    return; // ya coinciden; nada que forzar

                // Set before the original method runs, since this is a prefix; e.g. own id 111 and
                // host id 222 make UpdateUpgradeBus read 222.
                _playerIdField.SetValue(__instance, hostSteamId.Value);
                _didSwap = true;
                Plugin.Log.LogInfo($"[BetterArmoryFix] Forzando que el cliente cargue las stats del host (SteamID host={hostSteamId.Value}) en vez de su copia personal.");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[BetterArmoryFix][DIAG-LGU] No se pudo forzar la sincronización de stats con el host: " + e);
            }
        }

        /// <summary>
        /// Runs after UpdateUpgradeBus returns and writes the saved id back; in the example above
        /// playerID goes from 222 back to 111.
        /// </summary>
        public static void Postfix(object __instance)
        {
            if (!_didSwap) return;
            try
            {
                _playerIdField.SetValue(__instance, _originalPlayerId);
            }
            catch { }
            // Cleared even when the restore threw, so a failed restore is not retried on a later
            // call.
            _didSwap = false;
        }

        /// <summary>
        /// Reads NetworkManager.Singleton.IsHost by reflection; no singleton, a missing property or
        /// any non-true value all give false.
        /// </summary>
        private static bool IsHost()
        {
            var netcodeType = AccessTools.TypeByName("Unity.Netcode.NetworkManager");
            var singleton = AccessTools.PropertyGetter(netcodeType, "Singleton")?.Invoke(null, null);
            if (singleton == null) return false;
            var value = AccessTools.Property(netcodeType, "IsHost")?.GetValue(singleton);
            return value is bool b && b;
        }

        /// <summary>
        /// Obtiene el SteamID del host del lobby actual (para usarlo como playerID temporal
        /// mientras corre UpdateUpgradeBus). Devuelve null si no se pudo determinar (por
        /// ejemplo jugando fuera de un lobby con estado del host reconocido).
        /// </summary>
        private static ulong? GetHostSteamId(out string trace)
        {
            // Each step appends its result, so the trace shows where the lookup stopped, e.g.
            // "GameNetworkManager.Instance=OK; currentLobby=null; " before returning null.
            var builder = new StringBuilder();
            try
            {
                var gnmType = AccessTools.TypeByName("GameNetworkManager");
                var instance = AccessTools.PropertyGetter(gnmType, "Instance")?.Invoke(null, null);
                builder.Append("GameNetworkManager.Instance=" + (instance != null ? "OK" : "null") + "; ");
                if (instance == null) { trace = builder.ToString(); return null; }

                // currentLobby: propiedad pública de GameNetworkManager.
                var currentLobbyProp = AccessTools.Property(gnmType, "currentLobby");
                var currentLobby = currentLobbyProp?.GetValue(instance);
                builder.Append("currentLobby=" + (currentLobby != null ? "OK" : "null") + "; ");
                if (currentLobby == null) { trace = builder.ToString(); return null; }

                var lobbyType = currentLobby.GetType();
                var ownerProp = AccessTools.Property(lobbyType, "Owner");
                var owner = ownerProp?.GetValue(currentLobby);
                builder.Append("Owner=" + (owner != null ? "OK" : "null") + "; ");
                if (owner == null) { trace = builder.ToString(); return null; }

                // Owner.Id es el SteamId del dueño del lobby.
                var ownerType = owner.GetType();
                var idProp = AccessTools.Property(ownerType, "Id");
                var id = idProp?.GetValue(owner);
                builder.Append("Id=" + (id != null ? "OK" : "null") + "; ");
                if (id == null) { trace = builder.ToString(); return null; }

                // Two extraction paths follow: a ulong field named Value, then parsing the id's
                // ToString text.
                var idType = id.GetType();

                var valueField = AccessTools.Field(idType, "Value");
                // The pattern fails when the field is missing, null or not a ulong, and control
                // falls through to the string parse.
                if (valueField?.GetValue(id) is ulong fromField)
                {
                    builder.Append("Value(field)=" + fromField);
                    trace = builder.ToString();
                    return fromField;
                }

                // Works when ToString yields plain digits, e.g. "123" parses to 123; other text
                // falls through to the null result.
                if (ulong.TryParse(id.ToString(), out var fromString))
                {
                    builder.Append("Value(ToString parse)=" + fromString);
                    trace = builder.ToString();
                    return fromString;
                }

                builder.Append("no pude extraer un ulong de SteamId (tipo=" + idType.FullName + ")");
                trace = builder.ToString();
                return null;
            }
            catch (Exception e)
            {
                builder.Append("EXCEPCIÓN: " + e.Message);
                trace = builder.ToString();
                return null;
            }
        }
    }

    /// <summary>
    /// Diagnóstico (no altera nada): registra el estado de red de cada GrabbableObject
    /// (Y4NGZ*) al nacer (Start) - NetworkObjectId / IsSpawned / IsOwner / OwnerClientId -
    /// para comparar host vs cliente.
    /// </summary>
    [HarmonyPatch]
    public static class GrabbableObjectVisibilityDiagnosticPatch
    {
        public static bool Prepare() => TargetMethod() != null;

        public static MethodBase TargetMethod()
        {
            var type = AccessTools.TypeByName("GrabbableObject");
            return type == null ? null : AccessTools.Method(type, "Start");
        }

        public static void Postfix(object __instance)
        {
            try
            {
                // Anything that is not a Component gives a null GameObject, an empty name and an
                // IndexOf of -1, so it is skipped.
                var go = (__instance as Component)?.gameObject;
                var goName = go?.name ?? "";
                // Case-insensitive substring match, so only objects whose GameObject name contains
                // Y4NGZ in any case are logged.
                if (goName.IndexOf("Y4NGZ", StringComparison.OrdinalIgnoreCase) < 0)
                    return;

                var type = __instance.GetType();

                string networkObjectId = "N/A", isSpawned = "N/A", isOwner = "N/A", ownerClientId = "N/A";
                try
                {
                    var netObjProp = AccessTools.Property(AccessTools.TypeByName("Unity.Netcode.NetworkBehaviour"), "NetworkObject");
                    var netObj = netObjProp?.GetValue(__instance);
                    if (netObj != null)
                    {
                        var netObjType = netObj.GetType();
                        networkObjectId = AccessTools.Property(netObjType, "NetworkObjectId")?.GetValue(netObj)?.ToString() ?? "N/A";
                        isSpawned = AccessTools.Property(netObjType, "IsSpawned")?.GetValue(netObj)?.ToString() ?? "N/A";
                        ownerClientId = AccessTools.Property(netObjType, "OwnerClientId")?.GetValue(netObj)?.ToString() ?? "N/A";
                    }
                    isOwner = AccessTools.Property(type, "IsOwner")?.GetValue(__instance)?.ToString() ?? "N/A";
                }
                catch { }

                var nm = NetworkManager.Singleton;
                // HOST when IsHost, else CLIENT when IsClient, else "?" for a manager that is
                // neither.
                var role = nm == null ? "N/A" : (nm.IsHost ? "HOST" : (nm.IsClient ? "CLIENT" : "?"));
                var localClientId = nm?.LocalClientId.ToString() ?? "N/A";

                Plugin.Log.LogInfo("[BetterArmoryFix][DIAG5-VISIBILIDAD] (" + role + ", miClientId=" + localClientId + ") GrabbableObject.Start() para '" + goName
                    + "' -> NetworkObjectId=" + networkObjectId + ", IsSpawned=" + isSpawned + ", IsOwner=" + isOwner + ", OwnerClientId=" + ownerClientId);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[BetterArmoryFix][DIAG5-VISIBILIDAD] No se pudo leer el diagnóstico: " + e.Message);
            }
        }
    }

    /// <summary>
    /// Fix de ownership: cada vez que un jugador termina de equiparse un objeto Y4NGZ* en
    /// SwitchToItemSlot, el servidor revisa si playerHeldBy y el ownership de red del objeto
    /// apuntan a ese jugador y, si están desincronizados, los vuelve a casar con él.
    /// </summary>
    [HarmonyPatch]
    public static class Y4NGZOwnershipFixupPatch
    {
        public static bool Prepare() => TargetMethod() != null;

        public static MethodBase TargetMethod()
        {
            var playerControllerType = AccessTools.TypeByName("GameNetcodeStuff.PlayerControllerB");
            var grabbableType = AccessTools.TypeByName("GrabbableObject");
            if (playerControllerType == null || grabbableType == null) return null;

            // Picks the SwitchToItemSlot overload taking (int, GrabbableObject) explicitly by
            // parameter types.
            return AccessTools.Method(playerControllerType, "SwitchToItemSlot", new Type[]
            {
                typeof(int),
                grabbableType
            });
        }

        /// <summary>
        /// Runs after the slot switch; fillSlotWithItem binds by name and is null when no item
        /// fills the slot, which ends the patch.
        /// </summary>
        public static void Postfix(object __instance, object fillSlotWithItem)
        {
            if (fillSlotWithItem == null) return;

            try
            {
                var gameObjectProp = AccessTools.Property(fillSlotWithItem.GetType(), "gameObject");
                var go = gameObjectProp?.GetValue(fillSlotWithItem) as GameObject;
                var goName = go?.name ?? "";
                if (goName.IndexOf("Y4NGZ", StringComparison.OrdinalIgnoreCase) < 0) return;

                var item = fillSlotWithItem as NetworkBehaviour;
                // Only the instance whose item reports IsServer makes changes; Netcode requires
                // ChangeOwnership to be called on the server.
                if (item == null || !item.IsServer) return; // solo en la autoridad (host/server)

                var playerController = __instance as NetworkBehaviour;
                if (playerController == null) return;

                var itemType = fillSlotWithItem.GetType();
                var heldByField = AccessTools.Field(itemType, "playerHeldBy");
                if (heldByField == null) return;

                var recorded = heldByField.GetValue(fillSlotWithItem);
                // A mismatch also covers a null playerHeldBy, since only this same controller
                // object counts as a match.
                var mismatchHolder = !ReferenceEquals(recorded, __instance);

                var netObj = item.NetworkObject;
                var playerControllerType = __instance.GetType();
                var clientIdField = AccessTools.Field(playerControllerType, "playerClientId");
                // Prefers the playerClientId field, unboxed as ulong, and falls back to the
                // controller's network OwnerClientId when the field is missing.
                var actualClientId = clientIdField != null ? (ulong)clientIdField.GetValue(__instance) : playerController.OwnerClientId;

                // A null NetworkObject skips the ownership check, so only playerHeldBy can be
                // corrected then.
                var mismatchOwner = netObj != null && netObj.OwnerClientId != actualClientId;

                // When both already match nothing is written and nothing is logged.
                if (!mismatchHolder && !mismatchOwner) return;

                if (mismatchHolder)
                {
                    // Corrige playerHeldBy directamente para que apunte al jugador que acaba de equipar el arma.
                    heldByField.SetValue(fillSlotWithItem, __instance);
                }

                // Example: client 2 equips an item whose NetworkObject is owned by client 0, so
                // ownership is moved to 2.
                if (mismatchOwner)
                {
                    // Devuelve el ownership de red del arma al jugador que la equipó.
                    netObj.ChangeOwnership(actualClientId);
                }

                Plugin.Log.LogInfo("[BetterArmoryFix] Corregido mismatch de propiedad para '" + goName
                    + "': playerHeldBy desincronizado=" + mismatchHolder + ", ownership de red desincronizado=" + mismatchOwner
                    + " -> ahora asignado al jugador que lo equipó (clientId=" + actualClientId + ").");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[BetterArmoryFix] No se pudo verificar/corregir el ownership del arma: " + e.Message);
            }
        }
    }
}
