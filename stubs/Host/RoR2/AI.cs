// Stand-in for the host (the game, its loader and modding library): not the real library.
// Written from the mod's calls: the master-side AI that picks a skill driver and drives the body's input.

using System.Collections.Generic;
using RoR2.Skills;
using UnityEngine;

namespace RoR2.CharacterAI
{
    public partial class BaseAI : MonoBehaviour
    {
        public partial class Target
        {
            public GameObject gameObject;
            public CharacterBody characterBody;
            public HealthComponent healthComponent;
            public bool hasLoS;

            public void Set(CharacterBody body)
            {
                characterBody = body;
                gameObject = body ? body.gameObject : null;
                healthComponent = body ? body.healthComponent : null;
            }
        }

        // The world layer (11): the ground plane and level geometry.
        const int HostWorldMask = 1 << HostHitGeometry.WorldLayer;

        static readonly Dictionary<CharacterBody, float> lastDamaged = new Dictionary<CharacterBody, float>();
        static bool damageHooked;

        public Target currentEnemy = new Target();
        public Target leader = new Target();
        public Target customTarget = new Target();
        public bool fullVision;
        /// <summary>
        /// This flag is never read in this stub: targets always come from other teams, whatever its
        /// value. In RoR2 it decides whether the AI turns on an ally that damaged it.
        /// </summary>
        public bool neverRetaliateFriendlies;
        public float enemySearchRange = 150f;
        public AISkillDriver[] skillDrivers = new AISkillDriver[0];
        public AISkillDriver selectedSkilldriver;

        public CharacterMaster master => GetComponent<CharacterMaster>();
        public CharacterBody body { get { var m = master; return m ? m.GetBody() : null; } }
        public InputBankTest bodyInputBank { get { var b = body; return b ? b.inputBank : null; } }

        AISkillDriver lastDriver;
        float driverTimer;
        float strafeSign = 1f;
        float strafeTimer;
        bool tapState;

        void Awake()
        {
            currentEnemy = new Target();
            leader = new Target();
            customTarget = new Target();
            if (damageHooked) return;
            damageHooked = true;
            GlobalEventManager.onServerDamageDealt += report =>
            {
                if (report != null && report.victimBody) lastDamaged[report.victimBody] = Time.fixedTime;
            };
        }

        public void SetBaseAIEnabled(bool newEnabled)
        {
            enabled = newEnabled;
            selectedSkilldriver = null;
            driverTimer = 0f;
        }

        void FixedUpdate()
        {
            var b = body;
            var input = b ? b.inputBank : null;
            if (!b || !input || !b.healthComponent || !b.healthComponent.alive) return;
            skillDrivers = GetComponents<AISkillDriver>();
            UpdateTargets(b);

            driverTimer -= Time.fixedDeltaTime;
            if (driverTimer <= 0f || !selectedSkilldriver || !selectedSkilldriver.enabled)
            {
                selectedSkilldriver = null;
                foreach (var driver in skillDrivers)
                {
                    if (!driver || !driver.enabled || !Qualifies(driver, b)) continue;
                    selectedSkilldriver = driver;
                    break;
                }
                if (selectedSkilldriver)
                {
                    if (selectedSkilldriver != lastDriver) selectedSkilldriver.HostTimesSelected++;
                    lastDriver = selectedSkilldriver;
                    driverTimer = selectedSkilldriver.driverUpdateTimerOverride >= 0f ? selectedSkilldriver.driverUpdateTimerOverride : 0f;
                }
            }
            Drive(b, input, selectedSkilldriver);
        }

        void UpdateTargets(CharacterBody self)
        {
            var owner = master && master.minionOwnership ? master.minionOwnership.ownerMaster : null;
            leader.Set(owner ? owner.GetBody() : null);

            var enemy = currentEnemy.characterBody;
            if (!enemy || !enemy.healthComponent || !enemy.healthComponent.alive) enemy = null;
            // Re-pick the nearest living enemy each tick.
            CharacterBody best = null;
            float bestSqr = fullVision ? float.PositiveInfinity : enemySearchRange * enemySearchRange;
            var selfTeam = self.teamComponent ? self.teamComponent.teamIndex : master.teamIndex;
            foreach (var other in CharacterBody.readOnlyInstancesList)
            {
                if (!other || other == self || !other.healthComponent || !other.healthComponent.alive) continue;
                var team = other.teamComponent ? other.teamComponent.teamIndex : TeamIndex.None;
                if (team == selfTeam || team == TeamIndex.None || team == TeamIndex.Neutral) continue;
                float sqr = (other.corePosition - self.corePosition).sqrMagnitude;
                if (sqr < bestSqr) { bestSqr = sqr; best = other; }
            }
            currentEnemy.Set(best);
            currentEnemy.hasLoS = best && HasLoS(self, best);
        }

