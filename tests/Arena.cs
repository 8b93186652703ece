using System.Collections.Generic;
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace KangMod.Tests
{
    /// <summary>
    /// A flat arena: Kang as the local player (his master's controller feeds his input bank from
    /// the keys), enemies placed as plain bodies of the monster team, and the frame loop.
    /// </summary>
    public static class Arena
    {
        static readonly List<GameObject> spawned = new List<GameObject>();

        /// <summary>
        /// Clears the arena and gives the local player a fresh Kang at the origin, facing +z. The
        /// first call starts a run the way the game does: the console hosts a lobby, the local
        /// user picks Kang, the pre-game controller launches (monster waves off).
        /// </summary>
        public static CharacterBody Kang()
        {
            Game.Start();
            Clear();
            if (!RoR2.Run.instance)
            {
                RoR2.Console.instance.FindConVar("director_combat_disable").SetString("1");
                RoR2.Console.instance.SubmitCmd(null, "transition_command \"gamemode ClassicRun; host 0;\"");
                LocalUserManager.GetFirstLocalUser().currentNetworkUser.SetSurvivorPreferenceClient(SurvivorCatalog.FindSurvivorDef("Kang"));
                PreGameController.instance.StartLaunch();
                HostLoop.RunFor(0.1f);
            }
            CharacterMaster master = PlayerCharacterMasterController.instances[0].master;
            GameObject old = master.GetBodyObject();
            if (old) Object.DestroyImmediate(old);
            int[] stacks = master.inventory.HostGetStacks();
            for (int i = 0; i < stacks.Length; i++)
                if (stacks[i] > 0) master.inventory.RemoveItemPermanent((ItemIndex)i, stacks[i]);
            CharacterBody body = master.SpawnBody(Vector3.zero, Quaternion.identity);
            HostLoop.RunFor(0.1f);
            return body;
        }

        /// <summary>Ends the run; the next Kang() launches a new one from the lobby.</summary>
        public static void EndRun()
        {
            Clear();
            if (RoR2.Run.instance) Object.Destroy(RoR2.Run.instance.gameObject);
            HostLoop.RunFor(0.05f);
        }

        /// <summary>An enemy body of the monster team, standing at position.</summary>
        public static CharacterBody Enemy(string bodyName, Vector3 position)
        {
            GameObject go = Object.Instantiate(BodyCatalog.FindBodyPrefab(bodyName), position, Quaternion.identity);
            go.GetComponent<TeamComponent>().teamIndex = TeamIndex.Monster;
            spawned.Add(go);
            // No armour, so damage reads as dealt.
            CharacterBody body = go.GetComponent<CharacterBody>();
            body.baseArmor = 0f;
            // A monster's 2 s arrival passes before the test begins.
            HostLoop.RunFor(2.05f);
            body.RecalculateStats();
            return body;
        }

        /// <summary>A monster with its master (AI off), standing at position.</summary>
        public static CharacterBody Monster(string masterName, Vector3 position, bool arrive = true)
        {
            GameObject go = Object.Instantiate(MasterCatalog.FindMasterPrefab(masterName));
            spawned.Add(go);
            CharacterMaster master = go.GetComponent<CharacterMaster>();
            master.teamIndex = TeamIndex.Monster;
            RoR2.CharacterAI.BaseAI ai = go.GetComponent<RoR2.CharacterAI.BaseAI>();
            if (ai) ai.enabled = false;
            CharacterBody body = master.SpawnBody(position, Quaternion.identity);
            spawned.Add(body.gameObject);
            if (arrive) HostLoop.RunFor(2.05f);
            return body;
        }

        /// <summary>Equips def in the slot (0 primary .. 3 special) and fills its stock.</summary>
        public static GenericSkill Equip(CharacterBody kang, int slot, string skillName)
        {
            GenericSkill skill = Slot(kang, slot);
            SkillDef def = System.Array.Find(skill.skillFamily.variants, v => v.skillDef.skillName == skillName).skillDef;
            skill.SetBaseSkill(def);
            skill.stock = skill.maxStock;
            return skill;
        }

        public static GenericSkill Slot(CharacterBody kang, int slot)
        {
            SkillLocator l = kang.skillLocator;
            return slot == 0 ? l.primary : slot == 1 ? l.secondary : slot == 2 ? l.utility : l.special;
        }

        static readonly KeyCode[] keys = { KeyCode.Mouse0, KeyCode.Mouse1, KeyCode.LeftShift, KeyCode.R };

        /// <summary>Aims Kang at the target's core.</summary>
        public static void Aim(CharacterBody kang, CharacterBody target)
            => Aim(kang, target.corePosition);

        public static void Aim(CharacterBody kang, Vector3 point)
        {
            PlayerCharacterMasterController.HostAim = (point - kang.inputBank.aimOrigin).normalized;
            HostLoop.RunFor(0.05f);
        }

        /// <summary>Holds the slot's key for the given seconds, then lets go.</summary>
        public static void Press(int slot, float hold = 0.05f)
        {
            Input.HostPress(keys[slot]);
            HostLoop.RunFor(hold);
            Input.HostRelease(keys[slot]);
        }

        /// <summary>Health the body has lost.</summary>
        public static float Lost(CharacterBody b) => b.healthComponent.fullHealth - b.healthComponent.health;

        /// <summary>A plain hit, as an attack would deal it.</summary>
        public static void Hit(CharacterBody victim, CharacterBody attacker, float damage, float proc = 1f, DamageType type = DamageType.Generic)
            => victim.healthComponent.TakeDamage(new DamageInfo
            {
                damage = damage, attacker = attacker ? attacker.gameObject : null, position = victim.corePosition,
                procCoefficient = proc, damageType = type,
            });

        public static void Run(float seconds) => HostLoop.RunFor(seconds);

        public static void RunUntil(System.Func<bool> done, float seconds) => HostLoop.RunUntil(done, seconds);

        public static void Clear()
        {
            foreach (KeyCode k in keys) Input.HostRelease(k);
            foreach (KeyCode k in new[] { KeyCode.W, KeyCode.A, KeyCode.S, KeyCode.D, KeyCode.Space }) Input.HostRelease(k);
            PlayerCharacterMasterController.HostAim = Vector3.zero;
            foreach (GameObject go in spawned) if (go) Object.Destroy(go);
            spawned.Clear();
            foreach (CharacterMaster m in new List<CharacterMaster>(CharacterMaster.readOnlyInstancesList))
                if (m && !m.GetComponent<PlayerCharacterMasterController>()) Object.Destroy(m.gameObject);
            foreach (CharacterBody b in new List<CharacterBody>(CharacterBody.readOnlyInstancesList))
                if (b && !b.isPlayerControlled) Object.Destroy(b.gameObject);
            HostLoop.RunFor(0.05f);
        }
    }
}
