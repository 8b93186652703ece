// Stand-in for the host (the game, its loader and modding library): not the real library.
// Written from the mod's calls; members enter as the mod uses them.
// What projectiles do on impact or over time: explode, stick, hit one target, pull, home.

using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

namespace RoR2.Projectile
{
    // A blast of the projectile's damage around it (Detonate), then the projectile is gone.
    public partial class ProjectileExplosion : MonoBehaviour
    {
        public partial struct TimedDebuffInfo
        {
            public BuffDef debuff;
            public float duration;
        }

        public float blastRadius;
        public float blastDamageCoefficient = 1f;
        public float blastProcCoefficient = 1f;
        public AttackerFiltering blastAttackerFiltering;
        public BlastAttack.FalloffModel falloffModel = BlastAttack.FalloffModel.Linear;
        public Vector3 bonusBlastForce;
        public GameObject explosionEffect;
        public bool fireChildren;
        public int childrenCount;
        public bool applyDot;
        public List<TimedDebuffInfo> timedDebuffs = new List<TimedDebuffInfo>();

        bool detonated;

        public void Detonate()
        {
            if (detonated) return;
            detonated = true;
            ProjectileController controller = GetComponent<ProjectileController>();
            ProjectileDamage damage = GetComponent<ProjectileDamage>();
            Vector3 at = transform.position;
            if (explosionEffect)
                EffectManager.SpawnEffect(explosionEffect, new EffectData { origin = at, scale = blastRadius }, true);
            if (blastRadius > 0f)
            {
                BlastAttack.Result result = new BlastAttack
                {
                    attacker = controller ? controller.owner : null,
                    inflictor = gameObject,
                    teamIndex = controller ? controller.teamFilter.teamIndex : TeamIndex.None,
                    position = at,
                    radius = blastRadius,
                    baseDamage = damage ? damage.damage * blastDamageCoefficient : 0f,
                    baseForce = damage ? damage.force : 0f,
                    bonusForce = bonusBlastForce,
                    crit = damage && damage.crit,
                    damageType = damage ? damage.damageType : default,
                    damageColorIndex = damage ? damage.damageColorIndex : default,
                    procCoefficient = (controller ? controller.procCoefficient : 1f) * blastProcCoefficient,
                    procChainMask = controller ? controller.procChainMask : default,
                    falloffModel = falloffModel,
                    attackerFiltering = blastAttackerFiltering,
                }.Fire();
                if (timedDebuffs != null)
                {
                    foreach (BlastAttack.HitPoint hp in result.hitPoints)
                    {
                        CharacterBody body = hp.hurtBox && hp.hurtBox.healthComponent ? hp.hurtBox.healthComponent.body : null;
                        if (!body) continue;
                        foreach (TimedDebuffInfo debuff in timedDebuffs)
                            if (debuff.debuff) body.AddTimedBuff(debuff.debuff, debuff.duration);
                    }
                }
            }
            Destroy(gameObject);
        }
    }

    // Explodes when its lifetime runs out, or on impact: at once on an enemy (destroyOnEnemy) or
    // the world (destroyOnWorld), else, with timerAfterImpact, lifetimeAfterImpact after the first
    // impact (a world touch counts as an impact when impactOnWorld). With timerAfterImpact, a
    // projectile that has landed no longer explodes on `lifetime`.
    public partial class ProjectileImpactExplosion : ProjectileExplosion, IHostProjectileImpact
    {
        public GameObject impactEffect;
        public GameObject expiredEffect;
        public string explosionSoundString;
        public float lifetime;
        public float lifetimeAfterImpact;
        public bool timerAfterImpact;
        public bool destroyOnEnemy = true;
        public bool destroyOnWorld;
        public bool impactOnWorld = true;

        float stopwatch;
        float stopwatchAfterImpact;
        bool hasImpact;

        void FixedUpdate()
        {
            float dt = Time.fixedDeltaTime;
            stopwatch += dt;
            if (hasImpact && timerAfterImpact)
            {
                stopwatchAfterImpact += dt;
                if (stopwatchAfterImpact >= lifetimeAfterImpact) Detonate();
                return;
            }
            if (lifetime > 0f && stopwatch >= lifetime)
            {
                if (expiredEffect)
                    EffectManager.SpawnEffect(expiredEffect, new EffectData { origin = transform.position }, true);
                Detonate();
            }
        }

