/*
 * Retunes the Merc utility skills: it reads four config entries once, rewrites two skill
 * description tokens, and at run time forces damage coefficients and the follow-up dash flag
 * through reflection. Init must run before the other methods, because it binds the entries, stores
 * the logger and looks up the static Assaulter field that ApplyCoefficients writes each frame.
 * Patch hooks Harmony prefixes onto each dash state's AuthorityModifyOverlapAttack, where
 * ApplyInstanceCoefficient rewrites the instance damageCoefficient. It also hooks a postfix onto
 * Assaulter2.OnEnter that sets grantAnotherDash. Per-path logged flags make each path log its
 * baseline only once, and every hook turns exceptions into a warning.
 */
using System;
using System.Reflection;
using UnityEngine;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using R2API;

namespace SelbeRio
{
    public static class MercUtilityTweaks
    {
        // 游戏「盲目突击」(MercUtilityBlinding) 的技能说明更新为与实际效果一致
        // （补丁改完伤害/续段后，游戏里写的“冲刺300%”就不准了）。
        // 作用：通过 R2API 的 LanguageAPI 覆盖本地化 token（不拷贝实体状态类）。
        // 语言 token 名称如下：
        private const string BlindingAssaultDescriptionToken = "MERC_UTILITY_DESCRIPTION";      // 盲目突击（Assaulter2）
        private const string FocusedAssaultDescriptionToken  = "MERC_UTILITY_ALT1_DESCRIPTION"; // 凝神一击（FocusedAssaultDash）

        // 新描述文本（与实际效果一致）：
        // 盲目突击（Assaulter2）——伤害改 4（400%）、去掉命中续段限制
        private const string BlindingAssaultDescription =
            "<style=cIsUtility>冲刺</style>，造成<style=cIsDamage>{0}%的伤害</style>。" +
            "<style=cIsUtility>无需命中敌人也能继续下一段突击。</style>";

        // 凝神一击（FocusedAssaultDash）——伤害改 8（800%）
        private const string FocusedAssaultDescription =
            "<style=cIsUtility>聚气</style>。<style=cIsDamage>冲刺</style>穿过敌人，" +
            "造成<style=cIsDamage>{0}%的伤害</style>并<style=cIsUtility>暴露</style>他们。";

        /// <summary>
        /// These are null until Init runs. While they are null, Summary, ApplyCoefficients and the
        /// damage prefixes fall back to the bound defaults of 4 and 8.
        /// </summary>
        private static ConfigEntry<float> _blindingCoefficient;
        private static ConfigEntry<bool> _removeHitRequirement;
        private static ConfigEntry<float> _focusedCoefficient;
        private static ConfigEntry<bool> _overrideDescription;

        private static ManualLogSource _log;
        /// <summary>
        /// Holds the static Assaulter.damageCoefficient field. It stays null when the type or field
        /// is missing, and then ApplyCoefficients does nothing.
        /// </summary>
        private static FieldInfo _assaulterStaticField;
        /// <summary>
        /// These are one-shot log flags, and each is set the first time its path sees a positive
        /// current value. _assaulterStaticLogged also marks that _assaulterStaticOriginal has been
        /// captured.
        /// </summary>
        private static bool _assaulterStaticLogged;
        private static bool _focusedLogged;
        private static bool _blindingLogged;
        private static bool _dashGrantedLogged;

