/*
 * BepInEx entry point that, in Awake, publishes the logger, binds two persisted loadout settings,
 * and loads the asset pack and an optional Wwise sound bank from the plugin's own folder. It then
 * runs the VFX, rider rig, flight controller, HUD and survivor setup calls, in that order.
 */
using BepInEx;
using OppressorMk2.Content;
using OppressorMk2.Components;
using R2API;

namespace OppressorMk2
{
    /// <summary>
    /// BepInEx loads each listed R2API module before this plugin and does not load this plugin if
    /// one is missing.
    /// </summary>
    [BepInDependency("com.bepis.r2api")]
    [BepInDependency("com.bepis.r2api.content_management")]
    [BepInDependency("com.bepis.r2api.prefab")]
    [BepInDependency("com.bepis.r2api.language")]
    [BepInDependency("com.bepis.r2api.skills")]
    [BepInDependency("com.bepis.r2api.recalculatestats")]
    [BepInDependency("com.bepis.r2api.networking")]
    [BepInDependency("com.bepis.r2api.sound")]
    [BepInDependency("com.bepis.r2api.skins")]
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    public sealed class OppressorPlugin : BaseUnityPlugin
    {
        public const string PluginGUID = "com.user.OppressorMk2";
        public const string PluginName = "Oppressor Mk II";
        public const string PluginVersion = "1.1.6";

        /// <summary>
        /// Null until Awake runs.
        /// </summary>
        public static BepInEx.Logging.ManualLogSource Log { get; private set; }

        /// <summary>
        /// Stored in the plugin's config file under "Loadout" and defaulting to 0; nothing here
        /// clamps the value to the range its description gives.
        /// </summary>
        public static BepInEx.Configuration.ConfigEntry<int> LastRiderSkin { get; private set; }
        public static BepInEx.Configuration.ConfigEntry<int> LastLiveryIndex { get; private set; }
        /// <summary>
        /// A plain static that starts false and is not saved, so it resets each time the game
        /// starts.
        /// </summary>
        public static bool HasSyncedProfileThisSession { get; set; }

        void Awake()
        {
            Log = Logger;
            LastRiderSkin = Config.Bind("Loadout", "LastRiderSkin", 0, "Last selected Rider skin index (0-11).");
            LastLiveryIndex = Config.Bind("Loadout", "LastLiveryIndex", 0, "Last selected Oppressor Mk II livery index (0-7).");

            // Info.Location is the plugin's DLL path, so both asset files must sit beside the DLL.
            var dir = System.IO.Path.GetDirectoryName(Info.Location);
            var opakPath = System.IO.Path.Combine(dir, "OppressorAssets.opak");
            Logger.LogInfo($"Loading OppressorAssets.opak from {opakPath}");
            Assets.OppressorAssetPack.Load(opakPath);

            var bankPath = System.IO.Path.Combine(dir, "OppressorBank.bnk");
            // The sound bank is optional and a missing bank only logs a warning; the asset pack
            // load above has no such existence check.
            if (System.IO.File.Exists(bankPath))
            {
                R2API.SoundAPI.SoundBanks.Add(bankPath);
                Logger.LogInfo($"Registered Wwise SoundBank: {bankPath}");
            }
            else
            {
                Logger.LogWarning($"OppressorBank.bnk missing at {bankPath}");
            }

            OppressorVFX.Init();
            OppressorRiderRig.InitHooks();
            OppressorFlightController.InitHooks();
            UI.OppressorHud.InitHook();
            OppressorSurvivor.Init();

            Logger.LogInfo("Oppressor Mk II Survivor initialized cleanly.");
        }
    }
}
