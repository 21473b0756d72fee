/*
 * Finds a player base to besiege and answers questions about it from nearby network objects.
 * ReadNearby fills the object list that TryFind, Qualifies and HasNearbyStructure scan, so it must
 * run before HasNearbyStructure; TryFind calls it itself. A base centers on the closest
 * player-built workbench within 45 m of the player. It must have enough structural pieces and at
 * least 3 base-effect pieces inside BuildRadius; per-prefab checks are cached in two dictionaries.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SiegeNights;

internal sealed class Settlement
{
  internal const float BuildRadius = 38f;
  internal const float OccupiedRadius = 76f;
  internal const float IsolationRadius = 150f;
  private static readonly int Workbench = "piece_workbench".GetStableHashCode();
  private static readonly SimulationDistance Nearby = new(2, 2);
  private readonly List<ZDO> _near = new();
  private readonly List<ZDO> _far = new();
  private readonly Dictionary<int, bool> _structures = new();
  private readonly Dictionary<int, bool> _baseObjects = new();

  internal bool TryFind(Vector3 playerPosition, int minimum, out Vector3 center)
  {
    center = default;
    if (Character.InInterior(playerPosition)) return false;
    ReadNearby(playerPosition);
    var best = 45f; var found = false;
    foreach (var zdo in _near)
    {
      if (zdo.GetPrefab() != Workbench || !IsPlayerBuilt(zdo)) continue;
      var point = zdo.GetPosition();
      var distance = Vector3.Distance(point, playerPosition);
      if (distance >= best || !Qualifies(point, minimum)) continue;
      center = point; best = distance; found = true;
    }
    return found;
  }

  /// <summary>
  /// A base is occupied when any living character is within 40 m vertically and within
  /// OccupiedRadius horizontally.
  /// </summary>
  internal bool IsOccupied(Vector3 center)
  {
    foreach (var character in ZNet.instance.GetAllCharacterZDOS())
    {
      var point = character.GetPosition();
      if (!character.GetBool(ZDOVars.s_dead) && Math.Abs(point.y - center.y) < 40f && SiegeRules.HorizontalDistance(point, center) <= OccupiedRadius) return true;
    }
    return false;
  }

  /// <summary>
  /// Scans the list from the last ReadNearby, not a fresh query.
  /// </summary>
  internal bool HasNearbyStructure(Vector3 position, float radius)
  {
    foreach (var zdo in _near)
      if (IsPlayerBuilt(zdo) && SiegeRules.HorizontalDistance(zdo.GetPosition(), position) < radius) return true;
    return false;
  }

  internal void ReadNearby(Vector3 position)
  {
    _near.Clear(); _far.Clear();
    ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(position), Nearby, _near, _far);
  }

  /// <summary>
  /// Counts player-built pieces within BuildRadius, resolving each prefab once into the caches, and
  /// stops as soon as both counts are met. For example, minimum 10 needs ten structural pieces plus
  /// three with a PlayerBase effect area, and one piece may count toward both.
  /// </summary>
  private bool Qualifies(Vector3 center, int minimum)
  {
    var structural = 0; var basePieces = 0;
    foreach (var zdo in _near)
    {
      if (!IsPlayerBuilt(zdo) || Vector3.Distance(zdo.GetPosition(), center) > BuildRadius) continue;
      var prefab = zdo.GetPrefab();
      if (!_structures.TryGetValue(prefab, out var isStructural))
      {
        var gameObject = ZNetScene.instance.GetPrefab(prefab);
        isStructural = gameObject != null && IsStructural(gameObject.GetComponent<Piece>());
        _structures.Add(prefab, isStructural);
        var baseObject = false;
        if (gameObject != null)
          foreach (var area in gameObject.GetComponentsInChildren<EffectArea>(true))
            if ((area.m_type & EffectArea.Type.PlayerBase) != 0) baseObject = true;
        _baseObjects.Add(prefab, baseObject);
      }
      if (isStructural) structural++;
      if (_baseObjects[prefab]) basePieces++;
      if (structural >= minimum && basePieces >= 3) return true;
    }
    return false;
  }

  /// <summary>
  /// A piece counts as player built when its creator id is nonzero.
  /// </summary>
  internal static bool IsPlayerBuilt(ZDO piece) => piece.GetLong(ZDOVars.s_creator, 0L) != 0L;
  internal static bool IsGate(Piece piece) => piece != null &&
    (piece.GetComponent<Door>() != null || piece.GetComponentInChildren<Door>() != null);

  /// <summary>
  /// Pieces without WearNTear never count. Name fragments are matched anywhere in the name,
  /// ignoring case.
  /// </summary>
  internal static bool IsStructural(Piece piece)
  {
    if (piece == null || piece.GetComponent<WearNTear>() == null) return false;
    var name = piece.gameObject.name;
    return IsGate(piece) || Has(name, "wall") || Has(name, "floor") || Has(name, "roof") ||
      Has(name, "beam") || Has(name, "pole") || Has(name, "pillar") || Has(name, "fence");
  }

  private static bool Has(string name, string part) =>
    name.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0;
}
