/*
 * Reworks how a mercenary attack uses up the MercExpose buff on a target by hooking
 * HealthComponent.TakeDamageProcess with three Harmony pieces. Init binds the config and must run
 * before Patch, because the transpiler reads the bonus value when Patch applies it. For each hit,
 * the prefix checks the target and the attacker, passes the verdict to the postfix through
 * Harmony's __state, and the postfix adds a timed Cripple buff when the damage was not rejected.
 * The Expose and Cripple BuffDefs are resolved lazily on first use and cached in static fields.
 * Logging goes through a prefixing helper and a three-second throttle.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using RoR2;
using UnityEngine;

namespace SelbeRio
{
    /// <summary>
    /// 雇佣兵消耗敌人身上的「暴露」时：那笔额外伤害的系数改为配置值（默认 0，原版 3.5），
    /// 并给这名敌人挂一段定时的「残废」。
    ///
    /// 实现：对 RoR2.HealthComponent.TakeDamageProcess 挂 Harmony 补丁。Prefix 记下「目标身上有
    /// 暴露、攻击者符合条件」；Postfix 在这次伤害没有被拒绝时给目标挂残废；Transpiler 在读取
    /// MercExpose 字段之后找到下一个 ldc.r4 3.5f，改写成配置值。没找到匹配的指令就记一条警告。
    /// </summary>
    public static class MercExposeCripple
    {
        /// <summary>
        /// Every reader of these entries checks for null, so calls made before Init fall back to
        /// built-in values instead of throwing.
        /// </summary>
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<float> _duration;
        private static ConfigEntry<bool> _requireMercAttacker;
        private static ConfigEntry<float> _bonusMultiplier;
        private static ManualLogSource _log;

        /// <summary>
        /// Filled by ResolveBuff on its first successful lookup; they stay null, and the related
        /// feature does nothing, until a lookup succeeds.
        /// </summary>
        private static BuffDef _exposeDef;
        private static BuffDef _crippleDef;
        /// <summary>
        /// The first Cripple application logs full details once; every later one goes through
        /// LogThrottled.
        /// </summary>
        private static bool _appliedLogged;

        // 原版暴露那一笔额外伤害的系数（ldc.r4 3.5f）
        private const float VanillaBonusMultiplier = 3.5f;
        private const uint ApplyMercExposeFlag = 8388608u;

        /// <summary>
        /// Only binds the config; the bonus value is read later, when Patch runs the transpiler, so
        /// it must be called before Patch.
        /// </summary>
        public static void Init(ConfigFile cfg, ManualLogSource logger)
        {
            _log = logger;
            _enabled = cfg.Bind("MercExpose", "ApplyCripple", true,
                "雇佣兵消耗敌人身上的「暴露」时，是否改为给这名敌人挂「残废」（降低移动速度和护甲）。\n"
                + "true = 消耗暴露的那一下附带残废，false = 不挂残废。");
            _duration = cfg.Bind("MercExpose", "CrippleDuration", 3.0f,
                "「残废」的持续时间（秒）。3 = 3 秒。");
            _requireMercAttacker = cfg.Bind("MercExpose", "RequireMercAttacker", true,
                "是否只在攻击者是雇佣兵时才挂残废。true = 只有雇佣兵消耗暴露才触发；\n"
                + "false = 任何人（含队友、召唤物）消耗暴露都会触发。");
            _bonusMultiplier = cfg.Bind("MercExpose", "ExposeDamageBonusMultiplier", 0.0f,
                "消耗暴露时那笔「额外伤害」的系数（以攻击者的面板伤害 damage 为基数，是加值不是乘法）。\n"
                + "0 = 取消原版那 350% 的额外伤害（默认）；3.5 = 保持原版；其它值自行调整。\n"
                + "改这一项需要重启游戏才生效（它在补丁里被写死进 IL）。");
        }

        public static string Summary()
        {
            // A null config shows 0; with a value of 3.5 and Cripple on for 3 seconds the result
            // reads " [暴露:消耗时3.5倍额外伤害/残废 3秒]".
            var summary = " [暴露:消耗时" + (_bonusMultiplier == null ? 0f : _bonusMultiplier.Value).ToString("0.##") + "倍额外伤害";
            if (_enabled == null || !_enabled.Value)
            {
                return summary + "/无残废]";
            }

            var duration = _duration == null ? 2f : _duration.Value;
            return summary + "/残废 " + duration.ToString("0.##") + "秒]";
        }

        public static void Patch(Harmony harmony)
        {
            // AccessTools.Method returns null when no method of that name exists; patching stops
            // here with an error and nothing else is hooked.
            var takeDamageProcess = AccessTools.Method(typeof(HealthComponent), "TakeDamageProcess");
            if (takeDamageProcess == null)
            {
                Log(LogLevel.Error, "「暴露消耗改造」补丁失败：找不到 HealthComponent.TakeDamageProcess。");
                return;
            }

            var prefix = AccessTools.Method(typeof(MercExposeCripple), nameof(CrippleExposedPrefix));
            var postfix = AccessTools.Method(typeof(MercExposeCripple), nameof(CrippleExposedPostfix));
            var transpiler = AccessTools.Method(typeof(MercExposeCripple), nameof(ExposeBonusTranspiler));
            // Harmony runs ExposeBonusTranspiler once, during this call, so the bonus constant
            // written into the IL is whatever the config holds at this moment.
            harmony.Patch(takeDamageProcess, new HarmonyMethod(prefix), new HarmonyMethod(postfix),
                new HarmonyMethod(transpiler), null, null);
            Log(LogLevel.Info, "补丁已挂载：HealthComponent.TakeDamageProcess <- CrippleExposedPrefix/Postfix + ExposeBonusTranspiler（消耗暴露：取消额外伤害、改挂残废）");
        }

        /// <summary>
        /// Prefix：目标身上挂着暴露、且攻击者符合条件时，把结果存进 __state 传给 Postfix。
        /// </summary>
        public static void CrippleExposedPrefix(HealthComponent __instance, DamageInfo damageInfo, ref bool __state)
        {
            // Reset first, so any early return or caught exception leaves the postfix doing
            // nothing.
            __state = false;
            try
            {
                if (_enabled == null || !_enabled.Value || __instance == null)
                {
                    return;
                }

                var body = __instance.body;
                if (body == null)
                {
                    return;
                }

                // The Expose check is made before the original method body runs, so the decision
                // rests on the buffs the target had when the hit arrived.
                var exposeDef = ResolveBuff(ref _exposeDef, "MercExpose");
                if (exposeDef == null || !body.HasBuff(exposeDef.buffIndex))
                {
                    return; // 这名敌人根本没挂暴露，原版也不会消耗暴露
                }

                // With RequireMercAttacker off, this passes for any attacker, including a null
                // one.
                if (!IsMercAttacker(damageInfo.attacker))
                {
                    return;
                }

                __state = true;
            }
            catch (Exception e)
            {
                Log(LogLevel.Warning, "「暴露消耗改造」Prefix 异常（已忽略）：" + e.GetType().Name + " " + e.Message);
            }
        }

        /// <summary>
        /// Postfix（TakeDamageProcess）：Prefix 判定应该挂残废、且这次伤害没有被拒绝时，给目标挂一段定时残废。
        /// </summary>
        public static void CrippleExposedPostfix(HealthComponent __instance, DamageInfo damageInfo, bool __state)
        {
            // The prefix is the only place that can allow a Cripple; it passes its verdict here
            // through __state.
            if (!__state)
            {
                return;
            }

            try
            {
                if (__instance == null)
                {
                    return;
                }

                if (damageInfo.rejected)
                {
                    return;
                }

                var body = __instance.body;
                if (body == null)
                {
                    return;
                }

                var crippleDef = ResolveBuff(ref _crippleDef, "Cripple");
                if (crippleDef == null)
                {
                    return;
                }

                var duration = _duration == null ? 2f : _duration.Value;
                // Zero or a negative duration keeps only the IL bonus rewrite and skips the
                // Cripple.
                if (duration <= 0f)
                {
                    return; // 填 0 或负数表示只要伤害bonus改动、不要残废
                }

                // The time is passed straight to AddTimedBuff; repeated hits each add another
                // timed Cripple through that call.
                body.AddTimedBuff(crippleDef, duration);
                if (!_appliedLogged)
                {
                    _appliedLogged = true;
                    Log(LogLevel.Info, "「消耗暴露」已触发：目标被挂上 " + duration.ToString("0.##") + " 秒残废（Cripple，BuffIndex " + ((int)crippleDef.buffIndex) + "）。");
                }
                else
                {
                    LogThrottled("「消耗暴露」已触发：挂上 " + duration.ToString("0.##") + " 秒残废。");
                }
            }
            catch (Exception e)
            {
                Log(LogLevel.Warning, "「暴露消耗改造」Postfix 异常（已忽略）：" + e.GetType().Name + " " + e.Message);
            }
        }

        /// <summary>
        /// IL Transpiler（TakeDamageProcess）：3.5 是 IL 里写死的常量，所以直接改写那条 ldc.r4。
        /// 每次读取 MercExpose 字段之后，找下一个值为 3.5 的 ldc.r4，改成配置的系数；
        /// 预期只命中 1 处，否则记一条警告。
        /// </summary>
        public static IEnumerable<CodeInstruction> ExposeBonusTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            // The instructions are copied into a list so their operands can be changed in place
            // and the same list can be returned.
            var list = new List<CodeInstruction>(instructions);
            var bonus = _bonusMultiplier == null ? 0f : _bonusMultiplier.Value;
            var afterExposeBuffIndex = false;
            var patched = 0;

            for (var i = 0; i < list.Count; i++)
            {
                var ins = list[i];

                // Any instruction whose operand is a field named MercExpose counts, for example an
                // ldsfld of that buff field, whatever type declares it.
                var field = ins.operand as FieldInfo;
                if (field != null && string.Equals(field.Name, "MercExpose", StringComparison.Ordinal))
                {
                    // Arms the search; the next matching constant after this point is the one
                    // rewritten.
                    afterExposeBuffIndex = true;
                    continue;
                }

                // The float is compared with a tolerance of 0.0001, so only the literal 3.5
                // matches.
                if (afterExposeBuffIndex && ins.opcode == OpCodes.Ldc_R4 && ins.operand is float
                    && Mathf.Abs((float)ins.operand - VanillaBonusMultiplier) <= 0.0001f)
                {
                    // With the default config, ldc.r4 3.5 becomes ldc.r4 0, so the bonus added to
                    // the attack becomes zero times the attacker's damage.
                    ins.operand = bonus;
                    // Disarming means each MercExpose field read can cause at most one rewrite; a
                    // later read re-arms the search.
                    afterExposeBuffIndex = false;
                    patched++;
                }
            }

            // Zero or several rewrites only log a warning; the rewritten list is returned either
            // way.
            if (patched == 1)
            {
                Log(LogLevel.Info, "暴露额外伤害已改写：" + VanillaBonusMultiplier.ToString("0.##") + " → " + bonus.ToString("0.##") + "（0 = 取消那 350% 加成，改为挂残废；暴露消耗与冷却缩减保持原版）。");
            }
            else
            {
                Log(LogLevel.Warning, "暴露额外伤害改写异常：命中 " + patched + " 处（预期 1 处），伤害加成可能仍是原版的 " + VanillaBonusMultiplier.ToString("0.##") + " 倍。请把这条日志连同游戏版本一起反馈。");
            }

            return list;
        }

        /// <summary>
        /// 攻击者是不是雇佣兵（攻击者可能是召唤物、队友，可按配置限制）。按 baseNameToken
        /// 是否含 "MERC"，以及物体名是否以 "MercBody" 开头；两边都试。
        /// </summary>
        private static bool IsMercAttacker(GameObject attacker)
        {
            // A null config entry is treated as "require a mercenary".
            if (!(_requireMercAttacker == null || _requireMercAttacker.Value))
            {
                return true;
            }

            if (attacker == null)
            {
                return false;
            }

            var body = attacker.GetComponent<CharacterBody>();
            // Either test is enough: a baseNameToken containing "MERC" in any case, or an object
            // name starting with "MercBody".
            if (body != null && !string.IsNullOrEmpty(body.baseNameToken)
                && body.baseNameToken.IndexOf("MERC", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }

            return attacker.name.StartsWith("MercBody", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// 解析 BuffDef。先按几种候选名字走 BuffCatalog.FindBuffIndex；找不到再扫整张 BuffCatalog
        /// 的 BuffDefs 按关键字找。结果缓存；找不到就返回 null，相关功能安静地什么都不做。
        /// </summary>
        private static BuffDef ResolveBuff(ref BuffDef cache, string keyword)
        {
            // A cached hit returns at once, so the catalog search and its log lines happen only
            // until the first success.
            if (cache != null)
            {
                return cache;
            }

            // For "Cripple" the tries are "bdCripple", "Cripple",
            // "RoR2/Base/Buffs/bdCripple.asset", then "RoR2/Base/Buffs/bdCripple", in that order.
            var candidateNames = new[] { "bd" + keyword, keyword, "RoR2/Base/Buffs/bd" + keyword + ".asset", "RoR2/Base/Buffs/bd" + keyword };
            for (var k = 0; k < candidateNames.Length; k++)
            {
                var index = BuffCatalog.FindBuffIndex(candidateNames[k]);
                // Only an index above zero is taken as found, and the def must also be non-null.
                if ((int)index > 0)
                {
                    var def = BuffCatalog.GetBuffDef(index);
                    if (def != null)
                    {
                        cache = def;
                        Log(LogLevel.Info, "BuffDef 已定位：" + keyword + " 按名字 " + candidateNames[k] + " 命中，BuffIndex " + ((int)index) + "。");
                        return def;
                    }
                }
            }

            var all = GetAllBuffDefs();
            if (all != null)
            {
                for (var i = 0; i < all.Length; i++)
                {
                    var d = all[i];
                    if (d == null || string.IsNullOrEmpty(d.name))
                    {
                        continue;
                    }

                    // The fallback is a case-insensitive substring test, and the first BuffDef in
                    // catalog order whose name contains the keyword is taken.
                    if (d.name.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        cache = d;
                        Log(LogLevel.Info, "BuffDef 已定位：" + keyword + " 按资产名 " + d.name + " 命中，BuffIndex " + ((int)d.buffIndex) + "。");
                        return d;
                    }
                }
            }

            // A failure is not cached, so each later call searches again and logs this dump again,
            // listing at most 40 names.
            Log(LogLevel.Warning, "BuffDef 定位失败：" + keyword + "，相关功能不会生效。已扫描的 BuffDef 数量：" + (all == null ? "null" : all.Length.ToString()) + "，前 40 个资产名：");
            if (all != null)
            {
                for (var i = 0; i < all.Length && i < 40; i++)
                {
                    if (all[i] != null)
                    {
                        Log(LogLevel.Warning, "    [" + i + "] " + (string.IsNullOrEmpty(all[i].name) ? "(空)" : all[i].name));
                    }
                }
            }

            return null;
        }

        /// <summary>反射拿 RoR2.BuffCatalog 内部的 buffDefs 数组（按名字找不到时才走这里兜底）。</summary>
        private static BuffDef[] GetAllBuffDefs()
        {
            var field = AccessTools.Field(typeof(BuffCatalog), "buffDefs");
            if (field == null)
            {
                Log(LogLevel.Warning, "BuffDef 定位失败：反射拿不到 BuffCatalog.buffDefs。");
                return null;
            }

            // Reads a static field, so the instance is null; "as" gives null if the value is not a
            // BuffDef array.
            return field.GetValue(null) as BuffDef[];
        }

        /// <summary>3 秒内最多记一条，防止日志刷屏。</summary>
        private static void LogThrottled(string message)
        {
            // Uses Unity game time; since _lastLogAt starts at -999, the first call always logs.
            // After a log at t=10, calls before t=13 are dropped.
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
                _log.Log(level, "[SelbeRio] " + message);
            }
        }

        private static float _lastLogAt = -999f;
    }
}
