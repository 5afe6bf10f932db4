// The start: does the loader's and the game's part for the plug-in, then plays one short round with
// a Mercenary and prints what the game shows after each step.
using System;
using BepInEx.Bootstrap;
using EntityStates;
using EntityStates.Merc;
using RoR2;
using RoR2.Projectile;
using SelbeRio;
using UnityEngine;

// Each [BepInPlugin] class in the plug-in's assembly is put on a GameObject, and its Awake runs at
// once, so anything it sets up there is in place before the first frame below.
Chainloader.LoadPlugins(typeof(SelbeRioPlugin).Assembly);
// Each frame moves Time.time on by 1/60 s and sends Update to every loaded plug-in, so the prints
// after 3 frames and after 100 more read the same fields at two points on that clock.
RunFrames(3);
Console.WriteLine();
Console.WriteLine("== After 3 frames ==");
// Both radii are static fields that start at 4 and 2, so any change made to them is seen here
// without a body or a state.
Console.WriteLine("Eviscerate radius " + Evis.maxRadius + ", dash radius " + EvisDash.overlapSphereRadius);
RunFrames(100);
Console.WriteLine("after 100 more frames: Eviscerate radius " + Evis.maxRadius + ", dash radius " + EvisDash.overlapSphereRadius);
Console.WriteLine("Uppercut coefficient " + Uppercut.baseDamageCoefficient + ", Assaulter coefficient " + Assaulter.damageCoefficient);

Console.WriteLine();
Console.WriteLine("== Skill descriptions ==");
// GetString reads the table named by currentLanguageName, so switching that one static switches
// every lookup, and a token with no text in that language prints as the token itself.
foreach (string language in new[] { "en", "zh-CN" })
{
    Language.currentLanguageName = language;
    foreach (string token in new[] { "MERC_SPECIAL_DESCRIPTION", "MERC_SPECIAL_ALT1_DESCRIPTION", "MERC_SECONDARY_DESCRIPTION", "MERC_SECONDARY_ALT1_DESCRIPTION", "MERC_UTILITY_DESCRIPTION", "MERC_UTILITY_ALT1_DESCRIPTION" })
    {
        Console.WriteLine(language + " " + token + ": " + Language.GetString(token));
    }
}

Console.WriteLine();
Console.WriteLine("== Body stats ==");
CharacterBody merc = Spawn("MercBody(Clone)", "MERC_BODY_NAME", 1f, 0.2f);
merc.level = 5f;
merc.damage = 100f;
merc.attackSpeed = 1.5f;
// RecalculateStats sets regen = baseRegen + levelRegen × (level − 1); with the values passed to
// Spawn that is 1 + 0.2 × 4 = 1.8, and the printed base and level regen show whether those fields
// were changed.
merc.RecalculateStats();
Console.WriteLine("Merc level 5: base regen " + merc.baseRegen + ", level regen " + merc.levelRegen + ", regen " + merc.regen);
CharacterBody commando = Spawn("CommandoBody(Clone)", "COMMANDO_BODY_NAME", 1f, 0.2f);
commando.level = 5f;
commando.RecalculateStats();
Console.WriteLine("Commando level 5: regen " + commando.regen);
// States reach the Merc only through outer, which the machine sets when a state is assigned to it.
EntityStateMachine machine = merc.gameObject.AddComponent<EntityStateMachine>();

Console.WriteLine();
Console.WriteLine("== Eviscerate ==");
Evis evis = new Evis();
// Slash reads characterBody through outer, so Evis must be assigned before it slashes; the slash
// is 1.1 × 100 = 110.
machine.state = evis;
CharacterBody bare = Spawn("LemurianBody(Clone)", "LEMURIAN_BODY_NAME", 0f, 0f);
CharacterBody armored = Spawn("GolemBody(Clone)", "GOLEM_BODY_NAME", 0f, 0f);
// TakeDamage as shown subtracts damage without reading armor, so the two results differ only if
// the damage path is changed at run time.
armored.armor = 20f;
evis.Slash(bare.GetComponent<HealthComponent>());
evis.Slash(armored.GetComponent<HealthComponent>());
Console.WriteLine("slash for 110: armor 0 takes " + Taken(bare) + ", armor 20 takes " + Taken(armored));
machine.state = new EntityState();