        void IHostProjectileImpact.HostOnImpact(HostProjectileImpact impact)
        {
            bool enemy = impact.hurtBox;
            if (!enemy && !impactOnWorld) return;
            if (!hasImpact && impactEffect)
                EffectManager.SimpleImpactEffect(impactEffect, impact.point, impact.normal, true);
            hasImpact = true;
            if (enemy ? destroyOnEnemy : destroyOnWorld) Detonate();
        }
    }

    // Sticks to the first thing it touches (a body's hurt box, or the world) and stops; it follows
    // a body it stuck to, and comes off when that body is gone.
    public partial class ProjectileStickOnImpact : MonoBehaviour, IHostProjectileImpact
    {
        public bool ignoreCharacters;
        public bool ignoreWorld;
        public bool alignNormals = true;
        public string stickSoundString;
        public ParticleSystem[] stickParticleSystem = new ParticleSystem[0];
        public UnityEvent stickEvent = new UnityEvent();
        public UnityEvent detachEvent = new UnityEvent();

        Transform stuckTransform;
        Vector3 stuckOffset;
        HealthComponent stuckHealth;

        public bool stuck { get; private set; }
        public GameObject victim { get; private set; }

        void IHostProjectileImpact.HostOnImpact(HostProjectileImpact impact)
        {
            if (stuck) return;
            if (impact.hurtBox ? ignoreCharacters : ignoreWorld) return;
            stuck = true;
            transform.position = impact.point;
            if (alignNormals && impact.normal.sqrMagnitude > 0f) transform.rotation = Util.QuaternionSafeLookRotation(impact.normal);
            Rigidbody rb = GetComponent<Rigidbody>();
            if (rb)
            {
                rb.velocity = Vector3.zero;
                rb.angularVelocity = Vector3.zero;
                rb.isKinematic = true;
            }
            if (impact.hurtBox)
            {
                stuckHealth = impact.hurtBox.healthComponent;
                victim = stuckHealth ? stuckHealth.gameObject : impact.hurtBox.gameObject;
                stuckTransform = impact.hurtBox.transform;
                stuckOffset = transform.position - stuckTransform.position;
            }
            else
            {
                victim = impact.collider ? impact.collider.gameObject : null;
            }
            stickEvent?.Invoke();
        }

        void FixedUpdate()
        {
            if (!stuck || !stuckHealth) return;
            if (!stuckTransform || !stuckHealth.alive)
            {
                Detach();
                return;
            }
            transform.position = stuckTransform.position + stuckOffset;
        }

        void Detach()
        {
            stuck = false;
            victim = null;
            stuckTransform = null;
            stuckHealth = null;
            Rigidbody rb = GetComponent<Rigidbody>();
            if (rb) rb.isKinematic = false;
            detachEvent?.Invoke();
        }
    }

    // Deals the projectile's damage to the first enemy it touches, then is gone; the world ends it
    // when destroyOnWorld.
    public partial class ProjectileSingleTargetImpact : MonoBehaviour, IHostProjectileImpact
    {
        public GameObject impactEffect;
        public bool destroyOnWorld = true;

        bool done;

        void IHostProjectileImpact.HostOnImpact(HostProjectileImpact impact)
        {
            if (done) return;
            HealthComponent hc = impact.hurtBox ? impact.hurtBox.healthComponent : null;
            if (!hc && !destroyOnWorld) return;
            done = true;
            if (impactEffect) EffectManager.SimpleImpactEffect(impactEffect, impact.point, impact.normal, true);
            if (hc)
            {
                ProjectileController controller = GetComponent<ProjectileController>();
                ProjectileDamage damage = GetComponent<ProjectileDamage>();
                var info = new DamageInfo
                {
                    attacker = controller ? controller.owner : null,
                    inflictor = gameObject,
                    damage = damage ? damage.damage : 0f,
                    crit = damage && damage.crit,
                    force = transform.forward * (damage ? damage.force : 0f),
                    position = impact.point,
                    procChainMask = controller ? controller.procChainMask : default,
                    procCoefficient = controller ? controller.procCoefficient : 1f,
                    damageType = damage ? damage.damageType : default,
                    damageColorIndex = damage ? damage.damageColorIndex : default,
                };
                GlobalEventManager.HostStrike(info, hc);
            }
            Destroy(gameObject);
        }
    }

