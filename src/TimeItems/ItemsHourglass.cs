using System;
using R2API;
using RoR2;
using RoR2.Items;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Networking;

namespace KangMod.TimeItems
{
    // The Hourglass. A blow that leaves the body dead or low restores the best health and shield of
    // the last few seconds, rewinds the body to where it stood, and then goes on cooldown.
    internal static class ItemsHourglass
    {
        public const float Window = 4f;
        public const float MinRestoreFraction = 0.5f;
        public const float InvulnerableTime = 1f;
        public const float BaseCooldown = 120f;
        public const float CooldownScalePerStack = 0.75f;

        private const string Token = "KANG_ITEM_HOURGLASS";
        public static ItemDef Def;
        public static BuffDef Cooldown;

        /// <summary>
        /// One stack gives 120 s, two give 90 s, three give 67.5 s.
        /// </summary>
        public static float CooldownFor(int stack) => BaseCooldown * Mathf.Pow(CooldownScalePerStack, stack - 1);

        [RoR2.SystemInitializer]
        internal static void Init()
        {
            Def = ItemsShared.AddItem("KangHourglass", Token, ItemsShared.Tier3, "Hourglass", null, ItemTag.Utility);
            Cooldown = ItemsShared.AddBuff("bdKangHourglassCooldown", "Hourglass", KangVfx.Gold, false, false, true);
            ItemsShared.Lang(Token, "Hourglass",
                "Rewind a blow that would leave you dead or low. Recharges over time.",
                $"A blow that leaves you dead or low instead <style=cIsUtility>rewinds</style> you to the best health and shield of the last <style=cIsUtility>{Window:0}s</style> (at least <style=cIsHealing>{MinRestoreFraction * 100f:0}%</style>), where you stood, with <style=cIsUtility>{InvulnerableTime:0}s</style> of invincibility and a cleanse. Recharges in <style=cIsUtility>{BaseCooldown:0}s</style> <style=cStack>(-{(1f - CooldownScalePerStack) * 100f:0}% per stack)</style>.",
                "The sand runs both ways, once.");

            CharacterBody.onBodyInventoryChangedGlobal += static body =>
            {
                // A count of zero removes the behaviour.
                body.AddItemBehavior<HourglassBehavior>(ItemsShared.Count(body, Def));
            };
        }
    }

    // The Hourglass's behaviour. OnTakeDamageServer runs after the damage has landed, so "alive" and
    // "isHealthLow" already describe the outcome.
    internal class HourglassBehavior : CharacterBody.ItemBehavior, IOnTakeDamageServerReceiver, ITeleportHandler, IEventSystemHandler
    {
        /// <summary>
        /// 64 samples at 0.1 s hold 6.4 s, which covers the 4 s window.
        /// </summary>
        private const float SampleInterval = 0.1f;
        private const int Capacity = 64;

        private readonly float[] times = new float[Capacity];
        private readonly float[] healths = new float[Capacity];
        private readonly float[] shields = new float[Capacity];
        private readonly Vector3[] positions = new Vector3[Capacity];
        /// <summary>
        /// head is the newest sample. count stops growing at Capacity, once the ring has wrapped.
        /// </summary>
        private int head;
        private int count;
        private float sampleTimer;

        private HealthComponent hc;
        private bool hadCooldown;
        private bool pendingCleanse;

        private void Start()
        {
            hc = body.healthComponent;
            // Damage is received on the server only; sampling and the rewind run on every machine.
            if (NetworkServer.active && hc) hc.AddOnTakeDamageServerReceiver(this);
            // Seeded so that a behaviour added while the cooldown is already present does not
            // rewind.
            hadCooldown = body.HasBuff(ItemsHourglass.Cooldown);
        }

        private void OnDestroy()
        {
            if (hc) hc.RemoveOnTakeDamageServerReceiver(this);
        }