Console.WriteLine();
Console.WriteLine("== Expose consumption ==");
// FindBuffIndex gives index 2 for this name and GetBuffDef maps it back; an unknown name would
// give BuffIndex.None, then null, and the later cripple.buffIndex reads would throw.
BuffDef cripple = BuffCatalog.GetBuffDef(BuffCatalog.FindBuffIndex("bdCripple"));
CharacterBody exposed = Spawn("BeetleBody(Clone)", "BEETLE_BODY_NAME", 0f, 0f);
exposed.armor = 20f;
// AddBuff sets an infinite expiry, so expose stays until a hit consumes it.
exposed.AddBuff(BuffCatalog.MercExpose);
// The hit finds expose, removes it and adds the Merc's damage × 3.5 = 350 to the 100, so 450 is
// taken along the damage path as shown.
exposed.GetComponent<HealthComponent>().TakeDamage(new DamageInfo { attacker = merc.gameObject, inflictor = merc.gameObject, damage = 100f });
Console.WriteLine("exposed target hit for 100 by the Merc: takes " + Taken(exposed) + ", exposed " + Exposed(exposed) + ", crippled " + exposed.HasBuff(cripple.buffIndex));
// HasBuff holds only while the expiry is later than Time.time, so moving the clock is enough to
// end a timed buff.
Time.time += 2.9f;
Console.WriteLine("2.9 s later: crippled " + exposed.HasBuff(cripple.buffIndex));
Time.time += 0.2f;
Console.WriteLine("3.1 s later: crippled " + exposed.HasBuff(cripple.buffIndex));
CharacterBody dodging = Spawn("WispBody(Clone)", "WISP_BODY_NAME", 0f, 0f);
dodging.AddBuff(BuffCatalog.MercExpose);
// A rejected hit returns before anything else, so nothing is taken and expose stays.
dodging.GetComponent<HealthComponent>().TakeDamage(new DamageInfo { attacker = merc.gameObject, damage = 100f, rejected = true });
Console.WriteLine("rejected hit: takes " + Taken(dodging) + ", exposed " + Exposed(dodging) + ", crippled " + dodging.HasBuff(cripple.buffIndex));

Console.WriteLine();
Console.WriteLine("== Slicing Winds ==");
for (int i = 1; i <= 2; i++)
{
    // Each blade is a fresh object with speed 90, box (1, 0.5, 2) and a ProjectileExplosion; the
    // projectile below has neither the blade's name nor the explosion.
    ProjectileSimple blade = Projectile("EvisProjectile(Clone)", true);
    Console.WriteLine("blade " + i + ": flies at " + blade.forwardSpeed + ", box " + blade.GetComponent<BoxCollider>().size.ToString("0.##"));
}
ProjectileSimple other = Projectile("FMJProjectile(Clone)", false);
Console.WriteLine("other projectile: flies at " + other.forwardSpeed + ", box " + other.GetComponent<BoxCollider>().size.ToString("0.##"));
GameObject wind = new GameObject("EvisOverlapProjectile(Clone)");
// The owner must be set before Start, which copies it into attack.attacker; expose consumption
// reads the attacker's damage from there.
wind.AddComponent<ProjectileController>().owner = merc.gameObject;
ProjectileDamage windDamage = wind.AddComponent<ProjectileDamage>();
windDamage.damage = 100f;
windDamage.damageType.damageType = DamageType.ApplyMercExpose;
ProjectileOverlapAttack overlap = wind.AddComponent<ProjectileOverlapAttack>();
overlap.fireFrequency = 8f;
overlap.resetInterval = 0.25f;
overlap.HitboxTransforms = new[] { new GameObject("Hitbox").transform };
overlap.HitboxTransforms[0].localScale = new Vector3(4f, 4f, 4f);
// AddComponent runs only Awake, so Start is called by hand; it builds the attack from
// ProjectileDamage as it stands now and records the hitbox scale (4, 4, 4).
overlap.Start();
Console.WriteLine("wind owned by a Merc at attack speed 1.5: fire frequency " + overlap.fireFrequency + ", reset interval " + overlap.resetInterval.ToString("0.###")
    + ", hitbox " + overlap.HitboxTransforms[0].localScale.ToString("0.##") + ", damage types " + windDamage.damageType.damageType + " / " + overlap.attack.damageType.damageType);
