// Stand-in for the game: the server object (eating), server settings and damage types, plain; only what the plug-ins and the start call.
using System.Runtime.CompilerServices;
using FishNet.Object;

public class Server : NetworkBehaviour
{
    public static Server Instance;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnStartClient()
    {
        base.OnStartClient();
        Instance = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnStopClient()
    {
        base.OnStopClient();
    }

    // Server side of eating: the player eats the creature, which is consumed (despawned on every peer).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RpcLogic___FinishEatingCreature___1039939981(Creature creature, Player player)
    {
        if (!creature || !player || player.Dying.IsDead)
            return;
        GameNet.Despawn(creature);
    }

    private void OnDestroy()
    {
        if (Instance == this)
            Instance = null;
    }
}

public static class ServerSettings
{
    public static bool UseFriendlyFire;
}

public enum DamageType
{
    Melee,
    Bullet,
    Explosion,
    Fire,
    Poison
}
