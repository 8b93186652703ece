// Stand-in for the host (the game, its loader and modding library): not the real library.
// Written from the mod's calls; members enter as the mod uses them.
// Skill slots on a body: stock, recharge, overrides and execution.

using System;
using System.Collections.Generic;
using EntityStates;
using RoR2.Skills;
using UnityEngine;

namespace RoR2
{
    public partial class GenericSkill : MonoBehaviour
    {
        public enum SkillOverridePriority { Default, Loadout, Upgrade, Network, Contextual, Replacement }

        private struct SkillOverride
        {
            public object source;
            public SkillDef skillDef;
            public SkillOverridePriority priority;
        }

        public string skillName;
        private SkillFamily _skillFamily;
        public bool hideInCharacterSelect;
        public bool hideInLoadoutSelect;
        public string loadoutTitleToken;

        private SkillDef _baseSkill;
        private SkillFamily baseFamily;
        private bool baseSet;
        private SkillDef _skillDef;
        private List<SkillOverride> skillOverrides = new List<SkillOverride>();
        private int baseStock;
        private float baseRechargeStopwatch;

        public int stock;
        public float rechargeStopwatch;
        public float flatCooldownReduction;
        public int bonusStockFromBody;

        public CharacterBody characterBody { get; private set; }
        public EntityStateMachine stateMachine { get; private set; }
        public SkillDef.BaseSkillInstanceData skillInstanceData { get; private set; }

        public event Action<GenericSkill> onSkillChanged;

        public SkillFamily skillFamily => _skillFamily;

        // The loadout's skill: set, or the family's default variant.
        public SkillDef baseSkill
        {
            get
            {
                if (!baseSet && !ReferenceEquals(baseFamily, _skillFamily))
                {
                    baseFamily = _skillFamily;
                    _baseSkill = _skillFamily ? _skillFamily.defaultSkillDef : null;
                }
                return _baseSkill;
            }
        }

        // The skill in use: the highest-priority override, else the base skill.
        public SkillDef skillDef
        {
            get
            {
                // With no override the base skill is in use (the family may have been set since).
                if ((skillOverrides == null || skillOverrides.Count == 0) && !ReferenceEquals(_skillDef, baseSkill))
                {
                    _skillDef = null;
                    if (baseSkill) AssignSkill(baseSkill);
                }
                return _skillDef;
            }
        }

        public int maxStock
        {
            get
            {
                SkillDef def = skillDef;
                return def ? Math.Max(0, def.GetMaxStock(this) + bonusStockFromBody) : 0;
            }
        }

        public float baseRechargeInterval
        {
            get
            {
                SkillDef def = skillDef;
                return def ? def.GetRechargeInterval(this) : 0f;
            }
        }

        public float finalRechargeInterval
        {
            get
            {
                float interval = baseRechargeInterval;
                return Mathf.Min(interval, Mathf.Max(0.5f, interval * CooldownScale - flatCooldownReduction));
            }
        }

        // Cooldown reduction from the body's stats.
        private float CooldownScale => characterBody ? characterBody.HostCooldownScale : 1f;

        public float cooldownRemaining => stock >= maxStock ? 0f : Mathf.Max(0f, finalRechargeInterval - rechargeStopwatch);

        private void Awake()
        {
            characterBody = GetComponent<CharacterBody>();
            skillOverrides = new List<SkillOverride>();
            _skillDef = null;
            skillInstanceData = null;
            stateMachine = null;
            if (baseSkill) AssignSkill(baseSkill);
        }

        private void FixedUpdate()
        {
            SkillDef def = skillDef;
            if (!def) return;
            float dt = Time.fixedDeltaTime;
            def.OnFixedUpdate(this, dt);
            bool holding = def.beginSkillCooldownOnSkillEnd && stateMachine && stateMachine.state != null
                && stateMachine.state.GetType() == def.activationState.stateType;
            // This stub does the hold check and the recharge here, so it happens even when a
            // skill's OnFixedUpdate override does not call base. The game does them in
            // SkillDef.OnFixedUpdate instead.
            if (!holding) RunRecharge(dt);
        }

        // Makes def the skill in use: unassigns the old one, finds its machine and fills its stock.
        private void AssignSkill(SkillDef def)
        {
            if (ReferenceEquals(_skillDef, def)) return;
            SkillDef old = _skillDef;
            if (old)
            {
                try { old.OnUnassigned(this); }
                catch (Exception e) { Debug.LogException(e); }
            }
            _skillDef = def;
            skillInstanceData = null;
            stateMachine = null;
            if (def)
            {
                stateMachine = EntityStateMachine.FindByCustomName(gameObject, def.activationStateMachineName);
                try { skillInstanceData = def.OnAssigned(this); }
                catch (Exception e) { Debug.LogException(e); }
            }
            if (def && ReferenceEquals(def, baseSkill) && old)
            {
                // Back to the base skill: its own stock and recharge, kept while it was overridden.
                stock = baseStock;
                rechargeStopwatch = baseRechargeStopwatch;
            }
            else if (def)
            {
                stock = def.fullRestockOnAssign || !old ? maxStock : Math.Min(stock, maxStock);
                rechargeStopwatch = 0f;
            }
            onSkillChanged?.Invoke(this);
        }

