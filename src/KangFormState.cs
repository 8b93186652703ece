/*
 * Two entity states, one per form, that the form machine swaps between; the subclasses differ only
 * in Remains. OnEnter points the Body machine's main state at the form's walking type and sets the
 * jump count. It adds the overlay and, on a real change of form, plays the swap effects, fires
 * Burst or arms a dive, and pushes the motor. FixedUpdate lands a pending dive, keeps Dominion in
 * step with being airborne on the server, runs TrySwap and pulls stray walking states back. Update
 * only raises ctl.wantSwap, which TrySwap consumes; OnExit undoes the Remains skills and buffs,
 * Dominion and the overlay.
 */
using System;
using EntityStates;
using KinematicCharacterController;
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using Input = UnityEngine.Input;

namespace KangMod
{
    public abstract class KangFormState : BaseState
    {
        private KangFormController ctl;
        private EntityStateMachine bodyMachine;
        private Type walk;
        /// <summary>
        /// Created on every entry and removed in OnExit, so each form keeps its overlay only while
        /// it is the current state.
        /// </summary>
        private TemporaryOverlayInstance overlay;
        /// <summary>
        /// Armed by a Remains swap begun in mid-air; FixedUpdate clears it on the first grounded
        /// tick and fires the Burst that OnEnter held back.
        /// </summary>
        private bool dive;
        /// <summary>
        /// Foot height when the dive was armed; the landing foot height is subtracted from it to
        /// get the fall.
        /// </summary>
        private float diveFromY;

        protected abstract bool Remains { get; }

        public override void OnEnter()
        {
            base.OnEnter();
            // May be absent; every use below checks it first, and without it neither the Remains
            // skill change nor the swap key does anything.
            ctl = GetComponent<KangFormController>();
            // The swap button takes no flat cooldown reduction.
            var swap = KangForms.SwapSkill(characterBody);
            if (swap)
                swap.flatCooldownReduction = 0;

            bodyMachine = EntityStateMachine.FindByCustomName(gameObject, "Body");
            // Setting mainStateType makes SetNextStateToMain on the Body machine return to this
            // form's walking state, which the correction at the end of FixedUpdate relies on.
            walk = Remains ? typeof(RemainsMain) : KangForms.ConquerorMain;
            if (bodyMachine)
                bodyMachine.mainStateType = new SerializableEntityStateType(walk);

            // Remains: two jumps, the later one a blink (RemainsMain). Conqueror: a single jump.
            const int RemainsJumps = 2;
            const int ConquerorJumps = 1;

            characterBody.baseJumpCount = Remains ? RemainsJumps : ConquerorJumps;
            // The new base jump count only takes effect once stats are recalculated.
            characterBody.MarkAllStatsDirty();

            if (Remains)
            {
                // Skill changes are made by the authority and the buff is added on the server;
                // OnExit removes both under the same checks.
                if (base.isAuthority && skillLocator && ctl)
                    ctl.EnterRemains(skillLocator);

                if (NetworkServer.active)
                {
                    characterBody.AddBuff(KangForms.RemainsBuff);
                }
            }

            Transform m = GetModelTransform();
            CharacterModel cm = m ? m.GetComponent<CharacterModel>() : null;

            const int remainsOrder = 1;

            // now encodes the form as 1 for Remains and 0 for Conqueror; ctl.shown keeps the last
            // value across form states.
            int now = Remains ? remainsOrder : 0;
            // Effects play only on a real change: with shown 0 (Conqueror), entering Remains gives
            // now 1 and swapping true, while re-entering the same form or a negative shown gives
            // false.
            bool swapping = ctl && ctl.shown >= 0 && ctl.shown != now;
            if (ctl)
                ctl.shown = now;
            overlay = KangVfx.AddOverlay(cm, Remains ? KangForms.RemainsOverlay : KangForms.ConquerorOverlay, 0f, true);

            if (swapping)
            {
                KangVfx.SpawnAfterimage(cm, null, 1, 0.5f);
                if (KangVfx.SmallExplosion)
                    EffectManager.SpawnEffect(KangVfx.SmallExplosion, new EffectData { origin = characterBody.corePosition }, transmit: false);
                KangSfx.Play(Remains ? "Play_imp_overlord_teleport_start" : "Play_lunar_golem_attack2_shieldActivate", gameObject);
                if (!Remains)
                    // Into the Conqueror: the heavy sinking tone — the weight the new form steps down with.
                    KangSfx.Play("Play_boss_spawn_rumble", gameObject, 1f);
                this.PlayAnimation("Gesture, Additive", "FireWall");
                GetComponent<KangSeq>()?.Play(Remains ? "SwapRemains" : "SwapConqueror", 1f);

                // A Remains swap in mid-air defers Burst to the landing and drives him down; every
                // other swap bursts at once.
                bool midair = characterMotor && !characterMotor.isGrounded;
                if (Remains && midair)
                {
                    dive = true; // the drop happens below; the blast lands with it
                    diveFromY = characterBody.footPosition.y;
                }
                else
                {
                    Burst();
                }
                if (GameFeel.SwapCue)
                    GameFeel.Kick(characterBody, Remains ? 0.6f : 1.2f);

                // Motor changes are made by the authority only; the effects above play on each
                // instance that runs this state.
                if (isAuthority && characterMotor)
                {
                    Vector3 v = characterMotor.velocity;
                    if (!Remains)
                    {
                        // Into the Conqueror: a hop off the ground.
                        const float ungroundTime = 0.1f;
                        // ForceUnground keeps the motor from snapping back to the ground for 0.1
                        // s, so the launch speed set next isn't cancelled by ground contact.
                        characterMotor.Motor.ForceUnground(ungroundTime);
                        characterMotor.velocity = new Vector3(v.x, KangForms.LaunchSpeed, v.z);
                    }
                    else if (midair)
                    {
                        // The Remains dive, cut short by grounding.
                        characterMotor.velocity = Vector3.down * KangForms.DiveSpeed;
                    }
                }
            }
        }

