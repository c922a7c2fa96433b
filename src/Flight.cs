/*
 * Simulates one gun's rounds as a pool of reusable Round records. Launch takes a free record and
 * sets it going; Fly advances every active round by its velocity, adds gravity, and ray-casts each
 * step against Gun.Mask, stopping the round on the first collider it may hit or once it has flown
 * range. A hit runs Damage.Strike when there is a gunner, plays the hit effect and runs
 * Damage.Blast if the spec has a blast radius. When a tracer material is given, each record owns a
 * child object of the gun with two LineRenderers and a point Light, shown only while the round
 * flies; without one, rounds fly unseen.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace Gunworks;

internal sealed class Flight
{
    /// <summary>
    /// Pool cap: with 48 rounds in flight, further shots are dropped without notice.
    /// </summary>
    const int MostRounds = 48;

    readonly Transform gun;
    readonly RoundSpec spec;
    readonly float range;
    readonly Material tracer;
    readonly Material core;
    readonly List<Round> rounds = new();

    public Flight(Transform gun, RoundSpec spec, float range, Material tracer, Material core)
    {
        this.gun = gun;
        this.spec = spec;
        this.range = range;
        this.tracer = tracer;
        this.core = core;
    }

    public void Launch(Vector3 from, Vector3 dir, Player gunner)
    {
        // Free returns null only when the pool is full and every record is active, and the shot is
        // then skipped.
        Round round = Free();
        if (round == null) return;
        round.at = from;
        // Normalizing makes the speed spec.Speed whatever dir's length is.
        round.velocity = dir.normalized * spec.Speed;
        round.flown = 0f;
        round.gunner = gunner;
        round.active = true;
        Show(round, true);
        Draw(round);
    }

    public void Fly(float dt)
    {
        // Only rounds active when the tick starts are moved this tick.
        List<Round> live = rounds.FindAll(r => r.active);
        foreach (var round in live)
        {
            // The step uses the velocity from before this tick's gravity: at speed 100 and dt 0.02
            // the round moves 2 m and loses 0.02 * Gravity of upward speed for the next step.
            Vector3 step = round.velocity * dt;
            round.velocity += Vector3.down * spec.Gravity * dt;

            if (Cast(round, step, out RaycastHit found))
            {
                round.at = found.point;
                Land(round, found);
            }
            else
            {
                round.at += step;
                // flown is the length of the curved path, not the straight distance from the
                // muzzle; once it reaches range the round stops where it is without a last draw.
                round.flown += step.magnitude;
                if (round.flown >= range)
                {
                    Stop(round);
                }
                else
                {
                    Draw(round);
                }
            }
        }
    }

    bool Cast(Round round, Vector3 step, out RaycastHit found)
    {
        float distance = step.magnitude;
        // With no gunner the local player's colliders are skipped instead.
        Transform shooter = round.gunner != null ? round.gunner.transform : Player.m_localPlayer?.transform;
        // RaycastAll returns hits in no set order, so they are sorted below and the nearest
        // collider not skipped wins.
        var hits = Physics.RaycastAll(round.at, step / distance, distance, Gun.Mask);

        foreach (RaycastHit hit in hits.OrderBy(h => h.distance))
        {
            // The gun, the gunner (or the local player when no gunner is set), colliders that
            // Damage.Hits rejects and vehicles that do not stop rounds are flown through.
            if (hit.collider.transform.IsChildOf(gun)) continue;
            if (shooter != null && hit.collider.transform.IsChildOf(shooter)) continue;
            if (round.gunner != null && !Damage.Hits(round.gunner, hit.collider)) continue;
            if (hit.collider.GetComponentInParent<Vehicle>() is Vehicle vehicle && !vehicle.StopsRounds) continue;
            found = hit;
            return true;
        }

        found = default;
        return false;
    }

    void Land(Round round, RaycastHit hit)
    {
        if (round.gunner != null)
        {
            // Only Strike needs a gunner; the hit effect and the blast run even when gunner is
            // null.
            Damage.Strike(round.gunner, hit.collider, hit.point, round.velocity.normalized, spec);
        }
        // The effect faces out along the surface normal.
        Guns.HitEffects?.Create(hit.point, Quaternion.LookRotation(hit.normal), null, 1f, -1, default(ZDOID));
        if (spec.BlastRadius > 0f) Damage.Blast(round.gunner, hit.point, round.velocity.normalized, spec);
        Stop(round);
    }

    void Draw(Round round)
    {
        // Records made without a tracer material have no renderers and are only simulated.
        if (round.line == null) return;
        Vector3 back = -round.velocity.normalized;
        // The streak is capped by the distance flown, so it never reaches back past the muzzle:
        // with TracerLength 6 and 2 m flown the streak is 2 m and the core 0.9 m. At launch flown
        // is 0, so both have no length.
        float shown = Mathf.Min(round.flown, spec.TracerLength);
        round.line.SetPosition(0, round.at);
        // The tail trails opposite the velocity, so the streak bends as gravity turns the round.
        round.line.SetPosition(1, round.at + back * shown);
        // The core is the same streak at 45% of its length.
        round.core.SetPosition(0, round.at);
        round.core.SetPosition(1, round.at + back * shown * 0.45f);
        round.light.transform.position = round.at;
    }

    static void Stop(Round round)
    {
        // The record stays in the list, and Free hands it out again.
        round.active = false;
        Show(round, false);
    }

    static void Show(Round round, bool on)
    {
        if (round.line != null)
        {
            round.line.enabled = on;
            round.core.enabled = on;
            round.light.enabled = on;
        }
    }

    Round Free()
    {
        // An idle record is reused before the pool grows.
        Round round = rounds.Find(r => !r.active);
        if (round != null) return round;
        if (rounds.Count >= MostRounds) return null;
        if (tracer == null)
        {
            round = new Round();
            rounds.Add(round);
            return round;
        }

        var go = new GameObject("round");
        // The LineRenderers draw in world space, so parenting to the gun only groups the objects;
        // positions are written each Draw.
        go.transform.SetParent(gun, false);
        LineRenderer line = Streak(go, tracer, spec.TracerWidth);

        var core = new GameObject("core");
        core.transform.SetParent(go.transform, false);
        // Without a core material the core uses the tracer material.
        LineRenderer inner = Streak(core, this.core ?? tracer, spec.CoreWidth);

        Light halo = go.AddComponent<Light>();
        halo.type = LightType.Point;
        halo.color = new Color(1f, 0.5f, 0.15f);
        halo.range = 5f;
        halo.intensity = 3f;
        halo.shadows = LightShadows.None;
        // The light stays off until Show turns it on at launch.
        halo.enabled = false;

        round = new Round { line = line, core = inner, light = halo };
        rounds.Add(round);
        return round;
    }

    static LineRenderer Streak(GameObject go, Material material, float width)
    {
        LineRenderer streak = go.AddComponent<LineRenderer>();
        streak.useWorldSpace = true;
        streak.positionCount = 2;
        streak.startWidth = width;
        // The width tapers from full at the head to zero at the tail.
        streak.endWidth = 0f;
        streak.material = material;
        streak.startColor = Color.white;
        // The tail fades to transparent, the head is white.
        streak.endColor = new Color(1f, 1f, 1f, 0f);
        streak.numCapVertices = 2;
        streak.shadowCastingMode = ShadowCastingMode.Off;
        streak.receiveShadows = false;
        // Hidden until Launch shows it.
        streak.enabled = false;
        return streak;
    }

    /// <summary>
    /// Mutable state of one pooled round; line, core and light are null when the pool has no tracer
    /// material.
    /// </summary>
    sealed class Round
    {
        public LineRenderer line;
        public LineRenderer core;
        public Light light;
        public Vector3 at;
        public Vector3 velocity;
        public float flown;
        public Player gunner;
        public bool active;
    }
}
