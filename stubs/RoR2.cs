// Stand-in for the game's own assembly (namespaces RoR2, RoR2.Skills, RoR2.Projectile), which cannot
// be had here: the language table, bodies with their stats and buffs, the damage path, the buff and
// body catalogs with the Merc prefab's skill slots, and the Slicing Winds projectiles. Plain
// behaviour with the game's vanilla numbers as the plug-in's texts give them.
using System.Collections.Generic;
using EntityStates;
using RoR2.Skills;
using UnityEngine;

namespace RoR2
{
    public static class Language
    {
        private static readonly Dictionary<string, Dictionary<string, string>> Tables = new Dictionary<string, Dictionary<string, string>>();

        public static string currentLanguageName = "en";

        /// <summary>The current language's text for the token, else the token itself.</summary>
        public static string GetString(string token)
        {
            // With no text in the current language this falls straight back to the token; the game
            // first tries the English text.
            return Tables.TryGetValue(currentLanguageName, out var table) && table.TryGetValue(token, out string text) ? text : token;
        }

        internal static void SetString(string language, string token, string text)
        {
            if (!Tables.TryGetValue(language, out var table))
            {
                Tables[language] = table = new Dictionary<string, string>();
            }
            table[token] = text;
        }
    }

    public class CharacterBody : MonoBehaviour
    {
        private readonly Dictionary<BuffIndex, float> _buffExpiry = new Dictionary<BuffIndex, float>();

        public string baseNameToken;
        public float baseRegen;
        public float levelRegen;
        public float level = 1f;
        public float regen;
        public float armor;
        public float attackSpeed = 1f;
        public float damage;

        public void RecalculateStats()
        {
            // Only regen is recomputed here; the game's RecalculateStats also rebuilds armor,
            // damage, attack speed and the other stats from base values, items and buffs.
            regen = baseRegen + levelRegen * (level - 1f);
        }

        public bool HasBuff(BuffIndex buffIndex)
        {
            return _buffExpiry.TryGetValue(buffIndex, out float expiry) && expiry > Time.time;
        }

        public void AddBuff(BuffDef buffDef)
        {
            // Each buff keeps one expiry and no stack count, so adding it twice leaves one, and
            // RemoveBuff clears it fully; the game counts stacks and removes one.
            _buffExpiry[buffDef.buffIndex] = float.PositiveInfinity;
        }

        public void AddTimedBuff(BuffDef buffDef, float duration)
        {
            float expiry = Time.time + duration;
            if (!HasBuff(buffDef.buffIndex) || _buffExpiry[buffDef.buffIndex] < expiry)
            {
                _buffExpiry[buffDef.buffIndex] = expiry;
            }
        }

        public void RemoveBuff(BuffDef buffDef)
        {
            _buffExpiry.Remove(buffDef.buffIndex);
        }
    }

    public class HealthComponent : MonoBehaviour
    {
        public float health = 1000f;
        public float adaptiveArmorValue;

        public CharacterBody body => GetComponent<CharacterBody>();

        public void TakeDamage(DamageInfo damageInfo)
        {
            TakeDamageProcess(damageInfo);
        }

        /// <summary>
        /// Consuming expose adds the attacker's damage times 3.5 to the hit; a hit whose damage type
        /// carries ApplyMercExpose marks the target.
        /// </summary>
        private void TakeDamageProcess(DamageInfo damageInfo)
        {
            // Damage is taken as given, with no armor or crits applied, so armor 20 changes
            // nothing here; the game scales damage by 100 / (100 + armor).
            if (damageInfo.rejected)
            {
                return;
            }
            float damage = damageInfo.damage;
            if (body.HasBuff(BuffCatalog.MercExpose.buffIndex))
            {
                body.RemoveBuff(BuffCatalog.MercExpose);
                CharacterBody attackerBody = damageInfo.attacker?.GetComponent<CharacterBody>();
                if (attackerBody != null)
                {
                    damage += attackerBody.damage * 3.5f;
                }
            }
            health -= damage;
            if ((damageInfo.damageType.damageType & DamageType.ApplyMercExpose) != 0)
            {
                body.AddBuff(BuffCatalog.MercExpose);
            }
        }
    }

    public class DamageInfo
    {
        public GameObject attacker;
        public GameObject inflictor;
        public float damage;
        public bool rejected;
        public DamageTypeCombo damageType;
    }

    public struct DamageTypeCombo
    {
        public DamageType damageType;
    }

    [System.Flags]
    public enum DamageType : uint
    {
        Generic = 0u,
        ApplyMercExpose = 8388608u,
    }

    public class OverlapAttack
    {
        public GameObject attacker;
        public GameObject inflictor;
        public float damage;
        public DamageTypeCombo damageType;

        public void Fire(HealthComponent target)
        {
            target.TakeDamage(new DamageInfo { attacker = attacker, inflictor = inflictor, damage = damage, damageType = damageType });
        }
    }

    public class BuffDef : Object
    {
        public BuffIndex buffIndex;
    }

    public enum BuffIndex
    {
        None = -1,
    }

