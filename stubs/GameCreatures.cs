// Stand-in for the survival game's creatures, their damage, status effects, AI and drops, and for
// its building pieces. Every method the plug-in hooks is public or named as the plug-in names it,
// not overloaded, kept from inlining, and called from this frame loop where the game would call it.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class HitData
{
    /// <summary>
    /// Only four damage kinds exist here; the game's DamageTypes also carries blunt, slash, pierce,
    /// chop, pickaxe, frost and lightning.
    /// </summary>
    public struct DamageTypes { public float m_damage, m_fire, m_spirit, m_poison; }
    public DamageTypes m_damage;
    public Character m_attacker;
    public Character GetAttacker() => m_attacker;
}

public class StatusEffect : ScriptableObject
{
    public Character m_character;
    public virtual void UpdateStatusEffect(float dt) { }
    public virtual bool IsDone() => false;
}

/// <summary>Fire ("Burning") or spirit ("Spirit") damage, spent a share each second.</summary>
public class SE_Burning : StatusEffect
{
    private float m_fireDamageLeft, m_spiritDamageLeft, m_timer;
    public void AddFireDamage(float damage) => m_fireDamageLeft += damage;
    public void AddSpiritDamage(float damage) => m_spiritDamageLeft += damage;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void UpdateStatusEffect(float dt)
    {
        if ((m_timer += dt) < 1f) return;
        m_timer -= 1f;
        var fire = Mathf.Min(m_fireDamageLeft, 5f);
        var spirit = Mathf.Min(m_spiritDamageLeft, 5f);
        m_fireDamageLeft -= fire;
        m_spiritDamageLeft -= spirit;
        m_character.ApplyDamage(new HitData { m_damage = new() { m_fire = fire, m_spirit = spirit } });
    }

    public override bool IsDone() => m_fireDamageLeft <= 0f && m_spiritDamageLeft <= 0f;
}

public class SE_Poison : StatusEffect
{
    private float m_damageLeft, m_timer;

    /// <summary>A dose replaces the pool only when it is at least what is left.</summary>
    public void AddDamage(float damage) { if (damage >= m_damageLeft) m_damageLeft = damage; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void UpdateStatusEffect(float dt)
    {
        if ((m_timer += dt) < 1f) return;
        m_timer -= 1f;
        var poison = Mathf.Min(m_damageLeft, 5f);
        m_damageLeft -= poison;
        m_character.ApplyDamage(new HitData { m_damage = new() { m_poison = poison } });
    }

    public override bool IsDone() => m_damageLeft <= 0f;
}

public class SEMan(Character character)
{
    private readonly List<StatusEffect> m_effects = new();
    public StatusEffect GetStatusEffect(int nameHash) => m_effects.Find(e => e.name.GetStableHashCode() == nameHash);

    public T Add<T>(string name) where T : StatusEffect, new()
    {
        if (GetStatusEffect(name.GetStableHashCode()) is T existing) return existing;
        var effect = new T { name = name, m_character = character };
        m_effects.Add(effect);
        return effect;
    }

    public void Update(float dt)
    {
        foreach (var effect in m_effects.ToList()) effect.UpdateStatusEffect(dt);
        m_effects.RemoveAll(e => e.IsDone());
    }
}

public enum Faction { Players, ForestMonsters, Undead, MountainMonsters, PlainsMonsters, MistlandsMonsters, Demon }

public class Character : MonoBehaviour
{
    public static readonly List<Character> s_characters = new();
    public Faction m_faction;
    public float m_health = 50f;
    public bool m_boss;
    protected ZNetView m_nview;
    private SEMan m_seman;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_seman = new SEMan(this);
        s_characters.Add(this);
        var zdo = m_nview.GetZDO();
        if (zdo != null && zdo.GetFloat(ZDOVars.s_health, -1f) < 0f) zdo.Set(ZDOVars.s_health, m_health);
    }

    protected virtual void OnDestroy() => s_characters.Remove(this);

    /// <summary>A point lies in an interior when it is in the sky layer where dungeons are placed.</summary>
    public static bool InInterior(Vector3 position) => position.y > 3000f;
    public bool InInterior() => InInterior(transform.position);
    public bool IsPlayer() => this is Player;
    public bool IsTamed() => m_nview.GetZDO()?.GetBool(ZDOVars.s_tamed) ?? false;
    public bool IsBoss() => m_boss;
    public bool IsOwner() => m_nview.IsOwner();
    public SEMan GetSEMan() => m_seman;
    public float GetHealth() => m_nview.GetZDO()?.GetFloat(ZDOVars.s_health, m_health) ?? 0f;
    public float GetMaxHealth() => m_nview.GetZDO()?.GetFloat(ZDOVars.s_maxHealth, m_health) ?? m_health;
    public void SetLevel(int level) => m_nview.GetZDO()?.Set("level", level);

