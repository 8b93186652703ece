/*
 * Plays and networks the sounds tied to each skill, whose event names are grouped as string
 * constants in nested static classes. Play starts a sound on the local client, scaled by attack
 * speed. PlayServer emits a sound from the server to every client. RegisterNetworked turns each
 * name in the Networked array into a NetworkSoundEventDef and adds it through R2API's
 * ContentAddition.
 */
using BepInEx.Logging;
using R2API;
using RoR2;
using RoR2.Audio;
using RoR2.Networking;
using RoR2.Projectile;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace KangMod
{
/// <summary>Sound event names per skill, and helpers to play and network them.</summary>
public static class KangSfx
{
    /// <summary>
    /// Holds the event names that have already been warned about. HashSet.Add returns false for a
    /// name already present, so each failing event logs one warning per session. The set is never
    /// cleared.
    /// </summary>
    private static readonly HashSet<string> warned = new();

    /// <summary>Plays an attack-speed-scaled sound on src; warns once per event that
    /// did not play.</summary>
    public static uint Play(string evt, GameObject src, float attackSpeed = 1f)
    {
        // PlayAttackSpeedSound returns the playing id, and 0 means nothing started.
        var r = Util.PlayAttackSpeedSound(evt, src, attackSpeed);
        // The r == 0 test runs first, so a name is recorded only when it fails. Successful plays
        // leave the set unchanged.
        if (r == 0 && warned.Add(evt))
            Debug.LogWarning($"[KangSfx] '{evt}' did not play (unknown event or bank not loaded)");
        return r;
    }

    /// <summary>Emits a sound from the server to every client.</summary>
    public static void PlayServer(string evt, GameObject src) =>
        EntitySoundManager.EmitSoundServer(evt, src);

    /// <summary>Events registered as network sound events.</summary>
    private static readonly string[] Networked =
    {
        HeWhoRemains.Trigger,
        Rewind.End,
        TimeLock.Lock,
        TimeLock.Execute,
        TimeLock.Backlash,
        Council.Summon,
        Council.Expire,
    };

    /// <summary>Registers a network sound event def for each networked event.</summary>
    public static void RegisterNetworked()
    {
        // There is no guard against repeats: each call builds and adds a fresh def for every
        // entry. Calling this twice would add two defs per event.
        foreach (var e in Networked)
        {
            var def = ScriptableObject.CreateInstance<NetworkSoundEventDef>();
            // The asset name is the prefix plus the event string. For HeWhoRemains.Trigger this
            // gives "KangSfx_Play_item_proc_extraLife".
            def.name = "KangSfx_" + e;
            def.eventName = e;
            ContentAddition.AddNetworkSoundEventDef(def);
        }
    }

    /// <summary>
    /// A looping Play_ event keeps going until its paired Stop_ event is played on the same object,
    /// so Start and Stop are used as a pair.
    /// </summary>
    public static class Hover
    {
        public const string Start = "Play_lunar_wisp_idle_loop";
        public const string Stop = "Stop_lunar_wisp_idle_loop";
    }
    public static class Volley
    {
        public const string Fire = "Play_item_lunar_primaryReplace_shoot";
        public const string Converge = "Play_item_lunar_primaryReplace_explode";
    }
    public static class EchoShot
    {
        public const string Fire = "Play_moonBrother_m1_laser_shoot";
        public const string Echo = "Play_lunar_wisp_attack1_shoot_bullet";
    }
    public static class TimeLock
    {
        public const string Launch = "Play_lunar_wisp_attack2_launch";
        public const string Lock = "Play_nullifier_attack1_root";
        public const string Backlash = "Play_item_lunar_specialReplace_explode";
        public const string Execute = "Play_item_proc_guillotine";
    }
    /// <summary>
    /// Both strings here are identical to TimeLock.Lock and TimeLock.Execute, so these skills sound
    /// the same. Only the TimeLock members are listed in Networked.
    /// </summary>
    public static class TemporalStrain
    {
        public const string Lock = "Play_nullifier_attack1_root";
        public const string Execute = "Play_item_proc_guillotine";
    }
    public static class TimeCell
    {
        public const string Cast = "Play_item_proc_slowOnHitChains";
    }
    /// <summary>
    /// Two loop pairs, each with its own start and stop names that must be matched.
    /// </summary>
    public static class Flight
    {
        public const string ShellStart = "Play_item_void_missle_fly_loop";
        public const string ShellStop = "Stop_item_void_missle_fly_loop";
        public const string ChronoStart = "Play_lunar_wisp_attack2_aliveLoop";
        public const string ChronoStop = "Stop_lunar_wisp_attack2_aliveLoop";
    }
    public static class Singularity
    {
        public const string Throw = "Play_item_lunar_secondaryReplace_throw";
        public const string PullStart = "Play_item_use_blackhole_start";
        public const string PullStop = "Stop_item_use_blackhole_loop";
        public const string SuckIn = "Play_item_use_blackhole_suckin";
        public const string Collapse = "Play_nullifier_death_vortex_explode";
    }
    public static class Rewind
    {
        public const string Start = "Play_imp_overlord_teleport_start";
        public const string End = "Play_imp_overlord_teleport_end";
    }
    public static class Bulwark
    {
        public const string Activate = "Play_lunar_golem_attack2_shieldActivate";
        public const string Pulse = "Play_lunar_golem_attack1_explode";
    }
    public static class Intro
    {
        public const string PreWhoosh = "Play_moonBrother_spawn_preWhoosh";
        public const string Arrive = "Play_moonBrother_spawn";
        public const string Rumble = "Play_boss_spawn_rumble";
    }
    public static class HeWhoRemains
    {
        public const string Trigger = "Play_item_proc_extraLife";
    }
    public static class Council
    {
        public const string Fracture = "Play_item_use_gateway_create";
        public const string Summon = "Play_item_use_gummyClone_spawn";
        public const string Expire = "Play_item_use_gummyClone_expire";
    }
}

}
