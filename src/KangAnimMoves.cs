using UnityEngine;

namespace KangMod
{
    public partial class KangAnim
    {
        /// <summary>
        /// Whole-body moves: tracks the vertical speed (vy) for the fall lean, plays the jump,
        /// blink-arrival and landing clips of the form, and a fidget after standing idle.
        /// </summary>
        void Moves(Vector3 up, float dt, bool remains, bool grounded, bool busy)
        {
            if (dt <= 0) return;
            Vector3 position = transform.position;
            float y = Vector3.Dot(position, up);
            Vector3 hPos = Vector3.ProjectOnPlane(position, up);
            vy = (y - lastY) / dt;
            float hStep = (hPos - lastHPos).magnitude;
            lastY = y;
            lastHPos = hPos;
            float now = Time.time;
            bool free = seq && OwnClip(seq.Current);

            if (!grounded)
            {
                if (!air)
                {
                    // Leaving the ground going up is a jump; walking off a ledge is not.
                    air = true;
                    airT = 0;
                    peakY = y;
                    fallSpeed = 0;
                    jumped = vy > 2f;
                    if (jumped && free) seq.Play(remains ? "JumpRemains" : "JumpConqueror");
                }
                airT += dt;
                peakY = Mathf.Max(peakY, y);
                fallSpeed = Mathf.Max(fallSpeed, -vy);
                // More than 3 m sideways in one frame in the air is the Remains blink jump.
                if (remains && hStep > 3f && free)
                {
                    seq.Play("BlinkArrive");
                    blinkClipAt = now;
                }
            }
            else if (air)
            {
                air = false;
                // Only a real drop lands: a jump, or a fall of over 0.5 m. The blink's own
                // arrival clip is not cut by a landing right after it.
                bool drop = jumped || peakY - y > .5f || fallSpeed > 6f;
                if (drop && free && now - blinkClipAt > .3f)
                    seq.Play(remains ? "LandRemains" : "LandLight");
            }

            // Fidgets: after standing still, free of skills, the form's idle clips take turns.
            bool still = grounded && !busy && move < .05f;
            stillT = still ? stillT + dt : 0;
            if (fidget != null && (!seq || seq.Current != fidget)) fidget = null;
            if (!still)
            {
                if (fidget != null) seq.Stop(fidget);
                fidget = null;
            }
            else if (fidget == null && stillT >= fidgetAt && seq && !seq.Busy)
            {
                string[] set = Fidgets[remains ? 1 : 0];
                int i = rng.Next(set.Length);
                if (i == lastFidget) i = (i + 1) % set.Length;
                lastFidget = i;
                fidget = set[i];
                seq.Play(fidget);
                stillT = 0;
                fidgetAt = 8f + (float)rng.NextDouble() * 6f;
            }
        }
    }
}
