// Stand-in for the host (the game, its loader and modding library): not the real library.
// Written from the mod's calls; members enter as the mod uses them.
// HealthComponent: health, shield, barrier, healing and the server damage pipeline (TakeDamage) with death.

using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public partial class HealthComponent : NetworkBehaviour
    {
        public float health;
        public float shield;
        public float barrier;
        public bool godMode;
        public bool isInFrozenState;

        const float FrozenExecuteFraction = 0.3f;
        const float LowHealthFraction = 0.25f;
        const float OneShotProtectionFraction = 0.9f;
        const float ShieldRechargeDelay = 7f;

        readonly List<IOnIncomingDamageServerReceiver> incomingReceivers = new List<IOnIncomingDamageServerReceiver>();
        readonly List<IOnTakeDamageServerReceiver> takeDamageReceivers = new List<IOnTakeDamageServerReceiver>();
        float sinceLastHit = float.PositiveInfinity;
        bool deathHandled;

        CharacterBody _body;
        public CharacterBody body => _body ? _body : (_body = GetComponent<CharacterBody>());

        /// <summary>
        /// Unlike the game, where these setters are network-synced and mark the value dirty, they
        /// only assign the field here.
        /// </summary>
        public float Networkhealth { get => health; set => health = value; }
        public float Networkshield { get => shield; set => shield = value; }
        public float Networkbarrier { get => barrier; set => barrier = value; }

        public float fullHealth => body ? body.maxHealth : 100f;
        public float fullShield => body ? body.maxShield : 0f;
        public float fullBarrier => fullCombinedHealth;
        public float fullCombinedHealth => fullHealth + fullShield;
        public float combinedHealth => health + shield + barrier;
        public float combinedHealthFraction => fullCombinedHealth > 0f ? combinedHealth / fullCombinedHealth : 0f;
        public bool alive => health > 0f;
        public bool isHealthLow => fullCombinedHealth > 0f && (health + shield) / fullCombinedHealth < LowHealthFraction;

        void Awake()
        {
            // Receivers on the same object join at once, as in the game.
            foreach (Component c in GetComponents<Component>())
            {
                if (c is IOnIncomingDamageServerReceiver incoming) AddOnIncomingDamageServerReceiver(incoming);
                if (c is IOnTakeDamageServerReceiver take) AddOnTakeDamageServerReceiver(take);
            }
            if (body) body.RecalculateStats();
            HostFillToFull();
        }

        // A fresh body starts full (the body calls this after its first stat pass).
        internal bool hostFilled;

        internal void HostFillToFull()
        {
            hostFilled = true;
            health = fullHealth;
            shield = fullShield;
            deathHandled = false;
        }

        public void AddOnIncomingDamageServerReceiver(IOnIncomingDamageServerReceiver receiver)
        {
            if (receiver != null && !incomingReceivers.Contains(receiver)) incomingReceivers.Add(receiver);
        }
        public void RemoveOnIncomingDamageServerReceiver(IOnIncomingDamageServerReceiver receiver) => incomingReceivers.Remove(receiver);
        public void AddOnTakeDamageServerReceiver(IOnTakeDamageServerReceiver receiver)
        {
            if (receiver != null && !takeDamageReceivers.Contains(receiver)) takeDamageReceivers.Add(receiver);
        }
        public void RemoveOnTakeDamageServerReceiver(IOnTakeDamageServerReceiver receiver) => takeDamageReceivers.Remove(receiver);

        /// <summary>
        /// procChainMask and nonRegen are ignored here, and the amount is added to health as given.
        /// The game scales healing by the body's healing modifiers and raises heal events, which
        /// this stub does not.
        /// </summary>
        public float Heal(float amount, ProcChainMask procChainMask, bool nonRegen = true)
        {
            if (!alive || amount <= 0f) return 0f;
            float before = health;
            health = Mathf.Min(fullHealth, health + amount);
            return health - before;
        }

        public void AddBarrier(float value)
        {
            if (!alive || value <= 0f) return;
            barrier = Mathf.Min(fullBarrier, barrier + value);
        }

        void FixedUpdate()
        {
            float dt = Time.fixedDeltaTime;
            sinceLastHit += dt;
            if (!alive) return;
            if (barrier > 0f)
                barrier = Mathf.Max(0f, barrier - (body ? body.barrierDecayRate : fullBarrier / 30f) * dt);
            if (body && body.regen > 0f && health < fullHealth)
                health = Mathf.Min(fullHealth, health + body.regen * dt);
            if (sinceLastHit >= ShieldRechargeDelay && shield < fullShield)
                shield = Mathf.Min(fullShield, shield + fullShield * 0.5f * dt);
            if (health > fullHealth) health = fullHealth;
            if (shield > fullShield) shield = fullShield;
        }

        public void TakeDamage(DamageInfo damageInfo)
        {
            if (damageInfo == null || !NetworkServer.active || !alive || deathHandled) return;
            CharacterBody victimBody = body;

            if (godMode || (victimBody && RoR2Content.Buffs.HiddenInvincibility && victimBody.HasBuff(RoR2Content.Buffs.HiddenInvincibility)))
            {
                damageInfo.rejected = true;
                return;
            }
            foreach (IOnIncomingDamageServerReceiver r in incomingReceivers.ToArray())
            {
                if (r is Object o && !o) { incomingReceivers.Remove(r); continue; }
                r.OnIncomingDamageServer(damageInfo);
            }
            if (damageInfo.rejected) return;

            DamageType type = damageInfo.damageType.damageType;
            CharacterBody attackerBody = damageInfo.attacker ? damageInfo.attacker.GetComponent<CharacterBody>() : null;
            float damage = damageInfo.damage;
            if (damageInfo.crit) damage *= attackerBody ? attackerBody.critMultiplier : 2f;
            if ((type & DamageType.BypassArmor) == 0 && victimBody)
            {
                float armor = victimBody.armor;
                damage *= armor >= 0f ? 100f / (100f + armor) : 2f - 100f / (100f - armor);
            }
            if ((type & DamageType.FallDamage) != 0 && victimBody
                && (victimBody.bodyFlags & CharacterBody.BodyFlags.IgnoreFallDamage) != 0)
                damage = 0f;
            damage = Mathf.Max(0f, damage);

            // One-shot protection: a player never loses more than 90% of the full combined health (past barrier) to one hit.
            if (victimBody && victimBody.isPlayerControlled && (type & DamageType.BypassOneShotProtection) == 0)
                damage = Mathf.Min(damage, fullCombinedHealth * OneShotProtectionFraction + barrier);

            HostApplyForce(damageInfo);

            float combinedBefore = combinedHealth;
            float remaining = damage;
            if (barrier > 0f && remaining > 0f) { float t = Mathf.Min(barrier, remaining); barrier -= t; remaining -= t; }
            if (shield > 0f && remaining > 0f) { float t = Mathf.Min(shield, remaining); shield -= t; remaining -= t; }
            if (remaining > 0f) health -= remaining;
            if ((type & DamageType.NonLethal) != 0 && health < 1f) health = 1f;
            if (health < 0f) health = 0f;
            if (damage > 0f) sinceLastHit = 0f;

            var report = new DamageReport(damageInfo, this, damage, combinedBefore);
            foreach (IOnTakeDamageServerReceiver r in takeDamageReceivers.ToArray())
            {
                if (r is Object o && !o) { takeDamageReceivers.Remove(r); continue; }
                r.OnTakeDamageServer(report);
            }
            GlobalEventManager.HostServerDamageDealt(report);

            // A frozen enemy below 30% is executed, as in the game.
            if (alive && isInFrozenState && fullCombinedHealth > 0f
                && (health + shield) / fullCombinedHealth < FrozenExecuteFraction
                && !(victimBody && (victimBody.bodyFlags & CharacterBody.BodyFlags.ImmuneToExecutes) != 0))
            {
                health = 0f;
                shield = 0f;
                barrier = 0f;
            }
            if (!alive) HostDie(report);
        }

        void HostApplyForce(DamageInfo damageInfo)
        {
            if (damageInfo.force == Vector3.zero || (damageInfo.canRejectForce && damageInfo.rejected)) return;
            CharacterMotor motor = GetComponent<CharacterMotor>();
            if (motor)
            {
                motor.ApplyForce(damageInfo.force, false, false);
                return;
            }
            RigidbodyMotor rbMotor = GetComponent<RigidbodyMotor>();
            Rigidbody rb = rbMotor && rbMotor.rigid ? rbMotor.rigid : GetComponent<Rigidbody>();
            if (rb && !rb.isKinematic) rb.velocity += damageInfo.force / Mathf.Max(1f, rb.mass);
        }

        void HostDie(DamageReport report)
        {
            if (deathHandled) return;
            deathHandled = true;
            health = 0f;
            shield = 0f;
            barrier = 0f;
            GlobalEventManager.HostCharacterDeath(report);
            CharacterBody victimBody = body;
            CharacterMaster master = victimBody ? victimBody.master : null;
            if (master && victimBody) master.HostOnBodyDeath(victimBody);
            CharacterDeathBehavior death = GetComponent<CharacterDeathBehavior>();
            if (death) death.HostOnDeath();
            else Destroy(gameObject);
        }
    }
}
