/*
 * Tracks timed status effects on players under server authority. Definitions are registered once
 * in an ordinal lookup plus an ordered list, and are mirrored into the native status UI. On the
 * server, Apply stores one entry per target and status id, fires OnApplied, and broadcasts the
 * change to the target's owning connection. UpdateServer expires, removes and ticks those entries,
 * and reads also purge stale entries lazily. Clients keep their own expiry times from those
 * broadcasts and drive the native UI. InitializeNetwork and RegisterClient wire up serialization
 * and receipt, and ResetSession tears down per-session state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FishNet;
using FishNet.Connection;
using FishNet.Serializing;
using FishNet.Transporting;
using NativeStatusUI;
using UnityEngine;
namespace StatusCore;
/// <summary>
/// Passed to OnRemoved to say why a status ended.
/// </summary>
public enum StatusRemovalReason : byte
{ Expired, Removed, TargetUnavailable, SessionEnded }
public static class StatusApi
{
 private static readonly Dictionary<string,StatusDefinition> Definitions=new(StringComparer.Ordinal);
 private static readonly List<StatusDefinition> Ordered=new();
 /// <summary>
 /// Keyed by target object id and status id, so applying the same status twice to one target
 /// replaces the first entry.
 /// </summary>
 private static readonly Dictionary<StatusKey,ActiveStatus> ServerStatuses=new();
 private static readonly Dictionary<string,LocalStatus> LocalStatuses=new(StringComparer.Ordinal);
 /// <summary>
 /// Held in a field so that unregistering passes the same delegate instance that was registered.
 /// </summary>
 private static readonly Action<StatusChangeBroadcast,Channel> ClientHandler=OnClientChange;
 private static bool _networkInitialized,_clientRegistered;
 /// <summary>
 /// A read-only view over the live list, so registrations made later still show up.
 /// </summary>
 public static IReadOnlyList<StatusDefinition> Catalog=>Ordered.AsReadOnly();
 public static void Register(StatusDefinition definition)
 {
  if(definition==null)throw new ArgumentNullException(nameof(definition));
  // A duplicate id throws before the list or native UI is touched.
  if(!Definitions.TryAdd(definition.Id,definition))throw new InvalidOperationException($"Status '{definition.Id}' is already registered.");
  Ordered.Add(definition);NativeStatus.Register(definition.Id,definition.IconPng,definition.Color);
 }
 public static void Apply(Player target,string statusId,float duration,Player source=null)
 {
  // A null or deinitializing target throws ArgumentNullException, a duration of zero or less
  // throws, and an unknown id throws KeyNotFoundException.
  EnsureServer();if(target==null||target.IsDeinitializing)throw new ArgumentNullException(nameof(target));if(duration<=0)throw new ArgumentOutOfRangeException(nameof(duration));StatusDefinition definition=Definition(statusId);float now=Time.time;
  // A tick interval of zero or less disables ticking, leaving NextTick at 0. With now 10, duration
  // 5 and interval 1, the status expires at 15 and first ticks at 11.
  var active=new ActiveStatus(target,source,duration,now+duration,definition.TickInterval>0?now+definition.TickInterval:0f);
  // Overwriting an existing entry does not fire OnRemoved for the old one.
  ServerStatuses[new StatusKey(target.ObjectId,statusId)]=active;definition.OnApplied?.Invoke(Context(statusId,active,now));
  Send(target,new StatusChangeBroadcast(statusId,duration,true));
 }
 public static bool Remove(Player target,string statusId)
 {
  EnsureServer();return target!=null&&Remove(new StatusKey(target.ObjectId,statusId),StatusRemovalReason.Removed,true);
 }
 public static bool IsActive(Player target,string statusId)
 {
  if(target==null||!Definitions.ContainsKey(statusId))return false;
  // The host also answers from the server table, and this read can remove an entry that has
  // already lapsed.
  if(InstanceFinder.IsServerStarted)return TryGetServer(new StatusKey(target.ObjectId,statusId),out _);
  // Clients only hold statuses for players they own.
  return target.IsOwner&&TryGetLocal(statusId,out _,out _);
 }
 public static bool TryGet(Player target,string statusId,out StatusSnapshot snapshot)
 {
  snapshot=default;if(target==null||!Definitions.ContainsKey(statusId))return false;
  if(InstanceFinder.IsServerStarted&&TryGetServer(new StatusKey(target.ObjectId,statusId),out ActiveStatus active)){snapshot=Snapshot(statusId,active,Time.time);return true;}
  if(!target.IsOwner||!TryGetLocal(statusId,out LocalStatus local,out float remaining))return false;
  // Broadcasts carry no source, so a client snapshot always reports -1 as the source.
  snapshot=new StatusSnapshot(statusId,target.ObjectId,-1,local.Duration,remaining);return true;
 }
 internal static void InitializeNetwork()
 {
  if(_networkInitialized)return;
  // Later calls do nothing, and ResetSession does not clear this flag.
  GenericWriter<StatusChangeBroadcast>.SetWrite(WriteChange);GenericReader<StatusChangeBroadcast>.SetRead(ReadChange);_networkInitialized=true;
 }
 internal static void RegisterClient()
 {
  // When no ClientManager exists yet, the flag stays false, so a later call can retry.
  if(_clientRegistered||InstanceFinder.ClientManager==null)return;InstanceFinder.ClientManager.RegisterBroadcast<StatusChangeBroadcast>(ClientHandler);_clientRegistered=true;
 }
 internal static void UpdateServer()
 {
  if(!InstanceFinder.IsServerStarted||ServerStatuses.Count==0)return;float now=Time.time;
  // The keys are copied first because UpdateStatus can remove entries during the loop.
  foreach(StatusKey key in ServerStatuses.Keys.ToArray())UpdateStatus(key,now);
 }
 internal static void ResetSession()
 {
  if(_clientRegistered&&InstanceFinder.ClientManager!=null)InstanceFinder.ClientManager.UnregisterBroadcast<StatusChangeBroadcast>(ClientHandler);
  // A session end fires OnRemoved but sends no broadcast.
  foreach(StatusKey key in ServerStatuses.Keys.ToArray())Remove(key,StatusRemovalReason.SessionEnded,false);
  foreach(string id in LocalStatuses.Keys.ToArray())NativeStatus.Hide(id);LocalStatuses.Clear();_clientRegistered=false;
 }
 /// <summary>
 /// Duration 10, expiry 15 and now 7 give 8. Expiry 5 at now 7 gives -2, which clamps to 0.
 /// </summary>
 internal static void Validate(){if(Remaining(10f,15f,7f)!=8f||Remaining(10f,5f,7f)!=0f)throw new InvalidOperationException("Status Core duration validation failed.");}
 private static void UpdateStatus(StatusKey key,float now)
 {
  ActiveStatus active=ServerStatuses[key];StatusDefinition definition=Definitions[key.StatusId];StatusRemovalReason? reason=RemovalReason(active,definition,now);
  // Expired and Removed statuses always try to notify, while TargetUnavailable notifies only if
  // the target still exists and is not deinitializing. At most one tick runs per update, and the
  // next one is scheduled from now: interval 1, due 11, checked at 11.3 gives a next tick of 12.3.
  if(reason!=null){Remove(key,reason.Value,reason!=StatusRemovalReason.TargetUnavailable||active.Target&&!active.Target.IsDeinitializing);return;}if(definition.TickInterval<=0||now<active.NextTick)return;
  definition.OnTick?.Invoke(Context(key.StatusId,active,now));active.NextTick=now+definition.TickInterval;
 }
 private static StatusRemovalReason? RemovalReason(ActiveStatus active,StatusDefinition definition,float now)
 {
  // The target is checked first so Dying is never read on a missing target, and expiry is checked
  // before death.
  if(active.Target==null||active.Target.IsDeinitializing)return StatusRemovalReason.TargetUnavailable;if(now>=active.ExpiresAt)return StatusRemovalReason.Expired;
  return definition.RemoveOnDeath&&active.Target.Dying.IsDead?StatusRemovalReason.TargetUnavailable:null;
 }
 private static bool Remove(StatusKey key,StatusRemovalReason reason,bool notify)
 {
  // The entry is removed before OnRemoved runs, so the callback already sees the status as
  // inactive and can reapply it.
  if(!ServerStatuses.TryGetValue(key,out ActiveStatus active))return false;ServerStatuses.Remove(key);Definitions[key.StatusId].OnRemoved?.Invoke(Context(key.StatusId,active,Time.time),reason);
  if(notify&&active.Target!=null)Send(active.Target,new StatusChangeBroadcast(key.StatusId,0f,false));return true;
 }
 private static bool TryGetServer(StatusKey key,out ActiveStatus active)
 {
  if(!ServerStatuses.TryGetValue(key,out active))return false;StatusRemovalReason? reason=RemovalReason(active,Definitions[key.StatusId],Time.time);if(reason==null)return true;
  Remove(key,reason.Value,true);active=null;return false;
 }
 private static bool TryGetLocal(string statusId,out LocalStatus local,out float remaining)
 {
  // A local entry that has run out is dropped and hidden when it is read.
  if(LocalStatuses.TryGetValue(statusId,out local)){remaining=Mathf.Max(0f,local.ExpiresAt-Time.time);if(remaining>0)return true;LocalStatuses.Remove(statusId);NativeStatus.Hide(statusId);}
  local=default;remaining=0f;return false;
 }
 private static void OnClientChange(StatusChangeBroadcast message,Channel channel)
 {
  if(!Definitions.ContainsKey(message.StatusId))return;
  // Unknown ids are ignored. An active message restarts the timer on the client's own clock, and
  // any other message hides the status.
  if(message.Active&&message.Duration>0){LocalStatuses[message.StatusId]=new LocalStatus(message.Duration,Time.time+message.Duration);NativeStatus.Activate(message.StatusId,message.Duration);}
  else{LocalStatuses.Remove(message.StatusId);NativeStatus.Hide(message.StatusId);}
 }
 private static void Send(Player target,StatusChangeBroadcast message)
 {
  // Sends only to the target's owner. Nothing is sent if there is no valid connection or
  // ServerManager.
  NetworkConnection connection=target.Owner;if(connection!=null&&connection.IsValid&&InstanceFinder.ServerManager!=null)InstanceFinder.ServerManager.Broadcast(connection,message,true);
 }
 private static StatusDefinition Definition(string id){if(!Definitions.TryGetValue(id,out StatusDefinition definition))throw new KeyNotFoundException($"Status '{id}' is not registered.");return definition;}
 private static void EnsureServer(){if(!InstanceFinder.IsServerStarted)throw new InvalidOperationException("Statuses can only be applied by the server.");}
 private static StatusContext Context(string id,ActiveStatus active,float now)=>new(id,active.Target,active.Source,active.Duration,Remaining(active.Duration,active.ExpiresAt,now));
 private static StatusSnapshot Snapshot(string id,ActiveStatus active,float now)=>new(id,active.Target.ObjectId,active.Source?active.Source.ObjectId:-1,active.Duration,Remaining(active.Duration,active.ExpiresAt,now));
 /// <summary>
 /// The result is clamped to between 0 and the duration, and a duration of zero or less yields 0.
 /// </summary>
 private static float Remaining(float duration,float expiresAt,float now)=>duration<=0?0f:Mathf.Clamp(expiresAt-now,0f,duration);
 /// <summary>
 /// The field order here must match the order of reads in ReadChange.
 /// </summary>
 private static void WriteChange(Writer writer,StatusChangeBroadcast message){writer.WriteString(message.StatusId);writer.WriteSingle(message.Duration);writer.WriteBoolean(message.Active);}
 private static StatusChangeBroadcast ReadChange(Reader reader)=>new(reader.ReadStringAllocated(),reader.ReadSingle(),reader.ReadBoolean());
 private readonly record struct StatusKey(int TargetObjectId,string StatusId);
 /// <summary>
 /// NextTick is the only field that changes after an entry is created.
 /// </summary>
 private readonly record struct LocalStatus(float Duration,float ExpiresAt);private sealed class ActiveStatus(Player target,Player source,float duration,float expiresAt,float nextTick){internal Player Target{get;}=target;internal Player Source{get;}=source;internal float Duration{get;}=duration;internal float ExpiresAt{get;}=expiresAt;internal float NextTick{get;set;}=nextTick;}
}
