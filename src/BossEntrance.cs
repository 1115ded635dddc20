/*
 * Stages a boss entrance with the summoning effects and delay borrowed from a loaded offering
 * bowl, and forces boss music while a custom boss fights or an entrance is pending nearby.
 * FindEffects picks a bowl for a boss prefab. Play spawns an effect list and binds any projectiles
 * inside it to an owner. The Harmony postfix on the music lookup reads both Pending and the enemy
 * HUD's active boss to pick a music event. Pending is shared static state, and Cancel clears it.
 */
using System.Linq; using UnityEngine;
namespace ValheimCheatMenu{
internal sealed class BossEntranceRequest{internal Player Owner;internal ZNetScene Scene;internal Vector3 Position;
 /// <summary>
 /// Holds only while the owner is still the local player, the scene is the live instance, and the
 /// owner is neither dead nor teleporting, so a request left over from an earlier scene is ignored.
 /// </summary>
 internal bool Current=>Owner!=null&&Owner==Player.m_localPlayer&&Scene!=null&&Scene==ZNetScene.instance&&!Owner.IsDead()&&!Owner.IsTeleporting();}
internal sealed class BossEntranceEffects{internal EffectList Start,Done;internal float Delay;}
internal static class BossEntrance{
 internal static BossEntranceRequest Pending; internal static void Cancel()=>Pending=null;
 internal static bool HasEffects(EffectList effects)=>effects!=null&&effects.m_effectPrefabs!=null&&effects.m_effectPrefabs.Any(e=>e!=null&&e.m_enabled&&e.m_prefab!=null);
 /// <summary>
 /// Only bowls whose start effects include an enabled prefab qualify, tried in this order: the bowl
 /// for basePrefab, then Eikthyr's, then any. The delay is clamped to 0..120, and a non-finite
 /// delay becomes 8. The result is null when no bowl qualifies.
 /// </summary>
 internal static BossEntranceEffects FindEffects(string basePrefab){var all=Resources.FindObjectsOfTypeAll<OfferingBowl>().Where(b=>b!=null&&b.m_bossPrefab!=null&&HasEffects(b.m_spawnBossStartEffects)).ToList();var bowl=all.FirstOrDefault(b=>b.m_bossPrefab.name==basePrefab)??all.FirstOrDefault(b=>b.m_bossPrefab.name=="Eikthyr")??all.FirstOrDefault();return bowl==null?null:new BossEntranceEffects{Start=bowl.m_spawnBossStartEffects,Done=bowl.m_spawnBossDoneffects,Delay=BuildingRules.Finite(bowl.m_spawnBossDelay)?Mathf.Clamp(bowl.m_spawnBossDelay,0,120):8f};}
 /// <summary>
 /// Projectiles in the spawned effects are set up with the owner and zero velocity so their hits
 /// belong to that character. Without an owner they stay as created.
 /// </summary>
 internal static void Play(EffectList effects,Vector3 position,Character owner=null){if(!HasEffects(effects))return;var spawned=effects.Create(position,Quaternion.identity);if(owner!=null&&spawned!=null)foreach(var o in spawned)if(o!=null)foreach(var p in o.GetComponentsInChildren<IProjectile>())p.Setup(owner,Vector3.zero,-1,null,null,null);}
 /// <summary>
 /// Falls back to the Eikthyr prefab's boss event when the boss is null or has none, and yields
 /// null if the scene or prefab is missing.
 /// </summary>
 internal static string MusicEvent(Character boss){if(boss!=null&&!string.IsNullOrEmpty(boss.m_bossEvent))return boss.m_bossEvent;var prefab=ZNetScene.instance==null?null:ZNetScene.instance.GetPrefab("Eikthyr");var vanilla=prefab==null?null:prefab.GetComponent<Character>();return vanilla==null?null:vanilla.m_bossEvent;}
}
/// <summary>
/// Live means the HUD boss is alive with health above 0 and carries a BossBattleActor with a spec.
/// Cinematic means a current pending request within 80 units (6400 is 80 squared). If the chosen
/// event has no forced music, the Eikthyr-derived event is tried; otherwise __result is left
/// unchanged.
/// </summary>
[HarmonyLib.HarmonyPatch(typeof(RandEventSystem),"GetMusicOverride")]
internal static class CustomBossMusicPatch{static void Postfix(RandEventSystem __instance,ref string __result){var player=Player.m_localPlayer;if(player==null||player.IsDead())return;var hudBoss=EnemyHud.instance==null?null:EnemyHud.instance.GetActiveBoss();var battle=hudBoss==null?null:hudBoss.GetComponent<BossBattleActor>();var live=hudBoss!=null&&!hudBoss.IsDead()&&hudBoss.GetHealth()>0&&battle!=null&&battle.Spec!=null;var pending=BossEntrance.Pending;var cinematic=pending!=null&&pending.Current&&(player.transform.position-pending.Position).sqrMagnitude<=6400;if(!live&&!cinematic)return;var eventName=BossEntrance.MusicEvent(live?hudBoss:null);if(__instance.m_events==null)return;var found=__instance.m_events.FirstOrDefault(e=>e!=null&&e.m_name==eventName&&!string.IsNullOrEmpty(e.m_forceMusic));if(found==null)found=__instance.m_events.FirstOrDefault(e=>e!=null&&e.m_name==BossEntrance.MusicEvent(null)&&!string.IsNullOrEmpty(e.m_forceMusic));if(found!=null)__result=found.m_forceMusic;}
}
}
