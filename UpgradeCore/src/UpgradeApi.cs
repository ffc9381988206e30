/*
 * A registry of upgrade definitions and of per-context rules that override their parameters and
 * triggers. UpgradeApi keeps the definition list and id dictionary, and it shares both by
 * reference with UpgradeCatalog, so each Register call is visible through the catalog. Definitions
 * declare scopes, triggers, acquisition tags and bounded float parameters. UpgradeContexts stores
 * one UpgradeRules per (context, upgrade) pair, and Configure checks it against the definition.
 * The effective values are then the override where one exists and the default otherwise. Configure
 * needs the context and the upgrade registered first, and the legacy context exists only after
 * Initialize.
 */
using BepInEx.Configuration;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace UpgradeCore;

/// <summary>
/// Item is null for player targets; SubjectId is "self" for players and the item's numeric ID for
/// item models.
/// </summary>
public readonly record struct UpgradeTarget(ulong PlayerId, UpgradeScope Scope, string SubjectId, Item Item)
{
 /// <summary>Player tag</summary>
 public static UpgradeTarget ForPlayer(Player player)
 {
  // The negation relies on Player converting to bool, so a null reference, and anything else that
  // converts to false, throws here.
  if (!player){ throw new ArgumentNullException(nameof(player)); }
  return ForPlayer(player.SteamID);
 }

 /// <summary>Player tag</summary>
 public static UpgradeTarget ForPlayer(ulong playerId)=>new(playerId,UpgradeScope.Player,"self",null);

 /// <summary>Item in ItemList tag</summary>
 public static UpgradeTarget ForItemModel(Player player, Item item)
 {
  if (!player){ throw new ArgumentNullException(nameof(player)); }
  return ForItemModel(player.SteamID, item);
 }

 /// <summary>Item in ItemList tag</summary>
 public static UpgradeTarget ForItemModel(ulong playerId, Item item)
 {
  if (!item)
  {
   throw new ArgumentNullException(nameof(item));
  }
  // The invariant culture keeps SubjectId independent of locale: item ID 1200 always gives "1200",
  // never "1,200" or "1 200".
  return new(playerId, UpgradeScope.ItemModel,item.ID.ToString(System.Globalization.CultureInfo.InvariantCulture),item);
 }
}

/// <summary>
/// A named float parameter with a default value and inclusive bounds.
/// </summary>
public sealed class UpgradeParameterDefinition
{
 public UpgradeParameterDefinition(string id,float defaultValue,float minimum,float maximum)
 {
  Id=UpgradeApi.Required(id,nameof(id));
  // NaN anywhere is rejected, and the order minimum <= default <= maximum must hold: bounds 0..4
  // with default 5 throw.
  if (float.IsNaN(defaultValue)||float.IsNaN(minimum)||float.IsNaN(maximum)||minimum>maximum||defaultValue<minimum||defaultValue>maximum){ throw new ArgumentOutOfRangeException(nameof(defaultValue),"Upgrade parameter bounds are invalid."); }
  DefaultValue=defaultValue;
  Minimum=minimum;
  Maximum=maximum;
 }
 public string Id { get; }
 public float DefaultValue { get; }
 public float Minimum { get; }
 public float Maximum { get; }
 /// <summary>
 /// Bounds 0..4 turn 9 into 4 and -1 into 0.
 /// </summary>
 internal float Clamp(float value)=>Mathf.Clamp(value,Minimum,Maximum);
}

