/*
 * Applies custom boss specs to characters and reapplies them after reloads. The spec string is
 * stored in the character's ZDO under DataKey, so the Awake patch reads it back through Restore.
 * Actors records which instances were already modified, so Apply acts once per instance, and
 * OnDestroy drops the entry. The health and damage patches use the spec to set max health and
 * scale attack damage.
 */
using System.Collections.Generic; using HarmonyLib; using UnityEngine;
namespace ValheimCheatMenu{
internal static class CustomBossRuntime{
 internal static readonly int DataKey=StringExtensionMethods.GetStableHashCode("ValheimCheatMenu.CustomBoss.v1");
 /// <summary>
 /// Maps each modified character to its own copy of the spec.
 /// </summary>
 static readonly Dictionary<Character,CustomBossSpec> Actors=new Dictionary<Character,CustomBossSpec>();
 internal static CustomBossSpec Read(Character a){if(a==null||a is Player)return null;var z=a.GetComponent<ZNetView>();return z!=null&&z.IsValid()?CustomBossCodec.Read(z.GetZDO().GetString(DataKey,"")):null;}
 internal static void Restore(Character a){if(a==null||a is Player||Actors.ContainsKey(a))return;var s=Read(a);if(s!=null)Apply(a,s);}
 /// <summary>
 /// Speeds are multiplied rather than set, so a repeat call would compound them, which the
 /// ContainsKey guard blocks. Scale is the spec prefab's scale times Size, for example 1 × 2.5
 /// gives 2.5. Only the ZDO owner writes scale, max health and hover name.
 /// </summary>
 internal static void Apply(Character a,CustomBossSpec s){if(Actors.ContainsKey(a))return;Actors.Add(a,CustomBossCodec.Copy(s));CustomBossRewards.Attach(a,s);a.m_name=s.Name;a.m_boss=true;a.m_health=s.Health;a.m_speed*=s.Speed;a.m_walkSpeed*=s.Speed;a.m_runSpeed*=s.Speed;a.m_crouchSpeed*=s.Speed;a.m_swimSpeed*=s.Speed;a.m_flySlowSpeed*=s.Speed;a.m_flyFastSpeed*=s.Speed;var z=a.GetComponent<ZNetView>();var p=ZNetScene.instance==null?null:ZNetScene.instance.GetPrefab(s.Prefab);if(p!=null){var size=p.transform.localScale*s.Size;a.transform.localScale=size;if(z!=null&&z.IsValid()&&z.IsOwner()){z.GetZDO().Set(ZDOVars.s_scaleHash,size);z.GetZDO().Set(ZDOVars.s_scaleScalarHash,size.x);}}if(z!=null&&z.IsValid()&&z.IsOwner()){a.SetMaxHealth(s.Health);z.GetZDO().Set(ZDOVars.s_overrideHoverName,s.Name);}BossBattle.Attach(a,s);BossAbilityActor.Attach(a,s);}
 /// <summary>
 /// Returns 1 for characters not in Actors. Otherwise it returns spec damage times the battle
 /// actor's DamageFactor, for example 2 × 1.5 = 3.
 /// </summary>
 internal static float Damage(Character a){CustomBossSpec s;if(a==null||!Actors.TryGetValue(a,out s))return 1;var b=a.GetComponent<BossBattleActor>();return s.Damage*(b==null?1:b.DamageFactor);}
 /// <summary>
 /// The object cast compares the reference instead of Unity's overloaded null, so a destroyed
 /// character's entry is still removed.
 /// </summary>
 internal static void Remove(Character a){if((object)a!=null)Actors.Remove(a);}
 internal static void Clear(){Actors.Clear();}
}
[HarmonyPatch(typeof(Character),"Awake")]
internal static class CustomBossAwakePatch{static void Postfix(Character __instance){CustomBossRuntime.Restore(__instance);if(BossBattle.Managed(__instance))BossBattle.Attach(__instance,null);}}
[HarmonyPatch(typeof(Character),"OnDestroy")]
internal static class CustomBossDestroyPatch{static void Prefix(Character __instance){CustomBossRuntime.Remove(__instance);}}
/// <summary>
/// Returning false skips the game's own max-health setup for any character whose ZDO holds a spec.
/// Non-owners leave their health untouched.
/// </summary>
[HarmonyPatch(typeof(Character),"SetupMaxHealth")]
internal static class CustomBossHealthPatch{static bool Prefix(Character __instance){var s=CustomBossRuntime.Read(__instance);if(s==null)return true;if(__instance.IsOwner())__instance.SetMaxHealth(s.Health);return false;}}
/// <summary>
/// Attack damage is modified only when the factor differs from 1.
/// </summary>
[HarmonyPatch(typeof(Attack),"ModifyDamage")]
internal static class CustomBossAttackPatch{static void Postfix(Humanoid ___m_character,HitData __0){var f=CustomBossRuntime.Damage(___m_character);if(__0!=null&&f!=1)__0.m_damage.Modify(f);}}
}
