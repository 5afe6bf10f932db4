/*
 * Enlarges the Eviscerate slash and dash search radii, and replaces the skill's description text.
 * Init must come first, since ApplyRadii, ApplyLanguage, ProbeToken and Summary read the config
 * entries without null checks. ApplyRadii records each static radius the first time it is
 * positive, then sets it to that recorded base times the multiplier, so repeated calls do not
 * compound. ApplyLanguage registers the description under a fixed token. ProbeToken, once the body
 * catalog is loaded, finds the real description token of each Evis-based special variant and
 * registers the same text under it.
 */
using BepInEx.Configuration;
using BepInEx.Logging;
using R2API;
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace SelbeRio
{
  public static class MercEvisTweak
  {
    internal static ConfigEntry<float> RadiusMultiplier;

    internal static ConfigEntry<bool> OverrideSkillDescription;

    private static ManualLogSource _log;

    /// <summary>
    /// Each radius is captured once, and later calls scale from these stored bases rather than from
    /// the already-scaled statics.
    /// </summary>
    private static bool _evisCaptured = false;

    private static float _baseEvisMaxRadius = 0f;

    private static bool _dashCaptured = false;

    private static float _baseDashOverlapRadius = 0f;

    private static bool _capturedLogged = false;

    private static bool _tokenProbed = false;

    private const string FallbackToken = "MERC_SPECIAL_DESCRIPTION";

    private const string DescriptionZh = "变成<style=cIsUtility>无敌</style>状态，<style=cIsDamage>瞬移</style>到敌人身边并连续挥砍，每次挥砍只对最近的<style=cIsDamage>1 名敌人</style>造成伤害（110% 伤害）。<style=cIsUtility>判定半径与伤害半径扩大 50%。</style><style=cIsDamage>对护甲不超过 0 的目标造成双倍伤害。</style>";

    public static void Init(ConfigFile config, ManualLogSource logger)
    {
      _log = logger;
      RadiusMultiplier = config.Bind("Eviscerate", "RadiusMultiplier", 1.5f, "剔除内脏的判定半径与伤害半径的放大倍率。1.5 = 扩大 50%（原版 1.0）。\n同时作用于两处：连续斩击的索敌 / 伤害半径，以及起手突进的判定半径。");
      OverrideSkillDescription = config.Bind("Eviscerate", "OverrideSkillDescription", true, "是否把游戏内「剔除内脏」的技能说明改成与实际效果一致的描述。\n关掉则显示原版文本。改完需要重启游戏。");
    }

    public static void ApplyRadii()
    {
      float multiplier = RadiusMultiplier.Value;
      // A multiplier of zero or below falls back to 1, which restores the captured base values.
      if (multiplier <= 0f)
      {
        multiplier = 1f;
      }
      ApplyEvisRadius(multiplier);
      ApplyDashRadius(multiplier);
      LogCapturedOnce();
    }

    private static void ApplyEvisRadius(float mult)
    {
      float maxRadius = EntityStates.Merc.Evis.maxRadius;
      if (!_evisCaptured)
      {
        // A value of zero or below is neither captured nor scaled, so a later call can capture it
        // once it is set. For example, a base of 10 at x1.5 gives 15, and a second call still
        // gives 15, not 22.5.
        if (!(maxRadius > 0f))
        {
          return;
        }
        _baseEvisMaxRadius = maxRadius;
        _evisCaptured = true;
      }
      EntityStates.Merc.Evis.maxRadius = _baseEvisMaxRadius * mult;
    }

    private static void ApplyDashRadius(float mult)
    {
      float overlapSphereRadius = EntityStates.Merc.EvisDash.overlapSphereRadius;
      if (!_dashCaptured)
      {
        if (!(overlapSphereRadius > 0f))
        {
          return;
        }
        _baseDashOverlapRadius = overlapSphereRadius;
        _dashCaptured = true;
      }
      EntityStates.Merc.EvisDash.overlapSphereRadius = _baseDashOverlapRadius * mult;
    }

    private static void LogCapturedOnce()
    {
      // Logs only after both radii have been captured, and only once.
      if (!_capturedLogged && _evisCaptured && _dashCaptured)
      {
        _capturedLogged = true;
        Log(LogLevel.Info, "剔除内脏原版半径已记录：斩击半径 " + _baseEvisMaxRadius.ToString("0.##") + "，突进判定半径 " + _baseDashOverlapRadius.ToString("0.##") + "，放大后分别为 " + EntityStates.Merc.Evis.maxRadius.ToString("0.##") + " / " + EntityStates.Merc.EvisDash.overlapSphereRadius.ToString("0.##"));
      }
    }

    public static void ApplyLanguage()
    {
      if (OverrideSkillDescription.Value)
      {
        // The same text is registered for both en and zh-CN, so either language setting shows it.
        LanguageAPI.Add(FallbackToken, DescriptionZh, "en");
        LanguageAPI.Add(FallbackToken, DescriptionZh, "zh-CN");
      }
    }

    public static void ProbeToken()
    {
      // Returns before setting the flag while the prefab or its special skill family is not yet
      // available, so a later call can retry. Once past that point, the probe does not run again.
      if (_tokenProbed || !OverrideSkillDescription.Value)
      {
        return;
      }
      GameObject mercBody = BodyCatalog.FindBodyPrefab("MercBody");
      if (mercBody == null)
      {
        return;
      }
      SkillLocator skillLocator = mercBody.GetComponent<SkillLocator>();
      if (skillLocator == null || skillLocator.special == null || skillLocator.special.skillFamily == null)
      {
        return;
      }
      _tokenProbed = true;
      SkillFamily.Variant[] variants = skillLocator.special.skillFamily.variants;
      if (variants == null)
      {
        return;
      }
      for (int i = 0; i < variants.Length; i++)
      {
        SkillDef skillDef = variants[i].skillDef;
        if (skillDef == null || string.IsNullOrEmpty(skillDef.skillDescriptionToken))
        {
          continue;
        }
        string stateTypeName = null;
        try
        {
          stateTypeName = skillDef.activationState.typeName;
        }
        catch (System.Exception ex)
        {
          Log(LogLevel.Warning, "读取激活状态失败 " + skillDef.skillNameToken + "：" + ex.Message);
          continue;
        }
        // Only variants whose activation state type name contains Merc.Evis are rewritten. Other
        // variants are logged and left alone.
        if (string.IsNullOrEmpty(stateTypeName) || stateTypeName.IndexOf("Merc.Evis", System.StringComparison.Ordinal) < 0)
        {
          Log(LogLevel.Info, "跳过雇佣兵 R 槽位的其它技能：" + skillDef.skillNameToken + "（激活状态 " + stateTypeName + "，游戏内显示名 " + Language.GetString(skillDef.skillNameToken) + "）");
          continue;
        }
        string descriptionToken = skillDef.skillDescriptionToken;
        Log(LogLevel.Info, "发现剔除内脏的技能说明 token: " + descriptionToken + "（技能名 " + skillDef.skillNameToken + "，游戏内显示名 " + Language.GetString(skillDef.skillNameToken) + "）");
        // The fixed fallback token is skipped here because ApplyLanguage registers that one.
        if (!string.Equals(descriptionToken, FallbackToken, System.StringComparison.Ordinal))
        {
          LanguageAPI.Add(descriptionToken, DescriptionZh, "en");
          LanguageAPI.Add(descriptionToken, DescriptionZh, "zh-CN");
        }
      }
    }

    public static string Summary()
    {
      // Shows a multiplier of zero or below as 1, matching what ApplyRadii applies.
      return "剔除内脏（雇佣兵 R）：判定半径与伤害半径 x" + (RadiusMultiplier.Value > 0f ? RadiusMultiplier.Value : 1f).ToString("0.##") + "（每次挥砍只打 1 名敌人），对护甲 <= 0 的目标双倍伤害。" + (OverrideSkillDescription.Value ? "技能说明已更新。" : "技能说明保持原版。");
    }

    /// <summary>
    /// Unlike the other two classes, this class logs its messages without the [SelbeRio] prefix.
    /// </summary>
    private static void Log(LogLevel level, string message)
    {
      if (_log != null)
      {
        _log.Log(level, message);
      }
    }
  }
}