/// <summary>
/// Describes one upgrade: identity, texts, supported scopes, triggers, acquisition tags, icon bytes
/// and parameter definitions. Every overload chains into the last constructor.
/// </summary>
public sealed class UpgradeDefinition
{
 private readonly byte[] _iconPng;
 private readonly Func<IReadOnlyDictionary<string,float>,string> _detailedDescription;
 private readonly UpgradeScope _primaryScope;
 private readonly HashSet<UpgradeScope> _scopes;
 private readonly HashSet<string> _triggers;
 private readonly HashSet<string> _acquisitionTags;
 private readonly Dictionary<string,UpgradeParameterDefinition> _parameters;
 public UpgradeDefinition(string id,string displayName,UpgradeScope scope,byte[] iconPng,Color badgeColor,Func<UpgradeTarget,bool>? isCompatible=null,IEnumerable<string>? acquisitionTags=null) : this(id,displayName,new[]{scope},iconPng,badgeColor,isCompatible,acquisitionTags,null,null) { }
 public UpgradeDefinition(string id,string displayName,UpgradeScope scope,byte[] iconPng,Color badgeColor,string abstractDescription,Func<IReadOnlyDictionary<string,float>,string> detailedDescription,Func<UpgradeTarget,bool>? isCompatible=null,IEnumerable<string>? acquisitionTags=null,IEnumerable<string>? supportedTriggers=null,IEnumerable<UpgradeParameterDefinition>? parameters=null) : this(id,displayName,new[]{scope},iconPng,badgeColor,abstractDescription,detailedDescription,isCompatible,acquisitionTags,supportedTriggers,parameters) { }
 /// <summary>
 /// Without descriptions, the abstract text is empty and the detailed text is always empty,
 /// whatever the parameters.
 /// </summary>
 public UpgradeDefinition(string id,string displayName,IEnumerable<UpgradeScope> supportedScopes,byte[] iconPng,Color badgeColor,Func<UpgradeTarget,bool>? isCompatible=null,IEnumerable<string>? acquisitionTags=null,IEnumerable<string>? supportedTriggers=null,IEnumerable<UpgradeParameterDefinition>? parameters=null) : this(id,displayName,supportedScopes,iconPng,badgeColor,string.Empty,_=>string.Empty,isCompatible,acquisitionTags,supportedTriggers,parameters) { }
 public UpgradeDefinition(string id,string displayName,IEnumerable<UpgradeScope> supportedScopes,byte[] iconPng,Color badgeColor,string abstractDescription,Func<IReadOnlyDictionary<string,float>,string> detailedDescription,Func<UpgradeTarget,bool>? isCompatible=null,IEnumerable<string>? acquisitionTags=null,IEnumerable<string>? supportedTriggers=null,IEnumerable<UpgradeParameterDefinition>? parameters=null)
 {
  Id=UpgradeApi.Required(id,nameof(id));
  DisplayName=UpgradeApi.Required(displayName,nameof(displayName));
  AbstractDescription=abstractDescription??throw new ArgumentNullException(nameof(abstractDescription));
  _detailedDescription=detailedDescription??throw new ArgumentNullException(nameof(detailedDescription));
  // The scopes are materialized once so that the first one listed can become the primary scope.
  var scopes=(supportedScopes??throw new ArgumentNullException(nameof(supportedScopes))).ToArray();
  _scopes=new(scopes);
  // Duplicate scopes collapse in the set; an empty sequence throws.
  if (_scopes.Count==0){ throw new ArgumentException("At least one upgrade scope is required.",nameof(supportedScopes)); }
  _primaryScope=scopes[0];
  if (iconPng==null||iconPng.Length<=0){ throw new ArgumentException("An upgrade icon PNG is required.",nameof(iconPng)); }
  // The icon is cloned here and again in GetIconPng, so neither the caller's array nor a returned
  // copy can alter the stored bytes.
  _iconPng=(byte[])iconPng.Clone();
  BadgeColor=badgeColor;
  IsCompatible=isCompatible;
  // Null, empty and whitespace entries are dropped, and lookups ignore case, so "Hit" matches
  // "hit".
  _acquisitionTags=Strings(acquisitionTags);
  _triggers=Strings(supportedTriggers);
  // Parameter ids are case-sensitive here, and two parameters with the same id make ToDictionary
  // throw.
  _parameters=(parameters??Array.Empty<UpgradeParameterDefinition>()).ToDictionary(parameter=>parameter.Id,StringComparer.Ordinal);
 }
 public string Id { get; }
 public string DisplayName { get; }
 public string AbstractDescription { get; }
 public UpgradeScope Scope=>_primaryScope;
 public IReadOnlyCollection<UpgradeScope> SupportedScopes=>_scopes;
 public IReadOnlyCollection<string> SupportedTriggers=>_triggers;
 public IReadOnlyCollection<string> AcquisitionTags=>_acquisitionTags;
 public IReadOnlyDictionary<string,UpgradeParameterDefinition> Parameters=>_parameters;
 public byte[] GetIconPng()=>(byte[])_iconPng.Clone();
 public Color BadgeColor { get; }
 internal Func<UpgradeTarget,bool>? IsCompatible { get; }
 /// <summary>
 /// The detailed text is built from the context's effective parameter values. A context with no
 /// configured rules yields the definition defaults.
 /// </summary>
 public string GetDetailedDescription(string contextId)=>_detailedDescription(UpgradeApi.Contexts.Parameters(contextId,this));
 public bool SupportsScope(UpgradeScope scope)=>_scopes.Contains(scope);
 public bool SupportsTrigger(string triggerId)=>_triggers.Contains(triggerId);
 public bool HasAcquisitionTag(string tag)=>_acquisitionTags.Contains(tag);
 /// <summary>
 /// The scope must be supported before the optional predicate runs; with no predicate, any
 /// supported scope is compatible.
 /// </summary>
 internal bool CompatibleWith(UpgradeTarget target)=>SupportsScope(target.Scope)&&(IsCompatible?.Invoke(target)??true);
 private static HashSet<string> Strings(IEnumerable<string>? values)=>new((values??Array.Empty<string>()).Where(value=>!string.IsNullOrWhiteSpace(value)),StringComparer.OrdinalIgnoreCase);
}

