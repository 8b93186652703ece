using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace KangMod
{
    // The swap button's HUD icon: a copy of the special skill's icon, kept one step beyond the primary icon,
    // on the side away from the secondary, and recomputed each frame as the skill icons move.
    public class KangSwapHud : MonoBehaviour
    {
        private HUD hud;
        private SkillIcon icon;
        private GameObject lastBody;
        private GenericSkill swap;
        private SkillIcon first;
        private SkillIcon second;

        private void Awake() => hud = GetComponent<HUD>();

        private void Update()
        {
            var body = hud.targetBodyObject;
            // A new body restarts the retry timer, so Build tries at once for it, and looks up its
            // swap skill.
            if (body != lastBody)
            {
                lastBody = body;
                retryAt = 0f;
                swap = body ? KangForms.SwapSkill(body.transform) : null;
            }
            if (swap && !icon && Time.unscaledTime >= retryAt)
                Build();
            if (!icon)
                return;

            icon.targetSkill = swap;
            if (icon.gameObject.activeSelf != (bool)swap)
                icon.gameObject.SetActive((bool)swap);

            if (swap && first && second)
                icon.transform.position = first.transform.position
                                          - (second.transform.position - first.transform.position);
        }

        private Color artBase = Color.white;

        // While he is the Conqueror the button shows the Remains' image; the tint follows the form.
        private void LateUpdate()
        {
            var own = swap && swap.skillDef ? swap.skillDef.icon : null;
            if (!icon || !own)
                return;
            // The image showing the skill's own sprite; searched until found, then kept.
            if (!art)
                art = System.Array.Find(icon.GetComponentsInChildren<Image>(true),
                    i => i.sprite == own);
            if (!art)
                return;

            // His own machine says which form he is in; the buff backs it up when no machine is found.
            if (lastBody != formOf)
            {
                formOf = lastBody;
                formMachine = lastBody ? EntityStateMachine.FindByCustomName(lastBody, "KangForm") : null;
            }
            bool remains = formMachine ? formMachine.state is RemainsForm
                                       : KangForms.IsRemains(lastBody ? lastBody.GetComponent<CharacterBody>() : null);
            art.sprite = remains ? own : KangIcons.Get("HeWhoRemains") ?? own;

            // Read back before tinting: a color set elsewhere becomes the new base, so the tint never compounds.
            if (art.color != artSet)
                artBase = art.color;
            // Lerp halfway to white softens the tint. For example, (1, 0, 1) becomes (1, 0.5, 1).
            artSet = art.color = artBase * Color.Lerp(
                remains ? KangVfx.Magenta : KangForms.RemainsGlow,
                Color.white, 0.5f);
        }

        private Color artSet;
        private Image art;
        private GameObject formOf;
        private EntityStateMachine formMachine;
        private float retryAt;

        // Copies the special skill's icon beside it; retried once a second until the skill icons are there.
        private void Build()
        {
            var special = FindIcon(SkillSlot.Special);
            first = FindIcon(SkillSlot.Primary);
            second = FindIcon(SkillSlot.Secondary);
            if (!special || !first || !second)
            {
                // Warned only on the first failure after a body change; later retries stay quiet.
                if (retryAt == 0f)
                    Debug.LogWarning(message: "[Kang] swap HUD icon: skill icons not found, retrying");
                retryAt = Time.unscaledTime + 1f;
                return;
            }
            var go = Instantiate(special.gameObject, special.transform.parent);
            go.name = "KangSwapIcon";
            icon = go.GetComponent<SkillIcon>();
            // A slot matching no skill, so the copy does not bind itself to the special.
            icon.targetSkillSlot = SkillSlot.None; // bound through targetSkill in Update

            go.transform.position = first.transform.position
                                    - (second.transform.position - first.transform.position);

            int labels = 0;
            // The key binding displays are removed and their labels show the swap key instead.
            foreach (var mb in go.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (!mb || mb.GetType().Name != "InputBindingDisplayController")
                    continue;
                var t = mb.GetComponent<TMP_Text>();
                // Removed so it no longer sets this label's text.
                DestroyImmediate(mb);
                if (!t)
                    continue;
                t.text = KangForms.KeyLabel;
                labels++;
            }
            Debug.Log($"[Kang] swap HUD icon built: parent={icon.transform.parent.name} keyLabels={labels} key={KangForms.KeyLabel}");
        }

        private SkillIcon FindIcon(SkillSlot s) =>
            System.Array.Find(hud.skillIcons, x => x && x.targetSkillSlot == s);
    }
}