        // 由主插件在启动早期调用
        public static void Init(ConfigFile cfg, ManualLogSource logger)
        {
            _log = logger;

            // Coefficients are plain multipliers, so 4 displays as 400%. A value of 0 or less
            // disables the override in every reader.
            _blindingCoefficient = cfg.Bind(
                "BlindingAssault",
                "DamageCoefficient",
                4f,
                "「盲目突击」每段冲刺的伤害系数（百分比）。4 = 400%（原版是 3 = 300%）。\n" +
                "填 0 或负数 = 不改这项，保持原版 300%。");

            _removeHitRequirement = cfg.Bind(
                "BlindingAssault",
                "RemoveHitRequirement",
                true,
                "是否移除「必须命中敌人才能进行下一段突击」的限制。\n" +
                "true = 不管有没有打中都给下一段（原版只有命中才追加充能），false = 保持原版。");

            _focusedCoefficient = cfg.Bind(
                "FocusedAssault",
                "DamageCoefficient",
                8f,
                "「凝神一击」的伤害系数（百分比）。8 = 800%（原版是 7 = 700%）。\n" +
                "填 0 或负数 = 不改这项，保持原版 700%。");

            _overrideDescription = cfg.Bind(
                "Utility",
                "OverrideSkillDescription",
                true,
                "是否把游戏内「盲目突击 / 凝神一击」的技能说明改成与实际效果一致的描述。" +
                "关掉则显示原版文本。");

            // 反射取「盲目突击」静态伤害系数字段（整个类一份，不属于实例）
            // 找不到时只改 Assaulter2 的实例系数（见 ApplyInstanceCoefficient）。
            Type t = AccessTools.TypeByName("EntityStates.Merc.Assaulter");
            // TypeByName returns null when the game has no such type, so the field stays null and
            // the warning below fires.
            if (t != null)
            {
                _assaulterStaticField = AccessTools.Field(t, "damageCoefficient");
            }
            if (_assaulterStaticField == null)
            {
                Log(LogLevel.Warning,
                    "盲目突击静态伤害系数取不到（EntityStates.Merc.Assaulter.damageCoefficient），" +
                    "只改 Assaulter2 的实例系数；通常不影响效果。");
            }
        }

        // 返回一行简短状态，供插件汇总日志用
        public static string Summary()
        {
            // For example, b = 4 gives (4 * 100).ToString("0") = "400%", while b = 0 or -1 prints
            // the vanilla label. The hit-requirement tag shows when the entry is null or true.
            float b = _blindingCoefficient == null ? 4f : _blindingCoefficient.Value;
            float f = _focusedCoefficient == null ? 8f : _focusedCoefficient.Value;
            return " [盲目突击:" + (b > 0f ? (b * 100f).ToString("0") + "%" : "原版 300%") + "]"
                 + " [凝神一击:" + (f > 0f ? (f * 100f).ToString("0") + "%" : "原版 700%") + "]"
                 + ((_removeHitRequirement == null) || _removeHitRequirement.Value ? " [突击:免命中续段]" : "");
        }

        /// <summary>
        /// 覆写游戏里「盲目突击 / 凝神一击」这两个技能的说明（描述），
        /// 改成与补丁实际效果一致（伤害按配置系数，默认 400% / 800%，盲目突击免命中续段）。
        /// 通过 R2API 的 LanguageAPI.Add 按 token 覆盖，新描述同时写入 "en" 与 "zh-CN"。
        ///
        /// 开关：配置项 Utility.OverrideSkillDescription（默认开）。
        /// </summary>
        public static void ApplyLanguage()
        {
            // Returns early when the switch is off or Init has not run, which leaves the game's
            // own text in place.
            if (_overrideDescription == null || !_overrideDescription.Value)
            {
                return;
            }
            // The same text is registered for "en" and "zh-CN", so the new description shows in
            // either language.
            // The percentages follow the configured coefficients; 0 or below shows the vanilla 300% / 700%.
            string blinding = string.Format(BlindingAssaultDescription, _blindingCoefficient.Value > 0f ? (_blindingCoefficient.Value * 100f).ToString("0") : "300");
            string focused = string.Format(FocusedAssaultDescription, _focusedCoefficient.Value > 0f ? (_focusedCoefficient.Value * 100f).ToString("0") : "700");
            LanguageAPI.Add(BlindingAssaultDescriptionToken, blinding, "en");
            LanguageAPI.Add(BlindingAssaultDescriptionToken, blinding, "zh-CN");
            LanguageAPI.Add(FocusedAssaultDescriptionToken, focused, "en");
            LanguageAPI.Add(FocusedAssaultDescriptionToken, focused, "zh-CN");
        }

