// Stand-in for the host (the game, its loader and modding library): not the real library.
// Written from the mod's calls; members enter as the mod uses them.
// Damage values: DamageInfo, DamageReport, the damage type combo and the enums around them.

using UnityEngine;

namespace RoR2
{
    public partial class DamageInfo
    {
        public float damage;
        public bool crit;
        public GameObject attacker;
        public GameObject inflictor;
        public Vector3 position;
        public Vector3 force;
        public float procCoefficient = 1f;
        public ProcChainMask procChainMask;
        public DamageTypeCombo damageType;
        public DamageColorIndex damageColorIndex;
        public bool rejected;
        public bool canRejectForce = true;
        public DotController.DotIndex dotIndex = DotController.DotIndex.None;
    }

    public partial class DamageReport
    {
        public DamageInfo damageInfo;
        public HealthComponent victim;
        public CharacterBody victimBody;
        public CharacterMaster victimMaster;
        public TeamIndex victimTeamIndex = TeamIndex.None;
        public bool victimIsBoss;
        public bool victimIsChampion;
        public bool victimIsElite;
        public GameObject attacker;
        public CharacterBody attackerBody;
        public CharacterMaster attackerMaster;
        public TeamIndex attackerTeamIndex = TeamIndex.None;
        public float damageDealt;
        public float combinedHealthBeforeDamage;
        public bool isFallDamage;
        public DotController.DotIndex dotType = DotController.DotIndex.None;

        public DamageReport(DamageInfo damageInfo, HealthComponent victim, float damageDealt, float combinedHealthBeforeDamage)
        {
            this.damageInfo = damageInfo;
            this.victim = victim;
            this.damageDealt = damageDealt;
            this.combinedHealthBeforeDamage = combinedHealthBeforeDamage;
            attacker = damageInfo.attacker;
            victimBody = victim ? victim.body : null;
            if (victimBody)
            {
                victimMaster = victimBody.master;
                victimTeamIndex = victimBody.teamComponent ? victimBody.teamComponent.teamIndex : TeamIndex.None;
                victimIsBoss = victimBody.isBoss;
                victimIsChampion = victimBody.isChampion;
                victimIsElite = victimBody.isElite;
            }
            attackerBody = attacker ? attacker.GetComponent<CharacterBody>() : null;
            if (attackerBody)
            {
                attackerMaster = attackerBody.master;
                attackerTeamIndex = attackerBody.teamComponent ? attackerBody.teamComponent.teamIndex : TeamIndex.None;
            }
            else if (attacker)
            {
                attackerTeamIndex = TeamComponent.GetObjectTeam(attacker);
            }
            isFallDamage = (damageInfo.damageType.damageType & DamageType.FallDamage) != 0;
            dotType = damageInfo.dotIndex;
        }
    }

    public partial class DamageDealtMessage
    {
        public GameObject victim;
        public GameObject attacker;
        public float damage;
        public bool crit;
        public Vector3 position;
        public DamageColorIndex damageColorIndex;
        public DamageTypeCombo damageType;
    }

    public partial struct DamageTypeCombo
    {
        public DamageType damageType;
        public DamageTypeExtended damageTypeExtended;
        public DamageSource damageSource;

        public DamageTypeCombo(DamageType damageType, DamageTypeExtended damageTypeExtended, DamageSource damageSource)
        {
            this.damageType = damageType;
            this.damageTypeExtended = damageTypeExtended;
            this.damageSource = damageSource;
        }

        public static implicit operator DamageTypeCombo(DamageType t) => new DamageTypeCombo(t, DamageTypeExtended.Generic, DamageSource.NoneSpecified);
        public static implicit operator DamageTypeCombo(DamageTypeExtended t) => new DamageTypeCombo(DamageType.Generic, t, DamageSource.NoneSpecified);
        public static implicit operator DamageTypeCombo(DamageSource s) => new DamageTypeCombo(DamageType.Generic, DamageTypeExtended.Generic, s);
        public static explicit operator ulong(DamageTypeCombo c) => (ulong)c.damageType | ((ulong)c.damageTypeExtended << 32);