        static bool HasLoS(CharacterBody self, CharacterBody target)
        {
            var from = self.inputBank ? self.inputBank.aimOrigin : self.corePosition;
            return !Physics.Linecast(from, target.corePosition, HostWorldMask);
        }

        Target MoveTarget(AISkillDriver driver)
        {
            switch (driver.moveTargetType)
            {
                case AISkillDriver.TargetType.CurrentLeader: return leader;
                case AISkillDriver.TargetType.Custom: return customTarget;
                case AISkillDriver.TargetType.NearestFriendlyInSkillRange: return NearestFriendly(driver);
                default: return currentEnemy;
            }
        }

        Target NearestFriendly(AISkillDriver driver)
        {
            var self = body;
            var t = new Target();
            if (!self) return t;
            var team = self.teamComponent ? self.teamComponent.teamIndex : master.teamIndex;
            float best = driver.maxDistance * driver.maxDistance;
            foreach (var other in CharacterBody.readOnlyInstancesList)
            {
                if (!other || other == self || !other.teamComponent || other.teamComponent.teamIndex != team) continue;
                float sqr = (other.corePosition - self.corePosition).sqrMagnitude;
                if (sqr <= best) { best = sqr; t.Set(other); }
            }
            return t;
        }

        static GenericSkill SkillOf(CharacterBody b, SkillSlot slot)
        {
            var locator = b.skillLocator;
            if (!locator) return null;
            switch (slot)
            {
                case SkillSlot.Primary: return locator.primary;
                case SkillSlot.Secondary: return locator.secondary;
                case SkillSlot.Utility: return locator.utility;
                case SkillSlot.Special: return locator.special;
                default: return null;
            }
        }

        static float Fraction(HealthComponent hc) => hc && hc.fullHealth > 0f ? hc.health / hc.fullHealth : 0f;

        bool Qualifies(AISkillDriver driver, CharacterBody self)
        {
            if (driver.noRepeat && driver == lastDriver) return false;
            if (driver.maxTimesSelected >= 0 && driver.HostTimesSelected >= driver.maxTimesSelected) return false;
            if (driver.skillSlot != SkillSlot.None)
            {
                var skill = SkillOf(self, driver.skillSlot);
                if (!skill) return false;
                if (driver.requiredSkill && skill.skillDef != driver.requiredSkill) return false;
                if (driver.requireSkillReady && (!skill.skillDef || !skill.skillDef.IsReady(skill))) return false;
            }
            float userHealth = Fraction(self.healthComponent);
            if (userHealth < driver.minUserHealthFraction || userHealth > driver.maxUserHealthFraction) return false;
            if (!float.IsPositiveInfinity(driver.maxUserTimeSinceDamaged))
            {
                if (!lastDamaged.TryGetValue(self, out var at) || Time.fixedTime - at > driver.maxUserTimeSinceDamaged) return false;
            }
            var target = MoveTarget(driver);
            if (!target.characterBody) return false;
            float distance = Vector3.Distance(self.corePosition, target.characterBody.corePosition);
            if (distance < driver.minDistance || distance > driver.maxDistance) return false;
            float targetHealth = Fraction(target.healthComponent);
            if (targetHealth < driver.minTargetHealthFraction || targetHealth > driver.maxTargetHealthFraction) return false;
            if (driver.selectionRequiresTargetLoS && !HasLoS(self, target.characterBody)) return false;
            if (driver.selectionRequiresOnGround && (!self.characterMotor || !self.characterMotor.isGrounded)) return false;
            return true;
        }

