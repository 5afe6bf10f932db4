/*
 * Multiplies Eviscerate hits against targets whose armor is zero or below, and logs a one-time
 * check of the Merc's state machines. Init binds the two config entries and caches the
 * HealthComponent "damageInfo" field. Patch then hooks a Harmony prefix onto
 * HealthComponent.TakeDamageProcess and, when it can be found, a postfix onto Evis.OnEnter. On
 * each hit the prefix looks for an Evis state among the attacker's state machines, adds the
 * target's body armor to its adaptive armor, and scales the damage in place. All state is static,
 * so the log throttle and self-check flag are shared by every HealthComponent.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using RoR2;
using UnityEngine;

namespace SelbeRio
{
  public static class EvisZeroArmorDouble
  {
    private static ConfigEntry<bool> _enable;

    private static ConfigEntry<float> _multiplier;

    /// <summary>
    /// Starts far in the past so the first applied hit logs at once, since Time.time - (-999) is at
    /// least 3.
    /// </summary>
    private static float _lastLogAt = -999f;

    private static ManualLogSource _log;

    private static int _appliedHits = 0;

    /// <summary>
    /// The flag is set before the self-check body runs, so the check happens at most once per
    /// process, even if it throws.
    /// </summary>
    private static bool _diagnoseLogged = false;

    /// <summary>
    /// Filled in Init. It stays null when HealthComponent has no such field, and the prefix then
    /// skips the write-back.
    /// </summary>
    private static FieldInfo _damageInfoField;

    public static void Init(ConfigFile cfg, ManualLogSource log)
    {
      _log = log;
      _damageInfoField = AccessTools.Field(typeof(HealthComponent), "damageInfo");
      _enable = cfg.Bind("EvisZeroArmorDouble", "EnableDoubleDamage", true, "剔除内脏是否对护甲 <= 0 的目标造成双倍伤害。true = 启用，false = 原版行为。");
      _multiplier = cfg.Bind("EvisZeroArmorDouble", "DoubleDamageMultiplier", 2f, "对护甲 <= 0 的目标的伤害倍率。2 = 双倍伤害，1 = 原版。");
      Log(LogLevel.Info, "剔除内脏「零/负护甲双倍伤害」已载入：" + (IsEnabled() ? "已启用" : "已禁用（只剩半径改动）"));
    }

    public static bool IsEnabled()
    {
      // A missing entry, as before Init has run, counts as enabled, but Summary reports that same
      // case as off.
      return _enable == null || _enable.Value;
    }

    public static string Summary()
    {
      string state = (_enable != null && _enable.Value) ? "开" : "关";
      // The fallback of 2 matches the config default, and the prefix uses the same fallback.
      float multiplier = (_multiplier == null) ? 2f : _multiplier.Value;
      return " [零护甲双倍:" + state + ((multiplier <= 0f) ? "" : (" x" + multiplier.ToString("0.##"))) + "]";
    }

    public static void Patch(Harmony harmony)
    {
      MethodBase takeDamageProcess = AccessTools.Method(typeof(HealthComponent), "TakeDamageProcess");
      if (takeDamageProcess == null)
      {
        Log(LogLevel.Error, "双倍伤害补丁失败：找不到 HealthComponent.TakeDamageProcess。");
        return;
      }
      // Because this is a prefix with a ref argument, the original method receives the scaled
      // damage.
      harmony.Patch(takeDamageProcess, new HarmonyMethod(AccessTools.Method(typeof(EvisZeroArmorDouble), "TakeDamageProcessPrefix")), null, null, null, null);
      Log(LogLevel.Info, "补丁已挂载：HealthComponent.TakeDamageProcess <- TakeDamageProcessPrefix()（零/负护甲双倍伤害）");
      MethodBase evisOnEnter = AccessTools.Method(typeof(EntityStates.Merc.Evis), "OnEnter");
      if (evisOnEnter != null)
      {
        harmony.Patch(evisOnEnter, null, new HarmonyMethod(AccessTools.Method(typeof(EvisZeroArmorDouble), "EvisOnEnterPostfix")), null, null, null);
        Log(LogLevel.Info, "补丁已挂载：Evis.OnEnter <- EvisOnEnterPostfix()（状态机自检）");
      }
      else
      {
        Log(LogLevel.Warning, "自检补丁未挂载：找不到 EntityStates.Merc.Evis.OnEnter。");
      }
    }

    public static void EvisOnEnterPostfix(EntityStates.Merc.Evis __instance)
    {
      if (_diagnoseLogged || __instance == null)
      {
        return;
      }
      _diagnoseLogged = true;
      try
      {
        // GetMember reads a field first and then a readable property, so the lookup works with
        // either kind of member.
        CharacterBody characterBody = GetMember(__instance, "characterBody") as CharacterBody;
        if (characterBody == null)
        {
          Log(LogLevel.Warning, "状态自检失败：Evis.OnEnter 里取 characterBody 为空，「双倍伤害」判定会永远不触发。");
          return;
        }
        // Counts every EntityStateMachine on the body's GameObject and records only the first
        // one's state type. IsEvisAttacker makes the same search on each hit.
        Component[] components = characterBody.GetComponents<Component>();
        int machineCount = 0;
        string firstStateName = "n/a";
        if (components != null)
        {
          for (int i = 0; i < components.Length; i++)
          {
            EntityStateMachine entityStateMachine = components[i] as EntityStateMachine;
            if (entityStateMachine != null)
            {
              machineCount++;
              if (machineCount == 1)
              {
                object state = GetMember(entityStateMachine, "state");
                firstStateName = (state == null) ? "null" : state.GetType().Name;
              }
            }
          }
        }
        Log(LogLevel.Info, "状态自检：当前状态 = " + firstStateName + "，角色身上 EntityStateMachine 数量 = " + machineCount + "（找不到的话「双倍伤害」不会生效，把这个数字发我即可定位）。");
      }
      catch (Exception ex)
      {
        Log(LogLevel.Warning, "状态自检异常：" + ex.GetType().Name + " " + ex.Message);
      }
    }

    public static void TakeDamageProcessPrefix(HealthComponent __instance, ref DamageInfo damageInfo)
    {
      try
      {
        if (!IsEnabled())
        {
          return;
        }
        float multiplier = (_multiplier == null) ? 2f : _multiplier.Value;
        // Returns early when scaling would change nothing (x1) or when the multiplier is switched
        // off by a value of zero or below.
        if (multiplier <= 0f || multiplier == 1f)
        {
          return;
        }
        if (__instance == null || damageInfo.attacker == null)
        {
          return;
        }
        CharacterBody attackerBody = damageInfo.attacker.GetComponent<CharacterBody>();
        if (attackerBody == null || !IsEvisAttacker(attackerBody))
        {
          return;
        }
        // For example, armor -15 plus adaptive 0 gives -15, which is not above 0, so a 100-damage
        // hit becomes 200 at x2. Armor of exactly 0 also qualifies.
        float armor = TargetArmor(__instance);
        if (armor > 0f)
        {
          return;
        }
        float damage = damageInfo.damage;
        damageInfo.damage = damage * multiplier;
        // Also stores the modified damageInfo in the instance's own damageInfo field when that
        // field exists. A failure there is swallowed, and the change to the argument still stands.
        if (_damageInfoField != null)
        {
          try
          {
            _damageInfoField.SetValue(__instance, damageInfo);
          }
          catch
          {
          }
        }
        _appliedHits++;
        // Limits logging to one line per 3 seconds of game time, however many hits are scaled.
        if (Time.time - _lastLogAt >= 3f)
        {
          _lastLogAt = Time.time;
          Log(LogLevel.Info, "剔除内脏「零护甲双倍伤害」已生效：目标护甲 " + armor.ToString("0.##") + "（<= 0）→ 伤害由 " + damage.ToString("0.##") + " 变为 " + damageInfo.damage.ToString("0.##") + "（x" + multiplier.ToString("0.##") + "）。");
        }
      }
      catch (Exception ex)
      {
        // Exceptions are logged and swallowed so that the original damage processing still runs
        // after the prefix.
        Log(LogLevel.Warning, "双倍伤害结算异常（已忽略）：" + ex.GetType().Name + " " + ex.Message);
      }
    }

    /// <summary>
    /// Returns true if any state machine on the attacker's GameObject is in the Evis state, not
    /// just the main one. If reading one machine's state throws, that machine is skipped.
    /// </summary>
    private static bool IsEvisAttacker(CharacterBody attackerBody)
    {
      if (attackerBody == null)
      {
        return false;
      }
      Component[] components = attackerBody.GetComponents<Component>();
      if (components == null)
      {
        return false;
      }
      for (int i = 0; i < components.Length; i++)
      {
        EntityStateMachine entityStateMachine = components[i] as EntityStateMachine;
        if (entityStateMachine != null)
        {
          try
          {
            if (entityStateMachine.state is EntityStates.Merc.Evis)
            {
              return true;
            }
          }
          catch
          {
          }
        }
      }
      return false;
    }

    /// <summary>
    /// Returns body armor plus adaptive armor. With no body the base stays 0, so a bodyless target
    /// counts as zero armor and gets the bonus.
    /// </summary>
    private static float TargetArmor(HealthComponent healthComponent)
    {
      float armor = 0f;
      if (healthComponent == null)
      {
        return armor;
      }
      if (healthComponent.body != null)
      {
        armor = healthComponent.body.armor;
      }
      // The field is looked up on every call. If it is absent or unreadable, only body armor is
      // used.
      FieldInfo fieldInfo = AccessTools.Field(typeof(HealthComponent), "adaptiveArmorValue");
      if (fieldInfo != null)
      {
        try
        {
          armor += Convert.ToSingle(fieldInfo.GetValue(healthComponent));
        }
        catch
        {
        }
      }
      return armor;
    }

    /// <summary>
    /// Returns null when the member is absent or unreadable, or when reading it throws.
    /// </summary>
    private static object GetMember(object instance, string memberName)
    {
      if (instance == null)
      {
        return null;
      }
      Type type = instance.GetType();
      try
      {
        FieldInfo fieldInfo = AccessTools.Field(type, memberName);
        if (fieldInfo != null)
        {
          return fieldInfo.GetValue(instance);
        }
        PropertyInfo propertyInfo = AccessTools.Property(type, memberName);
        if (propertyInfo != null && propertyInfo.CanRead)
        {
          return propertyInfo.GetValue(instance, null);
        }
      }
      catch
      {
        return null;
      }
      return null;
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
