using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace KangMod
{
    /// <summary>
    /// Keeps the body's foot position and health over the last few seconds, sampled on the fixed
    /// step. Rewind, He Who Remains, Dynasty and the boss's Rewind read the oldest entry.
    /// </summary>
    public class TimeHistory : MonoBehaviour
    {
        public const float Window = 3f;
        const float Interval = 0.1f;

        struct Entry { public float time; public Vector3 foot; public float health; }

        readonly Queue<Entry> entries = new Queue<Entry>();
        CharacterBody body;
        float timer;

        void Awake() => body = GetComponent<CharacterBody>();

        void FixedUpdate()
        {
            float now = Time.fixedTime;
            // Entries older than the window are dropped, so the oldest is at most 3 s back.
            while (entries.Count > 0 && now - entries.Peek().time > Window) entries.Dequeue();
            if ((timer -= Time.fixedDeltaTime) > 0f) return;
            timer = Interval;
            HealthComponent hc = body ? body.healthComponent : null;
            if (!hc || !hc.alive) return;
            entries.Enqueue(new Entry { time = now, foot = body.footPosition, health = hc.health });
        }

        /// <summary>The oldest recorded foot position and the health at that moment.</summary>
        public bool TryGetOldest(out Vector3 footPosition, out float health)
        {
            if (entries.Count == 0) { footPosition = default; health = 0f; return false; }
            Entry e = entries.Peek();
            footPosition = e.foot;
            health = e.health;
            return true;
        }
    }
}
