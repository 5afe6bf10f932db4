/*
 * Overrides the Mercenary body's base and per-level health regeneration. Init must run before
 * Patch, because Patch reads the enable flag once and installs nothing when the flag is off or not
 * yet bound. The Harmony prefix on CharacterBody.RecalculateStats writes the configured values
 * onto each matching body just before its stats are recomputed, so the new regen applies in that
 * same recalculation. Turning the setting off later stops the overrides, but turning it on later
 * cannot install a patch that was skipped.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using RoR2;

namespace SelbeRio
{
  public static class MercBodyStatsTweaks
  {
    private const string MercBodyPrefabName = "MercBody";

    private const string MercBodyNameToken = "MERC_BODY_NAME";

    private static ConfigEntry<bool> _enable;

    private static ConfigEntry<float> _baseRegen;

    private static ConfigEntry<float> _levelRegen;

    private static ManualLogSource _log;

    /// <summary>
    /// Holds the values of the first Merc body seen, read before this prefix overwrites them. They
    /// are used only in the one-time log.
    /// </summary>
    private static float _originalBaseRegen = -1f;

    private static float _originalLevelRegen = -1f;

    private static bool _logged = false;

    /// <summary>
    /// Ensures only the first override failure is logged, so a recurring error does not flood the
    /// log.
    /// </summary>
    private static bool _errorLogged = false;

    public static void Init(ConfigFile cfg, ManualLogSource logger)
    {
      _log = logger;
      _enable = cfg.Bind("BodyStats", "Enable", true, "是否改动雇佣兵的生命恢复。关掉则完全保持原版（基础 1/s，每级 +0.2/s）。");
      _baseRegen = cfg.Bind("BodyStats", "BaseRegen", 2.5f, "雇佣兵的「基础生命恢复」（每秒回复量，不含等级成长）。原版是 1。\n填 0 或负数 = 不改这项。");
      _levelRegen = cfg.Bind("BodyStats", "LevelRegen", 0.5f, "雇佣兵「每升一级」额外获得的生命恢复（每秒）。原版是 0.2。\n填 0 或负数 = 不改这项。");
    }

    public static void Patch(Harmony harmony)
    {
      if (_enable == null || !_enable.Value)
      {
        return;
      }
      MethodInfo recalculateStats;
      try
      {
        recalculateStats = AccessTools.Method(typeof(CharacterBody), "RecalculateStats");
      }
      catch (Exception ex)
      {
        Log(LogLevel.Error, "生命恢复改动未生效：反射拿不到 CharacterBody.RecalculateStats()：" + ex.Message);
        return;
      }
      if (recalculateStats == null)
      {
        Log(LogLevel.Error, "生命恢复改动未生效：找不到 CharacterBody.RecalculateStats()。");
        return;
      }
      harmony.Patch(recalculateStats, new HarmonyMethod(AccessTools.Method(typeof(MercBodyStatsTweaks), "RecalculateStatsPrefix")), null, null, null, null);
      Log(LogLevel.Info, "补丁已挂载：CharacterBody.RecalculateStats() <- RecalculateStatsPrefix()（雇佣兵生命恢复 MercBody）");
    }

    public static string Summary()
    {
      if (_enable == null || !_enable.Value)
      {
        return " [生命恢复:原版]";
      }
      // These fallbacks mirror the config defaults, as they do in the prefix.
      float baseRegen = (_baseRegen == null) ? 2.5f : _baseRegen.Value;
      float levelRegen = (_levelRegen == null) ? 0.5f : _levelRegen.Value;
      return " [生命恢复:" + baseRegen.ToString("0.##") + "/s 每级+" + levelRegen.ToString("0.##") + "]";
    }

    public static void RecalculateStatsPrefix(CharacterBody __instance)
    {
      if (_enable == null || !_enable.Value || __instance == null)
      {
        return;
      }
      if (!IsMerc(__instance))
      {
        return;
      }
      try
      {
        float baseRegen = (_baseRegen == null) ? 2.5f : _baseRegen.Value;
        float levelRegen = (_levelRegen == null) ? 0.5f : _levelRegen.Value;
        // Only the first Merc call records the originals, and it reads them before the overwrite
        // below.
        if (!_logged)
        {
          _logged = true;
          _originalBaseRegen = __instance.baseRegen;
          _originalLevelRegen = __instance.levelRegen;
          Log(LogLevel.Info, "雇佣兵原版生命恢复基准：基础 " + _originalBaseRegen.ToString("0.##") + "/s、每级 +" + _originalLevelRegen.ToString("0.##") + "/s；将覆写为基础 " + ((baseRegen > 0f) ? baseRegen.ToString("0.##") : _originalBaseRegen.ToString("0.##")) + "/s、每级 +" + ((levelRegen > 0f) ? levelRegen.ToString("0.##") : _originalLevelRegen.ToString("0.##")) + "/s。");
        }
        // A setting of zero or below leaves the field untouched. The 0.0001 tolerance skips the
        // write when the value already matches, as on later recalculations of the same body. For
        // example, a current value of 1 against 2.5 differs, so 2.5 is written.
        if (baseRegen > 0f && Math.Abs(__instance.baseRegen - baseRegen) > 0.0001f)
        {
          __instance.baseRegen = baseRegen;
        }
        if (levelRegen > 0f && Math.Abs(__instance.levelRegen - levelRegen) > 0.0001f)
        {
          __instance.levelRegen = levelRegen;
        }
      }
      catch (Exception ex)
      {
        if (!_errorLogged)
        {
          _errorLogged = true;
          Log(LogLevel.Warning, "雇佣兵生命恢复覆写异常：" + ex.GetType().Name + " " + ex.Message);
        }
      }
    }

    /// <summary>
    /// Matches a name token containing MERC anywhere, ignoring case, or an object name that starts
    /// with MercBody, so a "MercBody(Clone)" instance also matches.
    /// </summary>
    private static bool IsMerc(CharacterBody body)
    {
      string baseNameToken = body.baseNameToken;
      if (!string.IsNullOrEmpty(baseNameToken) && baseNameToken.IndexOf("MERC", StringComparison.OrdinalIgnoreCase) >= 0)
      {
        return true;
      }
      if (!string.IsNullOrEmpty(body.name) && body.name.StartsWith(MercBodyPrefabName, StringComparison.OrdinalIgnoreCase))
      {
        return true;
      }
      return false;
    }

    private static void Log(LogLevel level, string message)
    {
      if (_log != null)
      {
        _log.Log(level, "[SelbeRio] " + message);
      }
    }
  }
}
