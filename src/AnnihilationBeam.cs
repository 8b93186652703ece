/*
 * Drives a held beam skill: OnEnter spawns one beam visual per palm and fires a tick at once.
 * FixedUpdate fires further ticks at a rate scaled by attack speed until the key is released, and
 * Update moves and resizes the visuals every frame. Only the authority fires BulletAttacks. Other
 * clients run a local spherecast each tick, so their ramp, and with it the beam width and
 * material, follows roughly the same target. Tick, Ramp and UpdateBeams share ramp, victim and
 * lastHitAge, and OnExit destroys the spawned beams.
 */
using EntityStates;
using R2API;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.UI;

namespace KangMod;

/// <summary>
/// Held twin-gauntlet beam. Each tick fires a bullet; consecutive hits on the
/// same target build ramp (up to 10), adding 12% damage per stack. At full
/// ramp the beams widen to a pulsing triple width, switch to the tinted
/// material and apply the Conquered damage type.
/// </summary>
public class AnnihilationBeam : BaseSkillState
{
    static readonly string[] Palms = { "MuzzleLeft", "MuzzleRight" };
    private readonly GameObject[] beams = new GameObject[2];
    private readonly Transform[] palms = new Transform[2];
    private readonly Transform[] ends = new Transform[2];
    private readonly LineRenderer[] lines = new LineRenderer[2];
    private float baseWidth = 1f;
    /// <summary>
    /// Static, so it is shared by every instance: it is tinted from the first beam's material on
    /// first use and reused after that.
    /// </summary>
    static Material hot;
    private Material cold;
    /// <summary>
    /// stopwatch carries leftover time between ticks, and lastHitAge is the fixedAge of the last
    /// valid hit, which the reset grace in Ramp measures from.
    /// </summary>
    private float stopwatch, lastHitAge;
    private HealthComponent victim;
    private int ramp;                      // 0..10

    public override void OnEnter()
    {
        base.OnEnter();
        PlayAnimation("Gesture, Additive", "HoldGauntletsUp", "FireGauntlet.playbackRate", 2f);
        KangSfx.Play(KangBeam.SoundLoop, gameObject, attackSpeedStat);
        GetComponent<KangSeq>()?.Play("BeamBrace");
        for (int i = 0; i < Palms.Length; i++)
        {
            palms[i] = FindModelChild(Palms[i]);
            if (KangVfx.MuzzleFlash)
                EffectManager.SimpleMuzzleFlash(KangVfx.MuzzleFlash, gameObject, Palms[i], false);
            if (!KangVfx.BeamLine) continue;
            beams[i] = Object.Instantiate(KangVfx.BeamLine,
                palms[i] ? palms[i].position : transform.position, Quaternion.identity);
            ChildLocator cl = beams[i].GetComponent<ChildLocator>();
            ends[i] = cl ? cl.FindChild("LaserEnd") : null;
            lines[i] = beams[i].GetComponentInChildren<LineRenderer>();
        }
        if (lines[0])
        {
            baseWidth = lines[0].widthMultiplier;
            cold = lines[0].sharedMaterial;
            // Because hot is static, the tint runs once and later entries reuse it even if their
            // cold material differs.
            hot = hot ? hot : KangVfx.TintMaterial(cold, KangVfx.Cyan, Color.white);
        }
        // Fires the first tick immediately, so even a short press deals damage before the first
        // FixedUpdate.
        Tick();
        UpdateBeams();
    }

    public override void FixedUpdate()
    {
        base.FixedUpdate();
        characterBody.SetAimTimer(2f);
        stopwatch += GetDeltaTime();
        float rate = KangBeam.TickRate * characterBody.attackSpeed;
        // Catches up every tick owed this step: with TickRate 5 and attack speed 2 the interval is
        // 0.1s, so 0.25s of accumulated time fires two ticks and carries 0.05s.
        while (stopwatch >= 1f / rate)
        {
            stopwatch -= 1f / rate;
            Tick();
        }
        // Also ends the state when the activating slot no longer holds this skill, for example
        // when a skill override replaces it while the beam is held.
        if (isAuthority && (!IsKeyDownAuthority() || activatorSkillSlot.skillDef != KangBeam.def))
            outer.SetNextStateToMain();
    }

