/*
 * Retunes the Mercenary's Slicing Winds projectiles at runtime through Harmony hooks, reflection
 * and BepInEx config entries. Init binds the settings and resolves the private fields the hooks
 * need. Without Init those handles stay null and each hook skips the parts that depend on them.
 * Patch hooks ProjectileSimple.Start for the blade, ProjectileOverlapAttack.Start for the wind
 * field and HealthComponent.TakeDamageProcess for incoming damage, and ApplyLanguage replaces the
 * skill text. Each hook filters by the projectile's GameObject name, so other projectiles pass
 * through. The hooks share static state: the blade hook counts casts in _castId, the damage prefix
 * compares it with per-victim records to expose only once per cast, and the first blade and wind
 * instances seen supply the baseline values that every later instance is scaled from.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using R2API;
using RoR2;
using RoR2.Projectile;
using UnityEngine;

namespace SelbeRio
{
    /// <summary>
    /// 煞放（Mercenary special「Slicing Winds」）的「裂片之风」调整。
    ///
    /// 技能的两段弹体：
    ///   EvisProjectile        刀刃本体（ProjectileSimple）；
    ///   EvisOverlapProjectile 刀刃停下后产生的「风场」（ProjectileOverlapAttack）。
    ///
    /// 这里用 ProjectileOverlapAttack.fireFrequency / resetInterval 改段数，
    /// 按射弹名字过滤，只影响「裂片之风」的射弹。
    ///
    /// 技能说明的中文也要跟着新机制改：说明文本来自 Language token
    ///   MERC_SPECIAL_ALT1_DESCRIPTION。
    /// R2API.LanguageAPI.Add 用来【覆盖】游戏语言表里已有的 token。
    /// </summary>
    public static class MercSlicingWindsTweak
    {
        /// <summary>
        /// Matched with an ordinal StartsWith, so instance names with a suffix such as Unity's
        /// "(Clone)" still match. "EvisOverlapProjectile" does not start with "EvisProjectile", so
        /// neither prefix matches the other projectile.
        /// </summary>
        private const string BladeName = "EvisProjectile";
        private const string WindName = "EvisOverlapProjectile";

        /// <summary>「裂片之风」技能说明的 Language key（RoR2 本体提供）。</summary>
        private const string AltDescriptionToken = "MERC_SPECIAL_ALT1_DESCRIPTION";

        // ApplyMercExposeFlag = (DamageType)8388608。
        private const uint ApplyMercExposeFlag = 8388608u;

        /// <summary>
        /// 改后的「裂片之风」技能说明。
        /// 关键改动：首命中暴露 / 段数随攻速 / 范围放大 / 刀刃判定放大。
        /// </summary>
        private const string AltDescriptionZh =
            "发射一次刀刃之风，最多可对<style=cIsDamage>3</style>名敌人造成"
            + "<style=cIsDamage>8x100%的伤害</style>。<style=cIsUtility>首次命中会暴露</style>敌人。"
            + "<style=cIsUtility>刀刃飞行速度翻倍、判定范围扩大 100%，风场判定范围扩大 25%，</style>"
            + "<style=cIsDamage>伤害段数随攻击速度增加。</style>";

        /// <summary>刀刃射弹的飞行速度倍率，2 = 翻倍（原版 90 m/s）。</summary>
        private static ConfigEntry<float> _speedMultiplier;

        /// <summary>伤害段数是否随角色攻击速度缩放：段数 = 原版 8 段 × 攻击速度倍率。</summary>
        private static ConfigEntry<bool> _scaleHitCount;

        /// <summary>
        /// 移除原版「暴露」。这里分两层处理：
        ///   - 风场射弹的 damageType 里会带 ApplyMercExposeFlag，去掉它可以关掉那次暴露；
        ///   - 再配合 Prefix 把「首次命中」这一段强行加上。
        /// </summary>
        private static ConfigEntry<bool> _removeExpose;

        /// <summary>「裂片之风」是否改为首次命中就给敌人挂「暴露」。每次施法对每个敌人只挂一次。</summary>
        private static ConfigEntry<bool> _exposeOnFirstHit;

        /// <summary>刀刃本体「飞行时的判定范围」倍率（改 BoxCollider 的 size）。2 = 扩大 100%。</summary>
        private static ConfigEntry<float> _bladeRadiusMultiplier;

        /// <summary>风场「伤害范围」倍率（改 ProjectileOverlapAttack 的 HitBox 缩放）。1.25 = 扩大 25%。</summary>
        private static ConfigEntry<float> _windRadiusMultiplier;

        /// <summary>是否把游戏内技能说明改成与实际效果一致的中文。</summary>
        private static ConfigEntry<bool> _overrideDescription;

        /// <summary>
        /// Null until Init runs; Log checks it, so messages written before Init are dropped without
        /// error.
        /// </summary>
        private static ManualLogSource _log;

        /// <summary>施法计数：每次「裂片之风」刀刃出现，ProjectileSimple.Start 的 Postfix 会把它 +1。</summary>
        private static int _castId;

        /// <summary>
        /// 同一次施法的时间窗（秒）：超过这个时间的命中不再视为同一次施法。
        /// </summary>
        private const float SameCastWindow = 6f;

        // ---------- 反射缓存 ----------
        private static FieldInfo _speedField; //          ProjectileSimple.desiredForwardSpeed
        private static MethodInfo _setForwardSpeed; //    ProjectileSimple.SetForwardSpeed
        private static FieldInfo _fireFrequencyField; //  ProjectileOverlapAttack.fireFrequency
        private static FieldInfo _resetIntervalField; //  ProjectileOverlapAttack.resetInterval
        private static FieldInfo _attackField; //         ProjectileOverlapAttack.attack
        private static FieldInfo _hitboxOriginalScalesField; // ProjectileOverlapAttack.HitboxOriginalScales（原版 HitBox 缩放）
        private static FieldInfo _hitboxTransformsField; //     ProjectileOverlapAttack.HitboxTransforms
        private static FieldInfo _projDamageTypeField; // ProjectileDamage.damageType
        private static FieldInfo _overlapDamageTypeField; // OverlapAttack.damageType
        private static FieldInfo _damageInfoTypeField; // DamageInfo.damageType
        private static FieldInfo _comboDamageTypeField; //   DamageTypeCombo.damageType（DamageType 枚举）
        private static FieldInfo _healthDamageInfoField; // HealthComponent.damageInfo

        /// <summary>首次拿到风场原版数值时只记一次日志。</summary>
        private static bool _baselineLogged;

        /// <summary>首次取到风场伤害类型时只诊断一次「是否带 ApplyMercExposeFlag」。</summary>
        private static bool _exposeDiagnosed;

        /// <summary>暴露控制首次生效时记一次日志。</summary>
        private static bool _exposeClearedLogged;
        /// <summary>
        /// Set on the first first-hit exposure, so ExposeControlPrefix logs that event only once.
        /// </summary>
        private static bool _exposeAppliedLogged;

        /// <summary>受击目标实例ID → 最近记下的施法序号 / 时刻（同一次施法内只暴露首段）。</summary>
        private static readonly Dictionary<int, int> _exposeCast = new Dictionary<int, int>();
        /// <summary>
        /// Both dictionaries are keyed by the victim's Unity instance ID and are written and pruned
        /// together, so a key present in one is present in the other.
        /// </summary>
        private static readonly Dictionary<int, float> _exposeAt = new Dictionary<int, float>();

        public static void Init(ConfigFile cfg, ManualLogSource logger)
        {
            // Stored before the lookups below so their failure messages can reach the log.
            _log = logger;

            _speedMultiplier = cfg.Bind(
                "SlicingWinds",
                "ProjectileSpeedMultiplier",
                2f,
                "「裂片之风」刀刃射弹的飞行速度倍率。2 = 翻倍（原版 90），1 = 原版。");

            _scaleHitCount = cfg.Bind(
                "SlicingWinds",
                "ScaleHitCountWithAttackSpeed",
                true,
                "「裂片之风」的伤害段数是否随攻击速度缩放：段数 = 原版 8 段 x 角色攻击速度倍率。\n"
                + "关掉则保持原版的固定 8 段。");

            _removeExpose = cfg.Bind(
                "SlicingWinds",
                "RemoveExpose",
                true,
                "是否移除「裂片之风」原版的「暴露」效果（原版是最后一次打击才给敌人挂暴露）。\n"
                + "true = 清掉原版那次暴露（配合 ApplyExposeOnFirstHit 就变成首次命中暴露），false = 完全保留原版。");

            _exposeOnFirstHit = cfg.Bind(
                "SlicingWinds",
                "ApplyExposeOnFirstHit",
                true,
                "「裂片之风」是否改为首次命中就给敌人挂「暴露」：每次施法对每个敌人只挂一次。\n"
                + "true = 第一下就暴露（与原版「最后一下才暴露」不同），false = 不额外施加。");

            _bladeRadiusMultiplier = cfg.Bind(
                "SlicingWinds",
                "BladeRadiusMultiplier",
                2f,
                "「裂片之风」刀刃本体飞行时的判定范围倍率（改的是 BoxCollider 尺寸）。\n"
                + "2 = 扩大 100%，1.5 = 扩大 50%，1 = 原版。");

            _windRadiusMultiplier = cfg.Bind(
                "SlicingWinds",
                "WindRadiusMultiplier",
                1.25f,
                "「裂片之风」风场的伤害判定范围倍率（改的是 ProjectileOverlapAttack 的 HitBox 缩放）。\n"
                + "1.25 = 扩大 25%，1.5 = 扩大 50%，1 = 原版。");

            _overrideDescription = cfg.Bind(
                "SlicingWinds",
                "OverrideSkillDescription",
                true,
                "是否把游戏内「裂片之风」的技能说明改成与实际效果一致的描述。\n关掉则显示原版文本。改完需要重启游戏。");

            // The DamageTypeCombo and OverlapAttack handles are resolved on the field types of
            // DamageInfo.damageType and ProjectileOverlapAttack.attack, so they depend on those
            // two lookups succeeding first.
            _speedField = AccessTools.Field(typeof(ProjectileSimple), "desiredForwardSpeed");
            _setForwardSpeed = AccessTools.Method(typeof(ProjectileSimple), "SetForwardSpeed");
            _fireFrequencyField = AccessTools.Field(typeof(ProjectileOverlapAttack), "fireFrequency");
            _resetIntervalField = AccessTools.Field(typeof(ProjectileOverlapAttack), "resetInterval");
            _attackField = AccessTools.Field(typeof(ProjectileOverlapAttack), "attack");
            _hitboxOriginalScalesField = AccessTools.Field(typeof(ProjectileOverlapAttack), "HitboxOriginalScales");
            _hitboxTransformsField = AccessTools.Field(typeof(ProjectileOverlapAttack), "HitboxTransforms");
            _projDamageTypeField = AccessTools.Field(typeof(ProjectileDamage), "damageType");
            _damageInfoTypeField = AccessTools.Field(typeof(DamageInfo), "damageType");
            _healthDamageInfoField = AccessTools.Field(typeof(HealthComponent), "damageInfo");
            // Without DamageInfo.damageType the combo type is unknown, so _comboDamageTypeField
            // stays null and every flag helper returns false or 0.
            if (_damageInfoTypeField != null)
            {
                _comboDamageTypeField = AccessTools.Field(_damageInfoTypeField.FieldType, "damageType");
            }
            if (_attackField != null)
            {
                _overlapDamageTypeField = AccessTools.Field(_attackField.FieldType, "damageType");
            }

            // Only these lookups are reported. A missing _attackField, _projDamageTypeField or
            // _healthDamageInfoField is skipped quietly at its point of use.
            if (_speedField == null)
            {
                Log(LogLevel.Error, "字段定位失败：ProjectileSimple.desiredForwardSpeed，速度调整不会生效。");
            }
            if (_setForwardSpeed == null)
            {
                Log(LogLevel.Error, "方法定位失败：ProjectileSimple.SetForwardSpeed，速度调整不会生效。");
            }
            if (_fireFrequencyField == null || _resetIntervalField == null)
            {
                Log(LogLevel.Error, "字段定位失败：ProjectileOverlapAttack.fireFrequency / resetInterval，段数调整不会生效。");
            }
            if (_hitboxOriginalScalesField == null || _hitboxTransformsField == null)
            {
                Log(LogLevel.Error, "字段定位失败：ProjectileOverlapAttack.HitboxOriginalScales / HitboxTransforms，判定范围不会生效。");
            }
            if (_comboDamageTypeField == null)
            {
                Log(LogLevel.Error, "字段定位失败：DamageTypeCombo.damageType，移除「暴露」不会生效。");
            }
        }

        /// <summary>
        /// 当前配置的变更摘要。
        /// </summary>
        public static string Summary()
        {
            // Builds a one-line bracketed summary of the settings; an entry left null because Init
            // has not run falls back to a fixed value.
            float speed = _speedMultiplier == null ? 2f : _speedMultiplier.Value;
            string scale = (_scaleHitCount == null || _scaleHitCount.Value) ? "随攻速" : "固定";
            bool on = _exposeOnFirstHit != null && _exposeOnFirstHit.Value;
            bool remove = _removeExpose == null || _removeExpose.Value;
            // First-hit exposure takes precedence in the label: with ApplyExposeOnFirstHit on it
            // reads 首击暴露 whatever RemoveExpose says, and with both off it reads 原版暴露.
            string expose = on ? "首击暴露" : (remove ? "无暴露" : "原版暴露");
            float blade = _bladeRadiusMultiplier == null ? 2f : _bladeRadiusMultiplier.Value;
            float wind = _windRadiusMultiplier == null ? 1.25f : _windRadiusMultiplier.Value;
            return " [裂片之风:速度 x" + speed.ToString("0.##") + " 段数" + scale
                + " 判定 刀刃x" + blade.ToString("0.##") + "/风场x" + wind.ToString("0.##")
                + " " + expose + "]";
        }

        /// <summary>
        /// 覆盖「裂片之风」的技能说明（伤害/范围/暴露都是上面的 Mod 逻辑改的，说明文本要跟着对得上）。
        /// 覆盖 en / zh-CN 两种语言。
        /// </summary>
        public static void ApplyLanguage()
        {
            // Leaves the language table untouched when the setting is off or was never bound.
            if (_overrideDescription == null || !_overrideDescription.Value)
            {
                return;
            }

            // The same Chinese text is registered under both en and zh-CN, so clients in English
            // show it as well.
            LanguageAPI.Add(AltDescriptionToken, AltDescriptionZh, "en");
            LanguageAPI.Add(AltDescriptionToken, AltDescriptionZh, "zh-CN");
        }

        /// <summary>挂载 Harmony 补丁。</summary>
        public static void Patch(Harmony harmony)
        {
            // The three targets are resolved and patched independently; a missing one only logs an
            // error and the others are still installed.
            MethodInfo bladeStart = AccessTools.Method(typeof(ProjectileSimple), "Start");
            if (bladeStart == null)
            {
                Log(LogLevel.Error, "「裂片之风」补丁失败：找不到 ProjectileSimple.Start。");
            }
            else
            {
                // A postfix runs after the original Start, so the speed and collider values
                // written here come after anything Start set.
                harmony.Patch(
                    bladeStart,
                    postfix: new HarmonyMethod(AccessTools.Method(
                        typeof(MercSlicingWindsTweak), nameof(BladeStartPostfix))));
                Log(LogLevel.Info, "补丁已挂载：ProjectileSimple.Start <- " + nameof(BladeStartPostfix) + "()（裂片之风刀刃提速 + 判定放大）");
            }

            MethodInfo windStart = AccessTools.Method(typeof(ProjectileOverlapAttack), "Start");
            if (windStart == null)
            {
                Log(LogLevel.Error, "「裂片之风」补丁失败：找不到 ProjectileOverlapAttack.Start。");
            }
            else
            {
                harmony.Patch(
                    windStart,
                    postfix: new HarmonyMethod(AccessTools.Method(
                        typeof(MercSlicingWindsTweak), nameof(WindStartPostfix))));
                Log(LogLevel.Info, "补丁已挂载：ProjectileOverlapAttack.Start <- " + nameof(WindStartPostfix) + "()（裂片之风段数随攻速 + 去原版暴露 + 判定放大）");
            }

            // 首击暴露：在 TakeDamageProcess 入口给「首段」的 DamageInfo.damageType 按位或上 ApplyMercExposeFlag。
            MethodInfo takeDamage = AccessTools.Method(typeof(HealthComponent), "TakeDamageProcess");
            if (takeDamage == null)
            {
                Log(LogLevel.Error, "「裂片之风」补丁失败：找不到 HealthComponent.TakeDamageProcess（暴露时机控制）。");
            }
            else
            {
                // A prefix runs before TakeDamageProcess, so the changed flag is already in the
                // damage type when the damage is resolved.
                harmony.Patch(
                    takeDamage,
                    prefix: new HarmonyMethod(AccessTools.Method(
                        typeof(MercSlicingWindsTweak), nameof(ExposeControlPrefix))));
                Log(LogLevel.Info, "补丁已挂载：HealthComponent.TakeDamageProcess <- " + nameof(ExposeControlPrefix) + "()（裂片之风首击暴露）");
            }
        }

        /// <summary>
        /// 刀刃射弹 ProjectileSimple.Start 的后置：
        ///   1) 用反射把 ProjectileSimple.desiredForwardSpeed 乘上配置倍率，并调用 SetForwardSpeed 同步；
        ///   2) 把刀刃物理判定的碰撞体也放大。
        /// 按 name 过滤：只作用于名为 EvisProjectile 且带 ProjectileExplosion 的刀刃。
        /// </summary>
        public static void BladeStartPostfix(ProjectileSimple __instance)
        {
            // Any exception is caught and logged as a warning, so a failure here is not thrown out
            // of the patched Start.
            try
            {
                if (__instance == null)
                {
                    return;
                }

                GameObject go = __instance.gameObject;
                // Checked before anything else, so projectiles with other names return without any
                // change.
                if (go == null || !go.name.StartsWith(BladeName, StringComparison.Ordinal))
                {
                    // 不是裂片之风刀刃 → 不动 ProjectileSimple，别影响其它弹体。
                    return;
                }

                // 只有真实的「裂片之风」刀刃（名字为 EvisProjectile 且带 ProjectileExplosion）才当作一次施法。
                if (go.GetComponent<ProjectileExplosion>() == null)
                {
                    return;
                }

                // Incremented before the speed change, so a cast is counted even when the speed
                // handles are missing. IsFirstHitOfCast treats a changed value as a new cast for
                // every victim.
                _castId++; // 一次施法只留给第一段一次暴露（见 ExposeControlPrefix）。

                if (_speedField != null && _setForwardSpeed != null)
                {
                    // The first qualifying blade's speed becomes the shared baseline, and later
                    // blades are set from that baseline rather than from their own value, so the
                    // multiplier never stacks: a baseline of 90 with multiplier 2 gives 180 on
                    // every blade.
                    float cur = Convert.ToSingle(_speedField.GetValue(__instance));
                    if (_baseSpeed < 0f)
                    {
                        _baseSpeed = cur; // = 原版 90
                    }

                    float mul = _speedMultiplier == null ? 1f : _speedMultiplier.Value;
                    // A zero or negative multiplier falls back to 1, which leaves the speed at the
                    // baseline.
                    if (mul <= 0f)
                    {
                        mul = 1f;
                    }

                    float target = _baseSpeed * mul;
                    _speedField.SetValue(__instance, target);
                    // The field write and the SetForwardSpeed call both use the same target value.
                    _setForwardSpeed.Invoke(__instance, new object[] { target });
                }

                // Runs even when the speed handles are missing.
                ScaleBladeCollider(go);
            }
            catch (Exception ex)
            {
                Log(LogLevel.Warning, "「裂片之风」刀刃处理异常（已忽略）：" + ex.GetType().Name + " " + ex.Message);
            }
        }

        /// <summary>
        /// 放大刀刃物理判定体积：取原版 BoxCollider 的 size 乘倍率（三个方向同比放大）。
        /// 没有 BoxCollider 时按 SphereCollider 的半径放大。
        /// </summary>
        private static void ScaleBladeCollider(GameObject go)
        {
            // A null entry uses 2 and a non-positive value uses 1.
            float mul = _bladeRadiusMultiplier == null ? 2f : _bladeRadiusMultiplier.Value;
            if (mul <= 0f)
            {
                mul = 1f;
            }

            BoxCollider box = go.GetComponent<BoxCollider>();
            if (box != null)
            {
                // A negative x marks an unset baseline, so the first collider found supplies it
                // and later blades are sized from it. For example, a baseline of (1, 1, 2) with
                // multiplier 2 becomes (2, 2, 4).
                if (_baseColliderSize.x < 0f)
                {
                    _baseColliderSize = box.size;
                }
                box.size = _baseColliderSize * mul;
                LogThrottled("「裂片之风」刀刃判定范围：原版 " + _baseColliderSize.ToString("0.##")
                    + " → " + box.size.ToString("0.##") + "（x" + mul.ToString("0.##") + "）。");
                // Returning here means a blade with both collider types only has its BoxCollider
                // scaled.
                return;
            }

            // 防御兜底：若刀刃用的不是 BoxCollider，按球体处理（球半径 = size.x）。
            SphereCollider sph = go.GetComponent<SphereCollider>();
            if (sph != null)
            {
                if (_baseColliderSize.x < 0f)
                {
                    // The sphere path stores its radius in all three components of the same shared
                    // baseline and reads only x. Whichever collider type is seen first fixes the
                    // baseline for both paths.
                    _baseColliderSize = new Vector3(sph.radius, sph.radius, sph.radius);
                }
                sph.radius = _baseColliderSize.x * mul;
            }
        }

        /// <summary>
        /// 风场射弹 ProjectileOverlapAttack.Start 的后置：
        ///   fireFrequency 乘攻击速度；resetInterval 一起除以攻击速度，否则段数白乘。
        /// 按 name 过滤：只作用于名为 EvisOverlapProjectile 的风场（其它弹体不受影响）。
        /// </summary>
        public static void WindStartPostfix(ProjectileOverlapAttack __instance)
        {
            // Exceptions are caught and logged, as in the blade hook.
            try
            {
                if (__instance == null)
                {
                    return;
                }

                GameObject go = __instance.gameObject;
                if (go == null || !go.name.StartsWith(WindName, StringComparison.Ordinal))
                {
                    return;
                }

                if (_fireFrequencyField != null && _resetIntervalField != null)
                {
                    float curFreq = Convert.ToSingle(_fireFrequencyField.GetValue(__instance));
                    float curReset = Convert.ToSingle(_resetIntervalField.GetValue(__instance));
                    // Like the blade speed, both baselines come from the first matching wind
                    // instance and stay fixed afterwards.
                    if (_baseFireFrequency < 0f)
                    {
                        _baseFireFrequency = curFreq;
                    }
                    if (_baseResetInterval < 0f)
                    {
                        _baseResetInterval = curReset;
                    }

                    // Runs when the setting is on or unbound. Frequency is multiplied and reset
                    // interval divided by the owner's attack speed. With a baseline of 8 and 0.25
                    // at attack speed 1.5 this gives 12 and about 0.167. When the setting is off,
                    // nothing is written and the instance keeps its own values.
                    if (_scaleHitCount == null || _scaleHitCount.Value)
                    {
                        float speed = GetOwnerAttackSpeed(go);
                        float fireFreq = _baseFireFrequency * speed;
                        // The floor applies after scaling: a baseline of 4 at the minimum attack
                        // speed of 0.1 gives 0.4, which is raised to 0.5.
                        if (fireFreq < 0.5f) // 防过慢或除零
                        {
                            fireFreq = 0.5f;
                        }
                        float resetInterval = _baseResetInterval / speed;
                        // Attack speed is never below 0.1, so this branch only runs when the
                        // recorded baseline interval is zero or negative. It then uses one firing
                        // period, for example 0.5 at frequency 2.
                        if (resetInterval <= 0f)
                        {
                            resetInterval = 1f / fireFreq;
                        }
                        _fireFrequencyField.SetValue(__instance, fireFreq);
                        _resetIntervalField.SetValue(__instance, resetInterval);
                        LogThrottled("「裂片之风」段数随攻击速度生效：攻击速度 x" + speed.ToString("0.##")
                            + "，原版 " + _baseFireFrequency.ToString("0.##") + " 段 → 本次 " + fireFreq.ToString("0.##")
                            + " 段（重置间隔 " + _baseResetInterval.ToString("0.###") + " → " + resetInterval.ToString("0.###") + "）。");
                    }
                }

                // These run on every matching wind whether or not hit-count scaling ran.
                // LogBaselineOnce writes nothing until a baseline frequency exists.
                RemoveExposeFromWind(__instance);
                ScaleWindHitboxes(__instance);
                LogBaselineOnce();
            }
            catch (Exception ex)
            {
                Log(LogLevel.Warning, "「裂片之风」风场处理异常（已忽略）：" + ex.GetType().Name + " " + ex.Message);
            }
        }

        /// <summary>
        /// 去掉风场射弹原版「暴露」标志（ApplyMercExposeFlag），
        /// 新的「首次命中暴露」由 ExposeControlPrefix 在伤害结算前补回。
        /// </summary>
        private static void RemoveExposeFromWind(ProjectileOverlapAttack instance)
        {
            // With RemoveExpose off, both damage types on the wind, including the game's own flag,
            // are left as they are.
            if (_removeExpose == null || !_removeExpose.Value)
            {
                return;
            }

            // Used only by the one-time diagnostic below, and read before clearing so the log
            // shows the value as found.
            uint rawDamageType = 0;
            ProjectileDamage pdmg = instance.GetComponent<ProjectileDamage>();
            if (pdmg != null && _projDamageTypeField != null)
            {
                // ClearExposeFlag edits the boxed combo and reports whether the flag was present,
                // so the field is written back only when something changed.
                object combo = _projDamageTypeField.GetValue(pdmg);
                rawDamageType = ComboDamageTypeValue(combo);
                if (ClearExposeFlag(combo))
                {
                    _projDamageTypeField.SetValue(pdmg, combo);
                }
            }

            if (_attackField != null && _overlapDamageTypeField != null)
            {
                object attack = _attackField.GetValue(instance);
                if (attack != null)
                {
                    object combo2 = _overlapDamageTypeField.GetValue(attack);
                    // The overlap attack's value feeds the diagnostic only when the
                    // ProjectileDamage read gave 0, for example when that component is absent.
                    if (rawDamageType == 0)
                    {
                        rawDamageType = ComboDamageTypeValue(combo2);
                    }
                    if (ClearExposeFlag(combo2))
                    {
                        _overlapDamageTypeField.SetValue(attack, combo2);
                    }
                }
            }

            // Runs for the first wind processed with RemoveExpose on, whether or not anything was
            // cleared. A failed read shows as 0 and "否".
            if (!_exposeDiagnosed)
            {
                _exposeDiagnosed = true;
                bool had = (rawDamageType & ApplyMercExposeFlag) != 0;
                Log(LogLevel.Info, "「裂片之风」风场伤害类型诊断：damageType = " + rawDamageType
                    + "，是否带「暴露」标志（" + ApplyMercExposeFlag + "）= " + (had ? "是" : "否") + "。已按配置处理。");
            }
        }

        /// <summary>
        /// 放大风场「伤害/范围」判定：把每个 HitBox 的 localScale 设为 HitboxOriginalScales 中的原版缩放 × 倍率。
        /// </summary>
        private static void ScaleWindHitboxes(ProjectileOverlapAttack instance)
        {
            // Each box is set from its stored original scale times the multiplier, not from its
            // current scale, so repeated calls do not compound: an original (2, 2, 2) at 1.25
            // always ends at (2.5, 2.5, 2.5).
            if (_hitboxOriginalScalesField == null || _hitboxTransformsField == null)
            {
                return;
            }

            // A null entry uses 1.25 and a non-positive value uses 1.
            float mul = _windRadiusMultiplier == null ? 1.25f : _windRadiusMultiplier.Value;
            if (mul <= 0f)
            {
                mul = 1f;
            }

            Vector3[] originals = _hitboxOriginalScalesField.GetValue(instance) as Vector3[];
            Transform[] boxes = _hitboxTransformsField.GetValue(instance) as Transform[];
            if (originals == null || boxes == null)
            {
                Log(LogLevel.Warning, "「裂片之风」判定范围：HitboxOriginalScales / HitboxTransforms 取不到，跳过放大。");
                return;
            }
            // The loop stops at the shorter array, so mismatched lengths do not index out of
            // range.
            for (int i = 0; i < boxes.Length && i < originals.Length; i++)
            {
                if (boxes[i] == null)
                {
                    continue;
                }
                boxes[i].localScale = originals[i] * mul;
            }

            LogThrottled("「裂片之风」风场判定范围：HitBox 数量 " + boxes.Length + "，缩放 x" + mul.ToString("0.##") + "。");
        }

        /// <summary>
        /// HealthComponent.TakeDamageProcess 前置：
        ///   - 对「裂片之风」射弹造成的伤害，按配置清除/补上 ApplyMercExposeFlag，
        ///     使其暴露效果只出现在每次施法「首段」；
        ///   - 同时同步改写 HealthComponent 内部的 damageInfo 字段。
        /// </summary>
        public static void ExposeControlPrefix(HealthComponent __instance, ref DamageInfo damageInfo)
        {
            // Exceptions are caught and logged, so the damage itself still proceeds.
            try
            {
                bool removeExpose = _removeExpose == null || _removeExpose.Value;
                bool exposeOnFirst = _exposeOnFirstHit != null && _exposeOnFirstHit.Value;
                if (!removeExpose && !exposeOnFirst)
                {
                    return; // 两项都关闭时完全不碰伤害类型
                }

                GameObject inflictor = damageInfo.inflictor;
                if (inflictor == null)
                {
                    return;
                }

                // Blade hits count as well as wind hits, so whichever of them reaches a victim
                // first in a cast is that cast's first hit.
                string infName = inflictor.name;
                bool isBlade = infName.StartsWith(BladeName, StringComparison.Ordinal);
                bool isWind = infName.StartsWith(WindName, StringComparison.Ordinal);
                if (!isBlade && !isWind)
                {
                    return; // 只处理「裂片之风」的射弹
                }

                if (_damageInfoTypeField == null || _comboDamageTypeField == null)
                {
                    return;
                }

                // Called even when ApplyExposeOnFirstHit is off, so victim records are kept either
                // way. Only the first qualifying hit per victim per cast wants the flag.
                // SetExposeFlag returns false if the flag is already present, and the value is
                // then not written.
                bool firstHit = IsFirstHitOfCast(__instance);
                bool wantExpose = exposeOnFirst && firstHit;

                // The DamageInfo is handled as an object so the reflected setter can write to it.
                // It is assigned back through the ref parameter only when a flag actually changed.
                object info = damageInfo;
                object combo = _damageInfoTypeField.GetValue(info);
                // When no exposure is wanted, the flag is cleared only if RemoveExpose is on, so
                // with it off the game's own exposure is kept on every later hit.
                bool changed = wantExpose ? SetExposeFlag(combo) : removeExpose && ClearExposeFlag(combo);
                if (changed)
                {
                    _damageInfoTypeField.SetValue(info, combo);
                    damageInfo = (DamageInfo)info;
                }

                // 同步改写 HealthComponent 内部的 damageInfo。
                if (_healthDamageInfoField != null && __instance != null)
                {
                    // The same set-or-clear decision is applied to the HealthComponent's own
                    // damageInfo field, read and written back through reflection.
                    object hInfo = _healthDamageInfoField.GetValue(__instance);
                    object hCombo = _damageInfoTypeField.GetValue(hInfo);
                    bool healthChanged = wantExpose ? SetExposeFlag(hCombo) : removeExpose && ClearExposeFlag(hCombo);
                    if (healthChanged)
                    {
                        _damageInfoTypeField.SetValue(hInfo, hCombo);
                        _healthDamageInfoField.SetValue(__instance, hInfo);
                    }
                }

                // Each message is logged once. The cleared message fires on the first later hit
                // even if that hit carried no flag to clear.
                if (wantExpose && !_exposeAppliedLogged)
                {
                    _exposeAppliedLogged = true;
                    Log(LogLevel.Info, "「裂片之风」首击暴露已生效：本次伤害来自 " + infName
                        + "，已给目标加上「暴露」（ApplyMercExpose）。本次施法序号 " + _castId + "。");
                }
                else if (!wantExpose && !firstHit && !_exposeClearedLogged)
                {
                    _exposeClearedLogged = true;
                    Log(LogLevel.Info, "「裂片之风」后续伤害段已清掉「暴露」标志位（本次施法只暴露一次）。");
                }
            }
            catch (Exception ex)
            {
                Log(LogLevel.Warning, "「裂片之风」暴露控制异常（已忽略）：" + ex.GetType().Name + " " + ex.Message);
            }
        }

        /// <summary>本次伤害实例是否 = 本次施法对本受击目标的首发。</summary>
        private static bool IsFirstHitOfCast(HealthComponent victim)
        {
            // A null victim counts as not first, so no flag is set for it.
            if (victim == null)
            {
                return false;
            }
            int vid = victim.GetInstanceID();
            float now = Time.time;
            int cast;
            bool had = _exposeCast.TryGetValue(vid, out cast);
            // -999 stands for "no recorded time", which makes the window test true.
            float lastT = _exposeAt.TryGetValue(vid, out float tt) ? tt : -999f;
            // A hit is first when the victim has no record, its record belongs to another cast, or
            // the record is older than SameCastWindow. Only first hits refresh the record, so the
            // window runs from the first hit. With a record of cast 3 at t=10, a cast-3 hit at
            // t=12 is not first, but one at t=17 is first again and resets the record to t=17.
            bool first = !had || cast != _castId || (now - lastT) > SameCastWindow;
            if (first)
            {
                _exposeCast[vid] = _castId;
                _exposeAt[vid] = now;
                PruneExposeRecords();
            }
            return first;
        }

        /// <summary>清理记录（防泄漏）：记录超过 64 条时，删掉不属于当前施法的目标。</summary>
        private static void PruneExposeRecords()
        {
            // Pruning starts only at 64 records. It then drops every record from an earlier cast
            // and keeps the current cast's records, so the count can stay above 64 when one cast
            // hits many victims.
            if (_exposeCast.Count < 64)
            {
                return;
            }
            // Keys are collected first because removing entries while enumerating a Dictionary
            // throws.
            List<int> rm = new List<int>();
            foreach (KeyValuePair<int, int> kv in _exposeCast)
            {
                if (kv.Value != _castId)
                {
                    rm.Add(kv.Key);
                }
            }
            for (int i = 0; i < rm.Count; i++)
            {
                _exposeCast.Remove(rm[i]);
                _exposeAt.Remove(rm[i]);
            }
        }

        /// <summary>
        /// Reads the DamageType enum inside a combo as an unsigned number. A null combo, a missing
        /// handle or a failed conversion all give 0.
        /// </summary>
        private static uint ComboDamageTypeValue(object combo)
        {
            if (combo == null || _comboDamageTypeField == null)
            {
                return 0;
            }
            try
            {
                return Convert.ToUInt32(_comboDamageTypeField.GetValue(combo));
            }
            catch (Exception)
            {
                return 0;
            }
        }

        /// <summary>清除 combo.damageType 的 ApplyMercExposeFlag 比特；若没有该位则返回 false。</summary>
        private static bool ClearExposeFlag(object combo)
        {
            if (combo == null || _comboDamageTypeField == null)
            {
                return false;
            }
            uint val;
            try
            {
                val = Convert.ToUInt32(_comboDamageTypeField.GetValue(combo));
            }
            catch (Exception)
            {
                return false;
            }

            // Returns false without writing when the flag is absent, so callers can skip writing
            // the combo back.
            if ((val & ApplyMercExposeFlag) == 0)
            {
                return false;
            }
            uint newVal = val & ~ApplyMercExposeFlag;
            // Enum.ToObject turns the number back into the field's enum type, since the reflected
            // setter needs that type rather than a uint.
            _comboDamageTypeField.SetValue(combo, Enum.ToObject(_comboDamageTypeField.FieldType, newVal));
            return true;
        }

        /// <summary>或上 ApplyMercExposeFlag；若已有该位则返回 false（保留原有）。</summary>
        private static bool SetExposeFlag(object combo)
        {
            if (combo == null || _comboDamageTypeField == null)
            {
                return false;
            }
            uint val;
            try
            {
                val = Convert.ToUInt32(_comboDamageTypeField.GetValue(combo));
            }
            catch (Exception)
            {
                return false;
            }
            // The mirror of ClearExposeFlag: nothing is written when the flag is already set.
            if ((val & ApplyMercExposeFlag) != 0)
            {
                return false;
            }
            uint newVal = val | ApplyMercExposeFlag;
            _comboDamageTypeField.SetValue(combo, Enum.ToObject(_comboDamageTypeField.FieldType, newVal));
            return true;
        }

        /// <summary>
        /// 取射弹所属角色的「实时」攻击速度：
        /// 射弹 → ProjectileController.owner → CharacterBody.attackSpeed。
        /// 只读最终 attackSpeed，不改任何计算源字段。
        /// </summary>
        private static float GetOwnerAttackSpeed(GameObject projectile)
        {
            // A missing controller, owner or CharacterBody gives 1, which leaves the hit count
            // unscaled.
            ProjectileController pc = projectile.GetComponent<ProjectileController>();
            if (pc == null || pc.owner == null)
            {
                return 1f;
            }
            CharacterBody body = pc.owner.GetComponent<CharacterBody>();
            if (body == null)
            {
                return 1f;
            }
            float speed = body.attackSpeed;
            // The clamp keeps WindStartPostfix's division finite and bounded; 0.05 is read as 0.1.
            if (speed < 0.1f)
            {
                speed = 0.1f; // 防除零/过小
            }
            return speed;
        }

        private static void LogBaselineOnce()
        {
            // Only the wind baseline gates this log, and the flag is set only once that baseline
            // exists, so earlier calls are simply retried later. The blade speed is appended only
            // if a blade was seen first.
            if (_baselineLogged)
            {
                return;
            }
            if (_baseFireFrequency < 0f)
            {
                return; // 还没记录到风场原版数值
            }
            _baselineLogged = true;
            Log(LogLevel.Info, "「裂片之风」原版数值已记录：风场段数 " + _baseFireFrequency.ToString("0.##") + " 段/秒（重置间隔 " + _baseResetInterval.ToString("0.###") + "）"
                + (_baseSpeed >= 0f ? "，刀刃速度 " + _baseSpeed.ToString("0.##") : "") + "。");
        }

        /// <summary>每次生成射弹都写会刷爆日志，限流 3 秒一条。</summary>
        private static void LogThrottled(string message)
        {
            // One timestamp is shared by every throttled message, so a blade message can suppress
            // a wind message written within the next 3 seconds.
            if (Time.time - _lastLogAt < 3f)
            {
                return;
            }
            _lastLogAt = Time.time;
            Log(LogLevel.Info, message);
        }

        private static void Log(LogLevel level, string message)
        {
            if (_log != null)
            {
                // Every message gets the same prefix so the mod's lines can be found in the shared
                // log.
                _log.Log(level, "[SelbeRio] " + message);
            }
        }

        // ---------- 运行时状态 ----------
        private static float _baseSpeed = -1f;            // 刀刃飞行速度原值
        /// <summary>
        /// -1 means "not yet recorded". The first wind instance fills these and they stay fixed for
        /// all later scaling.
        /// </summary>
        private static float _baseFireFrequency = -1f;    // 风场 fireFrequency 原值
        private static float _baseResetInterval = -1f;    // 风场 resetInterval 原值
        /// <summary>
        /// A negative x is the unset marker tested in ScaleBladeCollider.
        /// </summary>
        private static Vector3 _baseColliderSize = new Vector3(-1f, -1f, -1f); // 刀刃碰撞体原版尺寸
        /// <summary>
        /// Starting at -999 lets the first throttled message through at any game time, since
        /// Time.time minus -999 is always at least 3.
        /// </summary>
        private static float _lastLogAt = -999f;
    }
}
