using R2API;
using R2API.ContentManagement;
using RoR2;
using RoR2.Skills;
using RoR2.UI;
using UnityEngine;

namespace KangMod
{
    /// <summary>
    /// The passive — the "He Who Remains" engine. Once per stage a lethal blow is undone:
    /// he keeps a little health, becomes briefly invincible and rewinds to where he stood
    /// seconds earlier.
    /// </summary>
    public static class Passive
    {
        /// <summary>Duration of the invincibility after a rewind.</summary>
        internal static float Invulnerability => KangBalance.Pick(1.5f, 1f);
        /// <summary>Returns at most this fraction of their health.</summary>
        internal static float RestoreCap => KangBalance.Pick(1f, 0.5f);
        internal static BuffDef rewoundBuff;

        public static void Setup(GameObject body)
        {
            // The buff reuses the first utility variant's icon, so the utility family needs at
            // least one variant.
            var sprite = body.GetComponent<SkillLocator>().utility.skillFamily.variants[0].skillDef.icon;

            body.AddComponent<HeWhoRemains>();
            rewoundBuff = ScriptableObject.CreateInstance<BuffDef>();
            rewoundBuff.name = "KangRewound";
            rewoundBuff.iconSprite = sprite;
            rewoundBuff.buffColor = new Color(0.4f, 0.85f, 1f);
            ContentAddition.AddBuffDef(rewoundBuff);

            // Runs on the server for every damage event; the checks below stop at the first one
            // that fails.
            GlobalEventManager.onServerDamageDealt += OnServerDamageDealt;
        }

        private static void OnServerDamageDealt(DamageReport report)
        {
            var victim = report.victim;
            // Only a blow that left the victim dead counts.
            if (!victim || victim.alive) return;
            if (!report.victimBody) return;
            if (!KangPassives.IsSelected(report.victimBody, "KangPassiveRemains")) return;
            if (!AltCouncil.CanSummon(report.victimBody)) return;

            var remains = report.victimBody.GetComponent<HeWhoRemains>();
            // TryUse spends the charge when it succeeds, so it runs after all other checks.
            if (!remains || !remains.TryUse(report.victimMaster)) return;

            // Restore the health recorded with the oldest position.
            float restoredHealth = 1f;
            var history = report.victimBody.GetComponent<TimeHistory>();
            // With no history, or no recorded entry, the restored health stays 1.
            if (history && history.TryGetOldest(out _, out float health)) restoredHealth = health;

            // Health becomes the recorded health, kept between 1 and the capped share of full
            // health, and the upper bound never falls below 1.
            victim.Networkhealth = Mathf.Clamp(restoredHealth, 1f, Mathf.Max(1f, victim.fullHealth * RestoreCap));
            report.victimBody.AddTimedBuff(RoR2Content.Buffs.HiddenInvincibility, Invulnerability);
            // Lasts as long as the invincibility; its first appearance triggers the rewind in
            // HeWhoRemains.
            report.victimBody.AddTimedBuff(rewoundBuff, Invulnerability);
        }
    }

    /// <summary>The once-per-stage charge. Kept on the master rather than the body so a
    /// new body still lands on the same record.</summary>
    public class HeWhoRemainsCharge : MonoBehaviour
    {
        internal Stage usedOn;
        internal bool used;
    }

    /// <summary>
    /// On the frame the rewind buff is first applied, snaps the body back to the oldest
    /// recorded position.
    /// </summary>
    public class HeWhoRemains : MonoBehaviour
    {
        private bool used;
        private CharacterBody body;
        private TimeHistory history;
        private bool hadBuff;

        private void Awake()
        {
            body = GetComponent<CharacterBody>();
            history = GetComponent<TimeHistory>();
        }

        internal bool TryUse(CharacterMaster master)
        {
            if (!master)
            {
                if (used) return false; // no master to hang the record on: once per lifetime
                used = true;
                return true;
            }
            if (!master.TryGetComponent(out HeWhoRemainsCharge charge))
                charge = master.gameObject.AddComponent<HeWhoRemainsCharge>();
            // A charge spent on an earlier stage no longer matches Stage.instance, so each new
            // stage restores it.
            if (charge.used && charge.usedOn == Stage.instance) return false;

            charge.used = true;
            charge.usedOn = Stage.instance;
            return true;
        }

        private void FixedUpdate()
        {
            bool has = body.HasBuff(Passive.rewoundBuff);
            // Reacts only on the buff's first tick, and only where the body has authority, since
            // that side moves it.
            if (has && !hadBuff && body.hasEffectiveAuthority && history
                && history.TryGetOldest(out var pos, out _))
                TeleportHelper.TeleportBody(body, pos, false);
            // Updated every tick so a buff that is still present does not teleport the body again.
            hadBuff = has;
        }
    }
}
