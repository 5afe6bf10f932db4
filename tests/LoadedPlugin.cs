/*
 * Loads the plug-in once for the whole test run and captures everything it writes to the console.
 * It also offers helpers that advance frames, set a config entry temporarily, and build bodies and
 * projectiles with known stats. A single LoadedPlugin is shared across every test class through
 * the "plugin" collection fixture. Tests therefore see one plug-in instance, one config and one
 * growing log.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using RoR2;
using RoR2.Projectile;
using SelbeRio;
using UnityEngine;
using Xunit;

namespace SelbeRio.Tests
{
    /// <summary>
    /// The plug-in as the game holds it: loaded once per process by the chainloader from a fresh
    /// config file, with everything it logs kept for the tests.
    /// </summary>
    public sealed class LoadedPlugin
    {
        /// <summary>
        /// The config file is the plug-in GUID plus ".cfg" under BepInEx's config folder.
        /// </summary>
        public static readonly string ConfigPath = Path.Combine(Paths.ConfigPath, SelbeRioPlugin.PluginGUID + ".cfg");

        /// <summary>
        /// Collects all console output, so tests can search the log with string and regex matches.
        /// </summary>
        public readonly StringWriter Log = new StringWriter();

        public LoadedPlugin()
        {
            // The old file is deleted so the plug-in writes its defaults fresh, which the entry
            // count in Load_BindsEveryEntry depends on.
            if (File.Exists(ConfigPath))
            {
                File.Delete(ConfigPath);
            }
            // Console output is redirected before loading, so the load and patch messages are
            // captured too. The synchronized wrapper lets writes from any thread reach the one
            // StringWriter.
            Console.SetOut(TextWriter.Synchronized(Log));
            Chainloader.LoadPlugins(typeof(SelbeRioPlugin).Assembly);
            // Three frames let the plug-in's per-frame work run once before any test looks at
            // static fields.
            RunFrames(3);
        }

        /// <summary>
        /// The plug-in is found as the first entry in the chainloader's list.
        /// </summary>
        public BaseUnityPlugin Plugin => Chainloader.Plugins[0];

        public void RunFrames(int count)
        {
            for (int i = 0; i < count; i++)
            {
                // Each frame moves the clock forward by 1/60 s before Update is sent, so timed
                // logic sees time passing.
                Time.time += 1f / 60f;
                Plugin.SendMessage("Update");
            }
        }

        /// <summary>Runs the action with a config entry set as a user would set it, then restores it.</summary>
        public void With<T>(string section, string key, T value, Action action)
        {
            // BepInEx's Bind returns the existing entry when one is already bound, so here the
            // value argument only matters for an entry not yet in the config.
            var entry = Plugin.Config.Bind(section, key, value, "");
            T old = entry.Value;
            entry.Value = value;
            try
            {
                action();
            }
            finally
            {
                // Restoring in finally resets the entry even when an assertion inside the action
                // fails, so later tests see default settings.
                entry.Value = old;
            }
        }

        public static CharacterBody Spawn(string name, string token = "LEMURIAN_BODY_NAME", float armor = 0f)
        {
            GameObject gameObject = new GameObject(name);
            CharacterBody body = gameObject.AddComponent<CharacterBody>();
            body.baseNameToken = token;
            // Regen 1 with 0.2 per level and damage 100 are the bases that the tests' expected
            // figures are computed from.
            body.baseRegen = 1f;
            body.levelRegen = 0.2f;
            body.damage = 100f;
            body.armor = armor;
            gameObject.AddComponent<HealthComponent>();
            return body;
        }

        public static CharacterBody SpawnMerc()
        {
            CharacterBody merc = Spawn("MercBody(Clone)", "MERC_BODY_NAME");
            merc.gameObject.AddComponent<EntityStateMachine>();
            return merc;
        }

        public static float Taken(CharacterBody body)
        {
            // Damage taken is read as the drop in health from 1000.
            return 1000f - body.GetComponent<HealthComponent>().health;
        }

        public static bool Has(CharacterBody body, string buffName)
        {
            return body.HasBuff(BuffCatalog.FindBuffIndex(buffName));
        }

        public static void Hit(CharacterBody target, GameObject attacker, float damage, bool rejected = false)
        {
            // The attacker also serves as inflictor. When rejected is set the hit is marked as
            // rejected, which RuleTests uses to check a blocked hit.
            target.GetComponent<HealthComponent>().TakeDamage(new DamageInfo { attacker = attacker, inflictor = attacker, damage = damage, rejected = rejected });
        }

        public static ProjectileSimple StartBlade(string name = "EvisProjectile(Clone)", bool sphere = false)
        {
            GameObject gameObject = new GameObject(name);
            ProjectileSimple blade = gameObject.AddComponent<ProjectileSimple>();
            blade.desiredForwardSpeed = 90f;
            gameObject.AddComponent<ProjectileExplosion>();
            if (sphere)
            {
                gameObject.AddComponent<SphereCollider>().radius = 1f;
            }
            else
            {
                gameObject.AddComponent<BoxCollider>().size = new Vector3(1f, 0.5f, 2f);
            }
            // Start is called directly so that its patch acts on the speed and collider set just
            // above.
            blade.Start();
            return blade;
        }

        public static ProjectileOverlapAttack StartWind(CharacterBody owner)
        {
            GameObject gameObject = new GameObject("EvisOverlapProjectile(Clone)");
            gameObject.AddComponent<ProjectileController>().owner = owner.gameObject;
            ProjectileDamage damage = gameObject.AddComponent<ProjectileDamage>();
            damage.damage = 100f;
            // The wind starts with the expose flag set so tests can see whether the plug-in
            // removes it.
            damage.damageType.damageType = DamageType.ApplyMercExpose;
            ProjectileOverlapAttack wind = gameObject.AddComponent<ProjectileOverlapAttack>();
            wind.fireFrequency = 8f;
            wind.resetInterval = 0.25f;
            wind.HitboxTransforms = new[] { new GameObject("Hitbox").transform };
            wind.HitboxTransforms[0].localScale = new Vector3(4f, 4f, 4f);
            wind.Start();
            return wind;
        }
    }

    /// <summary>
    /// Because of the collection fixture, xUnit builds one LoadedPlugin for every class marked
    /// [Collection("plugin")] and runs those classes one after another, never in parallel.
    /// </summary>
    [CollectionDefinition("plugin")]
    public class PluginCollection : ICollectionFixture<LoadedPlugin>
    {
    }
}