        // A form's punctuation blast: the Conqueror's pushes and damages, the Remains' slows the enemies around him.
        private void Burst()
        {
            // Called once per swap, either from OnEnter or from FixedUpdate on landing; effects
            // spawn locally with transmit false, while damage goes through the authority and the
            // slow through the server.
            Vector3 c = characterBody.corePosition;
            if (!Remains)
            {
                if (KangVfx.BigExplosion)
                    EffectManager.SpawnEffect(KangVfx.BigExplosion, new EffectData { origin = c, scale = 1f }, transmit: false);
                if (GameFeel.SwapCue && KangVfx.Shockwave)
                    EffectManager.SpawnEffect(KangVfx.Shockwave, new EffectData { origin = characterBody.footPosition, scale = KangForms.ConquerorBurstRadius }, transmit: false);
                if (isAuthority)
                    new BlastAttack
                    {
                        attacker = gameObject,
                        inflictor = gameObject,
                        teamIndex = GetTeam(),
                        position = c,
                        radius = KangForms.ConquerorBurstRadius,
                        baseDamage = damageStat * KangForms.ConquerorBurstDamage,
                        procCoefficient = 1f,
                        crit = RollCrit(),
                        baseForce = KangForms.ConquerorBurstForce,
                        bonusForce = Vector3.up * 400f,
                        damageType = DamageSource.Special,
                        falloffModel = BlastAttack.FalloffModel.None,
                        attackerFiltering = AttackerFiltering.NeverHitSelf
                    }.Fire();
            }
            else
            {
                // The ring shows at his feet; the slow reaches the enemies around his body.
                Vector3 at = characterBody.footPosition;
                float radius = KangForms.RemainsSlowRadius;
                if (KangVfx.Shockwave)
                    EffectManager.SpawnEffect(KangVfx.Shockwave, new EffectData { origin = at, scale = radius }, transmit: false);

                if (NetworkServer.active)
                {
                    // Each enemy returned gets Slow80 for RemainsSlowTime.
                    var hits = AltPuppet.FindEnemies(characterBody, c, Vector3.forward, radius, 180f);
                    foreach (var hit in hits)
                    {
                        var b = hit.healthComponent.body;
                        b.AddTimedBuff(RoR2Content.Buffs.Slow80, KangForms.RemainsSlowTime);
                    }
                }
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Checked each tick until grounded; Burst runs on every instance, but only the
            // authority fires the extra blast.
            if (dive)
            {
                if (characterMotor && characterMotor.isGrounded)
                {
                    dive = false;
                    Burst();
                    // A drop of more than 5 m lands with a heavier kick and a blast of its own.
                    float drop = diveFromY - characterBody.footPosition.y;
                    if (GameFeel.SwapCue && drop > KangForms.DiveMinFall)
                        GameFeel.Kick(characterBody, 1.6f);
                    if (isAuthority && drop > KangForms.DiveMinFall)
                        new BlastAttack
                        {
                            attacker = gameObject,
                            inflictor = gameObject,
                            teamIndex = GetTeam(),
                            position = characterBody.footPosition,
                            radius = 12f,
                            baseDamage = damageStat * KangForms.DiveDamage,
                            procCoefficient = 1f,
                            crit = RollCrit(),
                            baseForce = 800f,
                            damageType = DamageSource.Special,
                            falloffModel = BlastAttack.FalloffModel.None,
                            attackerFiltering = AttackerFiltering.NeverHitSelf
                        }.Fire();
                }
            }

            // The Conqueror holds Dominion while airborne.
            bool onGround = characterMotor && characterMotor.isGrounded;
            if (!Remains && NetworkServer.active && characterMotor)
            {
                bool air = !onGround;
                // The buff changes only when being airborne and holding Dominion disagree, so this
                // code holds at most one stack and doesn't re-add it each tick.
                if (air != characterBody.HasBuff(KangForms.Dominion))
                {
                    if (air)
                        characterBody.AddBuff(KangForms.Dominion);
                    else
                        characterBody.RemoveBuff(KangForms.Dominion);
                }
            }

            // Swaps run here in FixedUpdate from the flag Update set.
            if (isAuthority && ctl)
                TrySwap();

            // Only the authority corrects the Body machine, and never over a state already queued.
            if (!isAuthority || !bodyMachine || bodyMachine.HasPendingState()) return;
            // States outside the three walking types, such as a stun or a skill state, are left as
            // they are.
            var st = bodyMachine.state.GetType();
            // A walking state other than this form's own is pulled back to this form's walking.
            if (st != walk && (st == typeof(GenericCharacterMain) || st == typeof(RemainsMain) || st == KangForms.ConquerorMain))
                bodyMachine.SetNextStateToMain();
        }

        public override void Update()
        {
            base.Update();

            // GetKeyDown is true only in the frame of the press and FixedUpdate may not run that
            // frame, so the press is stored in ctl.wantSwap for the next tick.
            if (isAuthority && ctl && characterBody.isPlayerControlled && Input.GetKeyDown(KangForms.SwapKey))
            {
                // A UI holding the keyboard keeps the key press to itself.
                if (LocalUserManager.GetFirstLocalUser()?.isUIFocused != true)
                    ctl.wantSwap = true;
            }
        }

        // A requested swap goes through once, if he is alive, not stunned, shocked or frozen, and the swap skill has a stock.
        private void TrySwap()
        {
            // The flag is cleared before the checks, so a request refused by any of them is
            // dropped, not retried.
            if (!ctl.wantSwap)
                return;
            ctl.wantSwap = false;
            var est = bodyMachine ? bodyMachine.state : null;
            if (!healthComponent || !healthComponent.alive || est is StunState || est is ShockState || est is FrozenState)
                return;
            var sw = KangForms.SwapSkill(characterBody);
            if (!sw || sw.stock <= 0 || outer.HasPendingState()) return;
            // The stock is spent before the next state is queued; outer is this form's own
            // machine, so the other form replaces this one and its OnEnter sees ctl.shown differ.
            sw.DeductStock(1);
            outer.SetNextState(Remains ? (EntityState)new ConquerorForm() : new RemainsForm());
        }

        public override void OnExit()
        {
            // Undone with the same split as OnEnter: skills by the authority, buffs on the server;
            // the Foreseen and Convergence timed buffs are cleared as the Remains end.
            if (Remains)
            {
                if (base.isAuthority && skillLocator && ctl)
                    ctl.ExitRemains(skillLocator);
                if (NetworkServer.active && characterBody)
                {
                    characterBody.RemoveBuff(KangForms.RemainsBuff);
                }
                if (NetworkServer.active && characterBody && Foreknowledge.Foreseen)
                    characterBody.ClearTimedBuffs(Foreknowledge.Foreseen);
                if (NetworkServer.active && characterBody && Convergence.Buff)
                    characterBody.ClearTimedBuffs(Convergence.Buff);
            }
            // Dominion is removed on leaving either form, so a swap in mid-air doesn't carry it
            // into the Remains, whose FixedUpdate never touches it.
            if (NetworkServer.active && characterBody && characterBody.HasBuff(KangForms.Dominion))
                characterBody.RemoveBuff(KangForms.Dominion);
            KangVfx.RemoveOverlay(overlay);
            base.OnExit();
        }
    }

    public class ConquerorForm : KangFormState
    {
        protected override bool Remains => false;
    }

    public class RemainsForm : KangFormState
    {
        protected override bool Remains => true;
    }
}