        private void FixedUpdate()
        {
            if (!hc) return;

            // Sampled on every machine, because OnRewind reads positions wherever it runs.
            if ((sampleTimer -= Time.fixedDeltaTime) <= 0f)
            {
                sampleTimer = SampleInterval;
                head = (head + 1) % Capacity;
                times[head] = Time.fixedTime;
                healths[head] = hc.health;
                shields[head] = hc.shield;
                positions[head] = body.footPosition;
                if (count < Capacity) count++;
            }

            // The cleanse runs a step after the rewind that asked for it.
            if (pendingCleanse && NetworkServer.active)
            {
                pendingCleanse = false;
                // Server only.
                CleanseSystem.CleanseBodyServer(body, true, false, false, true, true, false);
            }

            // The cooldown being added is the rewind's signal, on every machine that sees the buff.
            bool has = body.HasBuff(ItemsHourglass.Cooldown);
            if (has && !hadCooldown)
            {
                OnRewind();
            }
            hadCooldown = has;
        }

        // The highest health and shield over the trailing window, and the oldest sample still inside it.
        private int OldestInWindow(out float bestHealth, out float bestShield)
        {
            bestHealth = bestShield = 0f;
            int oldest = -1;
            float cutoff = Time.fixedTime - ItemsHourglass.Window;
            // Walks newest to oldest and stops at the first sample older than the cutoff. With no
            // sample inside, both bests stay 0 and it returns -1.
            for (int i = 0, idx = head; i < count && times[idx] >= cutoff; i++, idx = (idx - 1 + Capacity) % Capacity)
            {
                bestHealth = Mathf.Max(bestHealth, healths[idx]);
                bestShield = Mathf.Max(bestShield, shields[idx]);
                oldest = idx;
            }
            return oldest;
        }

        // A blow that leaves her dead or low is repaid: health and shield return to the best of the
        // window, never below half.
        public void OnTakeDamageServer(DamageReport damageReport)
        {
            // Does nothing while on cooldown.
            if (stack <= 0 || body.HasBuff(ItemsHourglass.Cooldown)) return;
            // Only a blow that left the body dead or at low health is repaid.
            if (hc.alive && !hc.isHealthLow) return;

            OldestInWindow(out float bestHealth, out float bestShield);
            // Worked example: fullHealth 400 with a best of 120 restores max(120, 200) = 200; a
            // best of 350 restores 350.
            float health = Mathf.Min(hc.fullHealth, Mathf.Max(bestHealth, hc.fullHealth * ItemsHourglass.MinRestoreFraction));
            float shield = Mathf.Min(hc.fullShield, Mathf.Max(bestShield, hc.fullShield * ItemsHourglass.MinRestoreFraction));
            // Never lowers what the body already has.
            if (hc.health < health) hc.Networkhealth = health;
            if (hc.shield < shield) hc.Networkshield = shield;

            body.AddTimedBuff(RoR2Content.Buffs.HiddenInvincibility, ItemsHourglass.InvulnerableTime);
            // The new cooldown buff is what triggers OnRewind through FixedUpdate.
            body.AddTimedBuff(ItemsHourglass.Cooldown, ItemsHourglass.CooldownFor(stack));
            pendingCleanse = true;
        }

        private void OnRewind()
        {
            // Roughly four seconds back, or -1 if the buffer was just emptied.
            int at = OldestInWindow(out _, out _);

            // Every machine shows the rewind; only the body's authority moves it.
            var model = body.modelLocator ? body.modelLocator.modelTransform : null;
            var cm = model? model.GetComponent<CharacterModel>(): null;
            
            KangSfx.Play("Play_imp_overlord_teleport_start", gameObject);
            if (at >= 0)
                KangVfx.SpawnAfterimage(cm, positions[at], 6, 0.6f);
            KangVfx.AddOverlay(cm, KangVfx.RewindAfterimage, 0.5f, true);
            // No move while in a vehicle or dead.
            if (at >= 0 && body.hasEffectiveAuthority && !body.currentVehicle && hc.alive)
                TeleportHelper.TeleportBody(body, positions[at], false);
            
            // The pre-rewind positions would teleport her straight back out.
            count = 0;
        }

        // Anything else that moves her invalidates the positions: empty the buffer rather than
        // unteleporting her somewhere she has already been.
        public void OnTeleport(Vector3 oldPosition, Vector3 newPosition) => count = 0;
    }
}