/// <summary>
/// Per-context overrides for one upgrade. They are checked against the definition only when passed
/// to UpgradeContexts.Configure.
/// </summary>
public sealed class UpgradeRules
{
 private readonly Dictionary<string,float> _parameters;
 private readonly HashSet<string>? _triggers;
 public UpgradeRules(int maxStacks=1,IEnumerable<KeyValuePair<string,float>>? parameters=null,IEnumerable<string>? triggers=null)
 {
  if (maxStacks<1){ throw new ArgumentOutOfRangeException(nameof(maxStacks)); }
  MaxStacks=maxStacks;
  _parameters=new(parameters??Array.Empty<KeyValuePair<string,float>>(),StringComparer.Ordinal);
  // Null means "not overridden", so all supported triggers apply. An empty list instead yields an
  // empty set, which leaves the upgrade with no triggers.
  _triggers=triggers==null?null:new(triggers,StringComparer.OrdinalIgnoreCase);
 }
 public int MaxStacks { get; }
 public IReadOnlyDictionary<string,float> Parameters=>_parameters;
 public IReadOnlyCollection<string>? Triggers=>_triggers;
}

/// <summary>
/// Global state lives in Upgrade Core's config file; SaveGame state lives in records saved with the game.
/// </summary>
public enum UpgradeLifetime : byte
{
 Global,
 SaveGame
}

public sealed class UpgradeContextDefinition
{
 public UpgradeContextDefinition(string id,UpgradeLifetime lifetime)
 {
  Id=UpgradeApi.Required(id,nameof(id));
  Lifetime=lifetime;
 }
 public string Id { get; }
 public UpgradeLifetime Lifetime { get; }
}