    public void SetMaxHealth(float health)
    {
        var zdo = m_nview.GetZDO();
        zdo.Set(ZDOVars.s_maxHealth, health);
        if (GetHealth() > health) zdo.Set(ZDOVars.s_health, health);
    }

    /// <summary>A hit lands on this character's owner, which here is always this process.</summary>
    public void Damage(HitData hit) => RPC_Damage(ZDOMan.GetSessionID(), hit);

    /// <summary>The direct part goes through ApplyDamage; fire, spirit and poison become status effects.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Damage(long sender, HitData hit)
    {
        if (!m_nview.IsValid()) return;
        ApplyDamage(new HitData { m_damage = new() { m_damage = hit.m_damage.m_damage }, m_attacker = hit.m_attacker });
        if (hit.m_damage.m_fire > 0f) AddFireDamage(hit.m_damage.m_fire);
        if (hit.m_damage.m_spirit > 0f) AddSpiritDamage(hit.m_damage.m_spirit);
        if (hit.m_damage.m_poison > 0f) AddPoisonDamage(hit.m_damage.m_poison);
    }

    /// <summary>Lowers the health by all of the hit's damage. Death waits for the next fixed update.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyDamage(HitData hit)
    {
        var d = hit.m_damage;
        m_nview.GetZDO().Set(ZDOVars.s_health, GetHealth() - (d.m_damage + d.m_fire + d.m_spirit + d.m_poison));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddFireDamage(float damage) => m_seman.Add<SE_Burning>("Burning").AddFireDamage(damage);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddSpiritDamage(float damage) => m_seman.Add<SE_Burning>("Spirit").AddSpiritDamage(damage);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddPoisonDamage(float damage) => m_seman.Add<SE_Poison>("Poison").AddDamage(damage);

    protected virtual void FixedUpdate()
    {
        if (!IsOwner()) return;
        m_seman.Update(Time.deltaTime);
        if (GetHealth() <= 0f) OnDeath();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDeath()
    {
        m_nview.GetZDO().Set(ZDOVars.s_dead, true);
        GetComponent<CharacterDrop>()?.OnDeath();
        ZNetScene.instance.Destroy(gameObject);
    }
}

public class Player : Character
{
    public static Player m_localPlayer;
    public static readonly List<Player> s_players = new();
    public long m_playerID;

    protected override void Awake() { base.Awake(); s_players.Add(this); }
    protected override void OnDestroy() { base.OnDestroy(); s_players.Remove(this); }
    public long GetPlayerID() => m_playerID;

    public static int GetPlayersInRangeXZ(Vector3 point, float range) =>
        s_players.Count(p => new Vector2(p.transform.position.x - point.x, p.transform.position.z - point.z).magnitude < range);
}

public class BaseAI : MonoBehaviour
{
    public float m_runSpeed = 6f, m_walkSpeed = 2.5f;
    protected Character m_character;
    protected bool m_despawnInDay = true, m_huntPlayer, m_alerted;

    protected virtual void Awake() => m_character = GetComponent<Character>();

    /// <summary>Players and tamed creatures stand on one side; everyone else by faction.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsEnemy(Character a, Character b)
    {
        Faction Side(Character c) => c.IsPlayer() || c.IsTamed() ? Faction.Players : c.m_faction;
        return a != b && Side(a) != Side(b);
    }

    /// <summary>Walks or runs along the ground toward the point; true once within the stopping distance.</summary>
    public bool MoveTo(float dt, Vector3 point, float stoppingDistance, bool run)
    {
        var position = transform.position;
        var flat = new Vector3(point.x, position.y, point.z);
        if (Vector3.Distance(position, flat) <= stoppingDistance) return true;
        position = Vector3.MoveTowards(position, flat, (run ? m_runSpeed : m_walkSpeed) * dt);
        if (ZoneSystem.instance.GetGroundHeight(position, out var ground)) position.y = ground;
        transform.position = position;
        transform.rotation = Quaternion.LookRotation(flat - position);
        return false;
    }

    /// <summary>
    /// Always true here; the game asks its pathfinder whether a route to the target exists.
    /// </summary>
    private bool HavePath(Vector3 target) => true;
    /// <summary>
    /// Empty here; in the game this halts the character's movement.
    /// </summary>
    public void StopMoving() { }
    public void SetDespawnInDay(bool despawn) => m_despawnInDay = despawn;
    public void SetHuntPlayer(bool hunt) => m_huntPlayer = hunt;
    public void Alert() => m_alerted = true;
}

public class MonsterAI : BaseAI
{
    public float m_viewRange = 30f, m_attackRange = 2f, m_attackInterval = 2f, m_attackDamage = 4f;
    private Character m_targetCreature;
    /// <summary>
    /// Nothing here ever assigns a static target, so the structure branch of UpdateAI never runs;
    /// the game's monsters also pick player structures as targets.
    /// </summary>
    private StaticTarget m_targetStatic;
    private float m_attackTimer;

    public Character GetTargetCreature() => m_targetCreature;
    public StaticTarget GetStaticTarget() => m_targetStatic;

    private void FixedUpdate() { if (GetComponent<ZNetView>().IsOwner()) UpdateAI(Time.deltaTime); }

    /// <summary>Picks a target, then closes on it and strikes at intervals.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UpdateAI(float dt)
    {
        UpdateTarget(m_character, dt, out var canHear, out var canSee);
        m_attackTimer -= dt;
        if (m_targetCreature != null && (canHear || canSee))
        {
            if (MoveTo(dt, m_targetCreature.transform.position, m_attackRange, true) && m_attackTimer <= 0f)
            {
                m_attackTimer = m_attackInterval;
                m_targetCreature.Damage(new HitData { m_damage = new() { m_damage = m_attackDamage }, m_attacker = m_character });
            }
        }
        else if (m_targetStatic != null)
        {
            if (MoveTo(dt, m_targetStatic.FindClosestPoint(transform.position), m_attackRange, true) && m_attackTimer <= 0f)
            {
                m_attackTimer = m_attackInterval;
                m_targetStatic.GetComponentInParent<WearNTear>()?.Damage(new HitData { m_damage = new() { m_damage = m_attackDamage }, m_attacker = m_character });
            }
        }
        return true;
    }

    /// <summary>Keeps the nearest enemy within sight as the creature target.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateTarget(Character character, float dt, out bool canHearTarget, out bool canSeeTarget)
    {
        var position = transform.position;
        m_targetCreature = Character.s_characters
            .Where(c => c != character && Vector3.Distance(c.transform.position, position) <= m_viewRange && IsEnemy(character, c))
            .OrderBy(c => Vector3.Distance(c.transform.position, position)).FirstOrDefault();
        // Hearing and sight both just mean that a target was found; the game tests them
        // separately, with view angle and line of sight.
        canHearTarget = canSeeTarget = m_targetCreature != null;
    }
}

public class CharacterDrop : MonoBehaviour
{
    public GameObject m_drop;
    private bool m_dropsEnabled = true;
    public void SetDropsEnabled(bool enabled) => m_dropsEnabled = enabled;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<KeyValuePair<GameObject, int>> GenerateDropList() =>
        m_drop == null ? new() : new() { new(m_drop, 1) };

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDeath()
    {
        if (!m_dropsEnabled) return;
        foreach (var drop in GenerateDropList())
            for (int i = 0; i < drop.Value; i++)
                Object.Instantiate(drop.Key, transform.position + Vector3.up * 0.5f, Quaternion.identity);
    }
}

public class ItemDrop : MonoBehaviour
{
    public class SharedData { public string m_name; public int m_maxStackSize = 1; }
    public class ItemData
    {
        public SharedData m_shared = new();
        public int m_stack = 1;
        public ItemData Clone() => (ItemData)MemberwiseClone();
    }

    public ItemData m_itemData = new();
    private void Awake() => m_itemData = m_itemData.Clone();
    public void SetStack(int stack) => m_itemData.m_stack = stack;
}

public class Piece : MonoBehaviour
{
    private static readonly List<Piece> s_allPieces = new();
    private void Awake() => s_allPieces.Add(this);
    private void OnDestroy() => s_allPieces.Remove(this);

    public static void GetAllPiecesInRadius(Vector3 point, float radius, List<Piece> pieces) =>
        pieces.AddRange(s_allPieces.Where(p => Vector3.Distance(p.transform.position, point) < radius));

    public void SetCreator(long creator, Splatform.PlatformUserID userId) => GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_creator, creator);
    public bool IsPlacedByPlayer() => GetComponent<ZNetView>().GetZDO()?.GetLong(ZDOVars.s_creator) != 0L;
}

public class WearNTear : MonoBehaviour
{
    public float m_health = 100f;
    private ZNetView m_nview;
    private void Awake() => m_nview = GetComponent<ZNetView>();

