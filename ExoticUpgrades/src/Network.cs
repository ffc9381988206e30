/*
 * Carries melee upgrade effects over the network and boots the plugin. A client reports each of
 * its own melee hits together with the upgrade effects enabled on the weapon. The server re-checks
 * the request, keeps only the effects that weapon type may have, then applies cleave damage around
 * the hit point or a bleeding status to the struck player, and sends damage numbers or blood
 * particles back to the attacker's connection alone. Initialize must run before any message is
 * sent, because it installs the custom serializers. Registration flags persist across sessions;
 * the client-start patches set them and the client-stop patch clears them.
 */
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using FishNet;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Serializing;
using FishNet.Transporting;
using HarmonyLib;
using StatusCore;
using UnityEngine;

namespace ExoticUpgrades
{
    /// <summary>
    /// Static, process-wide state: the two registration flags stop repeated client starts from
    /// registering handlers twice, and ResetSession clears them so the next session registers
    /// again.
    /// </summary>
    static class MeleeNetwork
    {
        /// <summary>
        /// The same id is used to register the status definition and to apply it in ApplyBleed, so
        /// both uses must stay identical.
        /// </summary>
        const string StatusId = "LanvoRo.ExoticUpgrades.Bleeding";
        static bool _clientRegistered;
        static bool _serverRegistered;
        static ConfigEntry<int> _bleedDamage;
        static ConfigEntry<float> _bleedDuration;
        static ConfigEntry<float> _bleedInterval;
        /// <summary>
        /// Each handler is cached in one readonly field, so RegisterBroadcast and
        /// UnregisterBroadcast receive the same delegate instance.
        /// </summary>
        static readonly System.Action<NetworkConnection, MeleeHitRequest, Channel> ServerHitHandler = OnServerHit;
        static readonly System.Action<CleaveFeedbackBroadcast, Channel> ClientCleaveHandler = OnClientCleave;
        static readonly System.Action<BleedParticleBroadcast, Channel> ClientBleedParticleHandler = OnClientBleedParticle;
        /// <summary>
        /// Binds the bleed settings, installs the FishNet serializers for the three message types,
        /// and registers the bleeding status with TickBleeding as its per-tick callback.
        /// </summary>
        public static void Initialize( ConfigFile config )
        {
            _bleedDamage = config.Bind( "Melee.Bleed", "DamagePerTick", 2, "Damage dealt by each bleeding tick." );
            _bleedDuration = config.Bind( "Melee.Bleed", "Duration", 6f, "Bleeding duration in seconds. Repeated hits refresh it." );
            _bleedInterval = config.Bind( "Melee.Bleed", "TickInterval", 1f, "Seconds between bleeding damage ticks." );
            // Each writer must emit fields in exactly the order its matching reader consumes them,
            // or every later field is misread.
            GenericWriter<MeleeHitRequest>.SetWrite( WriteHit );
            GenericReader<MeleeHitRequest>.SetRead( ReadHit );
            GenericWriter<CleaveFeedbackBroadcast>.SetWrite( ( writer, message ) =>
            {
                writer.WriteVector3( message.Position );
                writer.WriteInt32( message.Damage );
                writer.WriteBoolean( message.Killed );
            } );
            GenericReader<CleaveFeedbackBroadcast>.SetRead( reader => new CleaveFeedbackBroadcast(
                reader.ReadVector3(), reader.ReadInt32(), reader.ReadBoolean() ) );
            GenericWriter<BleedParticleBroadcast>.SetWrite( ( writer, message ) => writer.WriteVector3( message.Position ) );
            GenericReader<BleedParticleBroadcast>.SetRead( reader => new BleedParticleBroadcast( reader.ReadVector3() ) );
            // The tick interval is read once, here, and clamped to 0.1–10 seconds: a configured 0
            // becomes 0.1 and 30 becomes 10. The icon bytes come from LoadPng, which throws if the
            // embedded file is absent.
            StatusApi.Register( new StatusDefinition(
                StatusId,
                "Bleeding",
                LoadPng( "bleeding.png" ),
                new Color32( 126, 20, 46, 255 ),
                Mathf.Clamp( _bleedInterval.Value, .1f, 10f ),
                null,
                TickBleeding,
                null,
                true ) );
        }
        /// <summary>
        /// If no ClientManager exists yet, the flag stays false so a later call can still register.
        /// </summary>
        public static void RegisterClient()
        {
            if ( _clientRegistered || !InstanceFinder.ClientManager ) return;
            InstanceFinder.ClientManager.RegisterBroadcast<CleaveFeedbackBroadcast>( ClientCleaveHandler );
            InstanceFinder.ClientManager.RegisterBroadcast<BleedParticleBroadcast>( ClientBleedParticleHandler );
            _clientRegistered = true;
        }
        public static void RegisterServer()
        {
            if ( _serverRegistered || !InstanceFinder.ServerManager ) return;
            // Passing true makes FishNet deliver this broadcast only from authenticated
            // connections.
            InstanceFinder.ServerManager.RegisterBroadcast<MeleeHitRequest>( ServerHitHandler, true );
            _serverRegistered = true;
        }
        /// <summary>
        /// Runs on the client that owns the holder. It turns the struck transform into a network
        /// object id and sends nothing when the target can't be resolved or no effect is enabled.
        /// The server repeats every check, so these early returns only save traffic.
        /// </summary>
        public static void ReportHit( Melee melee, Transform target, Vector3 position )
        {
            // The checks run in dependency order: melee, then its Holder, then the Owner read from
            // that holder.
            if ( !melee || !melee.Holder || !melee.Holder.Owner.IsLocalClient || !InstanceFinder.ClientManager ) return;
            if ( !TryResolveTarget( target, out int targetObjectId, out bool targetIsPlayer ) ) return;
            MeleeHitEffects effects = CaptureEffects( melee );
            if ( effects == MeleeHitEffects.None ) return;
            InstanceFinder.ClientManager.Broadcast( new MeleeHitRequest(
                melee.Holder.ObjectId, melee.ObjectId, targetObjectId, targetIsPlayer, position, effects ) );
        }
        /// <summary>
        /// Handlers are unregistered only while their manager still exists, but both flags are
        /// cleared regardless so the next session registers again.
        /// </summary>
        public static void ResetSession()
        {
            if ( _clientRegistered && InstanceFinder.ClientManager )
            {
                InstanceFinder.ClientManager.UnregisterBroadcast<CleaveFeedbackBroadcast>( ClientCleaveHandler );
                InstanceFinder.ClientManager.UnregisterBroadcast<BleedParticleBroadcast>( ClientBleedParticleHandler );
            }
            if ( _serverRegistered && InstanceFinder.ServerManager )
                InstanceFinder.ServerManager.UnregisterBroadcast<MeleeHitRequest>( ServerHitHandler );
            _clientRegistered = false;
            _serverRegistered = false;
        }
        /// <summary>
        /// Looks up the claimed attacker and weapon by object id, rejects the request through
        /// ValidHitRequest, then keeps only the effect bits this weapon may carry. For example,
        /// Cleave|Bleed sent for a non-knife is masked to Cleave alone.
        /// </summary>
        static void OnServerHit( NetworkConnection connection, MeleeHitRequest message, Channel channel )
        {
            Player attacker = PlayerFor( message.AttackerObjectId );
            Melee melee = MeleeFor( message.MeleeObjectId );
            if ( !ValidHitRequest( connection, attacker, melee, message ) ) return;
            MeleeHitEffects allowedEffects = UpgradeState.IsKnife( melee ) && !UpgradeState.IsKnuckles( melee )
                ? MeleeHitEffects.Cleave | MeleeHitEffects.Bleed
                : MeleeHitEffects.Cleave;
            MeleeHitEffects effects = message.Effects & allowedEffects;
            if ( effects.HasFlag( MeleeHitEffects.Cleave ) ) ApplyCleave( attacker, melee, message );
            // Bleed applies only when the primary target is a player; item or creature targets get
            // cleave only.
            if ( effects.HasFlag( MeleeHitEffects.Bleed ) && message.TargetIsPlayer ) ApplyBleed( attacker, message.TargetObjectId );
        }
        /// <summary>
        /// Hits living creatures within the radius, nearest first. Players are added only when
        /// friendly fire is on, and all of them share one target budget. Damage is max(1,
        /// round(sharpness damage × multiplier)): 10 × 0.5 gives 5, and a friendly player then
        /// takes max(1, round(5 × 0.25)) = 1. A budget of zero returns at once. A negative budget
        /// never reaches zero through the decrements, so no cap applies.
        /// </summary>
        static void ApplyCleave( Player attacker, Melee melee, MeleeHitRequest message )
        {
            int targetsLeft = MeleeEffects.CleaveTargetCount;
            if ( targetsLeft == 0 ) return;
            float radius = MeleeEffects.CleaveRadius;
            int damage = Mathf.Max( 1, Mathf.RoundToInt( melee.GetCurSharpness().Damage * MeleeEffects.CleaveDamageMultiplier ) );
            // The set is seeded with the primary target so the direct hit is not cleaved again.
            // Creatures and players are then recorded into this same set.
            HashSet<int> seen = new() { message.TargetObjectId };
            List<Creature> creatures = LivingCreaturesNear( message.Position, radius, seen );
            // Squared distance gives the same order as true distance without a square root.
            creatures.Sort( ( left, right ) => DistanceToCenter( left ).CompareTo( DistanceToCenter( right ) ) );
            foreach ( Creature creature in creatures )
            {
                creature.ServerChangeHp( damage );
                creature.ObserverHit( attacker, creature.transform.position,
                    Direction( attacker, creature.transform.position ), damage );
                SendCleaveFeedback( attacker, creature.transform.position, damage, creature.IsDead );
                // Stopping here also skips the player pass, so players are hit only with budget
                // the creatures left over.
                if ( --targetsLeft == 0 ) return;
            }
            // Keep area attacks cooperative unless the server explicitly enables team damage.
            if ( !ServerSettings.UseFriendlyFire ) return;
            // PlayersNear is lazy, so seen is updated as this loop advances.
            foreach ( Player player in PlayersNear( attacker, message.Position, radius, seen ) )
            {
                int friendlyDamage = Mathf.Max( 1, Mathf.RoundToInt( damage * .25f ) );
                Vector3 direction = Direction( attacker, player.Transform.position );
                player.Vitals.TakeDamage( friendlyDamage, player.Transform.position, direction, true );
                player.Vitals.ObserverHit( attacker, player.Transform.position, direction, friendlyDamage, DamageType.Melee );
                SendCleaveFeedback( attacker, player.Transform.position, friendlyDamage, player.Dying.IsDead );
                if ( --targetsLeft == 0 ) return;
            }
            float DistanceToCenter( Creature creature ) => ( creature.transform.position - message.Position ).sqrMagnitude;
        }
        /// <summary>
        /// Bleed needs a living target other than the attacker and requires friendly fire. Duration
        /// is clamped to 0.1–60 seconds before StatusApi.Apply.
        /// </summary>
        static void ApplyBleed( Player attacker, int targetObjectId )
        {
            Player target = PlayerFor( targetObjectId );
            if ( !target || target == attacker || target.Dying.IsDead || !ServerSettings.UseFriendlyFire ) return;
            float duration = Mathf.Clamp( _bleedDuration.Value, .1f, 60f );
            StatusApi.Apply( target, StatusId, duration, attacker );
        }
        static List<Creature> LivingCreaturesNear( Vector3 position, float radius, HashSet<int> seen )
        {
            List<Creature> creatures = new();
            foreach ( Item item in ItemManager.Items.Values )
            {
                // seen.Add runs before the distance test, so an out-of-range item is still
                // recorded; it also drops duplicate ids.
                if ( !item || !item.Creature || item.Creature.IsDead || !seen.Add( item.ObjectId ) ) continue;
                // The test is inclusive: an item exactly at the radius is kept.
                if ( ( item.transform.position - position ).magnitude > radius ) continue;
                creatures.Add( item.Creature );
            }
            return creatures;
        }
        /// <summary>
        /// Skips the attacker and any id already in seen. Only players within the radius,
        /// inclusive, are yielded.
        /// </summary>
        static IEnumerable<Player> PlayersNear( Player attacker, Vector3 position, float radius, HashSet<int> seen )
        {
            foreach ( Player player in PlayerManager.AlivePlayers )
            {
                if ( !player || player == attacker || !seen.Add( player.ObjectId ) ) continue;
                if ( Vector3.Distance( player.Transform.position, position ) <= radius ) yield return player;
            }
        }
        /// <summary>
        /// Linear scan over all players; returns null when no player has that id.
        /// </summary>
        static Player PlayerFor( int objectId )
        {
            foreach ( Player player in PlayerManager.Players )
                if ( player && player.ObjectId == objectId ) return player;
            return null;
        }
        /// <summary>
        /// Body parts are checked first, so a hit on a player never resolves to an item. With
        /// neither found, objectId is -1 and the Unity bool conversion of the null item returns
        /// false.
        /// </summary>
        static bool TryResolveTarget( Transform target, out int objectId, out bool isPlayer )
        {
            Player player = PlayerManager.GetPlayerFromBodyPart( target );
            if ( player )
            {
                objectId = player.ObjectId;
                isPlayer = true;
                return true;
            }
            Item item = ItemManager.Get( target );
            objectId = item ? item.ObjectId : -1;
            isPlayer = false;
            return item;
        }
        /// <summary>
        /// Client-side view of the enabled upgrades; bleed is captured only for knives.
        /// </summary>
        static MeleeHitEffects CaptureEffects( Melee melee )
        {
            MeleeHitEffects effects = MeleeHitEffects.None;
            if ( UpgradeState.IsEnabled( melee, UpgradeState.Cleave ) )
                effects |= MeleeHitEffects.Cleave;
            if ( UpgradeState.IsKnife( melee ) && UpgradeState.IsEnabled( melee, UpgradeState.Bleed ) )
                effects |= MeleeHitEffects.Bleed;
            return effects;
        }
        /// <summary>
        /// Returns null when the id is missing or belongs to an item that is not a Melee.
        /// </summary>
        static Melee MeleeFor( int objectId )
        {
            foreach ( Item item in ItemManager.Items.Values )
                if ( item && item.ObjectId == objectId && item is Melee melee ) return melee;
            return null;
        }
        /// <summary>
        /// Accepts a request only if the sending connection owns the attacker, the attacker holds
        /// the weapon, the hit point is within the weapon's native range plus 2 of the attacker's
        /// camera, and a target of the claimed kind lies within 4 units of that point. With a
        /// native range of 3, hits beyond 5 units are refused.
        /// </summary>
        static bool ValidHitRequest( NetworkConnection connection, Player attacker, Melee melee, MeleeHitRequest message )
        {
            if ( !attacker || attacker.Owner != connection || !melee || melee.Holder != attacker ) return false;
            float maxRange = MeleeEffects.NativeRange( melee ) + 2f;
            if ( Vector3.Distance( attacker.CamObject.position, message.Position ) > maxRange ) return false;
            Player targetPlayer = PlayerFor( message.TargetObjectId );
            Item targetItem = ItemFor( message.TargetObjectId );
            // The infinite fallback position makes the 4-unit test fail whenever neither lookup
            // found a target.
            Vector3 targetPosition = message.TargetIsPlayer && targetPlayer ? targetPlayer.Transform.position
                : targetItem ? targetItem.transform.position : new Vector3( float.PositiveInfinity, 0f, 0f );
            bool exists = message.TargetIsPlayer ? targetPlayer : targetItem;
            return exists && Vector3.Distance( targetPosition, message.Position ) <= 4f;
        }
        static Item ItemFor( int objectId )
        {
            foreach ( Item item in ItemManager.Items.Values )
                if ( item && item.ObjectId == objectId ) return item;
            return null;
        }
        /// <summary>
        /// Unit vector from the attacker's camera to the target; Unity returns zero when the two
        /// points coincide.
        /// </summary>
        static Vector3 Direction( Player attacker, Vector3 target ) => (target - attacker.CamObject.position).normalized;
        /// <summary>
        /// Client-side handlers: cleave shows a damage number; bleed plays a small blood effect
        /// pointing up.
        /// </summary>
        static void OnClientCleave( CleaveFeedbackBroadcast message, Channel channel ) =>
            PlayerUI.AddDamageNumber( message.Position, message.Damage, message.Killed );
        static void OnClientBleedParticle( BleedParticleBroadcast message, Channel channel ) =>
            ParticleManager.Play( "BloodSmall", message.Position, Vector3.up );
        /// <summary>
        /// Sent only to the attacker's connection, and skipped when that owner is null or no longer
        /// valid.
        /// </summary>
        static void SendCleaveFeedback( Player attacker, Vector3 position, int damage, bool killed )
        {
            NetworkConnection connection = attacker.Owner;
            if ( connection != null && connection.IsValid )
                InstanceFinder.ServerManager.Broadcast( connection,
                    new CleaveFeedbackBroadcast( position, damage, killed ) );
        }
        static void SendBleedParticle( Player attacker, Vector3 position )
        {
            NetworkConnection connection = attacker.Owner;
            if ( connection != null && connection.IsValid )
                InstanceFinder.ServerManager.Broadcast( connection, new BleedParticleBroadcast( position ) );
        }
        /// <summary>
        /// Each tick needs a living target and a surviving source. Damage is clamped to 0–100 and
        /// applied with no direction. Observers are told the hit is DamageType.Bullet, and the
        /// particle goes only to the source's connection.
        /// </summary>
        static void TickBleeding( StatusContext context )
        {
            if ( !context.Target || context.Target.Dying.IsDead || !context.Source ) return;
            int damage = Mathf.Clamp( _bleedDamage.Value, 0, 100 );
            context.Target.Vitals.TakeDamage( damage, context.Target.Transform.position, Vector3.zero, true );
            context.Target.Vitals.ObserverHit( context.Source, context.Target.Transform.position, Vector3.zero, damage, DamageType.Bullet );
            SendBleedParticle( context.Source, context.Target.Transform.position );
        }
        /// <summary>
        /// Reads an embedded resource named with the "ExoticUpgrades." prefix and copies it into a
        /// byte array. A missing resource throws, which aborts Initialize and so plugin loading.
        /// </summary>
        static byte[] LoadPng( string resource )
        {
            using System.IO.Stream stream = typeof( MeleeNetwork ).Assembly.GetManifestResourceStream(
                "ExoticUpgrades." + resource ) ?? throw new System.InvalidOperationException(
                "Embedded status icon '" + resource + "' was not found." );
            using System.IO.MemoryStream data = new();
            stream.CopyTo( data );
            return data.ToArray();
        }
        /// <summary>
        /// Wire layout: three Int32 ids, a bool, a Vector3, then the effects as one byte. Only the
        /// low eight bits of the flags survive the cast.
        /// </summary>
        static void WriteHit( Writer writer, MeleeHitRequest message )
        {
            writer.WriteInt32( message.AttackerObjectId );
            writer.WriteInt32( message.MeleeObjectId );
            writer.WriteInt32( message.TargetObjectId );
            writer.WriteBoolean( message.TargetIsPlayer );
            writer.WriteVector3( message.Position );
            writer.WriteUInt8Unpacked( (byte)message.Effects );
        }
        static MeleeHitRequest ReadHit( Reader reader ) => new(
            reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32(), reader.ReadBoolean(), reader.ReadVector3(),
            (MeleeHitEffects)reader.ReadUInt8Unpacked() );
    }

