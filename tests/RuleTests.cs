/*
 * Tests the settings and conditions that the plug-in's changes depend on: armor limits, the
 * attacker's state, off switches and non-positive values. Each case is set with LoadedPlugin.With,
 * so the entry is restored afterwards. Results are compared against the unchanged figures, such as
 * the ordinary 110 slash or the blade's base speed of 90. This shows which settings fall back to
 * the game's own values and which ones switch a change off.
 */
using EntityStates;
using EntityStates.Merc;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using Xunit;
using static SelbeRio.Tests.LoadedPlugin;

namespace SelbeRio.Tests
{
    /// <summary>The settings and branches that the jobs rest on.</summary>
    [Collection("plugin")]
    public class RuleTests
    {
        private readonly LoadedPlugin _game;

        public RuleTests(LoadedPlugin game)
        {
            _game = game;
        }

        /// <summary>
        /// A new merc is spawned for each call, so earlier calls leave no state behind. When inEvis
        /// is false, the machine moves to a plain EntityState before the slash, so the attacker is
        /// no longer in Evis when the hit lands.
        /// </summary>
        private static float SlashTaken(CharacterBody target, bool inEvis = true)
        {
            CharacterBody merc = SpawnMerc();
            Evis evis = new Evis();
            merc.GetComponent<EntityStateMachine>().state = evis;
            if (!inEvis)
            {
                merc.GetComponent<EntityStateMachine>().state = new EntityState();
            }
            evis.Slash(target.GetComponent<HealthComponent>());
            return Taken(target);
        }

        [Fact]
        public void DoubleDamage_CountsAdaptiveArmor_AndNeedsTheAttackerInEvis()
        {
            CharacterBody adapted = Spawn("B", armor: 0f);
            adapted.GetComponent<HealthComponent>().adaptiveArmorValue = 20f;
            CharacterBody justAbove = Spawn("C", armor: 0.01f);

            // Adaptive armor of 20 counts as armor, and 0.01 is already above zero, so both
            // targets take the ordinary 110 and are not doubled.
            Assert.Equal(110f, SlashTaken(adapted), 3);
            Assert.Equal(110f, SlashTaken(justAbove), 3);
            Assert.Equal(110f, SlashTaken(Spawn("D"), inEvis: false), 3);
        }

        [Fact]
        public void DoubleDamage_OffOrNonPositiveMultiplier_LeavesDamageAsIs()
        {
            // Turning the option off, or setting a negative multiplier, leaves the slash at 110.
            _game.With("EvisZeroArmorDouble", "EnableDoubleDamage", false, () => Assert.Equal(110f, SlashTaken(Spawn("A")), 3));
            _game.With("EvisZeroArmorDouble", "DoubleDamageMultiplier", -2f, () => Assert.Equal(110f, SlashTaken(Spawn("B")), 3));
        }

        [Fact]
        public void Cripple_NeedsAMercAttacker_UnlessNotRequired()
        {
            CharacterBody golem = Spawn("GolemBody(Clone)", "GOLEM_BODY_NAME");
            CharacterBody first = Spawn("A", armor: 20f);
            first.AddBuff(BuffCatalog.MercExpose);
            // A hit from a non-merc attacker consumes nothing into a cripple while the merc
            // requirement stays on.
            Hit(first, golem.gameObject, 10f);
            Assert.False(Has(first, "bdCripple"));

            CharacterBody second = Spawn("B", armor: 20f);
            second.AddBuff(BuffCatalog.MercExpose);
            _game.With("MercExpose", "RequireMercAttacker", false, () => Hit(second, golem.gameObject, 10f));
            Assert.True(Has(second, "bdCripple"));
        }

        [Fact]
        public void Cripple_NotOnARejectedHit_ANonPositiveDuration_OrWhenOff()
        {
            CharacterBody merc = SpawnMerc();
            CharacterBody rejected = Spawn("A", armor: 20f);
            rejected.AddBuff(BuffCatalog.MercExpose);
            // A rejected hit does no damage, leaves expose on the target and applies no cripple.
            Hit(rejected, merc.gameObject, 100f, rejected: true);
            Assert.Equal(0f, Taken(rejected));
            Assert.True(Has(rejected, "bdMercExpose"));
            Assert.False(Has(rejected, "bdCripple"));

            CharacterBody noDuration = Spawn("B", armor: 20f);
            noDuration.AddBuff(BuffCatalog.MercExpose);
            // A duration of zero applies no cripple.
            _game.With("MercExpose", "CrippleDuration", 0f, () => Hit(noDuration, merc.gameObject, 100f));
            Assert.False(Has(noDuration, "bdCripple"));

            CharacterBody off = Spawn("C", armor: 20f);
            off.AddBuff(BuffCatalog.MercExpose);
            _game.With("MercExpose", "ApplyCripple", false, () => Hit(off, merc.gameObject, 100f));
            Assert.False(Has(off, "bdCripple"));
        }

        [Fact]
        public void FirstHitExpose_BothOptionsOff_LeavesTheWindsExposeOnEveryHit()
        {
            CharacterBody merc = SpawnMerc();
            CharacterBody target = Spawn("A", armor: 20f);
            // With both options off, the wind keeps its expose flag, and the target still has
            // expose after two hits, so each hit applies it again.
            _game.With("SlicingWinds", "RemoveExpose", false, () => _game.With("SlicingWinds", "ApplyExposeOnFirstHit", false, () =>
            {
                var wind = StartWind(merc);
                Assert.Equal(DamageType.ApplyMercExpose, wind.attack.damageType.damageType);
                wind.attack.Fire(target.GetComponent<HealthComponent>());
                wind.attack.Fire(target.GetComponent<HealthComponent>());
            }));
            Assert.True(Has(target, "bdMercExpose"));
        }

