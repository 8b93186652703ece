using EntityStates;
using R2API;
using RoR2;
using RoR2.Projectile;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace KangMod;

/// <summary>
/// Annihilation beam (primary): held fire; each consecutive hit on the same enemy adds extra
/// damage up to a cap, and at full power the beam leaves the enemy Conquered.
/// </summary>
public static class KangBeam
{
    public const float Range = 60f;
    /// <summary>
    /// At 5 hits per second the hits are 0.2 s apart, inside RampGrace, so steady fire keeps
    /// chaining.
    /// </summary>
    public const float TickRate = 5f;           // hits per second (0.2s period)
    public const float DamageCoefficient = 0.55f; // per hit
    public const float ProcCoefficient = 0.5f;
    public const float RampPerTick = 0.12f;     // extra on each consecutive hit on the same actor
    public const float RampGrace = 0.4f;        // hits closer together than this chain
    /// <summary>
    /// 10 × 0.12 = +120%, so a capped hit deals 0.55 × 2.2 = 121% damage.
    /// </summary>
    public const int MaxRamp = 10;              // caps the bonus at +120%
    public const float Radius = 0.4f;
    public const float Force = 20f;

    // Reused vanilla laser loop sounds.
    internal const string SoundLoop = "Play_majorConstruct_m1_laser_loop";
    internal const string SoundStop = "Stop_majorConstruct_m1_laser_loop";

    internal static SkillDef def;

    public static SkillDef Create(GameObject body)
    {
        def = Kang.NewSkill("KangBeam", "KANG_PRIMARY_BEAM", typeof(AnnihilationBeam),
            "Weapon", body.GetComponent<SkillLocator>().primary);
        def.baseRechargeInterval = 0f;
        def.interruptPriority = InterruptPriority.Any;
        def.mustKeyPress = false; // hold
        def.cancelSprintingOnActivation = true;
        // Keeps the existing icon when Get returns null.
        def.icon = KangIcons.Get("VesselLance") ?? def.icon;
        def.keywordTokens = new[] { "KANG_CONQUERED_KEYWORD" };
        LanguageAPI.Add("KANG_PRIMARY_BEAM_NAME", "Annihilation Beam");
        // The numbers come from the constants and AirRamp as they stand when Create runs. Changing
        // AirRamp later does not update the text.
        LanguageAPI.Add("KANG_PRIMARY_BEAM_DESC", $"Hold to rake a <style=cIsDamage>quantum beam</style> from both palms for " +
            $"<style=cIsDamage>{DamageCoefficient * 100:0}% damage</style> {TickRate} times per second. " +
            $"Each consecutive hit on the same enemy deals <style=cIsDamage>+{RampPerTick * 100:0}%</style>, up to " +
            $"<style=cIsDamage>+{RampPerTick * MaxRamp * 100:0}%</style>; at full power the beam leaves it " +
            $"<style=cIsUtility>Conquered</style>." + (AirRamp ? " Builds <style=cIsUtility>twice as fast</style> while airborne." : ""));
        return def;
    }

    /// <summary>Whether the ramp builds twice as fast while airborne (also shown in the description).</summary>
    internal static bool AirRamp = true;
}
