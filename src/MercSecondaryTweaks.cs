/*
 * Changes the damage and skill text of the mercenary's two secondary skills. Whirlwind damage is
 * changed per use: a postfix on each Whirlwind state's OnEnter rescales the instance coefficient
 * and the damage already placed on its OverlapAttack. Uppercut is a static field that Init locates
 * once and ApplyCoefficients overwrites, remembering the first value it saw so a setting of zero
 * or below can restore it. ApplyLanguage registers both descriptions for "en" and "zh-CN" through
 * LanguageAPI, using the configured percentages. Init must run first, because ApplyLanguage reads
 * the config entries without null checks.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using R2API;
using RoR2;
using UnityEngine;

namespace SelbeRio
{
    /// <summary>
    /// 雇佣兵副武器（Secondary）旋风斩 / 升雷两个技能：
    ///
    ///   ① 伤害调整：
    ///      - 旋风斩：对 EntityStates.Merc.Whirlwind* 的 OnEnter 挂后置补丁，把实例字段
    ///        baseDamageCoefficient 和已配置好的 overlapAttack.damage 按配置值重新换算。
    ///      - 升雷：直接覆写 EntityStates.Merc.Uppercut.baseDamageCoefficient 这个静态字段。
    ///
    ///   ② 技能描述：
    ///      通过 R2API.LanguageAPI.Add(token, newValue, culture) 改写
    ///      "MERC_SECONDARY_DESCRIPTION" 与 "MERC_SECONDARY_ALT1_DESCRIPTION" 的 en + zh-CN 两份文本。
    /// </summary>
    public static class MercSecondaryTweaks
    {
        private const string WhirlwindDescriptionToken = "MERC_SECONDARY_DESCRIPTION";
        private const string UppercutDescriptionToken = "MERC_SECONDARY_ALT1_DESCRIPTION";

        /// <summary>
        /// {0} receives the rounded percentage per slash, so a coefficient of 3.5 renders as
        /// "2x350%的伤害".
        /// </summary>
        private const string WhirlwindDescription = "<style=cIsUtility>旋转挥砍</style>，对周围所有敌人造成<style=cIsDamage>2x{0}%的伤害</style>。";
        private const string UppercutDescription = "<style=cIsUtility>向上猛击</style>，将敌人挑飞并造成<style=cIsDamage>{0}%的伤害</style>。<style=cIsUtility>（原版为 550%。）</style>";

        // --- 配置 ---
        private static ConfigEntry<float> _whirlwindCoefficient;   // 旋风斩基本伤害系数（原版 2 = 200%）
        private static ConfigEntry<float> _uppercutCoefficient;    // 升雷伤害系数（原版 5.5 = 550%）
        private static ConfigEntry<bool> _overrideDescription;     // 是否改写游戏内技能描述

        // --- 补丁/定位状态 ---
        private static ManualLogSource _log;
        /// <summary>
        /// Only names that resolve to a loaded type are patched; missing ones are skipped.
        /// </summary>
        private static readonly string[] WhirlwindTypeNames = { "EntityStates.Merc.WhirlwindBase", "EntityStates.Merc.WhirlwindGround", "EntityStates.Merc.WhirlwindAir" };
        /// <summary>
        /// Counts the OnEnter methods actually patched; zero at the end of Patch is logged as an
        /// error.
        /// </summary>
        private static int _whirlwindPatched;
        private static bool _whirlwindLogged;
        private static bool _whirlwindErrorLogged;
        // 记下的原版系数
        private static float _whirlwindOriginal = -1f;
        // 升雷：EntityStates.Merc.Uppercut.baseDamageCoefficient 这个静态字段
        private static FieldInfo _uppercutField;
        private static bool _uppercutLogged;
        /// <summary>
        /// Stays -1 until ApplyStatic first reads the field; a later setting of zero or below can
        /// only restore the field once this holds a real value.
        /// </summary>
        private static float _uppercutOriginal = -1f;

        public static void Init(ConfigFile cfg, ManualLogSource logger)
        {
            _log = logger;

            _whirlwindCoefficient = cfg.Bind(
                "Whirlwind", "DamageCoefficient", 3.5f,
                "旋风斩每段挥砍的伤害系数（百分比）。3.5 = 350%（原版是 2 = 200%），段数仍是原版的 2 段。\n"
                + "填 0 或负数 = 不改这项，保持原版 200%。");

            _uppercutCoefficient = cfg.Bind(
                "Uppercut", "DamageCoefficient", 7.0f,
                "升雷的单段伤害系数（百分比）。7 = 700%，原版是 5.5（550%）。\n"
                + "填 0 或负数 = 不改这项，保持原版 550%。");

            _overrideDescription = cfg.Bind(
                "Secondary", "OverrideSkillDescription", true,
                "是否把游戏内「旋风斩 / 升雷」的技能说明改成与实际效果一致的描述。关掉则显示原版文本。");

            // 升雷的静态字段缓存（旋风斩是实例字段，需要每次 OnEnter 取）
            _uppercutField = FindStaticFloatField("EntityStates.Merc.Uppercut", "升雷");
        }

        /// <summary>挂载伤害补丁（旋风斩的 EntityState.OnEnter；升雷直接覆写静态字段，无需补丁）。</summary>
        public static void Patch(Harmony harmony)
        {
            var postfix = AccessTools.Method(typeof(MercSecondaryTweaks), nameof(WhirlwindOnEnterPostfix));
            foreach (var typeName in WhirlwindTypeNames)
            {
                var t = AccessTools.TypeByName(typeName);
                if (t == null)
                {
                    continue;
                }

                var onEnter = AccessTools.Method(t, "OnEnter");
                // AccessTools.Method can return an inherited OnEnter; requiring the declaring type
                // to be t patches each method only on the class that defines it, so a shared base
                // method is not patched twice.
                if (onEnter == null || onEnter.DeclaringType != t)
                {
                    continue;
                }

                harmony.Patch(onEnter, postfix: new HarmonyMethod(postfix));
                _whirlwindPatched++;
                Log(LogLevel.Info, "补丁已挂载：" + typeName + ".OnEnter() <- WhirlwindOnEnterPostfix()（旋风斩每段伤害系数覆写）");
            }

            if (_whirlwindPatched == 0)
            {
                Log(LogLevel.Error, "旋风斩伤害改动未生效：三个 Whirlwind 类里都没找到可挂的 OnEnter()。");
            }
        }

        public static string Summary()
        {
            // A value of zero or below shows the vanilla text; otherwise the coefficient times
            // 100, rounded to a whole number, so 3.5 shows "350%".
            var w = _whirlwindCoefficient == null ? 3.5f : _whirlwindCoefficient.Value;
            var u = _uppercutCoefficient == null ? 7.0f : _uppercutCoefficient.Value;
            return " [旋风斩:" + (w > 0f ? (w * 100f).ToString("0") + "%" : "原版 200%") + "]"
                + " [升雷:" + (u > 0f ? (u * 100f).ToString("0") + "%" : "原版 550%") + "]";
        }

        /// <summary>给旋风斩 / 升雷的两条技能描述打补丁（en + zh-CN）。</summary>
        public static void ApplyLanguage()
        {
            if (_overrideDescription == null || !_overrideDescription.Value)
            {
                return;
            }

            // The same text is registered for both the en and zh-CN cultures. The percentages follow
            // the configured coefficients; 0 or below shows the vanilla 200% / 550%.
            var whirlwind = string.Format(WhirlwindDescription, _whirlwindCoefficient.Value > 0f ? (_whirlwindCoefficient.Value * 100f).ToString("0") : "200");
            var uppercut = string.Format(UppercutDescription, _uppercutCoefficient.Value > 0f ? (_uppercutCoefficient.Value * 100f).ToString("0") : "550");
            // The same string is used for both cultures, so players of both languages see the
            // Chinese text.
            LanguageAPI.Add(WhirlwindDescriptionToken, whirlwind, "en");
            LanguageAPI.Add(WhirlwindDescriptionToken, whirlwind, "zh-CN");

            LanguageAPI.Add(UppercutDescriptionToken, uppercut, "en");
            LanguageAPI.Add(UppercutDescriptionToken, uppercut, "zh-CN");
        }

        /// <summary>把升雷的静态系数写成配置值。</summary>
        public static void ApplyCoefficients()
        {
            // Can be called more than once; ApplyStatic writes only when the field differs from
            // the target.
            var target = _uppercutCoefficient == null ? 7f : _uppercutCoefficient.Value;
            ApplyStatic(_uppercutField, target, "升雷", ref _uppercutLogged, ref _uppercutOriginal);
        }

        /// <summary>旋风斩 EntityState 的 OnEnter 后置补丁：把 baseDamageCoefficient 和 overlapAttack.damage 按配置值重新换算。</summary>
        public static void WhirlwindOnEnterPostfix(object __instance)
        {
            // Zero or below leaves this Whirlwind instance untouched, unlike Uppercut, where that
            // setting restores the captured original.
            var target = _whirlwindCoefficient == null ? 3.5f : _whirlwindCoefficient.Value;
            if (target <= 0f || __instance == null)
            {
                return;
            }

            var type = __instance.GetType();
            try
            {
                // Fields are looked up on the runtime type of the state, so one postfix serves all
                // three Whirlwind classes.
                var f = AccessTools.Field(type, "baseDamageCoefficient");
                var atk = AccessTools.Field(type, "overlapAttack");
                if (f == null || atk == null)
                {
                    return;
                }

                // A coefficient of zero or below is skipped, which also keeps the division below
                // from dividing by zero.
                var cur = Convert.ToSingle(f.GetValue(__instance));
                if (cur <= 0f)
                {
                    return;
                }

                var overlap = atk.GetValue(__instance) as OverlapAttack;
                if (overlap == null)
                {
                    return;
                }

                // The original is captured and logged only from the first successful call; later
                // instances are not logged.
                if (!_whirlwindLogged)
                {
                    _whirlwindLogged = true;
                    _whirlwindOriginal = cur;
                    Log(LogLevel.Info, "旋风斩原版伤害系数基准 = " + cur.ToString("0.##") + "（= " + (cur * 100f).ToString("0") + "%），将覆写为 " + target.ToString("0.##") + "（= " + (target * 100f).ToString("0") + "%）。");
                }

                if (Mathf.Abs(cur - target) > 0.0001f)
                {
                    // The attack damage was built as coefficient times the damage stat, so
                    // dividing by the old coefficient and multiplying by the new one rescales it:
                    // 200 with coefficient 2 and target 3.5 becomes 200 / 2 × 3.5 = 350.
                    overlap.damage = overlap.damage / cur * target; // baseDamageCoefficient * damageStat
                    // After this write, the field equals the target, so running this postfix again
                    // on the same instance finds no difference and does not rescale twice.
                    f.SetValue(__instance, target);
                }
            }
            catch (Exception e)
            {
                // Only the first exception is logged; later ones are swallowed silently.
                if (!_whirlwindErrorLogged)
                {
                    _whirlwindErrorLogged = true;
                    Log(LogLevel.Warning, "旋风斩伤害覆写异常：" + e.GetType().Name + " " + e.Message);
                }
            }
        }

        // ======================================================
        //  伤害系数覆写实现（升雷：静态字段）
        // ======================================================

        private static void ApplyStatic(FieldInfo field, float target, string label, ref bool logged, ref float original)
        {
            // 0 or below puts back the original captured on the first write, if there was one.
            if (target <= 0f)
            {
                // Example: the first call with 7 sees 5.5, stores it as the original and writes 7;
                // a later call with 0 turns the target back into 5.5 and writes that.
                target = original;
            }

            // With no captured original, -1 stays below zero, so a setting of zero or below before
            // any write leaves the field alone.
            if (field == null || target <= 0f)
            {
                return;
            }

            try
            {
                // The field is static, so GetValue and SetValue get a null instance.
                var current = Convert.ToSingle(field.GetValue(null));
                if (current <= 0f)
                {
                    return;
                }

                if (!logged)
                {
                    logged = true;
                    // Captured only once, before the first write, so it always holds the game's
                    // value and never the one written here.
                    original = current;
                    Log(LogLevel.Info, label + "原版伤害系数基准 = " + current.ToString("0.##") + "（= " + (current * 100f).ToString("0") + "%），将覆写为 " + target.ToString("0.##") + "（= " + (target * 100f).ToString("0") + "%）。");
                }

                if (Mathf.Abs(current - target) > 0.0001f)
                {
                    field.SetValue(null, target);
                }
            }
            catch (Exception e)
            {
                Log(LogLevel.Warning, label + "伤害系数覆写异常（已忽略）：" + e.GetType().Name + " " + e.Message);
            }
        }

        private static FieldInfo FindStaticFloatField(string typeName, string label)
        {
            var t = AccessTools.TypeByName(typeName);
            if (t == null)
            {
                Log(LogLevel.Warning, label + "伤害改动未生效：找不到类型 " + typeName + "。");
                return null;
            }

            // Does not check that the field is static or a float; ApplyStatic relies on
            // Convert.ToSingle and catches any failure.
            var f = AccessTools.Field(t, "baseDamageCoefficient");
            if (f == null)
            {
                Log(LogLevel.Warning, label + "伤害改动未生效：反射拿不到 " + typeName + ".baseDamageCoefficient。");
            }

            return f;
        }

        // ======================================================
        //  工具
        // ======================================================

        private static void Log(LogLevel level, string message)
        {
            if (_log != null)
            {
                _log.Log(level, "[SelbeRio] " + message);
            }
        }
    }
}