    public static class BuffCatalog
    {
        private static BuffDef[] buffDefs =
        {
            new BuffDef { name = "bdArmorBoost", buffIndex = (BuffIndex)0 },
            new BuffDef { name = "bdMercExpose", buffIndex = (BuffIndex)1 },
            new BuffDef { name = "bdCripple", buffIndex = (BuffIndex)2 },
        };

        public static readonly BuffDef MercExpose = buffDefs[1];

        public static BuffIndex FindBuffIndex(string buffName)
        {
            foreach (BuffDef buffDef in buffDefs)
            {
                if (buffDef.name == buffName)
                {
                    return buffDef.buffIndex;
                }
            }
            return BuffIndex.None;
        }

        public static BuffDef GetBuffDef(BuffIndex buffIndex)
        {
            return buffIndex >= 0 && (int)buffIndex < buffDefs.Length ? buffDefs[(int)buffIndex] : null;
        }
    }

    public static class BodyCatalog
    {
        private static readonly GameObject MercBodyPrefab = CreateMercBodyPrefab();

        public static GameObject FindBodyPrefab(string bodyName)
        {
            // Only the Merc body is known here, so any other name gives null; the game's catalog
            // holds every body.
            return bodyName == MercBodyPrefab.name ? MercBodyPrefab : null;
        }

        private static GameObject CreateMercBodyPrefab()
        {
            GameObject prefab = new GameObject("MercBody");
            CharacterBody body = prefab.AddComponent<CharacterBody>();
            body.baseNameToken = "MERC_BODY_NAME";
            body.baseRegen = 1f;
            body.levelRegen = 0.2f;
            GenericSkill special = prefab.AddComponent<GenericSkill>();
            special.skillFamily = new SkillFamily
            {
                variants = new[]
                {
                    new SkillFamily.Variant { skillDef = new SkillDef { skillNameToken = "MERC_SPECIAL_NAME", skillDescriptionToken = "MERC_SPECIAL_DESCRIPTION", activationState = new SerializableEntityStateType { typeName = "EntityStates.Merc.Evis" } } },
                    new SkillFamily.Variant { skillDef = new SkillDef { skillNameToken = "MERC_SPECIAL_ALT1_NAME", skillDescriptionToken = "MERC_SPECIAL_ALT1_DESCRIPTION", activationState = new SerializableEntityStateType { typeName = "EntityStates.Merc.ThrowEvisProjectile" } } },
                },
            };
            prefab.AddComponent<SkillLocator>().special = special;
            return prefab;
        }
    }

    public class SkillLocator : MonoBehaviour
    {
        public GenericSkill special;
    }

    public class GenericSkill : MonoBehaviour
    {
        public SkillFamily skillFamily;
    }

    public class EntityStateMachine : MonoBehaviour
    {
        private EntityState _state;

        /// <summary>Setting a state enters it.</summary>
        public EntityState state
        {
            get => _state;
            set
            {
                // The old state gets no exit step here; the game's machine runs the old state's
                // OnExit before the new state's OnEnter.
                _state = value;
                _state.outer = this;
                _state.OnEnter();
            }
        }
    }
}

namespace RoR2.Skills
{
    public class SkillFamily
    {
        public Variant[] variants;

        public struct Variant
        {
            public SkillDef skillDef;
        }
    }

    public class SkillDef : Object
    {
        public string skillNameToken;
        public string skillDescriptionToken;
        public SerializableEntityStateType activationState;
    }
}

namespace RoR2.Projectile
{
    public class ProjectileController : MonoBehaviour
    {
        public GameObject owner;
    }

    public class ProjectileDamage : MonoBehaviour
    {
        public float damage;
        public DamageTypeCombo damageType;
    }

    public class ProjectileExplosion : MonoBehaviour
    {
    }

    public class ProjectileSimple : MonoBehaviour
    {
        public float desiredForwardSpeed;

        /// <summary>The speed the projectile flies at.</summary>
        public float forwardSpeed { get; private set; }

        public void Start()
        {
            SetForwardSpeed(desiredForwardSpeed);
        }

        public void SetForwardSpeed(float speed)
        {
            // Only the value is stored here; the game's projectile also moves its body at this
            // speed.
            forwardSpeed = speed;
        }
    }

    public class ProjectileOverlapAttack : MonoBehaviour
    {
        public float fireFrequency;
        public float resetInterval;
        public OverlapAttack attack;
        public Transform[] HitboxTransforms = new Transform[0];
        public Vector3[] HitboxOriginalScales;

        /// <summary>Builds the attack from the projectile's damage and records the hitboxes' scales.</summary>
        public void Start()
        {
            // Nothing here fires the attack over time, so Fire is called by hand; the game's
            // component fires it on its own at fireFrequency and clears its hit list every
            // resetInterval.
            ProjectileDamage projectileDamage = GetComponent<ProjectileDamage>();
            attack = new OverlapAttack
            {
                attacker = GetComponent<ProjectileController>()?.owner,
                inflictor = gameObject,
                damage = projectileDamage.damage,
                damageType = projectileDamage.damageType,
            };
            HitboxOriginalScales = new Vector3[HitboxTransforms.Length];
            for (int i = 0; i < HitboxTransforms.Length; i++)
            {
                HitboxOriginalScales[i] = HitboxTransforms[i].localScale;
            }
        }
    }
}
