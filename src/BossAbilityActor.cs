/*
 * Runs a custom boss's timed ground strike and projectile volley, and keeps their schedule in the
 * boss's ZDO so every peer can read it. Attach adds the component only when the spec enables at
 * least one of the two abilities. On every peer, Update draws a ground ring while a strike is
 * pending, using AoeAt and AoePoint. Only the ZDO owner schedules strikes, applies their damage
 * and fires volley shots. Hit builds the damage for both abilities, Fire spawns each projectile,
 * and ShowWarning and ClearWarning own the ring's GameObject and Material.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace ValheimCheatMenu;

internal sealed class BossAbilityActor : MonoBehaviour
{
    /// <summary>
    /// Update does its work at most once per this many seconds, so a volley shot spaced 0.25 s
    /// after the last fires on the first tick after that delay.
    /// </summary>
    private const float Tick = 0.1f;
    /// <summary>
    /// ZDO keys shared by all peers: AoeNext and VolleyNext hold the ZNet tick time when each
    /// ability is next due, AoeAt holds the tick time a scheduled strike lands (0 when none is
    /// pending), and AoePoint holds its ground centre.
    /// </summary>
    internal static readonly int AoeNext =
        StringExtensionMethods.GetStableHashCode("VCM.Ability.AoeNext");
    internal static readonly int AoeAt =
        StringExtensionMethods.GetStableHashCode("VCM.Ability.AoeAt");
    internal static readonly int AoePoint =
        StringExtensionMethods.GetStableHashCode("VCM.Ability.AoePoint");
    internal static readonly int VolleyNext =
        StringExtensionMethods.GetStableHashCode("VCM.Ability.VolleyNext");

    internal Character Actor;
    internal CustomBossSpec Spec;
    private ZNetView _view;
    private float _nextTickAt, _shotAt;
    /// <summary>
    /// Shots still to fire in the current burst. This is local state, zeroed whenever this peer is
    /// not owner, the boss dies or it loses its target.
    /// </summary>
    private int _shots;
    /// <summary>
    /// Index of the next shot within the burst, which Fire uses to fan the shots by yaw.
    /// </summary>
    private int _fired;
    /// <summary>
    /// Strike time of the ring currently drawn, or 0 when none is drawn, so ShowWarning rebuilds
    /// the ring only when AoeAt changes.
    /// </summary>
    private long _shownWarning;
    private LineRenderer _ring;
    private Material _ringMaterial;
    /// <summary>
    /// Ownership seen on the previous tick, used to detect the tick on which this peer becomes
    /// owner.
    /// </summary>
    private bool _owned;

    internal static void Attach(Character actor, CustomBossSpec spec)
    {
        if (!spec.Abilities.Aoe && !spec.Abilities.Volley) return;
        BossAbilityActor behaviour = actor.gameObject.AddComponent<BossAbilityActor>();
        behaviour.Actor = actor;
        behaviour.Spec = spec;
        behaviour._view = actor.GetComponent<ZNetView>();
        if (behaviour._view != null && behaviour._view.IsValid() &&
            behaviour._view.IsOwner() && ZNet.instance != null)
        {
            // A strike whose time has already passed when the component attaches is cleared, so
            // the owner does not detonate it on its first tick.
            long pending = behaviour._view.GetZDO().GetLong(AoeAt, 0L);
            if (pending != 0L && pending <= ZNet.instance.GetTime().Ticks)
                behaviour._view.GetZDO().Set(AoeAt, 0L);
        }
    }

    private void Update()
    {
        if (Time.time < _nextTickAt) return;
        _nextTickAt = Time.time + Tick;
        // Without a character, a valid network view or ZNet there is nothing to read, so any ring
        // is removed.
        if (Actor == null || _view == null || !_view.IsValid() || ZNet.instance == null)
        {
            ClearWarning();
            return;
        }

        ZDO zdo = _view.GetZDO();
        // ZDO times are ZNet time in ticks; TimeSpan.TicksPerSecond is 10,000,000.
        long now = ZNet.instance.GetTime().Ticks;
        bool owner = _view.IsOwner();
        if (!owner) _shots = 0;
        // On the tick this peer gains ownership, a strike that is already due is cleared rather
        // than detonated. A strike still in the future is kept and will land.
        if (owner && !_owned && zdo.GetLong(AoeAt, 0L) <= now) zdo.Set(AoeAt, 0L);
        _owned = owner;
        if (Actor.IsDead() || Actor.GetHealth() <= 0f)
        {
            if (owner) zdo.Set(AoeAt, 0L);
            _shots = 0;
            ClearWarning();
            return;
        }
        long pending = zdo.GetLong(AoeAt, 0L);
        // Every peer, owner or not, shows the ring while the strike time is ahead and removes it
        // once that time is reached.
        if (pending > now)
            ShowWarning(pending, zdo.GetVec3(AoePoint, Actor.transform.position));
        else ClearWarning();
        if (!owner) return;

        Player target = BossBattle.NearestPlayer(Actor);
        BaseAI ai = Actor.GetBaseAI();
        // Losing the target or alert state cancels the pending strike and the burst, while AoeNext
        // and VolleyNext keep their stored times.
        if (target == null || ai == null || !ai.IsAlerted())
        {
            zdo.Set(AoeAt, 0L);
            _shots = 0;
            return;
        }

        BossAbilitySpec abilities = Spec.Abilities;
        // Each ability is gated by the value under BossBattle.PhaseKey, tested against its phase
        // setting by BossAbilitySpec.Active.
        int mask = zdo.GetInt(BossBattle.PhaseKey, 0);
        if (abilities.Aoe && BossAbilitySpec.Active(abilities.AoePhase, mask))
        {
            // AoeAt is cleared before damage is dealt, so the strike lands exactly once.
            if (pending != 0L && now >= pending)
            {
                Vector3 center = zdo.GetVec3(AoePoint, Actor.transform.position);
                zdo.Set(AoeAt, 0L);
                foreach (Player player in Player.GetAllPlayers())
                {
                    if (player == null || player.IsDead()) continue;
                    Vector3 delta = player.transform.position - center;
                    // Range is a full 3D distance. With Radius 6, a player 5 m away horizontally
                    // and 4 m up is about 6.4 m away and is not hit.
                    if (delta.sqrMagnitude > abilities.Radius * abilities.Radius) continue;
                    player.Damage(Hit(abilities.AoeType, abilities.AoeDamage,
                        player.GetCenterPoint()));
                }
            }
            // The first Due call only arms AoeNext, so the first strike is scheduled one interval
            // after the boss becomes alerted.
            if (Due(zdo, AoeNext, now, abilities.AoeInterval))
            {
                Vector3 center = target.transform.position;
                // The centre is the target's position dropped to ground height plus 0.12 m, the
                // same lift the ring uses.
                if (ZoneSystem.instance != null &&
                    ZoneSystem.instance.GetGroundHeight(center, out float height))
                    center.y = height + 0.12f;
                zdo.Set(AoePoint, center);
                // The windup is converted from seconds to ticks: a 1.5 s windup adds 15,000,000
                // ticks to now.
                zdo.Set(AoeAt, now + (long)(abilities.Windup * TimeSpan.TicksPerSecond));
            }
        }

        if (!abilities.Volley || !BossAbilitySpec.Active(abilities.VolleyPhase, mask)) return;
        // A new burst starts only after every shot of the previous one has fired. _shotAt 0 lets
        // its first shot go on this same tick.
        if (_shots == 0 && Due(zdo, VolleyNext, now, abilities.VolleyInterval))
        {
            _shots = abilities.Shots;
            _fired = 0;
            _shotAt = 0f;
        }
        if (_shots > 0 && Time.time >= _shotAt)
        {
            _shots--;
            _shotAt = Time.time + 0.25f;
            Fire(target, _fired++);
        }
    }

    /// <summary>
    /// Returns true when the stored time has passed, and then, or when the key is still 0, stores
    /// now plus the interval. Example: with a 10 s interval, a first call at T stores T+10 s and
    /// returns false; a call at T+10 s returns true and stores T+20 s.
    /// </summary>
    private static bool Due(ZDO zdo, int key, long now, float seconds)
    {
        long next = zdo.GetLong(key, 0L);
        if (next != 0L && now < next) return false;
        zdo.Set(key, now + (long)(seconds * TimeSpan.TicksPerSecond));
        return next != 0L;
    }

    private HitData Hit(int type, float damage, Vector3 point)
    {
        HitData hit = new() { m_point = point,
            m_dir = (point - Actor.GetCenterPoint()).normalized,
            m_dodgeable = true, m_blockable = true };
        damage *= CustomBossRuntime.Damage(Actor);
        // Type codes 0 to 6 select blunt, slash, pierce, fire, frost, lightning and poison. Any
        // other code leaves the hit with no damage.
        switch (type)
        {
            case 0: hit.m_damage.m_blunt = damage; break;
            case 1: hit.m_damage.m_slash = damage; break;
            case 2: hit.m_damage.m_pierce = damage; break;
            case 3: hit.m_damage.m_fire = damage; break;
            case 4: hit.m_damage.m_frost = damage; break;
            case 5: hit.m_damage.m_lightning = damage; break;
            case 6: hit.m_damage.m_poison = damage; break;
        }
        hit.SetAttacker(Actor);
        return hit;
    }

    private void Fire(Player target, int index)
    {
        GameObject prefab = ZNetScene.instance == null
            ? null : ZNetScene.instance.GetPrefab(Spec.Abilities.Projectile);
        // Without a usable prefab nothing spawns, yet the caller has already counted the shot.
        if (prefab == null || prefab.GetComponent<Projectile>() == null) return;
        GameObject instance = null;
        try
        {
            BossAbilitySpec abilities = Spec.Abilities;
            Vector3 direction = (target.GetCenterPoint() - Actor.GetCenterPoint()).normalized;
            // Shots fan out 3 degrees apart. With 5 shots, indices 0 to 4 give yaw -6, -3, 0, 3
            // and 6 degrees.
            float yaw = abilities.Shots <= 1
                ? 0f : (index - (abilities.Shots - 1) * 0.5f) * 3f;
            direction = Quaternion.Euler(0f, yaw, 0f) * direction;
            // The spawn point is 0.8 m beyond the boss's radius along the shot direction.
            Vector3 spawn = Actor.GetCenterPoint() +
                direction * (Actor.GetRadius() + 0.8f);
            instance = Instantiate(prefab, spawn, Quaternion.LookRotation(direction));
            Projectile projectile = instance.GetComponent<Projectile>();
            // These overrides make the shot fly straight with no gravity or drag, spawn nothing on
            // hit or timeout, deal no area damage and skip its owner and friendlies.
            projectile.m_spawnOnHit = null;
            projectile.m_randomSpawnOnHit = [];
            projectile.m_spawnOnTtl = false;
            projectile.m_respawnItemOnHit = false;
            projectile.m_onlySpawnedProjectilesDealDamage = false;
            projectile.m_projectileReturn = false;
            projectile.m_aoe = 0f;
            projectile.m_hitOwner = false;
            projectile.m_hitFriendly = false;
            projectile.m_noDamageFriendly = true;
            projectile.m_hitMidFlight = false;
            projectile.m_onlyStopOnTerrain = false;
            projectile.m_gravity = 0f;
            projectile.m_drag = 0f;
            projectile.m_staticHitOnly = false;
            projectile.m_groundHitOnly = false;
            projectile.m_canChangeVisuals = false;
            // Lifetime is capped at 10 s: a ttl of 4 stays 4, 30 becomes 10, and 0 or less becomes
            // 10.
            projectile.m_ttl = Mathf.Min(projectile.m_ttl > 0f
                ? projectile.m_ttl : 10f, 10f);
            projectile.Setup(Actor, direction * abilities.ProjectileSpeed, -1f,
                Hit(abilities.VolleyType, abilities.VolleyDamage,
                    target.GetCenterPoint()), null, null);
        }
        catch (Exception error)
        {
            // A half-built projectile goes through ZNetScene when this peer owns its valid network
            // view, and through a plain Destroy otherwise.
            if (instance != null)
            {
                ZNetView view = instance.GetComponent<ZNetView>();
                if (view != null && view.IsValid() && view.IsOwner())
                    ZNetScene.instance.Destroy(instance);
                else Destroy(instance);
            }
            Debug.LogWarning("[Boss volley] " + error.Message);
        }
    }

    private void ShowWarning(long warning, Vector3 center)
    {
        if (_shownWarning == warning) return;
        ClearWarning();
        _shownWarning = warning;
        Shader shader = Shader.Find("Sprites/Default");
        // With the shader missing no ring is drawn, and _shownWarning stays set, so the lookup is
        // not retried for this strike.
        if (shader == null) return;
        _ringMaterial = new Material(shader)
        { color = new Color(1f, 0.30f, 0.04f, 0.9f) };
        // Layer 2 is Unity's Ignore Raycast layer.
        GameObject warningObject = new("BossStrikeWarning") { layer = 2 };
        _ring = warningObject.AddComponent<LineRenderer>();
        _ring.sharedMaterial = _ringMaterial;
        _ring.useWorldSpace = true;
        _ring.loop = true;
        _ring.positionCount = 64;
        _ring.startWidth = _ring.endWidth = 0.12f;
        _ring.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        _ring.receiveShadows = false;
        // 64 evenly spaced points at Radius, each snapped to ground height plus 0.12 m so the ring
        // follows the terrain.
        for (int index = 0; index < 64; index++)
        {
            float angle = index * Mathf.PI * 2f / 64f;
            Vector3 point = center + new Vector3(
                Mathf.Cos(angle) * Spec.Abilities.Radius, 0f,
                Mathf.Sin(angle) * Spec.Abilities.Radius);
            if (ZoneSystem.instance != null &&
                ZoneSystem.instance.GetGroundHeight(point, out float height))
                point.y = height + 0.12f;
            _ring.SetPosition(index, point);
        }
    }

    private void ClearWarning()
    {
        // The material was created with new, so it is destroyed explicitly. Resetting
        // _shownWarning lets the next strike build a fresh ring.
        if (_ring != null) Destroy(_ring.gameObject);
        if (_ringMaterial != null) Destroy(_ringMaterial);
        _ring = null;
        _ringMaterial = null;
        _shownWarning = 0L;
    }

    private void OnDestroy() => ClearWarning();
}
