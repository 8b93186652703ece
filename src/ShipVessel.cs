using RoR2;
using UnityEngine;

namespace KangMod;

// The caller's free spawn. 0.8 s unfolding from a point up at its hover
// height with a slow spin and two scalings, so the ship visibly comes down.
// Depart pulls it back over 0.9 s. Past the fifteen second cap it departs on
// its own. Safe teardown is Destroy only.
public class ShipVessel : MonoBehaviour
{
    public Transform core;
    public Transform coreOrb;
    public Light coreLight;
    public Renderer[] glow;

    public const float ArriveTime = 0.8f;
    private const float DepartTime = 0.9f;
    private const float Rise = 18f;

    // The ship departs on its own past fifteen seconds.
    private const float MaxLife = 15f;

    // How quickly it closes on the spot it follows.
    private const float FollowSmooth = 0.45f;

    // The ship's own, per-instance loop.
    private const string HumStart = "Play_env_ship_pulsing_energy_loop";
    private const string HumStop = "Stop_env_ship_pulsing_energy_loop";

    private Vector3 hover;
    private Vector3 vel;
    private Vector3 departFrom;
    private float size = 1f;
    private float height;
    private float age;
    /// <summary>
    /// Below zero means still arriving or hovering. Any value at or above zero is the age when
    /// departure began, so a second Depart call does nothing.
    /// </summary>
    private float departAge = -1f;
    private float charge;
    private MaterialPropertyBlock mpb;

    private static readonly int ExternalAlpha = Shader.PropertyToID("_ExternalAlpha");

    // Where shells leave from.
    public Vector3 Muzzle => core ? core.position : transform.position;

    public float Size => size;

    public float Charge { set => charge = Mathf.Clamp01(value); }

    /// <summary>
    /// Returns null until Build has made the ship, so callers must check.
    /// </summary>
    public static ShipVessel Spawn(Vector3 ground, Vector3 facing)
    {
        if (!ShipVisuals.Ship)
        {
            return null;
        }

        facing.y = 0f;
        // Flattened so the ship never pitches. A near-zero facing, under 0.1 long, falls back to
        // world forward.
        Quaternion rot = Util.QuaternionSafeLookRotation(facing.sqrMagnitude > 0.01f ? facing : Vector3.forward);

        ShipVessel vessel = Instantiate(ShipVisuals.Ship, ground, rot).GetComponent<ShipVessel>();
        vessel.height = ShipVisuals.SkyHeight(ground);
        // Smaller under low ceilings. A ceiling 25 m up gives height 20 and size 0.5. The 6 m
        // floor gives 0.15, which clamps to 0.35.
        vessel.size = Mathf.Clamp(vessel.height / ShipVisuals.HoverHeight, 0.35f, 1f);
        vessel.hover = ground + Vector3.up * vessel.height;

        vessel.transform.position = vessel.hover + Vector3.up * (Rise * vessel.size);
        // This matches the scale of the first arrival frame (0.15 times size), so the ship does
        // not pop.
        vessel.transform.localScale = Vector3.one * (0.15f * vessel.size);

        ShipVisuals.OpenPortal(vessel.transform.position, vessel.size);
        KangSfx.Play(HumStart, vessel.gameObject);
        return vessel;
    }

    // Moves the hover point over a new ground point.
    public void Follow(Vector3 ground)
    {
        // Keeps the height found at spawn; the ceiling is not checked again.
        hover = ground + Vector3.up * height;
    }

    public void Depart()
    {
        if (departAge >= 0f)
        {
            return;
        }

        departAge = age;
        departFrom = transform.position;
        ShipVisuals.OpenPortal(departFrom + Vector3.up * (Rise * size), size);
        KangSfx.Play(HumStop, gameObject);
    }

    private void Update()
    {
        float dt = Time.deltaTime;
        age += dt;

        if (departAge < 0f && age > MaxLife)
        {
            Depart();
        }

        float scale;
        float ramp;
        float flicker;

        if (departAge < 0f)
        {
            float t = Mathf.Clamp01(age / ArriveTime);
            // Cubic ease-out, so most of the descent happens early: t 0.5 gives ease 0.875.
            float ease = 1f - Mathf.Pow(1f - t, 3f);

            // It hangs at its hover point with a slight bob.
            Vector3 target = hover + Vector3.up * (Mathf.Sin(age * 1.3f) * 0.5f);

            // Arrival is driven directly. After it, SmoothDamp takes over, starting from a zero
            // vel.
            if (t < 1f)
            {
                transform.position = Vector3.Lerp(hover + Vector3.up * (Rise * size), target, ease);
            }
            else
            {
                transform.position = Vector3.SmoothDamp(transform.position, target, ref vel, FollowSmooth);
            }

            scale = Mathf.Lerp(0.15f, 1f, ease);
            // Starts fully lit and settles with charge: 0.25 at no charge, 0.85 at full.
            ramp = Mathf.Lerp(1f, 0.25f + 0.6f * charge, ease);
        }
        else
        {
            float t = Mathf.Clamp01((age - departAge) / DepartTime);
            // Ease-in, so it lifts slowly and then speeds away.
            float ease = t * t;

            if (t >= 1f)
            {
                Destroy(gameObject);
                // Return now so nothing writes to the destroyed object this frame.
                return;
            }

            // At t = 1 this reaches the portal opened by Depart.
            transform.position = departFrom + Vector3.up * (Rise * size * ease);
            scale = Mathf.Lerp(1f, 0.1f, ease);
            ramp = Mathf.Lerp(0.6f, 1f, t);
        }

        transform.localScale = Vector3.one * (scale * size);

        // A slow turn so the whole ship reads.
        transform.Rotate(0f, 3f * dt, 0f, Space.World);

        // A 0.7 to 1.0 flicker shared by the light and the orb.
        flicker = 0.85f + 0.15f * Mathf.Sin(age * 9f);

        if (coreLight)
        {
            coreLight.intensity = Mathf.Lerp(3f, 30f, charge) * flicker;
            coreLight.range = 30f * size;
            coreLight.color = Color.Lerp(KangVfx.Magenta, KangVfx.Cyan, charge);
        }

        if (coreOrb)
        {
            coreOrb.localScale = Vector3.one * ((3f + 3f * charge) * flicker);
        }

        if (glow == null)
        {
            return;
        }

        // One block is shared by every glow renderer. It overrides alpha per renderer without
        // changing the shared materials.
        mpb ??= new MaterialPropertyBlock();
        mpb.SetFloat(ExternalAlpha, ramp);

        foreach (Renderer r in glow)
        {
            if (r)
            {
                r.SetPropertyBlock(mpb);
            }
        }
    }
}