        public static DamageTypeCombo operator |(DamageTypeCombo a, DamageTypeCombo b)
        {
            var r = a;
            r.damageType |= b.damageType;
            r.damageTypeExtended |= b.damageTypeExtended;
            r.damageSource |= b.damageSource;
            return r;
        }
        public static DamageTypeCombo operator |(DamageTypeCombo a, DamageType b) { a.damageType |= b; return a; }
        public static DamageTypeCombo operator &(DamageTypeCombo a, DamageType b)
        {
            return new DamageTypeCombo(a.damageType & b, DamageTypeExtended.Generic, DamageSource.NoneSpecified);
        }
        public static DamageTypeCombo operator &(DamageTypeCombo a, DamageTypeCombo b)
        {
            return new DamageTypeCombo(a.damageType & b.damageType, a.damageTypeExtended & b.damageTypeExtended, a.damageSource & b.damageSource);
        }
        public static DamageTypeCombo operator ~(DamageTypeCombo a)
        {
            return new DamageTypeCombo(~a.damageType, ~a.damageTypeExtended, ~a.damageSource);
        }
        public static bool operator ==(DamageTypeCombo a, DamageTypeCombo b)
            => a.damageType == b.damageType && a.damageTypeExtended == b.damageTypeExtended && a.damageSource == b.damageSource;
        public static bool operator !=(DamageTypeCombo a, DamageTypeCombo b) => !(a == b);
        public override bool Equals(object obj) => obj is DamageTypeCombo c && c == this;
        public override int GetHashCode() => ((int)damageType * 397) ^ ((int)damageTypeExtended * 31) ^ (int)damageSource;
        public override string ToString() => $"{damageType}|{damageTypeExtended}|{damageSource}";
    }

    /// <summary>
    /// This stub holds only some of the game's damage flags, so its bit values need not match the
    /// game's.
    /// </summary>
    [System.Flags] public enum DamageType : uint
    {
        Generic = 0, NonLethal = 1u << 0, BypassArmor = 1u << 1, ResetCooldownsOnKill = 1u << 2, SlowOnHit = 1u << 3,
        IgniteOnHit = 1u << 4, Freeze2s = 1u << 5, ClayGoo = 1u << 6, BleedOnHit = 1u << 7, Silent = 1u << 8,
        WeakPointHit = 1u << 9, Shock5s = 1u << 10, BypassOneShotProtection = 1u << 11, VoidDeath = 1u << 12,
        AOE = 1u << 13, BypassBlock = 1u << 14, FallDamage = 1u << 15, OutOfBounds = 1u << 16, Stun1s = 1u << 17,
        DoT = 1u << 18
    }

    [System.Flags] public enum DamageTypeExtended : uint
    {
        Generic = 0, NoModification = 1u << 0
    }

    [System.Flags] public enum DamageSource : uint
    {
        NoneSpecified = 0, Primary = 1u << 0, Secondary = 1u << 1, Utility = 1u << 2, Special = 1u << 3,
        Equipment = 1u << 4, Hazard = 1u << 5
    }

    public enum DamageColorIndex : byte { Default = 0, Poison = 1, Bleed = 2, Heal = 3, Item = 4, WeakPoint = 5, DeathMark = 6, CritHeal = 7, Fragile = 8, Void = 9, Count = 10 }
    public enum AttackerFiltering { Default = 0, AlwaysHit = 1, NeverHitSelf = 2, AlwaysHitSelf = 3 }
    [System.Flags] public enum PhysForceFlags : uint { none = 0, resetVelocity = 1, ignoreGroundStick = 2, disableAirControlUntilCollision = 4, massIsOne = 8 }

    public interface IOnIncomingDamageServerReceiver { void OnIncomingDamageServer(DamageInfo damageInfo); }
    public interface IOnTakeDamageServerReceiver { void OnTakeDamageServer(DamageReport damageReport); }

    public partial struct ProcChainMask
    {
        public uint mask;
        public void AddProc(ProcType procType) { mask |= 1u << (int)procType; }
        public void RemoveProc(ProcType procType) { mask &= ~(1u << (int)procType); }
        public bool HasProc(ProcType procType) => (mask & (1u << (int)procType)) != 0;
        public override string ToString() => mask.ToString();
    }

    /// <summary>
    /// This stub holds only a few of the game's proc types, so Count and the bit a type maps to in
    /// ProcChainMask differ from the game's.
    /// </summary>
    public enum ProcType { Behemoth = 0, Missile = 1, ChainLightning = 2, Meatball = 3, BounceNearby = 4, Thorns = 5, HealOnHit = 6, Count = 7 }
}