        /// <summary>
        /// 每帧：把「盲目突击」静态伤害系数拉到配置值。
        /// 字段为 null 时直接返回。
        /// </summary>
        public static void ApplyCoefficients()
        {
            if (_assaulterStaticField == null) return;
            // Uses the same fallback of 4 as Summary when Init has not run.
            float desired = _blindingCoefficient == null ? 4f : _blindingCoefficient.Value;
            // 0 or below puts back the original captured on the first write, if there was one.
            if (desired <= 0f) desired = _assaulterStaticOriginal;
            // Before any original is captured, _assaulterStaticOriginal is still -1. In that case
            // a non-positive setting leaves the field untouched.
            if (desired <= 0f) return;
            try
            {
                // GetValue(null) reads the field as a static, and Convert.ToSingle accepts
                // whatever numeric type it holds.
                float current = Convert.ToSingle(_assaulterStaticField.GetValue(null));
                // When the current value is 0 or less, both the capture and the write are skipped.
                if (current <= 0f) return;
                if (!_assaulterStaticLogged)
                {
                    _assaulterStaticLogged = true;
                    // The first positive value read becomes the original that a later non-positive
                    // setting restores. It is captured only once, so values written afterwards
                    // never replace it.
                    _assaulterStaticOriginal = current;
                    Log(LogLevel.Info,
                        "盲目突击静态伤害系数基准 = " + current.ToString("0.##") + "（= " + (current * 100f).ToString("0") + "%），将覆写为 " + desired.ToString("0.##") + "。");
                }
                // The tolerance avoids a reflective write every frame once the field already holds
                // the target. For example, 4.00005 against a target of 4 is left alone.
                if (Mathf.Abs(current - desired) > 0.0001f)
                {
                    _assaulterStaticField.SetValue(null, desired);
                }
            }
            catch (Exception e)
            {
                Log(LogLevel.Warning, "盲目突击静态伤害系数覆写异常（已忽略）：" + e.GetType().Name + " " + e.Message);
            }
        }

        // 由主插件调用：挂实例级 Prefix/Postfix，缺失则忽略
        public static void Patch(Harmony harmony)
        {
            // Each call stands alone: a missing type or method logs an error, and the next hook is
            // still attempted.
            PatchInstance(harmony, "EntityStates.Merc.FocusedAssaultDash", "FocusedAssaultDamagePrefix", "凝神一击伤害系数");
            PatchInstance(harmony, "EntityStates.Merc.Assaulter2", "BlindingAssaultDamagePrefix", "盲目突击伤害系数");

            // 盲目突击「必须命中敌人才能继续下一段突击」由 grantAnotherDash 这个字段控制，
            // 在 OnEnter Postfix 中直接把 grantAnotherDash 设为 true。
            Type assaulter2Type = AccessTools.TypeByName("EntityStates.Merc.Assaulter2");
            // Assaulter2 and OnEnter are resolved by name at run time. If either is missing, Patch
            // ends here, after the two prefixes above have already been attempted.
            MethodInfo onEnter = assaulter2Type == null ? null : AccessTools.Method(assaulter2Type, "OnEnter");
            if (onEnter == null)
            {
                Log(LogLevel.Error, "「免命中续段」补丁失败：找不到 EntityStates.Merc.Assaulter2.OnEnter。");
                return;
            }
            try
            {
                // The postfix runs after OnEnter, so its write to grantAnotherDash comes after
                // whatever OnEnter itself assigns.
                harmony.Patch(onEnter,
                    postfix: new HarmonyMethod(AccessTools.Method(typeof(MercUtilityTweaks), "Assaulter2OnEnterPostfix")));
                Log(LogLevel.Info, "补丁已挂载：Assaulter2.OnEnter <- Assaulter2OnEnterPostfix()（盲目突击免命中续段）");
            }
            catch (Exception e)
            {
                Log(LogLevel.Error, "「免命中续段」补丁挂载失败：" + e.GetType().Name + " " + e.Message);
            }
        }

        // 通用：给某类型的实例方法「AuthorityModifyOverlapAttack」挂 prefix
        private static void PatchInstance(Harmony harmony, string typeName, string prefixName, string label)
        {
            Type t = AccessTools.TypeByName(typeName);
            // Both prefixes target AuthorityModifyOverlapAttack. Harmony binds each prefix's
            // __instance parameter to the state object running that method.
            MethodInfo mi = t == null ? null : AccessTools.Method(t, "AuthorityModifyOverlapAttack");
            if (mi == null)
            {
                Log(LogLevel.Error, label + "补丁失败：找不到 " + typeName + ".AuthorityModifyOverlapAttack。");
                return;
            }
            try
            {
                // prefixName must name a method of this class, because it is looked up by string.
                harmony.Patch(mi, prefix: new HarmonyMethod(AccessTools.Method(typeof(MercUtilityTweaks), prefixName)));
                Log(LogLevel.Info, "补丁已挂载：" + typeName + ".AuthorityModifyOverlapAttack <- " + prefixName + "()（" + label + "）");
            }
            catch (Exception e)
            {
                Log(LogLevel.Error, label + "补丁挂载失败：" + e.GetType().Name + " " + e.Message);
            }
        }

