/*
 * Checks, through the single shared plug-in instance, each change it makes to the mercenary, one
 * test per change. Tests spawn bare bodies and projectiles with fixed stats (damage 100, blade
 * speed 90, wind frequency 8) and compare results against those bases. Results are read from
 * health lost, buffs, patched fields and the captured log. Every test shares one log and one set
 * of static game fields, so assertions about static values hold only because settings are restored
 * after each test that changes them.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using EntityStates;
using EntityStates.Merc;
using HarmonyLib;
using RoR2;
using SelbeRio;
using UnityEngine;
using Xunit;
using static SelbeRio.Tests.LoadedPlugin;

namespace SelbeRio.Tests
{
    /// <summary>One test a job, through the plug-in as the loader started it.</summary>
    [Collection("plugin")]
    public class JobTests
    {
        /// <summary>
        /// The fixture instance that xUnit injects, shared with every other class in the "plugin"
        /// collection.
        /// </summary>
        private readonly LoadedPlugin _game;

        public JobTests(LoadedPlugin game)
        {
            _game = game;
        }

        [Fact]
        public void Load_BindsEveryEntry_AttachesEveryPatch_LogsSummary()
        {
            string cfg = File.ReadAllText(ConfigPath);
            // A freshly written default config must hold exactly 25 "key = value" lines, spread
            // over the 11 sections checked next in file order.
            Assert.Equal(25, Regex.Matches(cfg, @"^\w+ = \S+$", RegexOptions.Multiline).Count);
            Assert.Equal(new[] { "Eviscerate", "SlicingWinds", "Whirlwind", "Uppercut", "Secondary", "BlindingAssault", "FocusedAssault", "Utility", "BodyStats", "EvisZeroArmorDouble", "MercExpose" },
                Regex.Matches(cfg, @"^\[(\w+)\]$", RegexOptions.Multiline).Select(m => m.Groups[1].Value));

            // Only methods whose patch owners include this plug-in's GUID are kept, named as
            // "Type.Method" and sorted, so the comparison does not depend on patch order.
            var patched = Harmony.GetAllPatchedMethods()
                .Where(m => Harmony.GetPatchInfo(m).Owners.Contains(SelbeRioPlugin.PluginGUID))
                .Select(m => m.DeclaringType.Name + "." + m.Name).OrderBy(n => n);
            // Nine patched methods in total, one of them on each hooked game type except Merc
            // states.
            Assert.Equal(new[] { "Assaulter2.AuthorityModifyOverlapAttack", "Assaulter2.OnEnter", "CharacterBody.RecalculateStats", "Evis.OnEnter", "FocusedAssaultDash.AuthorityModifyOverlapAttack", "HealthComponent.TakeDamageProcess", "ProjectileOverlapAttack.Start", "ProjectileSimple.Start", "WhirlwindBase.OnEnter" }, patched);
            // Counts here cover all owners of the patch, not just this plug-in: three prefixes,
            // one postfix and one transpiler on the damage method.
            Patches damagePatches = Harmony.GetPatchInfo(AccessTools.Method(typeof(HealthComponent), "TakeDamageProcess"));
            Assert.Equal(3, damagePatches.Prefixes.Count);
            Assert.Single(damagePatches.Postfixes);
            Assert.Single(damagePatches.Transpilers);

            string log = _game.Log.ToString();
            // The attach message is logged once per successful patch group, 11 in all.
            Assert.Equal(11, Regex.Matches(log, "补丁已挂载").Count);
            // The load summary must end its line with the regen figures that
            // BodyStats_MercRegenIsRetuned relies on: 2.5 base and 0.5 per level.
            Assert.Matches(@"SelbeRio v1\.18\.0 已加载。.* \[生命恢复:2\.5/s 每级\+0\.5\]\n", log);
        }

        [Fact]
        public void Frames_ScaleEviscerateRadiiFromTheirBases()
        {
            // Radii are already scaled from the loader's own frames: the base values 4 and 2 (see
            // Radius_NonPositiveMultiplierRestoresTheBase) become 6 and 3, a factor of 1.5.
            Assert.Equal(6f, Evis.maxRadius);
            Assert.Equal(3f, EvisDash.overlapSphereRadius);
            // Fifty more frames leave the radii at 6 and 3, so each frame sets them from the base
            // rather than multiplying the current value.
            _game.RunFrames(50);
            Assert.Equal(6f, Evis.maxRadius);
            Assert.Equal(3f, EvisDash.overlapSphereRadius);
        }

        [Fact]
        public void Descriptions_AreRegisteredForBothLanguages_AndProbeFindsEviscerate()
        {
            foreach (string language in new[] { "en", "zh-CN" })
            {
                Language.currentLanguageName = language;
                // The same text is expected under "en" as under "zh-CN", so the plug-in registers
                // one description for both languages.
                Assert.Contains("对护甲不超过 0 的目标造成双倍伤害", Language.GetString("MERC_SPECIAL_DESCRIPTION"));
                Assert.Contains("首次命中会暴露", Language.GetString("MERC_SPECIAL_ALT1_DESCRIPTION"));
                Assert.Contains("2x350%的伤害", Language.GetString("MERC_SECONDARY_DESCRIPTION"));
                Assert.Contains("700%的伤害", Language.GetString("MERC_SECONDARY_ALT1_DESCRIPTION"));
                Assert.Contains("400%的伤害", Language.GetString("MERC_UTILITY_DESCRIPTION"));
                Assert.Contains("800%的伤害", Language.GetString("MERC_UTILITY_ALT1_DESCRIPTION"));
            }
            // Language is a global setting, so it is reset to "en" for the tests that follow.
            Language.currentLanguageName = "en";

            string log = _game.Log.ToString();
            Assert.Contains("发现剔除内脏的技能说明 token: MERC_SPECIAL_DESCRIPTION", log);
            Assert.Contains("跳过雇佣兵 R 槽位的其它技能：MERC_SPECIAL_ALT1_NAME", log);
        }

        [Fact]
        public void Eviscerate_DoublesDamageOnZeroArmorTargetsOnly()
        {
            CharacterBody merc = SpawnMerc();
            Evis evis = new Evis();
            merc.GetComponent<EntityStateMachine>().state = evis;
            CharacterBody bare = Spawn("LemurianBody(Clone)");
            CharacterBody armored = Spawn("GolemBody(Clone)", armor: 20f);

            evis.Slash(bare.GetComponent<HealthComponent>());
            evis.Slash(armored.GetComponent<HealthComponent>());

            // The armored target takes the ordinary 110, so 220 on the zero-armor target is
            // exactly that figure doubled.
            Assert.Equal(220f, Taken(bare), 3);
            Assert.Equal(110f, Taken(armored), 3);
            Assert.Contains("状态自检：当前状态 = Evis，角色身上 EntityStateMachine 数量 = 1", _game.Log.ToString());
        }

        [Fact]
        public void ConsumingExpose_AddsNoBonus_AndCripplesForTheDuration()
        {
            CharacterBody merc = SpawnMerc();
            CharacterBody target = Spawn("BeetleBody(Clone)", armor: 20f);
            target.AddBuff(BuffCatalog.MercExpose);

            Hit(target, merc.gameObject, 100f);

            // A hit of 100 on an exposed target takes exactly 100, so consuming expose adds no
            // bonus damage.
            Assert.Equal(100f, Taken(target));
            Assert.False(Has(target, "bdMercExpose"));
            Assert.True(Has(target, "bdCripple"));
            // The cripple is still on after 2.9 s and gone after 3.1 s, which puts its duration
            // between those two times.
            Time.time += 2.9f;
            Assert.True(Has(target, "bdCripple"));
            Time.time += 0.2f;
            Assert.False(Has(target, "bdCripple"));
            // Assert.Single runs over the whole shared log, so the rewrite message must appear
            // only once however many exposed hits earlier tests made.
            Assert.Single(Regex.Matches(_game.Log.ToString(), "暴露额外伤害已改写：3.5 → 0"));
        }

        [Fact]
        public void SlicingWindsBlade_FliesFasterWithALargerBox_WithoutCompounding()
        {
            // Two blades in a row both reach 180, which shows that the doubling starts from each
            // new blade's 90 and does not pile up.
            for (int i = 0; i < 2; i++)
            {
                var blade = StartBlade();
                Assert.Equal(180f, blade.forwardSpeed);
                Assert.Equal(180f, blade.desiredForwardSpeed);
                Assert.Equal(new Vector3(2f, 1f, 4f), blade.GetComponent<BoxCollider>().size);
            }
            // A projectile with any other name keeps its speed of 90 and its box of (1, 0.5, 2).
            var other = StartBlade("FMJProjectile(Clone)");
            Assert.Equal(90f, other.forwardSpeed);
            Assert.Equal(new Vector3(1f, 0.5f, 2f), other.GetComponent<BoxCollider>().size);
        }

        [Fact]
        public void SlicingWindsWind_HitsFasterWithAttackSpeed_LargerHitboxes_NoExposeFlag()
        {
            CharacterBody merc = SpawnMerc();
            merc.attackSpeed = 1.5f;

            var wind = StartWind(merc);

            // With attack speed 1.5, frequency goes from 8 to 8 × 1.5 = 12, and the reset interval
            // shrinks by the same factor. The hitbox grows from a scale of 4 to 5, a factor of
            // 1.25.
            Assert.Equal(12f, wind.fireFrequency, 4);
            Assert.Equal(0.25f / 1.5f, wind.resetInterval, 4);
            Assert.Equal(new Vector3(5f, 5f, 5f), wind.HitboxTransforms[0].localScale);
            // The expose flag is removed from both the projectile's damage and its overlap attack.
            Assert.Equal(DamageType.Generic, wind.GetComponent<RoR2.Projectile.ProjectileDamage>().damageType.damageType);
            Assert.Equal(DamageType.Generic, wind.attack.damageType.damageType);
        }

        [Fact]
        public void SlicingWinds_ExposesOnTheFirstHitOfACastOnly()
        {
            CharacterBody merc = SpawnMerc();
            var wind = StartWind(merc);
            CharacterBody target = Spawn("BeetleBody(Clone)", armor: 20f);

            // The first hit of a cast applies expose. The second hit does not apply it again and
            // consumes what the first applied, so the buff is gone.
            wind.attack.Fire(target.GetComponent<HealthComponent>());
            Assert.True(Has(target, "bdMercExpose"));
            wind.attack.Fire(target.GetComponent<HealthComponent>());
            Assert.False(Has(target, "bdMercExpose"));

            // Starting a new blade begins a new cast, so the next hit counts as a first hit and
            // exposes again.
            StartBlade();
            wind.attack.Fire(target.GetComponent<HealthComponent>());
            Assert.True(Has(target, "bdMercExpose"));
        }

        [Fact]
        public void Secondary_WhirlwindAndUppercutDealTheConfiguredDamage()
        {
            CharacterBody merc = SpawnMerc();
            WhirlwindBase whirlwind = new WhirlwindBase();
            merc.GetComponent<EntityStateMachine>().state = whirlwind;

            Assert.Equal(3.5f, whirlwind.baseDamageCoefficient);
            // 350 = 100 body damage × the configured 3.5.
            Assert.Equal(350f, whirlwind.overlapAttack.damage, 3);
            Assert.Equal(7f, Uppercut.baseDamageCoefficient);
        }

        [Fact]
        public void Utility_AssaultsDealTheConfiguredDamage_AndAlwaysGrantAnotherDash()
        {
            CharacterBody merc = SpawnMerc();
            Assaulter2 assault = new Assaulter2();
            merc.GetComponent<EntityStateMachine>().state = assault;
            OverlapAttack assaultAttack = new OverlapAttack();
            assault.AuthorityModifyOverlapAttack(assaultAttack);
            FocusedAssaultDash focused = new FocusedAssaultDash();
            merc.GetComponent<EntityStateMachine>().state = focused;
            OverlapAttack focusedAttack = new OverlapAttack();
            focused.AuthorityModifyOverlapAttack(focusedAttack);

            // 400 = 100 × 4. Focused assault's 800 implies a coefficient of 8 at the same damage.
            Assert.Equal(4f, Assaulter.damageCoefficient);
            Assert.Equal(400f, assaultAttack.damage);
            // Blinding assault grants another dash even though no hit has landed.
            Assert.True(assault.grantAnotherDash);
            Assert.Equal(800f, focusedAttack.damage);
        }

        [Fact]
        public void BodyStats_MercRegenIsRetuned_OtherBodiesKeepTheirOwn()
        {
            CharacterBody merc = SpawnMerc();
            CharacterBody other = Spawn("CommandoBody(Clone)", "COMMANDO_BODY_NAME");
            // Both bodies are set to level 5 so the per-level part of regen shows.
            merc.level = other.level = 5f;

            merc.RecalculateStats();
            other.RecalculateStats();

            // Regen is computed as base + per-level × (level − 1): the merc gets 2.5 + 0.5 × 4 =
            // 4.5, and the other body keeps its spawned 1 + 0.2 × 4 = 1.8.
            Assert.Equal(4.5f, merc.regen, 4);
            Assert.Equal(1.8f, other.regen, 4);
        }
    }
}