    /// <summary>
    /// Both hard dependencies must be present, or BepInEx will not load this plugin.
    /// </summary>
    [BepInDependency( "LanvoRo.UpgradeCore", BepInDependency.DependencyFlags.HardDependency )]
    [BepInDependency( "LanvoRo.StatusCore", BepInDependency.DependencyFlags.HardDependency )]
    [BepInPlugin( Id, "Exotic Upgrades", "0.4.0" )]
    public class Plugin : BaseUnityPlugin
    {
        public const string Id = "LanvoRo.ExoticUpgrades";
        public static string Name => "Exotic Upgrades";
        public static string Version => "0.4.0";
        /// <summary>
        /// Assigned in Awake, so it is null for any code that runs earlier.
        /// </summary>
        internal static BepInEx.Logging.ManualLogSource Log { get; private set; }
        /// <summary>
        /// All subsystems are initialized first, then validated, and Harmony patching comes last,
        /// so patched hooks start running only once the subsystems they call have been set up.
        /// </summary>
        void Awake()
        {
            Log = Logger;
            UpgradeState.Initialize( Config );
            ProjectileNetwork.Initialize();
            MeleeNetwork.Initialize( Config );
            MeleeEffects.Initialize( Config );
            HomingBullets.Initialize( Config );
            ExplosiveBullets.Initialize( Config );
            RicochetBullets.Initialize( Config );
            SlowMoBullets.Initialize( Config );
            SplitShotBullets.Initialize( Config );
            ExoticGacha.Initialize( Config );
            ExoticGacha.Validate();
            UpgradeState.Validate();
            HomingBullets.Validate();
            ExplosiveBullets.Validate();
            RicochetBullets.Validate();
            SlowMoBullets.Validate();
            SplitShotBullets.Validate();
            ProjectileNetwork.Validate();
            MeleeEffects.Validate();
            Harmony.CreateAndPatchAll( typeof( Plugin ).Assembly, Id );
            Log.LogInfo( $"Plugin {Name} is loaded!" );
            Log.LogInfo( "Exotic upgrades coexist with native skins in each island's slot-machine weapon pool." );
        }
        /// <summary>
        /// Forwards Unity's per-frame Update to the melee effects.
        /// </summary>
        void Update() => MeleeEffects.Update();
        /// <summary>
        /// True only while the game's input asset exists and the WeaponInspect action is held.
        /// </summary>
        static bool InspectHeld() => GameInfo.Input && GameInfo.Input.actions["WeaponInspect"].IsPressed();
        /// <summary>
        /// Rewrites the array in place, one velocity at a time.
        /// </summary>
        static void ApplySlowSpeed( UnityEngine.Vector3[] velocities, ProjectileProfile profile )
        {
            for ( int i = 0; i < velocities.Length; i++ )
                velocities[i] = SlowMoBullets.ApplySpeed( velocities[i], profile );
        }
        /// <summary>
        /// Harmony's triple-underscore convention injects the private fields _player and _heldItem.
        /// Returning false skips the original, so while inspect is held on a supported item, skin
        /// cycling becomes upgrade selection. If TrySelect fails, the original skin change still
        /// runs.
        /// </summary>
        [HarmonyPatch( typeof( PlayerHolding ), "ChangeSkinInput" )]
        static class ChangeSkinInputPatch
        {
            static bool Prefix( Player ____player, Item ____heldItem, ref UnityEngine.InputSystem.InputAction.CallbackContext context )
            {
                if ( ____player.BlockInputs || !InspectHeld() || !____heldItem || !UpgradeState.SupportsExoticUpgrades( ____heldItem ) ) return true;
                // A positive input value selects in one direction and any other value in the
                // other.
                return !UpgradeState.TrySelect( ____heldItem, context.ReadValue<float>() > 0f );
            }
        }
        [HarmonyPatch( typeof( PlayerHolding ), "ReloadInput" )]
        static class ReloadInputPatch
        {
            /// <summary>
            /// Same gating as the skin patch: reload toggles the selected upgrade instead, and
            /// reloads normally when the toggle does not take effect.
            /// </summary>
            static bool Prefix( Player ____player, Item ____heldItem )
            {
                if ( ____player.BlockInputs || !InspectHeld() || !____heldItem || !UpgradeState.SupportsExoticUpgrades( ____heldItem ) ) return true;
                return !UpgradeState.TryToggleSelected( ____heldItem );
            }
        }
        [HarmonyPatch( typeof( WeaponUI ), "UpdateInspectedItemText" )]
        static class InspectionTextPatch
        {
            /// <summary>
            /// Runs before the original builds the text, so the upgrade details are already part of
            /// the extra description it uses.
            /// </summary>
            static void Prefix( Item ____inspectedItem, ref string ____extraDescription )
            {
                if ( ____inspectedItem && UpgradeState.SupportsExoticUpgrades( ____inspectedItem ) )
                    ____extraDescription = UpgradeState.WithInspection( ____extraDescription, ____inspectedItem );
            }
        }
        [HarmonyPatch( typeof( ProjectileManager ), "AddProjectile" )]
        static class AddProjectilePatch
        {
            /// <summary>
            /// __state records the projectile count before adding, so the postfix can find the new
            /// projectiles. NPC, remote and weaponless shots run unchanged. A split shot is
            /// rerouted through AddProjectiles as a one-element array and the original is skipped.
            /// Otherwise the velocity is slowed and a one-projectile shot is announced before the
            /// original adds it.
            /// </summary>
            static bool Prefix( ProjectileManager __instance, Player owner, WeaponInfo weaponInfo,
                bool isLocal, UnityEngine.Vector3 pos, ref UnityEngine.Vector3 velocity, uint catchingUpToDo, uint id, bool fromNpc, out int __state )
            {
                __state = __instance.GetType( weaponInfo.ProjectileType ).Projectiles.Count;
                if ( !isLocal || fromNpc || !weaponInfo.Weapon ) return true;
                ProjectileProfile profile = ProjectileProfile.Capture( weaponInfo.Weapon ).Clamped();
                if ( profile.Effects == ProjectileEffects.None ) return true;
                if ( profile.Effects.HasFlag( ProjectileEffects.SplitShot ) && profile.SplitCount > 1 )
                {
                    // Complementing makes the count negative, even for 0 (~0 = -1; ~7 = -8), so
                    // this postfix skips registration and AddProjectilesPatch's postfix registers
                    // the split projectiles instead.
                    __state = ~__state;
                    __instance.AddProjectiles( owner, weaponInfo, true, pos, new[] { velocity },
                        catchingUpToDo, id, false );
                    return false;
                }
                velocity = SlowMoBullets.ApplySpeed( velocity, profile );
                // The next id is read before the original adds the projectile, so it names the one
                // about to be created.
                ProjectileNetwork.SendShot( owner, ProjectileNetwork.NextId( __instance ), 1, profile );
                return true;
            }
            static void Postfix( ProjectileManager __instance, WeaponInfo weaponInfo, int __state )
            { if ( __state >= 0 ) ProjectileNetwork.RegisterNew( __instance, weaponInfo, __state ); }
        }
        [HarmonyPatch( typeof( ProjectileManager ), "AddProjectiles" )]
        static class AddProjectilesPatch
        {
            /// <summary>
            /// The velocity array is replaced by the expanded split set and slowed, and the
            /// announced count matches its new length. The postfix always registers whatever was
            /// added after the recorded count.
            /// </summary>
            static void Prefix( ProjectileManager __instance, Player owner, WeaponInfo weaponInfo,
                bool isLocal, ref UnityEngine.Vector3[] velocities, out int __state )
            {
                __state = __instance.GetType( weaponInfo.ProjectileType ).Projectiles.Count;
                if ( !isLocal || !weaponInfo.Weapon ) return;
                ProjectileProfile profile = ProjectileProfile.Capture( weaponInfo.Weapon ).Clamped();
                if ( profile.Effects == ProjectileEffects.None ) return;
                velocities = SplitShotBullets.Expand( velocities, profile );
                ApplySlowSpeed( velocities, profile );
                ProjectileNetwork.SendShot( owner, ProjectileNetwork.NextId( __instance ), velocities.Length, profile );
            }
            static void Postfix( ProjectileManager __instance, WeaponInfo weaponInfo, int __state )
            => ProjectileNetwork.RegisterNew( __instance, weaponInfo, __state );
        }
        [HarmonyPatch( typeof( ProjectileManager ), "FixedUpdate" )]
        static class ProjectileUpdatePatch
        {
            /// <summary>
            /// Runs before each physics step of the projectile manager: homing steers first,
            /// expired explosive and ricochet projectiles are removed, then network bookkeeping is
            /// cleaned up.
            /// </summary>
            static void Prefix( ProjectileManager __instance )
            {
                HomingBullets.Steer( __instance );
                ExplosiveBullets.RemoveExpired( __instance );
                RicochetBullets.RemoveExpired( __instance );
                ProjectileNetwork.Cleanup();
            }
        }
        [HarmonyPatch( typeof( ProjectileManager ), "Hit" )]
        static class ProjectileHitPatch
        {
            /// <summary>
            /// A successful bounce skips the original hit and sets __state true, so the postfix
            /// does not explode a projectile that ricocheted.
            /// </summary>
            static bool Prefix( Projectile projectile, ref UnityEngine.RaycastHit hit, out bool __state )
            {
                if ( RicochetBullets.TryBounce( projectile, hit ) ) { __state = true; return false; }
                __state = false;
                return true;
            }
            static void Postfix( Projectile projectile, ref UnityEngine.RaycastHit hit, bool __state )
            {
                if ( !__state ) ExplosiveBullets.Explode( projectile, hit.point );
            }
        }
        /// <summary>
        /// Both client and server sides are registered from either start hook; the registration
        /// flags make repeated calls harmless.
        /// </summary>
        [HarmonyPatch( typeof( Player ), "OnStartClient" )]
        static class PlayerClientStartPatch
        {
            static void Postfix()
            {
                ProjectileNetwork.RegisterClient(); ProjectileNetwork.RegisterServer();
                MeleeNetwork.RegisterClient(); MeleeNetwork.RegisterServer();
            }
        }
        [HarmonyPatch( typeof( Server ), "OnStartClient" )]
        static class NetworkStartPatch
        {
            static void Postfix()
            {
                ProjectileNetwork.RegisterClient(); ProjectileNetwork.RegisterServer();
                MeleeNetwork.RegisterClient(); MeleeNetwork.RegisterServer();
            }
        }
        [HarmonyPatch( typeof( Server ), "OnStopClient" )]
        static class NetworkStopPatch
        {
            /// <summary>
            /// Runs before the original stop, while the managers still exist to unregister from. It
            /// also resets the melee effects.
            /// </summary>
            static void Prefix()
            {
                ProjectileNetwork.ResetSession(); MeleeNetwork.ResetSession();
                MeleeEffects.Reset();
            }
        }
    }

    /// <summary>
    /// A record struct gives value equality and hashing over both fields, so the pair can serve as
    /// a dictionary key.
    /// </summary>
    readonly record struct ProjectileKey( int OwnerObjectId, uint ProjectileId );
}