        [Fact]
        public void Wind_FixedHitCount_WhenNotScaledWithAttackSpeed()
        {
            CharacterBody merc = SpawnMerc();
            // At attack speed 2, scaling would give 16 and 0.125. With scaling off, the spawned 8
            // and 0.25 stay as they are.
            merc.attackSpeed = 2f;
            _game.With("SlicingWinds", "ScaleHitCountWithAttackSpeed", false, () =>
            {
                var wind = StartWind(merc);
                Assert.Equal(8f, wind.fireFrequency);
                Assert.Equal(0.25f, wind.resetInterval);
            });
        }

        [Fact]
        public void Blade_NonPositiveMultipliersFallBackToOne_AndASphereBladeGrowsItsRadius()
        {
            // A speed multiplier of 0 and a radius multiplier of −1 are both treated as 1, so the
            // blade keeps 90 and its original box.
            _game.With("SlicingWinds", "ProjectileSpeedMultiplier", 0f, () => _game.With("SlicingWinds", "BladeRadiusMultiplier", -1f, () =>
            {
                var blade = StartBlade();
                Assert.Equal(90f, blade.forwardSpeed);
                Assert.Equal(new Vector3(1f, 0.5f, 2f), blade.GetComponent<BoxCollider>().size);
            }));
            // With the default settings restored, a sphere blade's radius of 1 doubles to 2.
            Assert.Equal(2f, StartBlade(sphere: true).GetComponent<SphereCollider>().radius);
        }

        [Fact]
        public void Radius_NonPositiveMultiplierRestoresTheBase()
        {
            // A radius multiplier of 0 makes the next frame write back the bases 4 and 2.
            _game.With("Eviscerate", "RadiusMultiplier", 0f, () =>
            {
                _game.RunFrames(1);
                Assert.Equal(4f, Evis.maxRadius);
                Assert.Equal(2f, EvisDash.overlapSphereRadius);
            });
            // One frame after the setting is restored, the radius is 6 again, since the value is
            // recomputed each frame.
            _game.RunFrames(1);
            Assert.Equal(6f, Evis.maxRadius);
        }

        [Fact]
        public void Coefficients_NonPositiveLeavesTheGamesValue()
        {
            _game.With("Uppercut", "DamageCoefficient", 0f, () =>
            {
                // The game's field is set to 5.5 by hand while the coefficient is 0. The following
                // frame must leave it there, and after the restore one frame brings back the
                // configured 7.
                Uppercut.baseDamageCoefficient = 5.5f;
                _game.RunFrames(1);
                Assert.Equal(5.5f, Uppercut.baseDamageCoefficient);
            });
            _game.RunFrames(1);
            Assert.Equal(7f, Uppercut.baseDamageCoefficient);

            CharacterBody merc = SpawnMerc();
            _game.With("Whirlwind", "DamageCoefficient", -1f, () =>
            {
                WhirlwindBase whirlwind = new WhirlwindBase();
                merc.GetComponent<EntityStateMachine>().state = whirlwind;
                // With a coefficient of −1 the game's own value holds: 200 at damage 100 means a
                // coefficient of 2.
                Assert.Equal(200f, whirlwind.overlapAttack.damage);
            });
            _game.With("FocusedAssault", "DamageCoefficient", 0f, () =>
            {
                OverlapAttack attack = new OverlapAttack();
                FocusedAssaultDash focused = new FocusedAssaultDash();
                merc.GetComponent<EntityStateMachine>().state = focused;
                focused.AuthorityModifyOverlapAttack(attack);
                // With a coefficient of 0 the dash deals the game's 700, a coefficient of 7.
                Assert.Equal(700f, attack.damage);
            });
        }

        [Fact]
        public void Assault_KeepsTheHitRequirement_WhenNotRemoved()
        {
            Assaulter2 assault = new Assaulter2();
            // Assigning the state is what enters it, so the option has to be off at that moment.
            // Afterwards the dash is not granted without a hit.
            _game.With("BlindingAssault", "RemoveHitRequirement", false, () => SpawnMerc().GetComponent<EntityStateMachine>().state = assault);
            Assert.False(assault.grantAnotherDash);
        }

        [Fact]
        public void Regen_OffOrZeroLeavesTheGamesValues()
        {
            CharacterBody off = SpawnMerc();
            // With the feature off, the spawned 1 and 0.2 stay unchanged.
            _game.With("BodyStats", "Enable", false, () => off.RecalculateStats());
            Assert.Equal(1f, off.baseRegen);
            Assert.Equal(0.2f, off.levelRegen);

            CharacterBody zero = SpawnMerc();
            // A base regen of 0 keeps the spawned 1, but the per-level value still becomes 0.5, so
            // each value falls back on its own.
            _game.With("BodyStats", "BaseRegen", 0f, () => zero.RecalculateStats());
            Assert.Equal(1f, zero.baseRegen);
            Assert.Equal(0.5f, zero.levelRegen);
        }
    }
}