/// <summary>
/// A definition paired with a stack count and the parameter values and triggers given to it, which
/// are stored as passed.
/// </summary>
public sealed class ResolvedUpgrade
{
 private readonly IReadOnlyDictionary<string,float> _parameters;
 private readonly IReadOnlyCollection<string> _triggers;
 internal ResolvedUpgrade(UpgradeDefinition definition,int stacks,IReadOnlyDictionary<string,float> parameters,IReadOnlyCollection<string> triggers)
 {
  Definition=definition;
  Stacks=stacks;
  _parameters=parameters;
  _triggers=triggers;
 }
 public UpgradeDefinition Definition { get; }
 public int Stacks { get; }
 public IReadOnlyDictionary<string,float> Parameters=>_parameters;
 public IReadOnlyCollection<string> Triggers=>_triggers;
 public float GetFloat(string parameterId)
 {
  // An unknown id throws instead of falling back to a default.
  if (!_parameters.TryGetValue(parameterId,out var value)){ throw new KeyNotFoundException($"Upgrade parameter '{parameterId}' is not defined."); }
  return value;
 }
 /// <summary>
 /// Mathf.RoundToInt sends halves to the even integer: 2.5 gives 2 and 3.5 gives 4.
 /// </summary>
 public int GetInt(string parameterId)=>Mathf.RoundToInt(GetFloat(parameterId));
 /// <summary>
 /// The comparison ignores case whatever comparer the stored collection uses.
 /// </summary>
 public bool UsesTrigger(string triggerId)=>_triggers.Contains(triggerId,StringComparer.OrdinalIgnoreCase);
}

public static class UpgradeApi
{
 /// <summary>
 /// The list keeps registration order for enumeration, and the dictionary gives ordinal lookup by
 /// id.
 /// </summary>
 private static readonly List<UpgradeDefinition> Ordered=new();
 private static readonly Dictionary<string,UpgradeDefinition> Definitions=new(StringComparer.Ordinal);
 public static UpgradeCatalog Catalog { get; }=new(Ordered,Definitions);
 public static UpgradeContexts Contexts { get; }=new();
 public static UpgradeState State { get; }=new();
 public static void Register(UpgradeDefinition definition)
 {
  if (definition==null){ throw new ArgumentNullException(nameof(definition)); }
  // TryAdd runs before the list insert, so a duplicate id leaves both collections unchanged.
  if(!Definitions.TryAdd(definition.Id,definition)){ throw new InvalidOperationException($"Upgrade '{definition.Id}' is already registered."); }
  Ordered.Add(definition);
 }
 internal static void Initialize(ConfigFile config)
 {
  State.Initialize(config);
  // Registering the legacy context a second time throws, so this can succeed only once.
  Contexts.Register(new(UpgradeContexts.LegacyContextId,UpgradeLifetime.Global));
 }
 internal static void Validate()
 {
  UpgradeParameterDefinition parameter=new("value",2,0,4);
  // A self-check: clamping 9 into 0..4 must give 4, and the config key for
  // "Provider/upgrade:variant" must come back as "Provider.upgrade.variant".
  if (parameter.Clamp(9)!=4||UpgradeState.ConfigKey("Provider/upgrade:variant")!="Provider.upgrade.variant"){ throw new InvalidOperationException("Upgrade Core validation failed."); }
 }
 internal static string Required(string value,string parameter)
 {
  // Null, empty and whitespace-only values throw; any other value is returned untrimmed.
  if (string.IsNullOrWhiteSpace(value)){ throw new ArgumentException("A non-empty value is required.",parameter); }
  return value;
 }
}

public sealed class UpgradeCatalog
{
 private readonly List<UpgradeDefinition>_ordered;
 private readonly Dictionary<string,UpgradeDefinition>_definitions;
 internal UpgradeCatalog(List<UpgradeDefinition>ordered,Dictionary<string,UpgradeDefinition>definitions){_ordered=ordered;_definitions=definitions;}
 /// <summary>
 /// AsReadOnly wraps the live list, so a view taken earlier also shows later registrations.
 /// </summary>
 public IReadOnlyList<UpgradeDefinition>All=>_ordered.AsReadOnly();
 public bool TryGet(string id,out UpgradeDefinition definition)=>_definitions.TryGetValue(id,out definition!);
 /// <summary>
 /// The filter is lazy: compatibility predicates run during enumeration, in registration order. A
 /// null tag matches every definition, and tag matching ignores case.
 /// </summary>
 public IEnumerable<UpgradeDefinition>CompatibleWith(UpgradeTarget target,string? acquisitionTag=null)=>_ordered.Where(definition=>definition.CompatibleWith(target)&&(acquisitionTag==null||definition.HasAcquisitionTag(acquisitionTag)));
}