    private void Tick()
    {
        Ray aim = GetAimRay();
        // Non-authority clients deal no damage and only mirror the ramp, so their beam visuals
        // grow on roughly the same target.
        if (!isAuthority)
        {
            Cast(aim, out HurtBox c);
            Ramp(c);
            return;
        }
        bool landed = false;
        new BulletAttack
        {
            owner = gameObject, weapon = gameObject,
            origin = aim.origin, aimVector = aim.direction,
            maxDistance = KangBeam.Range, radius = KangBeam.Radius, smartCollision = true,
            damage = characterBody.damage * KangBeam.DamageCoefficient, procCoefficient = KangBeam.ProcCoefficient, force = KangBeam.Force,
            isCrit = RollCrit(), damageType = DamageSource.Primary,
            falloffModel = BulletAttack.FalloffModel.None,
            hitEffectPrefab = KangVfx.Impact, HitEffectNormal = false,
            hitCallback = (BulletAttack b, ref BulletAttack.BulletHit hit) =>
            {
                // Only the bullet's first hit updates the ramp and scales the damage, so the
                // multiplier is applied once per bullet.
                if (!landed)
                {
                    landed = true;
                    Ramp(hit.entityObject ? hit.hitHurtBox : null);
                    // With a step of 0.12 and ramp 5, damage is multiplied by 1.6; at ramp 10 it
                    // is multiplied by 2.2.
                    b.damage *= 1f + KangBeam.RampPerTick * ramp;  // "more damage"
                    if (ramp >= KangBeam.MaxRamp)                  // full ramp
                        DamageAPI.AddModdedDamageType(b, AltVolley.ConqueredDamage);
                }
                return BulletAttack.defaultHitCallback(b, ref hit);
            },
        }.Fire();
        // A tick that hits nothing still passes through Ramp, so the grace timer can reset the
        // ramp after a long miss.
        if (!landed) Ramp(null);
    }

    private void Ramp(HurtBox hb)
    {
        HealthComponent h = hb ? hb.healthComponent : null;
        if (h && h.alive && FriendlyFireManager.ShouldDirectHitProceed(h, GetTeam()))
        {
            // With AirRamp, Dominion doubles the charge per tick.
            int gain = KangBeam.AirRamp && characterBody.HasBuff(KangForms.Dominion) ? 2 : 1;
            // A different target resets the ramp to 0 and becomes the new victim, so the first hit
            // on it counts as zero stacks. With a gain of 2 the ramp runs 0, 2, 4, 6, 8, 10 over
            // six hits on the same target.
            ramp = ReferenceEquals(h, victim) ? Mathf.Min(ramp + gain, KangBeam.MaxRamp) : 0;
            victim = h;
            lastHitAge = fixedAge;
        }
        else if (fixedAge - lastHitAge > KangBeam.RampGrace) // grace so brief misses don't reset it
        {
            ramp = 0;
            victim = null;
        }
    }

    private Vector3 Cast(Ray aim, out HurtBox hb)
    {
        hb = null;
        if (!Util.CharacterSpherecast(gameObject, aim, KangBeam.Radius, out RaycastHit hit, KangBeam.Range,
                LayerIndex.CommonMasks.bullet, QueryTriggerInteraction.UseGlobal))
            return aim.GetPoint(KangBeam.Range);
        hb = hit.collider ? hit.collider.GetComponent<HurtBox>() : null;
        return hit.point;
    }

    public override void Update()
    {
        base.Update();
        UpdateBeams();
    }

    private void UpdateBeams()
    {
        Vector3 end = Cast(GetAimRay(), out _);
        bool fullRamp = ramp >= KangBeam.MaxRamp;
        // Below full ramp the width grows linearly, for example to 1.5 times the base at ramp 5.
        // At full ramp it is 3 times the base, pulsing by 15% either way on a sine of age.
        float w = baseWidth * (fullRamp ? 3f * (1f + 0.15f * Mathf.Sin(age * 40f))
            : 1f + ramp / 10f);
        for (int i = 0; i < beams.Length; i++)
        {
            if (!beams[i]) continue;
            beams[i].transform.position = palms[i] ? palms[i].position : transform.position;
            if (ends[i]) ends[i].position = end;
            if (!lines[i]) continue;
            lines[i].widthMultiplier = w;
            if (hot && cold) lines[i].sharedMaterial = fullRamp ? hot : cold;
        }
    }

    public override void OnExit()
    {
        KangSfx.Play(KangBeam.SoundStop, gameObject, 1f);
        foreach (GameObject beam in beams)
            if (beam) Destroy(beam);
        // Skips the crossfade when the state machine itself is being destroyed.
        if (!outer.destroying)
            PlayCrossfade("Gesture, Additive", "BufferEmpty", 0.2f);
        base.OnExit();
    }

    public override InterruptPriority GetMinimumInterruptPriority()
    {
        return InterruptPriority.Skill;
    }
}
