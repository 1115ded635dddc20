/*
 * Replaces or extends a custom boss's drops when the game builds its drop list. Attach adds a
 * CharacterDrop component so that list is generated at all, and the postfix then calls Build on
 * the owning client.
 */
using System; using System.Collections.Generic; using System.Linq; using HarmonyLib; using UnityEngine;
namespace ValheimCheatMenu{
internal static class CustomBossRewards{
 internal static void Attach(Character a,CustomBossSpec s){if(s.Rewards.Count>0&&a.GetComponent<CharacterDrop>()==null)a.gameObject.AddComponent<CharacterDrop>();}
 /// <summary>
 /// Starts from a copy of the original drops when KeepBaseDrops is set, otherwise from an empty
 /// list. Each reward whose prefab resolves to an item and whose Wins(roll()) succeeds adds one
 /// entry with its amount. roll is called only for resolvable items.
 /// </summary>
 internal static List<KeyValuePair<GameObject,int>> Build(CustomBossSpec s,List<KeyValuePair<GameObject,int>> original,Func<string,GameObject> resolve,Func<float> roll){var r=s.KeepBaseDrops&&original!=null?new List<KeyValuePair<GameObject,int>>(original):new List<KeyValuePair<GameObject,int>>();foreach(var e in s.Rewards){var p=resolve(e.Prefab);if(p!=null&&p.GetComponent<ItemDrop>()!=null&&e.Wins(roll()))r.Add(new KeyValuePair<GameObject,int>(p,e.Amount));}return r;}
}
/// <summary>
/// Returns early when base drops are kept and there are no rewards, since Build would return the
/// same drops.
/// </summary>
[HarmonyPatch(typeof(CharacterDrop),"GenerateDropList")]
internal static class CustomBossRewardsPatch{static void Postfix(Character ___m_character,ref List<KeyValuePair<GameObject,int>> __result){if(___m_character==null||!___m_character.IsOwner()||ZNetScene.instance==null)return;var s=CustomBossRuntime.Read(___m_character);if(s==null||(s.KeepBaseDrops&&s.Rewards.Count==0))return;__result=CustomBossRewards.Build(s,__result,name=>ZNetScene.instance.GetPrefab(name),()=>UnityEngine.Random.value);}}
}
