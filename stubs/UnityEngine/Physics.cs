// Stand-in for the Unity engine: colliders, physics queries (OverlapSphere, Raycast against world AABBs), RaycastHit and Rigidbody, plain; only what the plug-ins and the other stand-ins call.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine;

/// <summary>
/// A box in world space: centre at transform.position, extent <see cref="size"/> (rotation and scale
/// ignored). Queries see it while it is alive and its GameObject active in the hierarchy.
/// </summary>
public class Collider : Component
{
    public Vector3 size = Vector3.one;

    public Bounds bounds => new(transform.position, size);

    internal override void OnAdded() => Physics.Register(this);
}

public class BoxCollider : Collider
{
}

public struct RaycastHit
{
    public Vector3 point { get; set; }
    public Vector3 normal { get; set; }
    public float distance { get; set; }
    public Collider collider { get; set; }
    public Transform transform => collider ? collider.transform : null;
}

public static class Physics
{
    private static readonly List<Collider> s_colliders = new();

    internal static void Register(Collider collider) => s_colliders.Add(collider);

    /// <summary>Colliders whose box touches the sphere and whose GameObject layer is in the mask.</summary>
    public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = ~0) =>
        Existing(layerMask).Where(collider =>
        {
            var bounds = collider.bounds;
            var min = bounds.min;
            var max = bounds.max;
            var closest = new Vector3(
                Math.Clamp(position.x, min.x, max.x),
                Math.Clamp(position.y, min.y, max.y),
                Math.Clamp(position.z, min.z, max.z));
            return (closest - position).sqrMagnitude <= radius * radius;
        }).ToArray();

    public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = ~0) =>
        Raycast(origin, direction, out _, maxDistance, layerMask);

    /// <summary>Nearest box that the ray enters within maxDistance (boxes around the origin are not hit).</summary>
    public static bool Raycast(
        Vector3 origin,
        Vector3 direction,
        out RaycastHit hitInfo,
        float maxDistance = Mathf.Infinity,
        int layerMask = ~0)
    {
        hitInfo = default;
        var ray = direction.normalized;
        if (ray == Vector3.zero)
            return false;

        var found = false;
        foreach (var collider in Existing(layerMask))
        {
            var bounds = collider.bounds;
            if (!Enter(origin, ray, bounds.min, bounds.max, out var distance, out var normal) ||
                distance > maxDistance || found && distance >= hitInfo.distance)
                continue;
            found = true;
            hitInfo = new RaycastHit
            {
                point = origin + ray * distance,
                normal = normal,
                distance = distance,
                collider = collider
            };
        }

        return found;
    }

    private static IEnumerable<Collider> Existing(int layerMask)
    {
        s_colliders.RemoveAll(collider => !collider);
        return s_colliders.ToArray().Where(collider =>
            collider.gameObject.activeInHierarchy &&
            (layerMask & (1 << collider.gameObject.layer)) != 0);
    }

    private static bool Enter(Vector3 origin, Vector3 ray, Vector3 min, Vector3 max, out float distance, out Vector3 normal)
    {
        distance = 0f;
        normal = Vector3.zero;
        var enter = float.NegativeInfinity;
        var exit = float.PositiveInfinity;
        var axis = -1;
        for (var i = 0; i < 3; i++)
        {
            var o = Axis(origin, i);
            var d = Axis(ray, i);
            var low = Axis(min, i);
            var high = Axis(max, i);
            if (Math.Abs(d) < 1e-9f)
            {
                if (o < low || o > high)
                    return false;
                continue;
            }

            var t1 = (low - o) / d;
            var t2 = (high - o) / d;
            if (t1 > t2)
                (t1, t2) = (t2, t1);
            if (t1 > enter)
            {
                enter = t1;
                axis = i;
            }

            exit = Math.Min(exit, t2);
            if (enter > exit)
                return false;
        }

        if (axis < 0 || enter < 0f)
            return false;
        distance = enter;
        var sign = Axis(ray, axis) > 0f ? -1f : 1f;
        normal = axis == 0 ? new(sign, 0f, 0f) : axis == 1 ? new(0f, sign, 0f) : new(0f, 0f, sign);
        return true;
    }

    private static float Axis(Vector3 v, int i) => i == 0 ? v.x : i == 1 ? v.y : v.z;
}

public enum ForceMode
{
    Force,
    Impulse
}

/// <summary>Holds a velocity; forces change it (Force over one fixed step) as on a mass of 1. Nothing integrates it here.</summary>
public class Rigidbody : Component
{
    public Vector3 velocity;

    public Vector3 worldCenterOfMass => transform.position;

    public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force) =>
        velocity += mode == ForceMode.Impulse ? force : force * Time.fixedDeltaTime;

    /// <summary>Pushes away from the position, full force at the centre falling linearly to zero at the radius.</summary>
    public void AddExplosionForce(float explosionForce, Vector3 explosionPosition, float explosionRadius)
    {
        var offset = worldCenterOfMass - explosionPosition;
        var distance = offset.magnitude;
        if (explosionRadius > 0f && distance > explosionRadius)
            return;
        var falloff = explosionRadius > 0f ? 1f - distance / explosionRadius : 1f;
        AddForce(offset.normalized * (explosionForce * falloff));
    }
}
