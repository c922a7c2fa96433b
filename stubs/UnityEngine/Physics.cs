/*
 * Stand-in for UnityEngine's physics: colliders, rigidbodies, the hinge joint, physics materials,
 * layers, ray casts, and a plain fixed step that moves the bodies, rests them on the ground and
 * reports overlapping colliders as collisions.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine;

public enum PhysicsMaterialCombine { Average, Minimum, Multiply, Maximum }
public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }
public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic, ContinuousSpeculative }

public class PhysicsMaterial : Object
{
    public float dynamicFriction = 0.6f, staticFriction = 0.6f;
    public PhysicsMaterialCombine frictionCombine;
    public PhysicsMaterial(string name) { this.name = name; }
}

public class Collider : Component
{
    public bool enabled = true;
    public PhysicsMaterial sharedMaterial;
    /// <summary>
    /// Reading material hands back the shared asset itself, unlike Unity, which gives the collider
    /// its own copy on first read, so a change made through it here reaches every collider that
    /// shares that material.
    /// </summary>
    public PhysicsMaterial material { get => sharedMaterial; set => sharedMaterial = value; }
    public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();

    public Bounds bounds
    {
        get
        {
            Extent(out Vector3 center, out Vector3 extents);
            return new Bounds(center, extents * 2f);
        }
    }

    // world centre and half size of the axis-aligned box around the collider
    internal virtual void Extent(out Vector3 center, out Vector3 extents)
    {
        center = transform.position;
        extents = Vector3.zero;
    }

    /// <summary>
    /// A collider type that does not override this is never hit by a ray in this stub, and its
    /// bounds shrink to a point at its position, while in Unity every collider shape takes part in
    /// ray casts.
    /// </summary>
    internal virtual bool Cast(Vector3 origin, Vector3 dir, float far, out RaycastHit hit)
    {
        hit = default;
        return false;
    }

    // world half size of a local box of half size half
    internal Vector3 Box(Vector3 half)
    {
        Vector3 s = transform.lossyScale;
        Quaternion q = transform.rotation;
        return Abs(q * new Vector3(half.x * s.x, 0, 0)) + Abs(q * new Vector3(0, half.y * s.y, 0)) + Abs(q * new Vector3(0, 0, half.z * s.z));
    }

    internal RaycastHit Hit(float distance, Vector3 point, Vector3 normal) =>
        new RaycastHit { distance = distance, point = point, normal = normal.normalized, collider = this };

    internal static Vector3 Abs(Vector3 v) => new Vector3(MathF.Abs(v.x), MathF.Abs(v.y), MathF.Abs(v.z));
    internal static float At(Vector3 v, int i) => i == 0 ? v.x : i == 1 ? v.y : v.z;
    internal static Vector3 Axis(int i) => i == 0 ? Vector3.right : i == 1 ? Vector3.up : Vector3.forward;

    // distance along the ray to the sphere, negative when missed, behind or started inside
    internal static float SphereT(Vector3 o, Vector3 d, Vector3 c, float r)
    {
        Vector3 oc = o - c;
        float b = Vector3.Dot(oc, d), h = b * b - (oc.sqrMagnitude - r * r);
        return h < 0 ? -1f : -b - MathF.Sqrt(h);
    }
}

public class BoxCollider : Collider
{
    public Vector3 center, size = Vector3.one;

    internal override void Extent(out Vector3 c, out Vector3 e)
    {
        c = transform.TransformPoint(center);
        e = Box(size * 0.5f);
    }

    internal override bool Cast(Vector3 origin, Vector3 dir, float far, out RaycastHit hit)
    {
        hit = default;
        Vector3 lo = transform.InverseTransformPoint(origin), ld = transform.InverseTransformPoint(origin + dir) - lo;
        Vector3 min = center - size * 0.5f, max = center + size * 0.5f;
        float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
        int face = -1;
        float side = 0;
        for (int i = 0; i < 3; i++)
        {
            float p = At(lo, i), v = At(ld, i), a = At(min, i), b = At(max, i);
            if (MathF.Abs(v) < 1e-9f)
            {
                if (p < a || p > b) return false;
                continue;
            }
            float t0 = (a - p) / v, t1 = (b - p) / v;
            if (MathF.Min(t0, t1) > enter) { enter = MathF.Min(t0, t1); face = i; side = -MathF.Sign(v); }
            exit = MathF.Min(exit, MathF.Max(t0, t1));
        }
        if (face < 0 || enter < 0 || enter > exit || enter > far) return false;
        hit = Hit(enter, origin + dir * enter, transform.rotation * (Axis(face) * side));
        return true;
    }
}

public class SphereCollider : Collider
{
    public Vector3 center;
    public float radius = 0.5f;

    float WorldRadius()
    {
        Vector3 s = Abs(transform.lossyScale);
        return radius * MathF.Max(s.x, MathF.Max(s.y, s.z));
    }

    internal override void Extent(out Vector3 c, out Vector3 e)
    {
        c = transform.TransformPoint(center);
        float r = WorldRadius();
        e = new Vector3(r, r, r);
    }

    internal override bool Cast(Vector3 origin, Vector3 dir, float far, out RaycastHit hit)
    {
        hit = default;
        Vector3 c = transform.TransformPoint(center);
        float t = SphereT(origin, dir, c, WorldRadius());
        if (t < 0 || t > far) return false;
        Vector3 p = origin + dir * t;
        hit = Hit(t, p, p - c);
        return true;
    }
}

public class CapsuleCollider : Collider
{
    public Vector3 center;
    public float radius = 0.5f, height = 2f;
    public int direction = 1;

    // the world segment between the cap centres, and the world radius
    void Segment(out Vector3 a, out Vector3 b, out float r)
    {
        Vector3 s = Abs(transform.lossyScale);
        r = radius * MathF.Max(At(s, (direction + 1) % 3), At(s, (direction + 2) % 3));
        float half = MathF.Max(0, height * At(s, direction) * 0.5f - r);
        Vector3 c = transform.TransformPoint(center), axis = transform.rotation * Axis(direction);
        a = c - axis * half;
        b = c + axis * half;
    }

    static Vector3 Nearest(Vector3 a, Vector3 b, Vector3 p)
    {
        Vector3 ab = b - a;
        float l = ab.sqrMagnitude;
        return l <= 0 ? a : a + ab * Math.Clamp(Vector3.Dot(p - a, ab) / l, 0f, 1f);
    }

    internal override void Extent(out Vector3 c, out Vector3 e)
    {
        Segment(out Vector3 a, out Vector3 b, out float r);
        c = (a + b) * 0.5f;
        e = Abs(b - a) * 0.5f + new Vector3(r, r, r);
    }

    internal override bool Cast(Vector3 origin, Vector3 dir, float far, out RaycastHit hit)
    {
        hit = default;
        Segment(out Vector3 a, out Vector3 b, out float r);
        if ((origin - Nearest(a, b, origin)).sqrMagnitude < r * r) return false;
        float best = float.PositiveInfinity;
        foreach (Vector3 cap in new[] { a, b })
        {
            float t = SphereT(origin, dir, cap, r);
            if (t >= 0) best = MathF.Min(best, t);
        }
        Vector3 u = b - a;
        float len = u.magnitude;
        if (len > 0)
        {
            u /= len;
            Vector3 w = origin - a, dp = dir - u * Vector3.Dot(dir, u), wp = w - u * Vector3.Dot(w, u);
            float qa = dp.sqrMagnitude, qb = Vector3.Dot(dp, wp), h = qb * qb - qa * (wp.sqrMagnitude - r * r);
            if (qa > 1e-12f && h >= 0)
            {
                float t = (-qb - MathF.Sqrt(h)) / qa, y = Vector3.Dot(w + dir * t, u);
                if (t >= 0 && y >= 0 && y <= len) best = MathF.Min(best, t);
            }
        }
        if (best > far) return false;
        Vector3 p = origin + dir * best;
        hit = Hit(best, p, p - Nearest(a, b, p));
        return true;
    }
}

// the ground: height gives its surface's world y at world (x, z)
public class TerrainCollider : Collider
{
    public Func<float, float, float> height;
    const float Step = 0.25f, Reach = 5000f;

    /// <summary>
    /// The ray is sampled every Step units and refined by halving, and nothing past Reach is found,
    /// so a ridge thinner than a step can be passed over, unlike Unity's exact test against the
    /// terrain.
    /// </summary>
    internal override bool Cast(Vector3 origin, Vector3 dir, float far, out RaycastHit hit)
    {
        hit = default;
        if (height == null) return false;
        float Above(float t) { Vector3 p = origin + dir * t; return p.y - height(p.x, p.z); }
        float limit = MathF.Min(far, Reach), near = 0;
        if (Above(0) <= 0) return false;
        for (float t = MathF.Min(Step, limit); ; t = MathF.Min(t + Step, limit))
        {
            if (Above(t) <= 0)
            {
                for (int i = 0; i < 24; i++)
                {
                    float mid = (near + t) * 0.5f;
                    if (Above(mid) > 0) near = mid; else t = mid;
                }
                Vector3 p = origin + dir * t;
                const float e = 0.05f;
                Vector3 n = new Vector3(height(p.x - e, p.z) - height(p.x + e, p.z), 2 * e, height(p.x, p.z - e) - height(p.x, p.z + e));
                hit = Hit(t, p, n);
                return true;
            }
            if (t >= limit) return false;
            near = t;
        }
    }
}

public class Rigidbody : Component
{
    public float mass = 1f, linearDamping, angularDamping = 0.05f;
    public bool isKinematic, useGravity = true;
    public Vector3 linearVelocity, angularVelocity, centerOfMass;
    public RigidbodyInterpolation interpolation;
    public CollisionDetectionMode collisionDetectionMode;
    [NonSerialized] Vector3? m_movePosition;
    [NonSerialized] Quaternion? m_moveRotation;
    [NonSerialized] bool m_held;
    [NonSerialized] Rigidbody m_heldTo;
    [NonSerialized] Vector3 m_heldAt;
    [NonSerialized] Quaternion m_heldTurn;

    public Vector3 position => transform.position;
    public Quaternion rotation => transform.rotation;
    public void MovePosition(Vector3 position) => m_movePosition = position;
    public void MoveRotation(Quaternion rotation) => m_moveRotation = rotation;

    internal void ApplyMoves()
    {
        if (m_movePosition is Vector3 p) transform.position = p;
        if (m_moveRotation is Quaternion q) transform.rotation = q;
        m_movePosition = null;
        m_moveRotation = null;
    }

    internal void Integrate(float dt)
    {
        Transform t = transform;
        if (useGravity) linearVelocity += Physics.gravity * dt;
        linearVelocity *= MathF.Max(0, 1 - linearDamping * dt);
        angularVelocity *= MathF.Max(0, 1 - angularDamping * dt);
        float angle = angularVelocity.magnitude * dt;
        if (angle > 0)
        {
            // turns about the centre of mass
            Vector3 com = t.position + t.rotation * centerOfMass;
            Quaternion turn = Quaternion.AngleAxis(angle * Mathf.Rad2Deg, angularVelocity.normalized);
            t.rotation = turn * t.rotation;
            t.position = com + turn * (t.position - com);
        }
        t.position += linearVelocity * dt;
    }

    // lifts the body out of the ground by its deepest collider and stops its fall
    internal void Rest(List<Collider> colliders, Func<float, float, float> ground)
    {
        float lift = 0;
        foreach (Collider c in colliders)
        {
            Bounds b = c.bounds;
            lift = MathF.Max(lift, ground(b.center.x, b.center.z) - b.min.y);
        }
        if (lift <= 0) return;
        transform.position += Vector3.up * lift;
        if (linearVelocity.y < 0) linearVelocity.y = 0;
    }

    // keeps the offset in to's space (the world's without one) that the body had when first held
    internal void Follow(Rigidbody to)
    {
        Transform t = transform;
        bool attached = to != null;
        if (!m_held || !ReferenceEquals(m_heldTo, to))
        {
            m_held = true;
            m_heldTo = to;
            m_heldAt = attached ? to.transform.InverseTransformPoint(t.position) : t.position;
            m_heldTurn = attached ? Quaternion.Inverse(to.rotation) * t.rotation : t.rotation;
        }
        t.position = attached ? to.transform.TransformPoint(m_heldAt) : m_heldAt;
        t.rotation = attached ? to.rotation * m_heldTurn : m_heldTurn;
    }
}

public class HingeJoint : Component
{
    public Rigidbody connectedBody;
    /// <summary>
    /// Simulate never reads axis: a hinged body is held rigidly at its first offset from
    /// connectedBody, or fixed in the world when that is null, whereas a Unity hinge lets the body
    /// swing about this axis.
    /// </summary>
    public Vector3 axis = Vector3.right;
}

public struct ContactPoint
{
    public Vector3 point { get; set; }
    public Vector3 normal { get; set; }
}

public class Collision
{
    readonly ContactPoint[] m_contacts;
    public Collision(Collider collider, ContactPoint[] contacts) { this.collider = collider; m_contacts = contacts; }
    public Collider collider { get; }
    public Rigidbody rigidbody => collider.attachedRigidbody;
    public GameObject gameObject => collider.gameObject;
    public ContactPoint GetContact(int index) => m_contacts[index];
}

public struct RaycastHit
{
    public Vector3 point { get; set; }
    public Vector3 normal { get; set; }
    public float distance { get; set; }
    public Collider collider { get; set; }
    /// <summary>
    /// This always gives the collider's transform, while Unity returns the transform of the hit
    /// collider's rigidbody when it has one.
    /// </summary>
    public Transform transform => collider != null ? collider.transform : null;
}

public struct LayerMask
{
    static readonly string[] names =
    {
        "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI", null, null,
        "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "character", "character_net",
        "character_ghost", "hitbox", "character_noenv", "vehicle", "tree", "item",
    };

    public int value { get; set; }
    public static implicit operator int(LayerMask mask) => mask.value;
    public static implicit operator LayerMask(int value) => new LayerMask { value = value };
    public static int NameToLayer(string layerName) => Array.IndexOf(names, layerName);

    public static int GetMask(params string[] layerNames)
    {
        int mask = 0;
        foreach (string n in layerNames)
        {
            int i = NameToLayer(n);
            if (i >= 0) mask |= 1 << i;
        }
        return mask;
    }
}

public static class Physics
{
    public static Vector3 gravity = new Vector3(0f, -9.81f, 0f);
    static HashSet<(Rigidbody, Collider)> touching = new();

    public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask)
    {
        Vector3 dir = direction.normalized;
        List<RaycastHit> hits = new();
        foreach (GameObject go in Frames.Live)
            if (go.activeInHierarchy && (layerMask & (1 << go.layer)) != 0)
                foreach (Collider c in go.GetComponents<Collider>())
                    if (c.enabled && c.Cast(origin, dir, maxDistance, out RaycastHit hit)) hits.Add(hit);
        return hits.ToArray();
    }

    /// <summary>The enabled colliders on the masked layers whose bounds come within radius of the point.</summary>
    public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask) =>
        Frames.Live.Where(go => go.activeInHierarchy && (layerMask & (1 << go.layer)) != 0)
            .SelectMany(go => go.GetComponents<Collider>())
            .Where(c => c.enabled && !(c is TerrainCollider) && (c.bounds.ClosestPoint(position) - position).magnitude <= radius).ToArray();

    public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
    {
        hitInfo = default;
        bool found = false;
        foreach (RaycastHit hit in RaycastAll(origin, direction, maxDistance, layerMask))
            if (!found || hit.distance < hitInfo.distance) { hitInfo = hit; found = true; }
        return found;
    }

    // one fixed step: moves the bodies, rests them on the ground, then reports overlaps
    public static void Simulate(float dt)
    {
        List<Rigidbody> bodies = new();
        List<Collider> solids = new();
        List<TerrainCollider> grounds = new();
        foreach (GameObject go in Frames.Live)
        {
            if (!go.activeInHierarchy) continue;
            bodies.AddRange(go.GetComponents<Rigidbody>());
            foreach (Collider c in go.GetComponents<Collider>())
                if (!c.enabled) continue;
                else if (c is TerrainCollider g) { if (g.height != null) grounds.Add(g); }
                else solids.Add(c);
        }
        Dictionary<Collider, Rigidbody> attached = new();
        foreach (Collider c in solids) attached[c] = c.attachedRigidbody;
        Dictionary<Rigidbody, Rigidbody> hinged = new();
        foreach (Rigidbody b in bodies)
            if (b.GetComponent<HingeJoint>() is HingeJoint h) hinged[b] = h.connectedBody;

        float Ground(float x, float z)
        {
            float top = float.NegativeInfinity;
            foreach (TerrainCollider g in grounds) top = MathF.Max(top, g.height(x, z));
            return top;
        }
        bool Related(Rigidbody a, Rigidbody b) => a == b ||
            hinged.TryGetValue(a, out Rigidbody ta) && ta == b || hinged.TryGetValue(b, out Rigidbody tb) && tb == a;

        foreach (Rigidbody b in bodies) b.ApplyMoves();
        // Bodies are only lifted out of the ground surfaces here; solids that overlap each other
        // are reported as collisions but never pushed apart, and no friction or bounce applies,
        // unlike Unity's contact solver.
        foreach (Rigidbody b in bodies)
        {
            if (b.isKinematic || hinged.ContainsKey(b)) continue;
            b.Integrate(dt);
            // the colliders of the body and of the bodies hinged to it hold it up
            List<Collider> feet = solids.FindAll(c => attached[c] is Rigidbody r && (r == b || hinged.TryGetValue(r, out Rigidbody to) && to == b));
            b.Rest(feet, Ground);
        }
        foreach (Rigidbody b in bodies)
            if (!b.isKinematic && hinged.TryGetValue(b, out Rigidbody to)) b.Follow(to);

        Dictionary<Collider, Bounds> boxes = new();
        foreach (Collider c in solids) boxes[c] = c.bounds;
        HashSet<(Rigidbody, Collider)> now = new();
        List<(Rigidbody body, Collision collision, bool enter)> events = new();
        foreach (Rigidbody b in bodies)
        {
            List<Collider> own = solids.FindAll(c => attached[c] == b);
            if (own.Count == 0) continue;
            foreach (Collider other in solids)
            {
                Rigidbody ob = attached[other];
                if (other.transform.IsChildOf(b.transform) || ob != null && Related(b, ob)) continue;
                if (b.isKinematic && (ob == null || ob.isKinematic)) continue;
                List<ContactPoint> contacts = new();
                foreach (Collider mine in own)
                    if (Overlap(boxes[mine], boxes[other], out ContactPoint contact)) contacts.Add(contact);
                if (contacts.Count == 0) continue;
                now.Add((b, other));
                events.Add((b, new Collision(other, contacts.ToArray()), !touching.Contains((b, other))));
            }
        }
        touching = now;
        // Messages go only to the game objects of bodies that own colliders, and no
        // OnCollisionExit is ever sent, while Unity also notifies a static collider's object and
        // sends OnCollisionExit when a pair stops touching.
        foreach ((Rigidbody body, Collision collision, bool enter) in events)
            foreach (Component c in body.gameObject.GetComponents<Component>())
                Frames.Call(c, enter ? "OnCollisionEnter" : "OnCollisionStay", collision);
    }

    // the contact is the middle of the overlap, its normal along the axis of least depth, from b towards a
    static bool Overlap(Bounds a, Bounds b, out ContactPoint contact)
    {
        contact = default;
        Vector3 lo = Vector3.Max(a.min, b.min), hi = Vector3.Min(a.max, b.max), depth = hi - lo;
        if (depth.x <= 0 || depth.y <= 0 || depth.z <= 0) return false;
        int axis = depth.x <= depth.y && depth.x <= depth.z ? 0 : depth.y <= depth.z ? 1 : 2;
        float side = Collider.At(a.center, axis) >= Collider.At(b.center, axis) ? 1 : -1;
        contact = new ContactPoint { point = (lo + hi) * 0.5f, normal = Collider.Axis(axis) * side };
        return true;
    }
}