        private void UpdateCurrentSkill()
        {
            SkillDef want = baseSkill;
            SkillOverridePriority best = SkillOverridePriority.Default;
            bool any = false;
            foreach (SkillOverride o in skillOverrides)
            {
                if (any && o.priority < best) continue;
                want = o.skillDef;
                best = o.priority;
                any = true;
            }
            if (ReferenceEquals(want, _skillDef)) return;
            if (ReferenceEquals(_skillDef, baseSkill) && _skillDef)
            {
                baseStock = stock;
                baseRechargeStopwatch = rechargeStopwatch;
            }
            AssignSkill(want);
        }

        public void SetBaseSkill(SkillDef newBaseSkill)
        {
            bool onBase = skillDef == null || ReferenceEquals(_skillDef, baseSkill);
            _baseSkill = newBaseSkill;
            baseSet = true;
            if (onBase)
            {
                _skillDef = null;
                if (newBaseSkill) AssignSkill(newBaseSkill);
                else onSkillChanged?.Invoke(this);
                UpdateCurrentSkill();
            }
            else
            {
                baseStock = newBaseSkill ? newBaseSkill.GetMaxStock(this) : 0;
                baseRechargeStopwatch = 0f;
            }
        }

        public void SetSkillOverride(object source, SkillDef skillDef, SkillOverridePriority priority)
        {
            if (!skillDef) return;
            if (skillOverrides == null) skillOverrides = new List<SkillOverride>();
            foreach (SkillOverride o in skillOverrides)
                if (o.source == source && ReferenceEquals(o.skillDef, skillDef) && o.priority == priority) return;
            if (_skillDef == null) { _ = this.skillDef; }
            skillOverrides.Add(new SkillOverride { source = source, skillDef = skillDef, priority = priority });
            UpdateCurrentSkill();
        }

        public void UnsetSkillOverride(object source, SkillDef skillDef, SkillOverridePriority priority)
        {
            if (skillOverrides == null) return;
            int i = skillOverrides.FindIndex(o => o.source == source && ReferenceEquals(o.skillDef, skillDef) && o.priority == priority);
            if (i < 0) return;
            skillOverrides.RemoveAt(i);
            UpdateCurrentSkill();
        }

        public int GetBaseStock() => ReferenceEquals(skillDef, baseSkill) ? stock : baseStock;

        // Credits dt of recharge to the base skill, whether or not it is the one in use.
        public void RechargeBaseSkill(float dt)
        {
            SkillDef b = baseSkill;
            if (!b) return;
            if (ReferenceEquals(skillDef, b)) { RunRecharge(dt); return; }
            int max = b.GetMaxStock(this) + bonusStockFromBody;
            if (baseStock >= max) { baseRechargeStopwatch = 0f; return; }
            float interval = Mathf.Min(b.baseRechargeInterval, Mathf.Max(0.5f, b.GetRechargeInterval(this) * CooldownScale - flatCooldownReduction));
            baseRechargeStopwatch += dt;
            while (baseRechargeStopwatch >= interval && baseStock < max)
            {
                baseRechargeStopwatch -= interval;
                baseStock = Math.Min(max, baseStock + b.GetRechargeStock(this));
            }
            if (baseStock >= max) baseRechargeStopwatch = 0f;
        }

        // Stock regains one recharge per finalRechargeInterval, up to maxStock.
        public void RunRecharge(float dt)
        {
            SkillDef def = skillDef;
            if (!def) return;
            int max = maxStock;
            if (stock >= max) { rechargeStopwatch = 0f; return; }
            float interval = finalRechargeInterval;
            rechargeStopwatch += dt;
            while (rechargeStopwatch >= interval && stock < max)
            {
                rechargeStopwatch -= interval;
                RestockSteppable();
            }
            if (stock >= max) rechargeStopwatch = 0f;
        }

        public void RestockSteppable()
        {
            SkillDef def = skillDef;
            int add = def ? def.GetRechargeStock(this) : 1;
            if (def && def.dontAllowPastMaxStocks) stock = Math.Min(maxStock, stock + add);
            else stock = Math.Max(stock, Math.Min(maxStock, stock + add));
        }

        public void AddOneStock()
        {
            stock++;
            if (stock >= maxStock) rechargeStopwatch = 0f;
        }

        public void DeductStock(int count) => stock = Math.Max(0, stock - count);

        public bool IsReady() => skillDef && skillDef.IsReady(this);

        public bool CanExecute() => skillDef && skillDef.CanExecute(this);

        public void OnExecute() => skillDef.OnExecute(this);

        public bool ExecuteIfReady()
        {
            if (!CanExecute()) return false;
            OnExecute();
            return true;
        }
    }

    public enum SkillSlot { None = -1, Primary, Secondary, Utility, Special }

    public partial class SkillLocator : MonoBehaviour
    {
        public GenericSkill primary;
        public GenericSkill secondary;
        public GenericSkill utility;
        public GenericSkill special;

        /// <summary>
        /// Each read calls GetComponents and returns a new array. The game fills a field once, so
        /// here writing an element of the returned array changes nothing that a later read sees.
        /// </summary>
        public GenericSkill[] allSkills => GetComponents<GenericSkill>();

        public SkillSlot FindSkillSlot(GenericSkill skill)
        {
            if (!skill) return SkillSlot.None;
            if (skill == primary) return SkillSlot.Primary;
            if (skill == secondary) return SkillSlot.Secondary;
            if (skill == utility) return SkillSlot.Utility;
            if (skill == special) return SkillSlot.Special;
            return SkillSlot.None;
        }

    }
}
