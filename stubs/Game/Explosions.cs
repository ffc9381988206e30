// Stand-in for the game: explosives and their effects, damage numbers and particles (printed), plain; only what the plug-ins and the start call.
using UnityEngine;

// How an explosive blows up (its effect's name).
public class ExplosionInfo
{
    public string Name;
}

public class Explosive : MonoBehaviour
{
    private ExplosionInfo _explosionInfo;

    internal void Setup(ExplosionInfo info) => _explosionInfo = info;

    public ExplosionInfo GetExplosionInfo() => _explosionInfo;
}

public static class ExplosionManager
{
    // The look and sound of an explosion.
    private static void ExplodeEffects(Vector3 position, ExplosionInfo info) =>
        Debug.Log($"[Explosion] {info.Name} effects at {position}");
}

public static class PlayerUI
{
    public static void AddDamageNumber(Vector3 position, int damage, bool killed) =>
        Debug.Log($"[DamageNumber] {damage}{(killed ? " (killed)" : "")} at {position}");
}

public static class ParticleManager
{
    public static void Play(string name, Vector3 position, Vector3 normal) =>
        Debug.Log($"[Particles] {name} at {position}");
}
