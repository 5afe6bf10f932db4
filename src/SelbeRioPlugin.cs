/*
 * Defines the BepInEx plugin that wires up each Merc tweak. Awake binds config and registers
 * language text for each tweak, applies every Harmony patch from one instance, and logs a combined
 * summary. Update re-applies the per-frame values.
 */
using BepInEx;
using HarmonyLib;

namespace SelbeRio
{
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInDependency("com.bepis.r2api")]
    public class SelbeRioPlugin : BaseUnityPlugin
    {
        public const string PluginGUID = "com.obbenor.selberio";
        public const string PluginName = "SelbeRio";
        public const string PluginVersion = "1.18.0";

        /// <summary>
        /// Each Init must come before that class's ApplyLanguage, Patch and Summary, because those
        /// read the config entries and logger that Init stores.
        /// </summary>
        public void Awake()
        {
            MercEvisTweak.Init(Config, Logger);
            MercEvisTweak.ApplyLanguage();

            MercSlicingWindsTweak.Init(Config, Logger);
            MercSlicingWindsTweak.ApplyLanguage();

            MercSecondaryTweaks.Init(Config, Logger);
            MercSecondaryTweaks.ApplyLanguage();

            // 盲目突击 / 凝神一击
            MercUtilityTweaks.Init(Config, Logger);
            MercUtilityTweaks.ApplyLanguage();

            MercBodyStatsTweaks.Init(Config, Logger);

            // A single Harmony instance, identified by the plugin GUID, carries every patch below.
            Harmony harmony = new Harmony(PluginGUID);

            EvisZeroArmorDouble.Init(Config, Logger);
            EvisZeroArmorDouble.Patch(harmony);

            MercSlicingWindsTweak.Patch(harmony);
            MercExposeCripple.Init(Config, Logger);
            MercExposeCripple.Patch(harmony);
            MercUtilityTweaks.Patch(harmony);
            MercSecondaryTweaks.Patch(harmony);

            MercBodyStatsTweaks.Patch(harmony);

            Logger.LogInfo(PluginName + " v" + PluginVersion + " 已加载。"
                + MercEvisTweak.Summary()
                + EvisZeroArmorDouble.Summary()
                + MercSlicingWindsTweak.Summary()
                + MercExposeCripple.Summary()
                + MercSecondaryTweaks.Summary()
                + MercUtilityTweaks.Summary()
                + MercBodyStatsTweaks.Summary());
        }

        /// <summary>
        /// Runs every frame, so the static coefficient writes pull fields back to the configured
        /// values whenever they differ.
        /// </summary>
        public void Update()
        {
            MercEvisTweak.ApplyRadii();

            // 副技一击/回旋镖
            MercSecondaryTweaks.ApplyCoefficients();

            // 突击 盲目突击
            MercUtilityTweaks.ApplyCoefficients();

            MercEvisTweak.ProbeToken();
        }
    }
}
