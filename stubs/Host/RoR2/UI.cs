// Stand-in for the host (the game, its loader and modding library): not the real library.
// Written from the mod's calls: the player's HUD with its skill icons, crosshair overrides, loop sounds.

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;

namespace RoR2.UI
{
    public partial class HUD : MonoBehaviour
    {
        public delegate void ShouldHudDisplayDelegate(HUD hud, ref bool shouldDisplay);
        public static event ShouldHudDisplayDelegate shouldHudDisplay;

        static readonly List<HUD> instancesList = new List<HUD>();
        public static readonly ReadOnlyCollection<HUD> readOnlyInstanceList = instancesList.AsReadOnly();

        public GameObject mainContainer;
        public CharacterMaster targetMaster;
        public LocalUser localUserViewer;
        public SkillIcon[] skillIcons = new SkillIcon[0];

        public GameObject targetBodyObject => targetMaster ? targetMaster.GetBodyObject() : null;

        void OnEnable() { if (!instancesList.Contains(this)) instancesList.Add(this); }

        void OnDisable() => instancesList.Remove(this);

        void Update() => RefreshShown();

        void RefreshShown()
        {
            bool show = true;
            shouldHudDisplay?.Invoke(this, ref show);
            if (mainContainer && mainContainer.activeSelf != show) mainContainer.SetActive(show);
        }

        /// <summary>The HUD of a local player: a main container with one skill icon per slot, in a row.</summary>
        public static HUD HostCreate(CharacterMaster master, LocalUser viewer)
        {
            foreach (var existing in instancesList)
                if (existing && existing.targetMaster == master) return existing;
            var go = new GameObject("HUDSimple");
            DontDestroyOnLoad(go);
            var hud = go.AddComponent<HUD>();
            hud.targetMaster = master;
            hud.localUserViewer = viewer;
            hud.mainContainer = new GameObject("MainContainer");
            hud.mainContainer.transform.SetParent(go.transform, false);
            var bar = new GameObject("SkillIconContainer");
            bar.transform.SetParent(hud.mainContainer.transform, false);
            var slots = new[] { SkillSlot.Primary, SkillSlot.Secondary, SkillSlot.Utility, SkillSlot.Special };
            hud.skillIcons = new SkillIcon[slots.Length];
            for (int i = 0; i < slots.Length; i++)
            {
                hud.skillIcons[i] = SkillIcon.HostCreate(bar.transform, slots[i], hud);
                hud.skillIcons[i].transform.localPosition = new Vector3(100f + 70f * i, 40f, 0f);
            }
            hud.RefreshShown();
            return hud;
        }
    }

    public partial class SkillIcon : MonoBehaviour
    {
        public HUD hud;
        public GenericSkill targetSkill;
        public SkillSlot targetSkillSlot;
        public UnityEngine.UI.Image iconImage;
        public TMPro.TMP_Text cooldownText;

        internal static SkillIcon HostCreate(Transform parent, SkillSlot slot, HUD hud)
        {
            var go = new GameObject("SkillIcon" + slot);
            go.transform.SetParent(parent, false);
            var icon = go.AddComponent<SkillIcon>();
            icon.hud = hud;
            icon.targetSkillSlot = slot;
            var image = new GameObject("IconImage");
            image.transform.SetParent(go.transform, false);
            icon.iconImage = image.AddComponent<UnityEngine.UI.Image>();
            var cooldown = new GameObject("CooldownText");
            cooldown.transform.SetParent(go.transform, false);
            icon.cooldownText = cooldown.AddComponent<TMPro.TMP_Text>();
            var key = new GameObject("SkillKeyText");
            key.transform.SetParent(go.transform, false);
            key.AddComponent<TMPro.TMP_Text>().text = slot.ToString();
            // The controller is an empty behaviour in this stub, so nothing rewrites this label
            // and it keeps the slot name set above; the game's controller writes the name of the
            // key bound to the skill into it.
            key.AddComponent<InputBindingDisplayController>();
            return icon;
        }

        void Update()
        {
            var locator = hud && hud.targetBodyObject ? hud.targetBodyObject.GetComponent<SkillLocator>() : null;
            if (locator)
            {
                switch (targetSkillSlot)
                {
                    case SkillSlot.Primary: targetSkill = locator.primary; break;
                    case SkillSlot.Secondary: targetSkill = locator.secondary; break;
                    case SkillSlot.Utility: targetSkill = locator.utility; break;
                    case SkillSlot.Special: targetSkill = locator.special; break;
                }
            }
            var def = targetSkill ? targetSkill.skillDef : null;
            if (iconImage) iconImage.sprite = def ? def.icon : null;
            if (cooldownText)
                cooldownText.text = targetSkill && targetSkill.stock <= 0 ? Mathf.CeilToInt(targetSkill.cooldownRemaining).ToString() : "";
        }
    }

    /// <summary>Writes a key's name into the label beside it.</summary>
    public partial class InputBindingDisplayController : MonoBehaviour { }

    public static partial class CrosshairUtils
    {
        public enum OverridePriority { Skill, PrioritySkill }

        public partial class OverrideRequest : IDisposable
        {
            public CharacterBody body;
            public GameObject crosshairPrefab;
            public OverridePriority priority;

            public void Dispose() => requests.Remove(this);
        }

        static readonly List<OverrideRequest> requests = new List<OverrideRequest>();

        public static OverrideRequest RequestOverrideForBody(CharacterBody body, GameObject crosshairPrefab, OverridePriority priority)
        {
            var request = new OverrideRequest { body = body, crosshairPrefab = crosshairPrefab, priority = priority };
            requests.Add(request);
            return request;
        }

        /// <summary>The crosshair the body shows now: the highest-priority, newest request, or null.</summary>
        public static GameObject HostGetCrosshair(CharacterBody body)
        {
            OverrideRequest best = null;
            foreach (var r in requests)
                if (r.body == body && (best == null || r.priority >= best.priority)) best = r;
            return best?.crosshairPrefab;
        }
    }
}

namespace RoR2.Audio
{
    public partial class LoopSoundDef : UnityEngine.ScriptableObject
    {
        public string startSoundName;
        public string stopSoundName;
    }
}

namespace RoR2.Items
{
    public abstract partial class BaseItemBodyBehavior : UnityEngine.MonoBehaviour { }
}

namespace RoR2.Artifacts
{
    internal static class Placeholder { }
}

namespace RoR2.Networking
{
    internal static class Placeholder { }
}
