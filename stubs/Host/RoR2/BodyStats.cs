// Stand-in for the host (the game, its loader and modding library): not the real library.
// Written from the mod's calls; members enter as the mod uses them.
// CharacterBody stats (base/level values, RecalculateStats with R2API's coefficients) and buffs (timed and counted).

using System;
using System.Collections.Generic;
using R2API;
using UnityEngine;

namespace RoR2
{
    public partial class CharacterBody
    {
        public float baseMaxHealth = 100f, levelMaxHealth = 30f;
        public float baseRegen = 1f, levelRegen = 0.2f;
        public float baseMaxShield, levelMaxShield;
        public float baseMoveSpeed = 7f, levelMoveSpeed;
        public float baseAcceleration = 80f;
        public float baseJumpPower = 15f, levelJumpPower;
        public float baseDamage = 12f, levelDamage = 2.4f;
        public float baseAttackSpeed = 1f, levelAttackSpeed;
        public float baseCrit = 1f, levelCrit;
        public float baseArmor, levelArmor;
        public int baseJumpCount = 1;
        public float sprintingSpeedMultiplier = 1.45f;
        public bool autoCalculateLevelStats = true;

        public float level { get; set; } = 1f;
        public float maxHealth { get; private set; }
        public float regen { get; private set; }
        public float maxShield { get; private set; }
        public float moveSpeed { get; private set; }
        public float acceleration { get; private set; }
        public float jumpPower { get; private set; }
        public int maxJumpCount { get; private set; }
        public float damage { get; private set; }
        public float attackSpeed { get; private set; }
        public float crit { get; private set; }
        public float armor { get; private set; }
        public float critMultiplier { get; private set; } = 2f;
        public float cursePenalty { get; private set; } = 1f;
        public float maxBarrier => healthComponent ? healthComponent.fullCombinedHealth : maxHealth + maxShield;
        public float barrierDecayRate => maxBarrier / 30f;

        // Cooldown speed from the stat hooks (1 = normal); the skill slots scale their recharge by it.
        public float HostCooldownScale { get; private set; } = 1f;

        bool statsDirty = true;

        public void MarkAllStatsDirty() { statsDirty = true; }

        // Level growth as the game does for auto-calculated bodies: 30% of the base per level (20% for regen).
        public void PerformAutoCalculateLevelStats()
        {
            levelMaxHealth = Mathf.Round(baseMaxHealth * 0.3f);
            levelMaxShield = Mathf.Round(baseMaxShield * 0.3f);
            levelRegen = baseRegen * 0.2f;
            levelMoveSpeed = 0f;
            levelJumpPower = 0f;
            levelDamage = baseDamage * 0.2f;
            levelAttackSpeed = 0f;
            levelCrit = 0f;
            levelArmor = 0f;
        }