        // 凝神一击：AuthorityModifyOverlapAttack 开头强制覆写 damageCoefficient（→ attack.damage）
        public static void FocusedAssaultDamagePrefix(object __instance)
        {
            // The fallback of 8 only applies before Init. The shared helper sets _focusedLogged
            // through ref.
            ApplyInstanceCoefficient(__instance, _focusedCoefficient, 8f, "凝神一击", ref _focusedLogged);
        }

        // 盲目突击（Assaulter2）：同上
        public static void BlindingAssaultDamagePrefix(object __instance)
        {
            ApplyInstanceCoefficient(__instance, _blindingCoefficient, 4f, "盲目突击", ref _blindingLogged);
        }

        /// <summary>
        /// 盲目突击（Assaulter2）免命中续段 Postfix：
        /// 起手时把 grantAnotherDash 置为 true，不管有没有命中都可追加下一段。
        /// </summary>
        public static void Assaulter2OnEnterPostfix(object __instance)
        {
            try
            {
                // Unlike Summary, this treats a null entry as off, so the flag is not forced.
                if (_removeHitRequirement == null || !_removeHitRequirement.Value) return;
                if (__instance == null) return;
                // The field is looked up on the runtime type on each call. If it is absent, the
                // postfix quietly does nothing.
                if (AccessTools.Field(__instance.GetType(), "grantAnotherDash") is not FieldInfo f) return;

                f.SetValue(__instance, true);
                if (!_dashGrantedLogged)
                {
                    _dashGrantedLogged = true;
                    Log(LogLevel.Info, "盲目突击「免命中续段」已生效：冲刺开始即视为可追加下一段（原版要命中才给，grantAnotherDash = true）。");
                }
            }
            catch (Exception e)
            {
                Log(LogLevel.Warning, "盲目突击「免命中续段」异常（已忽略）：" + e.GetType().Name + " " + e.Message);
            }
        }

        // 通用：读 damageCoefficient 字段，配置启用时覆写
        private static void ApplyInstanceCoefficient(object instance, ConfigEntry<float> entry, float fallback, string label, ref bool logged)
        {
            try
            {
                float desired = entry == null ? fallback : entry.Value;
                // A setting of 0 or less, or a null instance, leaves the state's own coefficient
                // alone. Unlike the static path, nothing is restored.
                if (desired <= 0f || instance == null) return;
                FieldInfo f = AccessTools.Field(instance.GetType(), "damageCoefficient");
                // States that lack an instance damageCoefficient field are skipped without a log.
                if (f == null) return;
                // For example, with an entry of 8 and a vanilla value of 7, the first call logs 7
                // (= 700%) to 8 (= 800%) and writes 8. A later instance that starts at 7 is
                // written again without logging.
                float current = Convert.ToSingle(f.GetValue(instance));
                if (current <= 0f) return;
                // logged is passed by ref so that the caller's own static flag is set, which gives
                // one baseline line per skill.
                if (!logged)
                {
                    logged = true;
                    Log(LogLevel.Info, label + "原版伤害系数基准 = " + current.ToString("0.##") + "（= " + (current * 100f).ToString("0") + "%），将覆写为 "
                        + desired.ToString("0.##") + "（= " + (desired * 100f).ToString("0") + "%）。");
                }
                if (Mathf.Abs(current - desired) > 0.0001f)
                {
                    f.SetValue(instance, desired);
                }
            }
            catch (Exception e)
            {
                Log(LogLevel.Warning, label + "伤害系数覆写异常（已忽略）：" + e.GetType().Name + " " + e.Message);
            }
        }

        private static void Log(LogLevel level, string message)
        {
            // Messages sent before Init are dropped, because no logger is stored yet.
            if (_log != null) _log.Log(level, "[SelbeRio] " + message);
        }

        // 静态伤害系数原值
        private static float _assaulterStaticOriginal = -1f;
    }
}