    public void OnPlaced() => m_nview.GetZDO().Set(ZDOVars.s_health, m_health);
    public void Damage(HitData hit) => RPC_Damage(ZDOMan.GetSessionID(), hit);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Damage(long sender, HitData hit)
    {
        var zdo = m_nview.GetZDO();
        // Only direct damage wears a piece here, with no resistances; the game's pieces scale each
        // damage kind by their modifiers.
        var health = zdo.GetFloat(ZDOVars.s_health, m_health) - hit.m_damage.m_damage;
        zdo.Set(ZDOVars.s_health, health);
        if (health <= 0f) ZNetScene.instance.Destroy(gameObject);
    }
}

public class Door : MonoBehaviour
{
    private ZNetView m_nview;
    private void Awake() => m_nview = GetComponent<ZNetView>();
}

public class EffectArea : MonoBehaviour
{
    [System.Flags] public enum Type { None = 0, PlayerBase = 4 }
    public Type m_type;
}

public class StaticTarget : MonoBehaviour
{
    /// <summary>
    /// The object's own position stands for its closest point here; the game looks for the nearest
    /// point on its colliders.
    /// </summary>
    public Vector3 FindClosestPoint(Vector3 point) => transform.position;
}

public class ZSFX : MonoBehaviour { public AudioClip[] m_audioClips; }

/// <summary>Spawns its creatures around the local player every few seconds.</summary>
public class SpawnSystem : MonoBehaviour
{
    public class SpawnData { public GameObject m_prefab; }
    public List<SpawnData> m_spawners = new();
    public float m_interval = 4f;
    private float m_timer;