        public void RecalculateStats()
        {
            statsDirty = false;
            float lv = Mathf.Max(0f, level - 1f);
            float oldMaxHealth = maxHealth, oldMaxShield = maxShield;

            // Of R2API's hook arguments, only baseCurseAdd, the move speed, damage and attack
            // speed coefficients, and allSkills.cooldownReductionMultAdd are read. Additions such
            // as baseHealthAdd, healthMultAdd, regenMultAdd, armorAdd, critAdd or
            // critDamageMultAdd change nothing here, unlike the game with R2API, where they all
            // enter the stats. Inventory items are not counted either, so crit, armor, regen and
            // jump count keep their base and level values, and critMultiplier stays 2.
            RecalculateStatsAPI.StatHookEventArgs args = RecalculateStatsAPI.HostCollect(this);

            cursePenalty = 1f + Mathf.Max(0f, args.baseCurseAdd);
            maxHealth = Mathf.Max(1f, (baseMaxHealth + levelMaxHealth * lv) / cursePenalty);
            maxShield = Mathf.Max(0f, baseMaxShield + levelMaxShield * lv);
            regen = baseRegen + levelRegen * lv;

            // Only Slow80 and Slow60 slow the body here, adding 0.8 and 0.6 to the divisor. With
            // both, a base speed of 7 becomes 7 / 2.4 ≈ 2.9. The game's own stat pass counts
            // further slowing buffs as well.
            float slow = 0f;
            if (HasBuff(RoR2Content.Buffs.Slow80)) slow += 0.8f;
            if (HasBuff(RoR2Content.Buffs.Slow60)) slow += 0.6f;
            float speed = (baseMoveSpeed + levelMoveSpeed * lv) * Mathf.Max(0f, 1f + args.moveSpeedMultAdd) / (1f + slow);
            if (isSprinting) speed *= sprintingSpeedMultiplier;
            moveSpeed = speed * args.moveSpeedTotalMult;
            acceleration = baseAcceleration;
            jumpPower = baseJumpPower + levelJumpPower * lv;
            maxJumpCount = baseJumpCount;

            damage = (baseDamage + levelDamage * lv) * Mathf.Max(0f, 1f + args.damageMultAdd) * args.damageTotalMult;
            attackSpeed = (baseAttackSpeed + levelAttackSpeed * lv) * Mathf.Max(0.1f, 1f + args.attackSpeedMultAdd) * args.attackSpeedTotalMult;
            crit = baseCrit + levelCrit * lv;
            armor = baseArmor + levelArmor * lv;
            critMultiplier = 2f;
            HostCooldownScale = 1f / Mathf.Max(0.1f, 1f + args.allSkills.cooldownReductionMultAdd);

            // Health follows a change of the maximum: a raised maximum adds the difference, a lowered one clamps.
            HealthComponent hc = healthComponent;
            if (hc && hc.alive && oldMaxHealth > 0f)
            {
                if (maxHealth > oldMaxHealth) hc.Networkhealth = hc.health + (maxHealth - oldMaxHealth);
                if (maxShield > oldMaxShield) hc.Networkshield = hc.shield + (maxShield - oldMaxShield);
                if (hc.health > maxHealth) hc.Networkhealth = maxHealth;
                if (hc.shield > maxShield) hc.Networkshield = maxShield;
            }
        }

        // ---- Buffs ----

        class TimedBuff
        {
            public BuffIndex buffIndex;
            public float timer;
        }

        int[] buffs = Array.Empty<int>();
        readonly List<TimedBuff> timedBuffs = new List<TimedBuff>();

        public static event Action<CharacterBody, BuffDef> onBuffFirstStackGained;
        public static event Action<CharacterBody, BuffDef> onBuffFinalStackLost;

        public int GetBuffCount(BuffIndex buffIndex)
        {
            int i = (int)buffIndex;
            return i >= 0 && i < buffs.Length ? buffs[i] : 0;
        }
        public int GetBuffCount(BuffDef buffDef) => buffDef ? GetBuffCount(buffDef.buffIndex) : 0;
        public bool HasBuff(BuffIndex buffIndex) => GetBuffCount(buffIndex) > 0;
        public bool HasBuff(BuffDef buffDef) => GetBuffCount(buffDef) > 0;

        public void AddBuff(BuffIndex buffIndex)
        {
            BuffDef def = BuffCatalog.GetBuffDef(buffIndex);
            if (!def) return;
            int count = GetBuffCount(buffIndex);
            if (!def.canStack && count > 0) return;
            SetBuffCount(buffIndex, count + 1);
        }
        public void AddBuff(BuffDef buffDef) { if (buffDef) AddBuff(buffDef.buffIndex); }

        public void RemoveBuff(BuffIndex buffIndex)
        {
            int count = GetBuffCount(buffIndex);
            if (count > 0) SetBuffCount(buffIndex, count - 1);
        }
        public void RemoveBuff(BuffDef buffDef) { if (buffDef) RemoveBuff(buffDef.buffIndex); }

        public void SetBuffCount(BuffIndex buffIndex, int newCount)
        {
            BuffDef def = BuffCatalog.GetBuffDef(buffIndex);
            if (!def) return;
            int i = (int)buffIndex;
            if (i >= buffs.Length) Array.Resize(ref buffs, Math.Max(BuffCatalog.buffCount, i + 1));
            if (!def.canStack) newCount = Math.Min(newCount, 1);
            newCount = Math.Max(0, newCount);
            int old = buffs[i];
            if (old == newCount) return;
            buffs[i] = newCount;
            statsDirty = true;
            if (old == 0 && newCount > 0) onBuffFirstStackGained?.Invoke(this, def);
            if (old > 0 && newCount == 0)
            {
                onBuffFinalStackLost?.Invoke(this, def);
            }
        }