        void Drive(CharacterBody self, InputBankTest input, AISkillDriver driver)
        {
            var move = Vector3.zero;
            bool sprint = false;
            bool press = false;
            if (driver)
            {
                var target = MoveTarget(driver);
                var targetBody = target.characterBody;
                var toTarget = targetBody ? targetBody.corePosition - self.corePosition : Vector3.zero;
                // Movement here is a straight line over flat ground toward the target, with no
                // path. RoR2's BaseAI routes its body along the navigation node graph, so walls
                // and gaps that the game's AI walks around will block this one.
                var flat = new Vector3(toTarget.x, 0f, toTarget.z);
                var dir = flat.sqrMagnitude > 1e-4f ? flat.normalized : Vector3.zero;
                switch (driver.movementType)
                {
                    case AISkillDriver.MovementType.ChaseMoveTarget:
                        move = flat.magnitude > 1.5f ? dir : Vector3.zero;
                        break;
                    case AISkillDriver.MovementType.StrafeMovetarget:
                        strafeTimer -= Time.fixedDeltaTime;
                        if (strafeTimer <= 0f) { strafeTimer = Random.Range(1f, 3f); strafeSign = -strafeSign; }
                        move = Vector3.Cross(Vector3.up, dir) * strafeSign;
                        break;
                    case AISkillDriver.MovementType.FleeMoveTarget:
                        move = -dir;
                        break;
                }
                sprint = driver.shouldSprint && move != Vector3.zero;

                Vector3? aimAt = null;
                switch (driver.aimType)
                {
                    case AISkillDriver.AimType.AtMoveTarget: if (targetBody) aimAt = targetBody.corePosition; break;
                    case AISkillDriver.AimType.AtCurrentEnemy: if (currentEnemy.characterBody) aimAt = currentEnemy.characterBody.corePosition; break;
                    case AISkillDriver.AimType.AtCurrentLeader: if (leader.characterBody) aimAt = leader.characterBody.corePosition; break;
                    case AISkillDriver.AimType.MoveDirection: if (move != Vector3.zero) input.aimDirection = move; break;
                }
                if (aimAt.HasValue)
                {
                    var aim = aimAt.Value - input.aimOrigin;
                    // Aim snaps onto the target within a single tick here. RoR2's BaseAI turns its
                    // aim toward the target over time, limited by its aim damping and maximum aim
                    // speed settings.
                    if (aim.sqrMagnitude > 1e-6f) input.aimDirection = aim.normalized;
                }

                press = driver.skillSlot != SkillSlot.None && driver.buttonPressType != AISkillDriver.ButtonPressType.Abstain;
                if (press && driver.activationRequiresTargetLoS && !(targetBody && HasLoS(self, targetBody))) press = false;
                if (press && driver.activationRequiresAimConfirmation)
                {
                    var enemy = currentEnemy.characterBody;
                    var want = enemy ? enemy.corePosition - input.aimOrigin : Vector3.zero;
                    press = enemy && Vector3.Angle(input.aimDirection, want) < 10f;
                }
                if (press && driver.buttonPressType == AISkillDriver.ButtonPressType.TapContinuous)
                {
                    tapState = !tapState;
                    press = tapState;
                }
            }
            input.moveVector = move;
            input.sprint.PushState(sprint);
            // Jump is always released, so a body driven by this stub never jumps. RoR2's AI
            // presses jump when its path calls for it.
            input.jump.PushState(false);
            var slot = driver ? driver.skillSlot : SkillSlot.None;
            input.skill1.PushState(press && slot == SkillSlot.Primary);
            input.skill2.PushState(press && slot == SkillSlot.Secondary);
            input.skill3.PushState(press && slot == SkillSlot.Utility);
            input.skill4.PushState(press && slot == SkillSlot.Special);
        }
    }

    public partial class AISkillDriver : MonoBehaviour
    {
        public enum MovementType { Stop, ChaseMoveTarget, StrafeMovetarget, FleeMoveTarget }
        public enum TargetType { CurrentEnemy, NearestFriendlyInSkillRange, CurrentLeader, Custom }
        public enum AimType { None, AtMoveTarget, AtCurrentEnemy, AtCurrentLeader, MoveDirection }
        public enum ButtonPressType { Hold, Abstain, TapContinuous }

        public string customName;
        public SkillSlot skillSlot = SkillSlot.None;
        public SkillDef requiredSkill;
        public bool requireSkillReady;
        public TargetType moveTargetType;
        public MovementType movementType;
        public AimType aimType = AimType.AtMoveTarget;
        public ButtonPressType buttonPressType;
        public float minDistance;
        public float maxDistance = float.PositiveInfinity;
        public float minUserHealthFraction = float.NegativeInfinity;
        public float maxUserHealthFraction = float.PositiveInfinity;
        public float minTargetHealthFraction = float.NegativeInfinity;
        public float maxTargetHealthFraction = float.PositiveInfinity;
        public float maxUserTimeSinceDamaged = float.PositiveInfinity;
        public bool selectionRequiresTargetLoS;
        public bool selectionRequiresOnGround;
        public bool activationRequiresTargetLoS;
        public bool activationRequiresAimConfirmation;
        public bool noRepeat;
        public bool shouldSprint;
        public float driverUpdateTimerOverride = -1f;
        public int maxTimesSelected = -1;
        internal int HostTimesSelected;
    }
}

namespace RoR2.Navigation
{
    public partial class MapNodeGroup : UnityEngine.MonoBehaviour { public enum GraphType { Ground, Air, Rail } }
    [System.Flags] public enum NodeFlags { None = 0, NoCharacterSpawn = 1, NoChestSpawn = 2, TeleporterOK = 4, NoCeiling = 8, NoShrineSpawn = 16 }
}
