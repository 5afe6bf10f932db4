// Stand-in for the game's skill states (namespaces EntityStates, EntityStates.Merc), which cannot be
// had here: the Mercenary's states with the vanilla coefficients and radii that the plug-in retunes.
using RoR2;

namespace EntityStates
{
    public class EntityState
    {
        public EntityStateMachine outer;

        public CharacterBody characterBody => outer.GetComponent<CharacterBody>();

        public virtual void OnEnter()
        {
        }
    }

    public struct SerializableEntityStateType
    {
        public string typeName;
    }
}

namespace EntityStates.Merc
{
    /// <summary>Eviscerate: while the body is in this state, each slash hits the nearest enemy for 110%.</summary>
    public class Evis : EntityState
    {
        public static float maxRadius = 4f;

        public override void OnEnter()
        {
            base.OnEnter();
        }

        public void Slash(HealthComponent target)
        {
            target.TakeDamage(new DamageInfo { attacker = characterBody.gameObject, inflictor = characterBody.gameObject, damage = 1.1f * characterBody.damage });
        }
    }

    public class EvisDash : EntityState
    {
        public static float overlapSphereRadius = 2f;
    }

    public class Uppercut : EntityState
    {
        public static float baseDamageCoefficient = 5.5f;
    }

    public class Assaulter : EntityState
    {
        public static float damageCoefficient = 3f;
    }

    /// <summary>Blinding Assault: another dash is granted only once a dash has hit.</summary>
    public class Assaulter2 : EntityState
    {
        public float damageCoefficient = 3f;
        public bool grantAnotherDash;

        public override void OnEnter()
        {
            base.OnEnter();
            grantAnotherDash = false;
        }

        public void AuthorityModifyOverlapAttack(OverlapAttack overlapAttack)
        {
            overlapAttack.damage = damageCoefficient * characterBody.damage;
        }
    }

    public class FocusedAssaultDash : EntityState
    {
        public float damageCoefficient = 7f;

        public void AuthorityModifyOverlapAttack(OverlapAttack overlapAttack)
        {
            overlapAttack.damage = damageCoefficient * characterBody.damage;
        }
    }

    public class WhirlwindBase : EntityState
    {
        public float baseDamageCoefficient = 2f;
        public OverlapAttack overlapAttack;

        public override void OnEnter()
        {
            base.OnEnter();
            overlapAttack = new OverlapAttack { damage = baseDamageCoefficient * characterBody.damage };
        }
    }
}