    // Pulls (negative forceMagnitude) or pushes bodies of other teams within radius: each fixed
    // step a body's velocity changes by forceMagnitude·falloff / mass along the line from the
    // centre, less damping × its velocity; falloff runs from 1 at the centre to
    // forceCoefficientAtEdge at the rim.
    public partial class RadialForce : MonoBehaviour
    {
        public float radius = 10f;
        public float forceMagnitude;
        public float damping;
        public float forceCoefficientAtEdge = 0.5f;

        void FixedUpdate()
        {
            TeamFilter filter = GetComponent<TeamFilter>();
            TeamIndex team = filter ? filter.teamIndex : TeamIndex.None;
            Vector3 center = transform.position;
            // The body this projectile is stuck to carries it, so a pull on that body is a pull on itself.
            ProjectileStickOnImpact stick = GetComponent<ProjectileStickOnImpact>();
            GameObject carrier = stick && stick.stuck ? stick.victim : null;
            foreach (HurtBox hb in HostHitGeometry.LiveHurtBoxes())
            {
                HealthComponent hc = hb.healthComponent;
                CharacterBody body = hc.body;
                if (!body || !FriendlyFireManager.ShouldSplashHitProceed(hc, team)) continue;
                if (carrier && hc.gameObject == carrier) continue;
                if (team != TeamIndex.None && hb.teamIndex == team) continue;
                Vector3 offset = body.corePosition - center;
                float distance = offset.magnitude;
                if (distance > radius || distance < 1e-4f) continue;
                CharacterMotor motor = body.characterMotor;
                if (!motor) continue;
                float falloff = Mathf.Lerp(1f, forceCoefficientAtEdge, distance / Mathf.Max(radius, 1e-4f));
                float mass = Mathf.Max(1f, motor.mass);
                Vector3 impulse = offset / distance * (forceMagnitude * falloff) - motor.velocity * (damping * mass);
                motor.ApplyForce(impulse, true);
            }
        }
    }

    // Turns the projectile toward its target at rotationSpeed degrees a second; its flight keeps
    // its speed along the new heading.
    public partial class ProjectileSteerTowardTarget : MonoBehaviour
    {
        public float rotationSpeed = 720f;

        void FixedUpdate()
        {
            ProjectileTargetComponent targeting = GetComponent<ProjectileTargetComponent>();
            Transform target = targeting ? targeting.target : null;
            if (!target) return;
            Vector3 to = target.position - transform.position;
            if (to.sqrMagnitude < 1e-6f) return;
            ProjectileSimple simple = GetComponent<ProjectileSimple>();
            float speed = simple ? simple.HostVelocity.magnitude : 0f;
            // Near the target the turn tightens, so a fast projectile does not circle a target
            // inside its turning circle.
            float rate = Mathf.Max(rotationSpeed, 2f * speed / to.magnitude * Mathf.Rad2Deg);
            transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(to), rate * Time.fixedDeltaTime);
            if (simple) simple.HostVelocity = transform.forward * speed;
        }
    }

    // Picks the nearest enemy in a cone ahead as the projectile's target while it has none.
    public partial class ProjectileDirectionalTargetFinder : MonoBehaviour
    {
        public float lookRange = 20f;
        public float lookCone = 30f;

        void FixedUpdate()
        {
            ProjectileTargetComponent targeting = GetComponent<ProjectileTargetComponent>();
            if (!targeting || targeting.target) return;
            ProjectileController controller = GetComponent<ProjectileController>();
            var search = new BullseyeSearch
            {
                searchOrigin = transform.position,
                searchDirection = transform.forward,
                maxDistanceFilter = lookRange,
                maxAngleFilter = lookCone,
                teamMaskFilter = TeamMask.GetEnemyTeams(controller ? controller.teamFilter.teamIndex : TeamIndex.None),
                sortMode = BullseyeSearch.SortMode.Angle,
            };
            search.RefreshCandidates();
            foreach (HurtBox hb in search.GetResults())
            {
                targeting.target = hb.transform;
                return;
            }
        }
    }

    // Parts of host projectiles the mod only removes from its clones.
    public partial class ProjectileOverlapAttack : MonoBehaviour { }
    public partial class ProjectileProximityBeamController : MonoBehaviour { }
}