public sealed class UpgradeContexts
{
 public const string LegacyContextId = "UpgradeCore/legacy";
 private readonly Dictionary<string,UpgradeContextDefinition>_definitions=new(StringComparer.Ordinal);
 /// <summary>
 /// Keys compare both ids ordinally, matching the context and definition dictionaries.
 /// </summary>
 private readonly Dictionary<(string Context,string Upgrade),UpgradeRules>_rules=new();
 public string ActiveId { get; private set; }=LegacyContextId;
 public void Register(UpgradeContextDefinition definition)
 {
  if (definition==null){ throw new ArgumentNullException(nameof(definition)); }
  if(!_definitions.TryAdd(definition.Id,definition)){ throw new InvalidOperationException($"Upgrade context '{definition.Id}' is already registered."); }
 }
 public void Configure(string contextId,string upgradeId,UpgradeRules rules)
 {
  // An unregistered context or upgrade throws KeyNotFoundException before rules is checked for
  // null.
  UpgradeContextDefinition context=Get(contextId);UpgradeDefinition definition=Definition(upgradeId);
  if (rules==null){ throw new ArgumentNullException(nameof(rules)); }
  foreach((string parameterId,float value) in rules.Parameters)
  {
   if (!definition.Parameters.TryGetValue(parameterId,out var parameter)){ throw new KeyNotFoundException($"Upgrade '{upgradeId}' does not define parameter '{parameterId}'."); }
   // The bounds are inclusive: with 0..4, the value 4 is accepted and 4.1 throws.
   if (float.IsNaN(value)||value<parameter.Minimum||value>parameter.Maximum){ throw new ArgumentOutOfRangeException(parameterId,$"Parameter '{parameterId}' is outside its declared bounds."); }
  }
  if (rules.Triggers!=null) foreach(string trigger in rules.Triggers) if (!definition.SupportsTrigger(trigger)){ throw new InvalidOperationException($"Upgrade '{upgradeId}' does not support trigger '{trigger}'."); }
  // Everything is checked before storing, so invalid rules leave any earlier rules for the pair in
  // place. Valid rules replace them.
  _rules[(context.Id,definition.Id)]=rules;
 }
 /// <summary>
 /// Get throws for an unknown id before ActiveId changes.
 /// </summary>
 public void Activate(string contextId){Get(contextId);ActiveId=contextId;}
 public UpgradeContextDefinition Get(string contextId)=>_definitions.TryGetValue(contextId,out var definition)?definition:throw new KeyNotFoundException($"Upgrade context '{contextId}' is not registered.");
 public bool TryGet(string contextId,out UpgradeContextDefinition definition)=>_definitions.TryGetValue(contextId,out definition!);
 /// <summary>
 /// Missing rules give a fresh default: one stack, no parameter overrides and null triggers. The
 /// context id is not checked against registered contexts.
 /// </summary>
 internal UpgradeRules Rules(string contextId,UpgradeDefinition definition)=>_rules.TryGetValue((contextId,definition.Id),out var rules)?rules:new();
 internal IReadOnlyDictionary<string,float>Parameters(string contextId,UpgradeDefinition definition)
 {
  UpgradeRules rules=Rules(contextId,definition);
  // Every declared parameter gets a value. With "value" defaulting to 2, rules {value: 3} give 3
  // and no rules give 2. Configure has already rejected override keys that the definition lacks.
  return definition.Parameters.ToDictionary(pair=>pair.Key,pair=>rules.Parameters.TryGetValue(pair.Key,out var value)?value:pair.Value.DefaultValue,StringComparer.Ordinal);
 }
 /// <summary>
 /// Null rule triggers fall back to every supported trigger, while an empty override set yields
 /// none.
 /// </summary>
 internal IReadOnlyCollection<string>Triggers(string contextId,UpgradeDefinition definition)=>Rules(contextId,definition).Triggers??definition.SupportedTriggers;
 private static UpgradeDefinition Definition(string upgradeId)=>UpgradeApi.Catalog.TryGet(upgradeId,out var definition)?definition:throw new KeyNotFoundException($"Upgrade '{upgradeId}' is not registered.");
}