        public void AddTimedBuff(BuffDef buffDef, float duration)
        {
            if (!buffDef || duration <= 0f) return;
            BuffIndex index = buffDef.buffIndex;
            if (!buffDef.canStack)
            {
                TimedBuff existing = timedBuffs.Find(t => t.buffIndex == index);
                if (existing != null)
                {
                    existing.timer = Mathf.Max(existing.timer, duration);
                    if (!HasBuff(index)) AddBuff(index);
                    return;
                }
                timedBuffs.Add(new TimedBuff { buffIndex = index, timer = duration });
                if (!HasBuff(index)) AddBuff(index);
                return;
            }
            timedBuffs.Add(new TimedBuff { buffIndex = index, timer = duration });
            AddBuff(index);
        }

        // At the cap, the stack with the least time left is refreshed instead of a new one added.
        public void AddTimedBuff(BuffDef buffDef, float duration, int maxStacks)
        {
            if (!buffDef || duration <= 0f) return;
            if (GetBuffCount(buffDef) < maxStacks || !buffDef.canStack)
            {
                AddTimedBuff(buffDef, duration);
                return;
            }
            TimedBuff oldest = null;
            foreach (TimedBuff t in timedBuffs)
                if (t.buffIndex == buffDef.buffIndex && (oldest == null || t.timer < oldest.timer)) oldest = t;
            if (oldest != null) oldest.timer = duration;
        }

        public void AddTimedBuff(BuffIndex buffIndex, float duration) => AddTimedBuff(BuffCatalog.GetBuffDef(buffIndex), duration);

        public void RemoveOldestTimedBuff(BuffDef buffDef)
        {
            if (!buffDef) return;
            TimedBuff oldest = null;
            foreach (TimedBuff t in timedBuffs)
                if (t.buffIndex == buffDef.buffIndex && (oldest == null || t.timer < oldest.timer)) oldest = t;
            if (oldest == null) return;
            timedBuffs.Remove(oldest);
            RemoveBuff(buffDef.buffIndex);
        }

        public void ClearTimedBuffs(BuffIndex buffIndex)
        {
            for (int i = timedBuffs.Count - 1; i >= 0; i--)
            {
                if (timedBuffs[i].buffIndex != buffIndex) continue;
                timedBuffs.RemoveAt(i);
                RemoveBuff(buffIndex);
            }
        }
        public void ClearTimedBuffs(BuffDef buffDef) { if (buffDef) ClearTimedBuffs(buffDef.buffIndex); }

        // Drops the timers only (counts are left to the caller).
        internal void HostClearTimedBuffs(BuffIndex buffIndex) => timedBuffs.RemoveAll(t => t.buffIndex == buffIndex);

        void HostTickTimedBuffs(float dt)
        {
            for (int i = timedBuffs.Count - 1; i >= 0; i--)
            {
                if (i >= timedBuffs.Count) continue;
                TimedBuff t = timedBuffs[i];
                t.timer -= dt;
                if (t.timer > 0f) continue;
                timedBuffs.Remove(t);
                BuffDef def = BuffCatalog.GetBuffDef(t.buffIndex);
                // A stackable buff loses one stack per timer; a single buff ends when its one timer ends.
                if (def && def.canStack) RemoveBuff(t.buffIndex);
                else SetBuffCount(t.buffIndex, 0);
            }
        }

        int HostEliteBuffCount()
        {
            int n = 0;
            for (int i = 0; i < buffs.Length; i++)
            {
                if (buffs[i] <= 0) continue;
                BuffDef def = BuffCatalog.GetBuffDef((BuffIndex)i);
                if (def && def.HostIsElite) n++;
            }
            return n;
        }
    }

    public partial class BuffDef
    {
        // Elite buffs mark their bearer as elite (content helper sets it for elite buffs).
        public bool HostIsElite;
    }
}