CharacterBody windTarget = Spawn("BeetleBody(Clone)", "BEETLE_BODY_NAME", 0f, 0f);
windTarget.armor = 20f;
// First hit: the target has no expose yet, so it takes 100, and then the ApplyMercExpose flag
// marks it.
overlap.attack.Fire(windTarget.GetComponent<HealthComponent>());
Console.WriteLine("wind's first hit: exposed " + Exposed(windTarget));
// The second hit consumes the mark for 100 + 100 × 3.5 = 450 and marks the target again, because
// marking comes after consumption: 550 taken in all along the damage path as shown.
overlap.attack.Fire(windTarget.GetComponent<HealthComponent>());
Console.WriteLine("wind's second hit: exposed " + Exposed(windTarget) + ", crippled " + windTarget.HasBuff(cripple.buffIndex) + ", taken " + Taken(windTarget));

Console.WriteLine();
Console.WriteLine("== Secondary and utility (body damage 100) ==");
WhirlwindBase whirlwind = new WhirlwindBase();
// Assigning the state runs OnEnter, which builds the overlap attack for 2 × 100 = 200.
machine.state = whirlwind;
Console.WriteLine("Whirlwind: coefficient " + whirlwind.baseDamageCoefficient + ", attack " + whirlwind.overlapAttack.damage);
Assaulter2 assault = new Assaulter2();
machine.state = assault;
OverlapAttack assaultAttack = new OverlapAttack();
// The state fills in the attack's damage as 3 × 100 = 300; its OnEnter has already reset
// grantAnotherDash to false.
assault.AuthorityModifyOverlapAttack(assaultAttack);
Console.WriteLine("Blinding Assault: attack " + assaultAttack.damage + ", grantAnotherDash " + assault.grantAnotherDash);
FocusedAssaultDash focused = new FocusedAssaultDash();
machine.state = focused;
OverlapAttack focusedAttack = new OverlapAttack();
// This is the same step with coefficient 7, giving 700.
focused.AuthorityModifyOverlapAttack(focusedAttack);
Console.WriteLine("Focused Assault: attack " + focusedAttack.damage);

// Each body gets a fresh object with a HealthComponent, which starts at 1000 health.
static CharacterBody Spawn(string name, string token, float baseRegen, float levelRegen)
{
    GameObject gameObject = new GameObject(name);
    CharacterBody body = gameObject.AddComponent<CharacterBody>();
    body.baseNameToken = token;
    body.baseRegen = baseRegen;
    body.levelRegen = levelRegen;
    gameObject.AddComponent<HealthComponent>();
    return body;
}

// The result is right only because each HealthComponent starts at 1000 and nothing heals; 890
// health left gives 110.
static float Taken(CharacterBody body)
{
    return 1000f - body.GetComponent<HealthComponent>().health;
}

static bool Exposed(CharacterBody body)
{
    return body.HasBuff(BuffCatalog.MercExpose.buffIndex);
}

static ProjectileSimple Projectile(string name, bool explodes)
{
    GameObject gameObject = new GameObject(name);
    ProjectileSimple projectile = gameObject.AddComponent<ProjectileSimple>();
    projectile.desiredForwardSpeed = 90f;
    gameObject.AddComponent<BoxCollider>().size = new Vector3(1f, 0.5f, 2f);
    if (explodes)
    {
        gameObject.AddComponent<ProjectileExplosion>();
    }
    // Start is called here because no engine runs these objects; it copies desiredForwardSpeed
    // into forwardSpeed.
    projectile.Start();
    return projectile;
}

static void RunFrames(int count)
{
    for (int i = 0; i < count; i++)
    {
        Time.time += 1f / 60f;
        foreach (var plugin in Chainloader.Plugins)
        {
            // SendMessage finds Update by reflection, public or not, on each MonoBehaviour of the
            // plug-in's object, and skips any without one.
            plugin.SendMessage("Update");
        }
    }
}
