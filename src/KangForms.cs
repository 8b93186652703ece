/*
 * Registers a second form for the body. Setup adds a networked entity state machine whose main
 * state is ConquerorForm, the two form buffs and their stat and overlay hooks. AddRows adds four
 * hidden skill rows holding the He Who Remains skills and a hidden swap row. KangFormController
 * lays the row skills over the primary, secondary, utility and special slots when that form is
 * entered and removes them when it is left. It saves each overridden skill's stock and recharge so
 * they resume after the next swap. AddRows and Setup reflect into private game fields and throw
 * MissingFieldException when those fields cannot be found.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using EntityStates;
using R2API;
using RoR2;
using RoR2.Skills;
using RoR2.UI;
using UnityEngine;

namespace KangMod;

/// <summary>
/// Conqueror / He Who Remains stance swap: a dedicated state machine, the
/// He Who Remains skill rows, the swap skill row, the form buffs and the
/// form overlays.
/// </summary>
public static class KangForms
{
    public const string MachineName = "KangForm";
    public const float SwapCooldown = 4;
    public const float LaunchSpeed = 28f;
    public const float DiveSpeed = 55f;
    public const float DominionDamage = 0.30f;
    public const float DiveDamage = 3f;          // x damage-charge at landing
    public const float DiveMinFall = 5f;                     // m before the slam has a slow to land
    public const float AirBlinkDistance = 7f;
    public const string SwapSkillName = "KangSwap";
    public const float ConquerorBurstRadius = 10f;
    public const float ConquerorBurstDamage = 2.5f;
    public const float ConquerorBurstForce = 1500f;
    public const float RemainsSlowRadius = 12f;
    public const float RemainsSlowTime = 2f;
    public const float RemainsMoveSpeed = 0.15f;
    public static BuffDef Dominion { get; private set; }
    public static KeyCode SwapKey = KeyCode.Mouse3;
    /// <summary>
    /// Mouse buttons are labelled by their one-based index, so Mouse3 gives "M4"; any other key
    /// uses its enum name.
    /// </summary>
    public static string KeyLabel => SwapKey >= KeyCode.Mouse0 && SwapKey <= KeyCode.Mouse6
        ? "M" + (SwapKey - KeyCode.Mouse0 + 1) : SwapKey.ToString();
    public static BuffDef RemainsBuff { get; private set; }

    internal static System.Type ConquerorMain;
    internal static Material RemainsOverlay, ConquerorOverlay, DominionOverlay;
    internal static readonly string[] RowNames =
        { "KangRemainsPrimary", "KangRemainsSecondary", "KangRemainsUtility", "KangRemainsSpecial" };
    internal static Color RemainsGlow = Color.white;
    private const float ConquerorOverlayStrength = 0.45f;
    /// <summary>
    /// Holds each body's active Dominion overlay so the buff-loss handler can remove the same
    /// instance it added.
    /// </summary>
    private static readonly Dictionary<CharacterBody, TemporaryOverlayInstance> dominionOverlays = new();
    private static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("KangForms");
    /// <summary>
    /// Private family field of GenericSkill, set by reflection so rows added at runtime carry the
    /// families built in AddRows.
    /// </summary>
    private static readonly FieldInfo familyField = typeof(GenericSkill)
        .GetField("_skillFamily", BindingFlags.Instance | BindingFlags.NonPublic);
    /// <summary>
    /// Private machine list of NetworkStateMachine; Setup appends the form machine to it so the
    /// network state machine also covers that machine.
    /// </summary>
    private static readonly FieldInfo networkedMachines = typeof(NetworkStateMachine)
        .GetField("stateMachines", BindingFlags.Instance | BindingFlags.NonPublic);

    /// <summary>True while the body carries the He Who Remains buff.</summary>
    public static bool IsRemains(CharacterBody b)
        => b && RemainsBuff && b.HasBuff(RemainsBuff);

    /// <summary>
    /// i indexes RowNames, 0 to 3 for primary through special. The result is null when the
    /// component is null or no slot has that name. It searches the whole GameObject, so the
    /// controller can pass itself.
    /// </summary>
    public static GenericSkill RemainsRow(UnityEngine.Component body, int i)
        => body ? Array.Find(body.GetComponents<GenericSkill>(), s => s.skillName == RowNames[i]) : null;

    /// <summary>The shared swap row's slot (KangForms.AddRows).</summary>
    public static GenericSkill SwapSkill(UnityEngine.Component body)
        => body ? Array.Find(body.GetComponents<GenericSkill>(), s => s.skillName == SwapSkillName) : null;

    /// <summary>Flags the body's form controller to swap forms.</summary>
    public static void RequestSwap(UnityEngine.Component body)
    {
        KangFormController c = body ? body.GetComponent<KangFormController>() : null;
        if (c) c.wantSwap = true;
    }

    /// <summary>Adds the four He Who Remains skill rows and the swap skill row to the body.</summary>
    public static void AddRows(GameObject body, params SkillDef[][] rows)
    {
        // Throws before any component is added. rows must hold at least four arrays, primary to
        // special in order, and each array becomes its row's family variants.
        if (familyField == null) throw new MissingFieldException("GenericSkill._skillFamily (game update?)");
        string[] rowTitles = { "He Who Remains: Primary", "He Who Remains: Secondary", "He Who Remains: Utility", "He Who Remains: Special" };
        for (int i = 0; i < 4; i++)
        {
            SkillFamily fam = ScriptableObject.CreateInstance<SkillFamily>();
            fam.name = RowNames[i] + "Family";
            fam.variants = Array.ConvertAll(rows[i], d => new SkillFamily.Variant
            {
                skillDef = d, viewableNode = new ViewablesCatalog.Node(d.skillNameToken, false)
            });
            ContentAddition.AddSkillFamily(fam);
            // Each row is hidden in character select but shown in the loadout, so the chosen skill
            // there becomes the row's baseSkill that the controller reads.
            GenericSkill gs = body.AddComponent<GenericSkill>();
            gs.skillName = RowNames[i];
            gs.loadoutTitleToken = "KANG_" + RowNames[i].ToUpperInvariant() + "_TITLE";
            LanguageAPI.Add(gs.loadoutTitleToken, rowTitles[i]);
            gs.hideInCharacterSelect = true;
            gs.hideInLoadoutSelect = false;
            familyField.SetValue(gs, fam);
        }
        // The swap skill's own activation state is Idle on the form machine.
        SkillDef swap = Kang.NewSkill(SwapSkillName, "KANG_SWAP", typeof(EntityStates.Idle), MachineName);
        swap.baseRechargeInterval = SwapCooldown;
        swap.isCombatSkill = false;
        swap.icon = KangIcons.Get("ChangeTheScript");
        LanguageAPI.Add("KANG_SWAP_NAME", "Change the Script");
        LanguageAPI.Add("KANG_SWAP_DESC",
            "Change form: <style=cIsDamage>Conqueror</style> or <style=cIsUtility>He Who Remains</style>, each with its own skills. " +
            "Arriving as Conqueror releases a <style=cIsDamage>250% damage</style> shockwave and " +
            "<style=cIsUtility>launches him skyward</style>, and while airborne he deals <style=cIsDamage>+30% damage</style>; " +
            "arriving as He Who Remains <style=cIsUtility>slows nearby enemies by 80%</style> for 2s (from the air he dives and, after a fall of " +
            $"{DiveMinFall:0}m or more, the slow lands with a <style=cIsDamage>300% damage</style> slam).");
        SkillFamily swapFamily = ScriptableObject.CreateInstance<SkillFamily>();
        swapFamily.name = "KangSwapFamily";
        swapFamily.variants = new[] { new SkillFamily.Variant { skillDef = swap,
            viewableNode = new ViewablesCatalog.Node(swap.skillNameToken, false) } };
        ContentAddition.AddSkillFamily(swapFamily);
        GenericSkill swapSlot = body.AddComponent<GenericSkill>();
        swapSlot.skillName = SwapSkillName;
        swapSlot.hideInCharacterSelect = true;
        swapSlot.hideInLoadoutSelect = true;
        familyField.SetValue(swapSlot, swapFamily);
        // Adds the swap HUD component to each HUD once, since it checks for an existing one first;
        // the handler never changes show.
        HUD.shouldHudDisplay += (HUD hud, ref bool show) =>
        {
            if (!hud.GetComponent<KangSwapHud>()) hud.gameObject.AddComponent<KangSwapHud>();
        };
    }

    /// <summary>
    /// Adds the form state machine, its controller, the form entity states,
    /// the overlays and the form buffs to the body prefab.
    /// </summary>
    public static void Setup(GameObject body)
    {
        // The main state of the Body machine is read here, before the form machine exists, and
        // kept as ConquerorMain.
        ConquerorMain = EntityStateMachine.FindByCustomName(body, "Body").mainStateType.stateType;
        EntityStateMachine esm = body.AddComponent<EntityStateMachine>();
        esm.customName = MachineName;
        // Initial and main state are both ConquerorForm, so the machine starts in and returns to
        // the Conqueror form.
        esm.initialStateType = esm.mainStateType = new SerializableEntityStateType(typeof(ConquerorForm));
        if (networkedMachines == null) throw new MissingFieldException("NetworkStateMachine.stateMachines (game update?)");
        // Register the new machine with the body's network state machine.
        NetworkStateMachine nsm = body.GetComponent<NetworkStateMachine>();
        // Appending builds a new array: the existing machines keep their order and the form
        // machine goes last.
        networkedMachines.SetValue(nsm,
            ((EntityStateMachine[])networkedMachines.GetValue(nsm)).Append(esm).ToArray());
        body.AddComponent<KangFormController>();
        KangLook.Palette rem = Array.Find(KangLook.Palettes, p => p.id == "HeWhoRemains");
        ContentAddition.AddEntityState(typeof(ConquerorForm), out _);
        ContentAddition.AddEntityState(typeof(RemainsForm), out _);
        ContentAddition.AddEntityState(typeof(RemainsMain), out _);
        Material ghost = KangPassives.TryLoad<Material>("RoR2/Base/Common/VFX/matGhostEffect.mat");
        if (ghost)
        {
            // Ghost sheen tinted with the He Who Remains palette
            RemainsOverlay = KangVfx.TintMaterial(ghost, rem.glow, rem.secondary);
            // If tinting handed back the loaded material itself, a copy is made so the renaming
            // does not alter the shared game material.
            if (RemainsOverlay == ghost) RemainsOverlay = new Material(ghost);
            RemainsOverlay.name = "matKangFormRemains";
        }
        else Log.LogError("matGhostEffect missing: He Who Remains has no overlay");
        RemainsGlow = rem.glow;
        // Conqueror and Dominion overlays: the ghost sheen recoloured magenta/violet,
        // each dimmed by its own strength.
        if (ghost)
        {
            Material sheen = KangVfx.TintMaterial(ghost, KangVfx.Magenta, KangVfx.Violet);
            DominionOverlay = new Material(sheen) { name = "matKangFormDominion" };
            ConquerorOverlay = new Material(sheen) { name = "matKangFormConqueror" };
            // Both overlays start from the same magenta sheen and each colour is scaled: a channel
            // of 1 becomes 0.45 for Conqueror and 0.30 for Dominion. Dominion reuses
            // DominionDamage as its dimming factor, so changing the damage bonus also changes the
            // overlay's brightness.
            foreach (string color in new[] { "_TintColor", "_RimColor" })
            {
                if (ConquerorOverlay.HasProperty(color))
                    ConquerorOverlay.SetColor(color, ConquerorOverlay.GetColor(color) * ConquerorOverlayStrength);
                if (DominionOverlay.HasProperty(color))
                    DominionOverlay.SetColor(color, DominionOverlay.GetColor(color) * DominionDamage);
            }
        }
        RemainsBuff = ScriptableObject.CreateInstance<BuffDef>();
        RemainsBuff.name = "KangFormRemains";
        RemainsBuff.iconSprite = KangIcons.Get("HeWhoRemains");
        RemainsBuff.buffColor = rem.glow;
        RemainsBuff.canStack = false;
        ContentAddition.AddBuffDef(RemainsBuff);
        Dominion = ScriptableObject.CreateInstance<BuffDef>();
        Dominion.name = "KangDominion";
        Dominion.iconSprite = KangIcons.Get("ChangeTheScript");
        Dominion.buffColor = new Color(1f, 0.3f, 0.9f);
        Dominion.canStack = false;
        ContentAddition.AddBuffDef(Dominion);
        // Dominion overlay: added on the model when the buff is gained,
        // removed when its last stack is lost.
        CharacterBody.onBuffFirstStackGained += (CharacterBody b, BuffDef def) =>
        {
            // Reacts only to Dominion; other buffs and missing bodies fall through.
            if (def != Dominion || !b) return;
            // Drop entries whose body has been destroyed.
            foreach (CharacterBody k in new List<CharacterBody>(dominionOverlays.Keys))
                if (!k) dominionOverlays.Remove(k);
            Transform model = b.modelLocator ? b.modelLocator.modelTransform : null;
            // Any earlier overlay for this body is removed first, so a body never holds two
            // Dominion overlays.
            if (dominionOverlays.TryGetValue(b, out TemporaryOverlayInstance old)) KangVfx.RemoveOverlay(old);
            dominionOverlays[b] = KangVfx.AddOverlay(model ? model.GetComponent<CharacterModel>() : null,
                DominionOverlay, 0f, true);
        };
        CharacterBody.onBuffFinalStackLost += (CharacterBody b, BuffDef def) =>
        {
            // Only bodies with a recorded overlay are handled, so losing the buff without one does
            // nothing.
            if (def != Dominion || !b || !dominionOverlays.TryGetValue(b, out TemporaryOverlayInstance old)) return;
            KangVfx.RemoveOverlay(old);
            dominionOverlays.Remove(b);
        };
        // Set on the prefab, so every body spawned from it ignores fall damage.
        body.GetComponent<CharacterBody>().bodyFlags |= CharacterBody.BodyFlags.IgnoreFallDamage;
        // Both bonuses are additive multipliers and apply to any body holding the buff: He Who
        // Remains adds 0.15 to move speed and Dominion adds 0.30 to damage.
        RecalculateStatsAPI.GetStatCoefficients += (CharacterBody b, RecalculateStatsAPI.StatHookEventArgs args) =>
        {
            if (b.HasBuff(RemainsBuff)) args.moveSpeedMultAdd += RemainsMoveSpeed;
            if (b.HasBuff(Dominion)) args.damageMultAdd += DominionDamage;
        };
        // Log a registration check once the catalogs are loaded.
        RoR2Application.onLoad += () =>
        {
            GameObject prefab = BodyCatalog.FindBodyPrefab("KangBody");
            EntityStateMachine m = prefab ? EntityStateMachine.FindByCustomName(prefab, MachineName) : null;
            NetworkStateMachine net = prefab ? prefab.GetComponent<NetworkStateMachine>() : null;
            // The form machine counts as networked only if the prefab's network state machine list
            // contains it.
            bool networked = m && net && ((EntityStateMachine[])networkedMachines.GetValue(net)).Contains(m);
            Log.LogInfo($"[KangCheck] forms machine={(bool)m} networked={networked} conquerorMain={ConquerorMain?.Name} " +
                        $"rows={string.Join(",", RowNames.Select((r, i) => RemainsRow(prefab ? prefab.transform : null, i)?.skillFamily.variants.Length ?? -1))} " +
                        $"stateIndex={(int)EntityStateCatalog.GetStateIndex(typeof(RemainsForm))}");
        };
    }
}

/// <summary>
/// Puts the He Who Remains rows over the body's skill slots and takes them
/// off again, keeping each override's stock and recharge between swaps.
/// </summary>
public class KangFormController : MonoBehaviour
{
    /// <summary>
    /// Every override set or unset here uses this one priority, so the unset calls match the set
    /// calls exactly.
    /// </summary>
    const GenericSkill.SkillOverridePriority Priority = GenericSkill.SkillOverridePriority.Replacement;

    /// <summary>
    /// Set by KangForms.RequestSwap.
    /// </summary>
    internal bool wantSwap;
    internal int shown = -1;
    /// <summary>
    /// Time.time of the last form change; EnterRemains and ExitRemains take the gap since then as
    /// the time spent in the other form.
    /// </summary>
    private float switchedAt;
    /// <summary>
    /// Per slot, the SkillDef this controller currently lays over it, or null when that slot is not
    /// overridden.
    /// </summary>
    private readonly SkillDef[] overridden = new SkillDef[4];
    /// <summary>
    /// Stock and recharge stopwatch per He Who Remains SkillDef, kept when an override is removed.
    /// It is keyed by definition, so one skill used in two slots shares a single entry.
    /// </summary>
    private readonly Dictionary<SkillDef, ValueTuple<int, float>> saved = new();

    /// <summary>
    /// Index 3 and any other value map to the special slot.
    /// </summary>
    static GenericSkill Slot(SkillLocator sl, int i) => i switch
    {
        0 => sl.primary, 1 => sl.secondary, 2 => sl.utility, _ => sl.special,
    };

    internal void EnterRemains(SkillLocator sl)
    {
        float gap = Time.time - switchedAt;
        switchedAt = Time.time;
        for (int i = 0; i < 4; i++)
        {
            GenericSkill slot = Slot(sl, i);
            GenericSkill row = KangForms.RemainsRow(this, i);
            SkillDef def = row ? row.baseSkill : null;
            // A missing slot or row skill is skipped, as is a slot whose base skill is already
            // that skill, since overriding it would change nothing.
            if (!slot || !def || ReferenceEquals(slot.baseSkill, def)) continue;
            slot.SetSkillOverride(this, def, Priority);
            overridden[i] = def;
            // Saved values are restored only if the override actually took effect. For example, a
            // saved stopwatch of 1s plus a 3s stay in the Conqueror form lets the skill recharge
            // as if 4s had passed.
            if (saved.TryGetValue(def, out ValueTuple<int, float> s) && ReferenceEquals(slot.skillDef, def))
            {
                slot.stock = s.Item1;
                slot.rechargeStopwatch = s.Item2;
                slot.RunRecharge(gap);     // the form gap counts on the way in
            }
        }
    }

    /// <summary>
    /// Re-applies one slot's override, for instance after its row's chosen skill changes. The
    /// current state is saved first, and unlike EnterRemains no time away is credited.
    /// </summary>
    internal void Refresh(SkillLocator sl, int i)
    {
        GenericSkill slot = Slot(sl, i);
        if (!slot) return;
        if (overridden[i])
        {
            if (ReferenceEquals(slot.skillDef, overridden[i]))
                saved[overridden[i]] = new ValueTuple<int, float>(slot.stock, slot.rechargeStopwatch);
            slot.UnsetSkillOverride(this, overridden[i], Priority);
            overridden[i] = null;
        }
        GenericSkill row = KangForms.RemainsRow(this, i);
        SkillDef def = row ? row.baseSkill : null;
        // With no row skill, or one equal to the slot's base skill, the slot is left without an
        // override.
        if (!def || ReferenceEquals(slot.baseSkill, def)) return;
        slot.SetSkillOverride(this, def, Priority);
        overridden[i] = def;
        if (saved.TryGetValue(def, out ValueTuple<int, float> s) && ReferenceEquals(slot.skillDef, def))
        {
            slot.stock = s.Item1;
            slot.rechargeStopwatch = s.Item2;
        }
    }

    /// <summary>
    /// Removes every override recorded in overridden, saving each skill's stock and recharge first
    /// so EnterRemains can restore them.
    /// </summary>
    internal void ExitRemains(SkillLocator sl)
    {
        float gap = Time.time - switchedAt;
        switchedAt = Time.time;
        for (int i = 0; i < 4; i++)
        {
            SkillDef def = overridden[i];
            if (!def) continue;
            overridden[i] = null;
            GenericSkill slot = Slot(sl, i);
            if (!slot) continue;
            if (ReferenceEquals(slot.skillDef, def))
                saved[def] = new ValueTuple<int, float>(slot.stock, slot.rechargeStopwatch);
            // Read while the override is still in place, before UnsetSkillOverride changes the
            // slot's skill.
            int baseStock = slot.GetBaseStock();
            slot.UnsetSkillOverride(this, def, Priority);
            if (ReferenceEquals(slot.skillDef, slot.baseSkill)) slot.stock = baseStock; // back on the base skill: start from its base stock
            // Passes the time spent in the He Who Remains form to the base skill's recharge, so it
            // keeps recovering while swapped out.
            slot.RechargeBaseSkill(gap);
        }
    }
}