    private void Update()
    {
        if ((m_timer += Time.deltaTime) < m_interval || Player.m_localPlayer == null) return;
        m_timer = 0f;
        foreach (var spawn in m_spawners)
        {
            var angle = Random.Range(0f, 6.283f);
            var point = Player.m_localPlayer.transform.position + new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle)) * 30f;
            if (IsSpawnPointGood(spawn, ref point)) Object.Instantiate(spawn.m_prefab, point, Quaternion.identity);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsSpawnPointGood(SpawnData spawn, ref Vector3 spawnPoint)
    {
        // Only ground height and water level are checked here; the game's check also keeps spawns
        // away from players and player bases.
        if (!ZoneSystem.instance.GetGroundHeight(spawnPoint, out var ground) || ground < ZoneSystem.instance.m_waterLevel) return false;
        spawnPoint.y = ground;
        return true;
    }
}

/// <summary>Keeps one creature alive at its spot, trying again every few seconds.</summary>
public class CreatureSpawner : MonoBehaviour
{
    public GameObject m_creaturePrefab;
    public float m_interval = 4f;
    private float m_timer;
    private GameObject m_spawned;

    private void Update()
    {
        // This retries every few seconds and needs no player nearby; the game's spawner waits a
        // respawn time in minutes and needs a player within its trigger distance.
        if ((m_timer += Time.deltaTime) < m_interval || m_spawned != null) return;
        m_timer = 0f;
        Spawn();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Spawn() => m_spawned = Object.Instantiate(m_creaturePrefab, transform.position, Quaternion.identity);
}

/// <summary>Spawns its creature at a free point near itself every few seconds.</summary>
public class SpawnArea : MonoBehaviour
{
    public GameObject m_prefab;
    public float m_interval = 4f, m_spawnRadius = 10f;
    private float m_timer;

    private void Update()
    {
        // This spawns on every tick with no limit; the game's spawn area caps how many of its
        // creatures may be near and in total, and needs a player close by.
        if ((m_timer += Time.deltaTime) < m_interval) return;
        m_timer = 0f;
        if (FindSpawnPoint(m_prefab, out var point)) Object.Instantiate(m_prefab, point, Quaternion.identity);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool FindSpawnPoint(GameObject prefab, out Vector3 point)
    {
        point = transform.position + new Vector3(Random.Range(-m_spawnRadius, m_spawnRadius), 0f, Random.Range(-m_spawnRadius, m_spawnRadius));
        return ZoneSystem.instance.GetGroundHeight(point, out point.y);
    }
}
