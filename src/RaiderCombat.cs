/*
 * Patches game methods so that raiders, marked by a nonzero raider id in their ZDO, fight only
 * players and tamed creatures, track how much of their lost health came from players, drop
 * nothing, and march on the siege center. Install registers each prefix, postfix and finalizer.
 * Damage credit passes through thread-static fields: the hit RPC and status-effect ticks set them,
 * ApplyDamage reads them, and finalizers put back the previous values. Near a running siege,
 * ambient monster spawns and random events are held back, the storm environment can be forced, and
 * three siege world keys are stored as key/value pairs.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SiegeNights;

internal static class RaiderCombat
{
  /// <summary>
  /// ZDO keys holding the fraction, from 0 to 1, of a raider's queued burn, spirit or poison damage
  /// that a player caused.
  /// </summary>
  private const string FireCredit = "siegenights_fire_player";
  private const string PoisonCredit = "siegenights_poison_player";
  private const string SpiritCredit = "siegenights_spirit_player";

  /// <summary>
  /// The creature whose burn or poison tick is running on this thread, paired with its player share
  /// below; BeforeDamage reads both so that tick damage is credited by that share.
  /// </summary>
  [ThreadStatic]
  private static Character _statusTarget;

  [ThreadStatic]
  private static float _statusPlayerShare;
  /// <summary>
  /// ZDO key holding the network time when a raider was first seen without a matching live siege; 0
  /// means the raider is not orphaned.
  /// </summary>
  private const string OrphanedAt = "siegenights_orphaned_at";
  /// <summary>
  /// Reused buffer for FindStructure, which clears it on every call, so that method must not be
  /// re-entered.
  /// </summary>
  private static readonly List<Piece> NearbyPieces = new();
  private static readonly AccessTools.FieldRef<MonsterAI, Character> CreatureTarget = AccessTools.FieldRefAccess<MonsterAI, Character>("m_targetCreature");
  private static readonly AccessTools.FieldRef<MonsterAI, StaticTarget> StructureTarget = AccessTools.FieldRefAccess<MonsterAI, StaticTarget>("m_targetStatic");
  /// <summary>
  /// Null when Door has no such field; IsObjectivePiece then accepts any door without checking its
  /// state.
  /// </summary>
  private static readonly AccessTools.FieldRef<Door, ZNetView> DoorView = FindDoorView();
  private static readonly AccessTools.FieldRef<ZoneSystem, HashSet<string>> WorldKeys = AccessTools.FieldRefAccess<ZoneSystem, HashSet<string>>("m_globalKeys");
  private static readonly AccessTools.FieldRef<ZoneSystem, Dictionary<string, string>> WorldKeyValues = AccessTools.FieldRefAccess<ZoneSystem, Dictionary<string, string>>("m_globalKeysValues");
  private delegate bool MoveToDelegate(BaseAI ai, float dt, Vector3 point, float stoppingDistance, bool run);
  private delegate bool HavePathDelegate(BaseAI ai, Vector3 point);
  private static readonly MoveToDelegate MoveTo = AccessTools.MethodDelegate<MoveToDelegate>(AccessTools.Method(typeof(BaseAI), nameof(BaseAI.MoveTo)));
  private static readonly HavePathDelegate HavePath = AccessTools.MethodDelegate<HavePathDelegate>(AccessTools.Method(typeof(BaseAI), "HavePath"));
  /// <summary>
  /// Accessors for the damage still queued on burning and poison effects, used to weigh new damage
  /// against what remains.
  /// </summary>
  private static readonly AccessTools.FieldRef<SE_Burning, float> FireRemaining = AccessTools.FieldRefAccess<SE_Burning, float>("m_fireDamageLeft");
  private static readonly AccessTools.FieldRef<SE_Burning, float> SpiritRemaining = AccessTools.FieldRefAccess<SE_Burning, float>("m_spiritDamageLeft");
  private static readonly AccessTools.FieldRef<SE_Poison, float> PoisonRemaining = AccessTools.FieldRefAccess<SE_Poison, float>("m_damageLeft");

  /// <summary>
  /// Target and player flag of the hit RPC running on this thread; RecordStatus uses them to tell
  /// whether a new burn or poison came from a player.
  /// </summary>
  [ThreadStatic]
  private static Character _damageTarget;

  [ThreadStatic]
  private static bool _damageFromPlayer;

  internal static void Install(Harmony harmony)
  {
    // The explicit signature selects the IsEnemy overload that takes two Characters.
    Hook(harmony, typeof(BaseAI), nameof(BaseAI.IsEnemy), nameof(UseHostility), parameters: new[] { typeof(Character), typeof(Character) });
    // The finalizer runs even if the RPC throws, so the source fields saved by FilterHit are
    // restored.
    Hook(harmony, typeof(Character), "RPC_Damage", nameof(FilterHit), finalizer: nameof(RestoreSource));
    Hook(harmony, typeof(Character), nameof(Character.ApplyDamage), nameof(BeforeDamage), nameof(AfterDamage));
    Hook(harmony, typeof(Character), nameof(Character.AddFireDamage), postfix: nameof(RecordFire));
    Hook(harmony, typeof(Character), nameof(Character.AddSpiritDamage), postfix: nameof(RecordSpirit));
    Hook(harmony, typeof(Character), nameof(Character.AddPoisonDamage), postfix: nameof(RecordPoison));
    Hook(harmony, typeof(SE_Burning), nameof(SE_Burning.UpdateStatusEffect), nameof(CreditBurn), finalizer: nameof(RestoreTick));
    Hook(harmony, typeof(SE_Poison), nameof(SE_Poison.UpdateStatusEffect), nameof(CreditPoison), finalizer: nameof(RestoreTick));
    Hook(harmony, typeof(Character), nameof(Character.OnDeath), nameof(RecordDeath));
    Hook(harmony, typeof(CharacterDrop), nameof(CharacterDrop.OnDeath), nameof(AllowDrops));
    Hook(harmony, typeof(CharacterDrop), nameof(CharacterDrop.GenerateDropList), nameof(BuildDropList));
    Hook(harmony, typeof(MonsterAI), nameof(MonsterAI.UpdateAI), nameof(RunRaider));
    Hook(harmony, typeof(MonsterAI), nameof(MonsterAI.UpdateTarget), postfix: nameof(PickObjective));
    Hook(harmony, typeof(WearNTear), "RPC_Damage", nameof(AllowStructureDamage));
    Hook(harmony, typeof(SpawnSystem), nameof(SpawnSystem.IsSpawnPointGood), postfix: nameof(BlockAmbientPoint));
    Hook(harmony, typeof(CreatureSpawner), "Spawn", nameof(AllowCreatureSpawn));
    Hook(harmony, typeof(SpawnArea), "FindSpawnPoint", nameof(AllowAreaSpawn));
    Hook(harmony, typeof(RandEventSystem), nameof(RandEventSystem.SetRandomEvent), nameof(AllowRandomRaid));
    Hook(harmony, typeof(EnvMan), nameof(EnvMan.GetEnvironmentOverride), postfix: nameof(UseSiegeStorm));
    Hook(harmony, typeof(ZoneSystem), nameof(ZoneSystem.GlobalKeyAdd), nameof(StoreSiegeState));
  }

  private static void Hook(Harmony harmony, Type type, string method,
    string prefix = null, string postfix = null, string finalizer = null,
    Type[] parameters = null)
  {
    // Throws MissingMethodException at install when a name does not resolve, instead of silently
    // patching nothing; a null prefix, postfix or finalizer name leaves that slot empty.
    var original = AccessTools.Method(type, method, parameters)
      ?? throw new MissingMethodException(type.FullName, method);
    harmony.Patch(original: original,
      prefix: prefix == null ? null : new HarmonyMethod(typeof(RaiderCombat), prefix),
      postfix: postfix == null ? null : new HarmonyMethod(typeof(RaiderCombat), postfix),
      finalizer: finalizer == null ? null : new HarmonyMethod(typeof(RaiderCombat), finalizer));
  }

  /// <summary>
  /// Returns null when the component is null, has no ZNetView, or its view is not valid; callers
  /// treat null as not a raider.
  /// </summary>
  internal static ZDO Data(Component component)
  {
    var view = component != null ? component.GetComponent<ZNetView>() : null;
    return view != null && view.IsValid() ? view.GetZDO() : null;
  }

  private static AccessTools.FieldRef<Door, ZNetView> FindDoorView()
  {
    return AccessTools.Field(typeof(Door), "m_nview") == null
      ? null
      : AccessTools.FieldRefAccess<Door, ZNetView>("m_nview");
  }

  private static bool IsRaider(Character character) =>
    (Data(character)?.GetLong(SiegeDirector.RaiderKey, 0L) ?? 0L) > 0L;

  /// <summary>
  /// True only for two distinct, non-null creatures where neither is a player or tamed and at least
  /// one is a raider; such pairs neither target nor damage each other.
  /// </summary>
  private static bool ProtectedFrom(Character first, Character second)
  {
    return first != null && second != null && first != second &&
      !first.IsPlayer() && !second.IsPlayer() && !first.IsTamed() && !second.IsTamed() &&
      (IsRaider(first) || IsRaider(second));
  }

  /// <summary>
  /// For protected pairs, forces IsEnemy to return false and skips the original; for all other
  /// pairs the original decides.
  /// </summary>
  private static bool UseHostility(Character __0, Character __1, ref bool __result)
  {
    if (!ProtectedFrom(__0, __1)) return true;
    __result = false;
    return false;
  }

  /// <summary>
  /// Saves the current source fields for RestoreSource and drops protected hits entirely. Otherwise
  /// it marks this creature as being hit and records whether a player struck it.
  /// </summary>
  private static bool FilterHit(Character __instance, HitData __1, out (Character, bool) __state)
  {
    __state = (_damageTarget, _damageFromPlayer);
    var attacker = __1.GetAttacker();
    if (ProtectedFrom(__instance, attacker)) return false;
    _damageTarget = __instance;
    _damageFromPlayer = attacker != null && attacker.IsPlayer();
    return true;
  }
  private static void RestoreSource((Character Target, bool FromPlayer) __state)
  { _damageTarget = __state.Target; _damageFromPlayer = __state.FromPlayer; }

  /// <summary>
  /// Drops protected hits before any damage is applied. For a raider owned by this peer, snapshots
  /// health and a player share: 1 for a player attacker, the tick's share when this creature's burn
  /// or poison tick is applying the damage, and 0 otherwise.
  /// </summary>
  private static bool BeforeDamage(Character __instance, HitData __0, out (ZDO Data, float Health, float PlayerShare) __state)
  {
    __state = default;
    var attacker = __0.GetAttacker();
    if (ProtectedFrom(__instance, attacker)) return false;
    var data = Data(__instance);
    if ((data?.GetLong(SiegeDirector.RaiderKey, 0L) ?? 0L) > 0L && __instance.IsOwner())
      __state = (data, __instance.GetHealth(), attacker != null && attacker.IsPlayer() ? 1f : _statusTarget == __instance ? _statusPlayerShare : 0f);
    return true;
  }

  /// <summary>
  /// Credits actual health lost, not nominal damage. With health 100 before and 70 after, 30 is
  /// added to the total and, at share 0.5, 15 to the player total. Health falling from 20 to -5
  /// counts as 20, because the new value is clamped at 0.
  /// </summary>
  private static void AfterDamage(Character __instance, (ZDO Data, float Health, float PlayerShare) __state)
  {
    if (__state.Data == null) return;
    var dealt = Mathf.Max(0f, __state.Health - Mathf.Max(0f, __instance.GetHealth()));
    if (dealt <= 0f) return;
    var data = __state.Data;
    data.Set(SiegeDirector.DamageAllKey, data.GetFloat(SiegeDirector.DamageAllKey, 0f) + dealt);
    if (__state.PlayerShare > 0f)
      data.Set(SiegeDirector.DamagePlayerKey, data.GetFloat(SiegeDirector.DamagePlayerKey, 0f) + dealt * __state.PlayerShare);
  }

  /// <summary>
  /// These postfixes run after the effect is updated. Each refreshes the raider's player share for
  /// that effect, using the damage still queued on it.
  /// </summary>
  private static void RecordFire(Character __instance, float __0)
  {
    if (__0 <= 0f || !IsRaider(__instance)) return;
    if (__instance.GetSEMan().GetStatusEffect("Burning".GetStableHashCode()) is SE_Burning status)
      RecordStatus(__instance, __0, FireRemaining(status), FireCredit, true);
  }
  private static void RecordSpirit(Character __instance, float __0)
  {
    if (__0 <= 0f || !IsRaider(__instance)) return;
    if (__instance.GetSEMan().GetStatusEffect("Spirit".GetStableHashCode()) is SE_Burning status)
      RecordStatus(__instance, __0, SpiritRemaining(status), SpiritCredit, true);
  }
  private static void RecordPoison(Character __instance, float __0)
  {
    if (__0 <= 0f || !IsRaider(__instance)) return;
    // Poison is re-credited only when the added amount is at least the damage still queued after
    // the add; the share then becomes 1 or 0 outright.
    if (__instance.GetSEMan().GetStatusEffect("Poison".GetStableHashCode()) is SE_Poison status && __0 >= PoisonRemaining(status))
      RecordStatus(__instance, __0, PoisonRemaining(status), PoisonCredit, false);
  }
  /// <summary>
  /// Only the owner writes. Additive effects blend the stored share with the new damage through
  /// SiegeRules.CombineDamageShare. The stored share is read as a float, falling back to a bool
  /// under the same key read as 1 or 0. A player source is recognised only inside a hit RPC on this
  /// same creature whose attacker is a player.
  /// </summary>
  private static void RecordStatus(Character character, float damage, float remaining, string key, bool additive)
  {
    if (damage <= 0f || !character.IsOwner()) return;
    var data = Data(character);
    if ((data?.GetLong(SiegeDirector.RaiderKey, 0L) ?? 0L) <= 0L) return;
    var playerDamage = _damageTarget == character && _damageFromPlayer;
    var share = additive
      ? SiegeRules.CombineDamageShare(remaining, damage, data.GetFloat(key, data.GetBool(key, false) ? 1f : 0f), playerDamage)
      : playerDamage ? 1f : 0f;
    data.Set(key, share);
  }
  /// <summary>
  /// While a burn tick runs, publishes the burning creature and its stored share so that
  /// ApplyDamage calls during the tick credit players. Effects whose name starts with Spirit use
  /// the spirit share. RestoreTick puts the saved values back afterwards.
  /// </summary>
  private static void CreditBurn(SE_Burning __instance, out (Character, float) __state)
  {
    __state = (_statusTarget, _statusPlayerShare);
    _statusTarget = __instance.m_character;
    var data = Data(__instance.m_character);
    var key = __instance.name.StartsWith("Spirit", StringComparison.Ordinal) ? SpiritCredit : FireCredit;
    _statusPlayerShare = data?.GetFloat(key, data.GetBool(key, false) ? 1f : 0f) ?? 0f;
  }
  private static void CreditPoison(SE_Poison __instance, out (Character, float) __state)
  {
    __state = (_statusTarget, _statusPlayerShare);
    _statusTarget = __instance.m_character;
    var data = Data(__instance.m_character);
    _statusPlayerShare = data?.GetFloat(PoisonCredit, data.GetBool(PoisonCredit, false) ? 1f : 0f) ?? 0f;
  }
  private static void RestoreTick((Character Target, float Share) __state)
  { _statusTarget = __state.Target; _statusPlayerShare = __state.Share; }

  /// <summary>
  /// Only the owning peer reports a raider's death.
  /// </summary>
  private static void RecordDeath(Character __instance)
  {
    var data = Data(__instance);
    if ((data?.GetLong(SiegeDirector.RaiderKey, 0L) ?? 0L) > 0L && __instance.IsOwner())
      SiegePlugin.Director?.ReportDeath(data);
  }
  /// <summary>
  /// Raiders drop nothing: the drop prefix skips the original, and the list builder returns an
  /// empty list instead of running.
  /// </summary>
  private static bool AllowDrops(CharacterDrop __instance) => (Data(__instance)?.GetLong(SiegeDirector.RaiderKey, 0L) ?? 0L) <= 0L;
  private static bool BuildDropList(CharacterDrop __instance, ref List<KeyValuePair<GameObject, int>> __result)
  {
    if (AllowDrops(__instance)) return true;
    __result = new List<KeyValuePair<GameObject, int>>();
    return false;
  }

  /// <summary>
  /// Takes over UpdateAI only for raiders owned by this peer. A raider whose siege is missing,
  /// mismatched or in aftermath is stamped with the current time while the director is ready, and
  /// is destroyed once 30 seconds have passed. Otherwise any stamp is cleared.
  /// </summary>
  private static bool RunRaider(MonsterAI __instance, float __0, ref bool __result)
  {
    var view = __instance.GetComponent<ZNetView>();
    if (view == null || !view.IsValid() || !view.IsOwner()) return true;
    var data = view.GetZDO();
    var id = data.GetLong(SiegeDirector.RaiderKey, 0L);
    if (id == 0L) return true;
    var state = SiegePlugin.Current;
    if ((state == null || state.Id != id || state.Phase == Phase.Aftermath) && SiegePlugin.Director?.Ready == true)
    {
      var now = (float)ZNet.instance.GetTimeSeconds();
      var orphaned = data.GetFloat(OrphanedAt);
      if (orphaned == 0f) data.Set(OrphanedAt, now);
      else if (now - orphaned >= 30f)
      {
        ZNetScene.instance.Destroy(__instance.gameObject);
        __result = false;
        return false;
      }
    }
    else if (data.GetFloat(OrphanedAt) != 0f) data.Set(OrphanedAt, 0f);
    // Outside an unpaused assault of its own siege, the raider stands still and the original AI is
    // skipped.
    if (state == null || state.Id != id || state.Phase != Phase.Assault || state.Paused)
    {
      __instance.StopMoving();
      __result = false;
      return false;
    }

    var position = __instance.transform.position;
    var distance = SiegeRules.HorizontalDistance(position, state.Center);
    // Beyond 140 m horizontally, both targets are dropped and the raider runs straight at the
    // center.
    if (distance > 140f)
    {
      CreatureTarget(__instance) = null;
      StructureTarget(__instance) = null;
      MoveTo(__instance, __0, state.Center, 3f, true);
      __result = true;
      return false;
    }
    // Beyond 16 m with no target and no player within 22 m, the raider keeps marching; within 58 m
    // it may first search for a structure objective.
    if (distance > 16f && __instance.GetTargetCreature() == null && __instance.GetStaticTarget() == null && Player.GetPlayersInRangeXZ(position, 22f) == 0)
    {
      var objective = SiegeRules.Objective(state.Difficulty, state.Target, state.Wave);
      // Staggers searches across raiders to one frame in 16. Addition binds before &, so with
      // frame 100 and instance id 12, (100 + 12) & 15 is 0 and this raider searches on this frame.
      if (distance <= 58f && objective != Objectives.Defenders && (Time.frameCount + __instance.GetInstanceID() & 15) == 0)
      {
        StructureTarget(__instance) = FindStructure(__instance, position, state.Center, objective);
        // Returning true lets the original AI pursue the target it just found.
        if (__instance.GetStaticTarget() != null) return true;
      }
      MoveTo(__instance, __0, state.Center, 3f, true);
      __result = true;
      return false;
    }
    return true;
  }

  /// <summary>
  /// During its raider's assault, drops creature targets that are neither players nor tamed. It
  /// keeps a structure target that still meets the objective, and otherwise searches for one within
  /// 58 m on one frame in 16. Holding a structure clears the creature target and sets
  /// UpdateTarget's by-ref arguments at positions 2 and 3 to false.
  /// </summary>
  private static void PickObjective(MonsterAI __instance, ref bool __2, ref bool __3)
  {
    var state = SiegePlugin.Current;
    if (state == null || state.Phase != Phase.Assault || state.Paused ||
      Data(__instance)?.GetLong(SiegeDirector.RaiderKey, 0L) != state.Id) return;
    var creature = CreatureTarget(__instance);
    if (creature != null && !creature.IsPlayer() && !creature.IsTamed()) CreatureTarget(__instance) = null;
    var objective = SiegeRules.Objective(state.Difficulty, state.Target, state.Wave);
    if (objective == Objectives.Defenders) { StructureTarget(__instance) = null; return; }

    var position = __instance.transform.position;
    var existing = StructureTarget(__instance);
    if (existing != null && IsObjectivePiece(existing.GetComponentInParent<Piece>(), objective, state.Center))
    { CreatureTarget(__instance) = null; __2 = __3 = false; return; }
    if (existing != null) StructureTarget(__instance) = null;
    if (SiegeRules.HorizontalDistance(position, state.Center) > 58f || (Time.frameCount + __instance.GetInstanceID() & 15) != 0) return;
    var found = FindStructure(__instance, position, state.Center, objective);
    if (found == null) return;
    StructureTarget(__instance) = found;
    CreatureTarget(__instance) = null;
    __2 = __3 = false;
  }

  /// <summary>
  /// Accepts only player-placed pieces within BuildRadius of the center. For the Structures
  /// objective the piece must be structural; otherwise it needs a door whose stored state int is 0,
  /// or any door when the field accessor is unavailable.
  /// </summary>
  private static bool IsObjectivePiece(Piece piece, Objectives objective, Vector3 center)
  {
    if (piece == null || !piece.IsPlacedByPlayer() || Vector3.Distance(piece.transform.position, center) > Settlement.BuildRadius) return false;
    if (objective == Objectives.Structures) return Settlement.IsStructural(piece);
    var door = piece.GetComponentInChildren<Door>();
    return door != null && (DoorView == null || DoorView(door)?.GetZDO()?.GetInt(ZDOVars.s_state, 0) == 0);
  }

  /// <summary>
  /// Picks the objective piece within 24 m whose closest target point is nearest. Squared distances
  /// are compared, so 25 means 5 m: a point 4 m away (16) is accepted without a path check, while
  /// farther points need a path.
  /// </summary>
  private static StaticTarget FindStructure(MonsterAI raider, Vector3 position, Vector3 center, Objectives objective)
  {
    NearbyPieces.Clear();
    Piece.GetAllPiecesInRadius(position, 24f, NearbyPieces);
    StaticTarget best = null;
    var bestDistance = float.MaxValue;
    foreach (var piece in NearbyPieces)
    {
      if (!IsObjectivePiece(piece, objective, center)) continue;
      var staticTarget = piece.GetComponentInChildren<StaticTarget>();
      if (staticTarget == null) continue;
      var point = staticTarget.FindClosestPoint(position);
      var distance = (point - position).sqrMagnitude;
      if (distance >= bestDistance || (distance > 25f && !HavePath(raider, point))) continue;
      bestDistance = distance; best = staticTarget;
    }
    return best;
  }

  /// <summary>
  /// Outside the aftermath phase, a point is near the siege when it is within 55 m vertically and
  /// closer than IsolationRadius horizontally.
  /// </summary>
  private static bool NearSiege(Vector3 point)
  {
    var state = SiegePlugin.Current;
    return state != null && state.Phase != Phase.Aftermath && Math.Abs(point.y - state.Center.y) < 55f && SiegeRules.HorizontalDistance(point, state.Center) < Settlement.IsolationRadius;
  }
  /// <summary>
  /// The three spawn hooks refuse only non-boss prefabs that have both MonsterAI and Character near
  /// a siege; all other spawns proceed.
  /// </summary>
  private static void BlockAmbientPoint(SpawnSystem.SpawnData __0, ref Vector3 __1, ref bool __result)
  { if (__result && NearSiege(__1) && IsAmbientMonster(__0.m_prefab)) __result = false; }
  private static bool AllowCreatureSpawn(CreatureSpawner __instance)
  {
    return !NearSiege(__instance.transform.position) || !IsAmbientMonster(__instance.m_creaturePrefab);
  }
  private static bool AllowAreaSpawn(SpawnArea __instance, GameObject __0, ref bool __result)
  {
    if (!NearSiege(__instance.transform.position) || !IsAmbientMonster(__0)) return true;
    __result = false;
    return false;
  }
  private static bool IsAmbientMonster(GameObject prefab) =>
    prefab != null && prefab.TryGetComponent<MonsterAI>(out _) && prefab.TryGetComponent<Character>(out var character) && !character.IsBoss();

  /// <summary>
  /// Blocks a new random event while a siege exists outside aftermath; a null event always passes.
  /// </summary>
  private static bool AllowRandomRaid(RandomEvent __0)
  {
    var state = SiegePlugin.Current;
    return __0 == null || state == null || state.Phase == Phase.Aftermath;
  }
  /// <summary>
  /// Applies only while the siege storm is active and an environment named ThunderStorm exists.
  /// </summary>
  private static void UseSiegeStorm(EnvMan __instance, ref string __result)
  {
    if (SiegePresentation.StormActive && __instance.m_environments.Exists(env => env.m_name == "ThunderStorm")) __result = "ThunderStorm";
  }

  /// <summary>
  /// For the three siege keys only, replaces the world-key entry and the stored value and skips the
  /// original. For example, "SiegeNights_Event 3" yields key siegenights_event, value 3 and entry
  /// "siegenights_event 3"; a bare key stores an empty value, and the entry is the key alone.
  /// </summary>
  private static bool StoreSiegeState(ZoneSystem __instance, string __0)
  {
    var separator = __0.IndexOf(' ');
    var key = (separator < 0 ? __0 : __0.Substring(0, separator)).ToLowerInvariant();
    if (key != "siegenights_event" && key != "siegenights_last_roll" && key != "siegenights_next_day") return true;
    var worldKeys = WorldKeys(__instance);
    var values = WorldKeyValues(__instance);
    if (values.TryGetValue(key, out var old)) worldKeys.Remove((key + " " + old).TrimEnd());
    var value = separator < 0 ? "" : __0.Substring(separator + 1).ToLowerInvariant();
    worldKeys.Add((key + " " + value).TrimEnd()); values[key] = value; return false;
  }

  /// <summary>
  /// When the objective is Defenders, hits from raiders on building pieces are dropped.
  /// </summary>
  private static bool AllowStructureDamage(HitData __1)
  {
    var state = SiegePlugin.Current;
    return state == null || SiegeRules.Objective(state.Difficulty, state.Target, state.Wave) != Objectives.Defenders || !IsRaider(__1.GetAttacker());
  }
}
