/*
 * Runs custom boss fights on top of the game's networked object data. A BossBattleActor component
 * sits on each boss and helper. The owning client turns health loss into a phase bitmask stored in
 * the object's ZDO, and every client reads that mask back to scale movement, announce rage and
 * decide when ability effects apply. Helpers share the boss's group id, also kept in the ZDO, and
 * Harmony patches use it so group members target and damage players only. Settings are flattened
 * to comma-separated text by Write methods and parsed back by the matching Read methods.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValheimCheatMenu;
/// <summary>
/// Ability settings for one boss. Each phase field is 0 for always on, or 1 or 2 for the boss phase
/// it waits for; see Active.
/// </summary>
internal sealed class BossAbilitySpec{internal bool Aoe,Volley,Status;internal int AoePhase,VolleyPhase,StatusPhase,AoeType,VolleyType=2,Shots=3,StatusKind;internal float Radius=5,AoeDamage=30,AoeInterval=15,Windup=2,VolleyDamage=20,VolleyInterval=12,ProjectileSpeed=25,StatusSeconds=10,StatusDose=20,StatusChance=100;internal string Projectile="";
 /// <summary>
 /// Shallow copy. Every field is a value type or an immutable string, so the copy shares no mutable
 /// state.
 /// </summary>
 internal BossAbilitySpec Copy()=>(BossAbilitySpec)MemberwiseClone();
 /// <summary>
 /// When phases is false, any enabled ability must use phase 0, because no phase bit would ever be
 /// set to unlock it. A volley also needs a non-blank projectile name.
 /// </summary>
 internal bool Valid(bool phases)=>Phase(AoePhase)&&Phase(VolleyPhase)&&Phase(StatusPhase)&&AoeType is >=0 and <=6&&VolleyType is >=0 and <=6&&Shots is >=1 and <=12&&StatusKind is >=0 and <=2&&Projectile!=null&&Projectile.Length<=160&&(!Volley||!string.IsNullOrWhiteSpace(Projectile)
 )&&((!Aoe||AoePhase==0)|phases)&&((!Volley||VolleyPhase==0)|phases)&&((!Status||StatusPhase==0)|phases)&&R(Radius,2,20)&&R(AoeDamage,1,10000)&&R(AoeInterval,5,120)&&R(Windup,1,5)&&R(VolleyDamage,1,10000)&&R(VolleyInterval,5,120)&&R(ProjectileSpeed,10,80)&&R(StatusSeconds,1,120)&&R(StatusDose,1,1000)&&R(StatusChance,0,100);
 /// <summary>
 /// Active tests a phase against the ZDO mask: phase 2 with mask 0b10 is true, with mask 0b01
 /// false, and the rage bit 0x100 never affects it. Write emits 21 fields in the fixed order that
 /// Read indexes by position. Floats use round-trip invariant formatting, and the projectile name
 /// is URI-escaped so commas inside it cannot split the record.
 /// </summary>
 static bool R(float n,float a,float b)=>BossBattleRules.Range(n,a,b);static bool Phase(int p)=>p is >=0 and <=2;internal static bool Active(int phase,int mask)=>phase==0||phase is >=1 and <=2&&(mask&1<<phase-1)!=0;internal static string Write(BossAbilitySpec s)=>string.Join(",",[s.Aoe?"1":"0",N(s.AoePhase),N(s.Radius),N(s.AoeDamage),N(s.AoeInterval),N(s.Windup),N(s.AoeType),s.Volley?"1":"0",N(s.VolleyPhase),Uri.EscapeDataString(s.Projectile),N(s.Shots),N(s.VolleyDamage),N(s.VolleyInterval),N(s.ProjectileSpeed),N(s.VolleyType),s.Status?"1":"0",N(s.StatusPhase),N(s.StatusKind),N(s.StatusSeconds),N(s.StatusDose),N(s.StatusChance)]);static string N(float n)=>n.ToString("R",CultureInfo.InvariantCulture);
 /// <summary>
 /// Returns null when the field count or any of the three flags is wrong. A malformed number makes
 /// Parse throw, and ranges are not checked here, so callers still need Valid.
 /// </summary>
 internal static BossAbilitySpec Read(string text){var a=text.Split(',');if(a.Length!=21||!Flag(a[0])||!Flag(a[7])||!Flag(a[15]))return null;return new BossAbilitySpec{Aoe=a[0]=="1",AoePhase=I(a[1]),Radius=F(a[2]),AoeDamage=F(a[3]),AoeInterval=F(a[4]),Windup=F(a[5]),AoeType=I(a[6]),Volley=a[7]=="1",VolleyPhase=I(a[8]),Projectile=Uri.UnescapeDataString(a[9]),Shots=I(a[10]),VolleyDamage=F(a[11]),VolleyInterval=F(a[12]),ProjectileSpeed=F(a[13]),VolleyType=I(a[14]),Status=a[15]=="1",StatusPhase=I(a[16]),StatusKind=I(a[17]),StatusSeconds=F(a[18]),StatusDose=F(a[19]),StatusChance=F(a[20])};}
 static bool Flag(string n)=>n is "0"or "1";static int I(string n)=>int.Parse(n,CultureInfo.InvariantCulture);static float F(string n)=>float.Parse(n,CultureInfo.InvariantCulture);}
/// <summary>
/// A prefix and postfix wrap the damage RPC so that the status effect lands only when a hit
/// actually lowered health.
/// </summary>
[HarmonyPatch(typeof(Character),"RPC_Damage")]internal static class BossHitStatusPatch{
  /// <summary>
  /// Captures health before the RPC runs; Harmony hands it to the postfix as __state.
  /// </summary>
  static void Prefix(Character __instance,out float __state)=>__state=__instance.GetHealth();
  /// <summary>
  /// __1 is the HitData argument. The effect applies only on the client owning a living player
  /// whose health fell, and only if the attacker has a BossBattleActor with a status ability active
  /// in the attacker's ZDO phase mask. Chance 100 skips the roll; chance 25 applies when
  /// Random.value is below 0.25.
  /// </summary>
  static void Postfix(Character __instance,HitData __1,float __state)
  {if(__instance is not Player||!__instance.IsOwner()||__instance.IsDead()||__instance.GetHealth()>=__state||__1==null)return;var attacker=__1.GetAttacker();var battle=attacker==null?null:attacker.GetComponent<BossBattleActor>();var spec=battle==null?null:battle.Spec;if(spec==null||!spec.Abilities.Status)return;var view=attacker.GetComponent<ZNetView>();if(view==null||!view.IsValid())return;var abilities=spec.Abilities;if(!BossAbilitySpec.Active(abilities.StatusPhase,view.GetZDO().GetInt(BossBattle.PhaseKey))||abilities.StatusChance<=0||abilities.StatusChance<100&&UnityEngine.Random.value>=abilities.StatusChance/100)return;
   // StatusKind 0 maps to Burning, 1 to Poison and any other value to Frost. A clone of the
   // ObjectDB template is added so the shared template stays unchanged. Lifetime is set before
   // adding and again after ResetTime. Exceptions are logged and the hit is otherwise left as is.
   var effectName=abilities.StatusKind==0?"Burning":abilities.StatusKind==1?"Poison":"Frost";StatusEffect template=ObjectDB.instance==null?null:ObjectDB.instance.GetStatusEffect(effectName.GetStableHashCode());if(template==null)return;try{StatusEffect clone=template.Clone();clone.m_ttl=abilities.StatusSeconds;StatusEffect applied=__instance.GetSEMan().AddStatusEffect(clone,true);if(applied==null)return;Plugin.ConfigureEffectDamage(applied,effectName,abilities.StatusDose,(int)abilities.StatusSeconds);applied.SetAttacker(attacker);applied.ResetTime();applied.m_ttl=abilities.StatusSeconds;}catch(Exception ex){Debug.LogWarning("[Boss hit effect] "+ex.Message);}}}
/// <summary>
/// Per-creature battle state for bosses and their helpers. _movement holds the base speeds captured
/// at configuration and _mask caches the last phase mask seen. _speedFactor starts at -1 so the
/// first refresh always applies speeds.
/// </summary>
internal sealed class BossBattleActor:MonoBehaviour{internal Character Actor;internal CustomBossSpec Spec;ZNetView _view;float[] _movement;float _nextUpdateAt;float _speedFactor=-1;int _mask;internal string Group="";
 /// <summary>
 /// Only the owner creates a missing group id; other clients pick it up later in Update. A null
 /// spec, as helpers get, leaves _movement null, so RefreshFactors does nothing for them. The first
 /// refresh makes no announcement, so loading an already enraged boss shows no message.
 /// </summary>
 internal void Configure(Character actor,CustomBossSpec spec){Actor=actor;_view=GetComponent<ZNetView>();Spec=spec;Group=_view.GetZDO().GetString(BossBattle.GroupKey);if(Group.Length==0&&_view.IsOwner()){Group=Guid.NewGuid().ToString("N");_view.GetZDO().Set(BossBattle.GroupKey,Group);}actor.m_faction=Character.Faction.Boss;if(actor.GetBaseAI() is MonsterAI m)m.m_attackPlayerObjects=false;if(spec!=null)_movement=[actor.m_speed,actor.m_walkSpeed,actor.m_runSpeed,actor.m_crouchSpeed,actor.m_swimSpeed,actor.m_flySlowSpeed,actor.m_flyFastSpeed];RefreshFactors(false);}internal float DamageFactor=>Spec==null||_view==null||!_view.IsValid()?1:BossBattleRules.Factor(Spec,_view.GetZDO().GetInt(BossBattle.PhaseKey),true);
 /// <summary>
 /// Runs on every client. Rage is announced only when the rage bit is newly set compared with the
 /// cached mask, and only to a living local player within 80 m. Speeds are rebuilt from the stored
 /// base values in capture order, so repeated factors never compound.
 /// </summary>
 void RefreshFactors(bool announce=true){if(Spec==null||_movement==null||_view==null||!_view.IsValid())return;int mask=_view.GetZDO().GetInt(BossBattle.PhaseKey);bool rage=Spec.RageEnabled&&(_mask&BossBattleRules.RageBit)==0&&(mask&BossBattleRules.RageBit)!=0;_mask=mask;var player=Player.m_localPlayer;if(announce&&rage&&!Actor.IsDead()&&Actor.GetHealth()>0&&player!=null&&!player.IsDead()&&(player.transform.position-Actor.transform.position).sqrMagnitude<=80*80)player.Message(MessageHud.MessageType.Center,MenuLanguage.Text("<color=#FFD54F>"+Spec.Name+" в ярости!</color>"));float factor=BossBattleRules.Factor(Spec,_mask,false);if(Mathf.Approximately(factor,_speedFactor))return;Actor.m_speed=_movement[0]*factor;Actor.m_walkSpeed=_movement[1]*factor;Actor.m_runSpeed=_movement[2]*factor;Actor.m_crouchSpeed=_movement[3]*factor;Actor.m_swimSpeed=_movement[4]*factor;Actor.m_flySlowSpeed=_movement[5]*factor;Actor.m_flyFastSpeed=_movement[6]*factor;_speedFactor=factor;}
 /// <summary>
 /// Throttled to twice per second.
 /// </summary>
 void Update(){if(Time.time<_nextUpdateAt)return;_nextUpdateAt=Time.time+0.5f;if(Actor==null||_view==null||!_view.IsValid())return;if(Group.Length==0)Group=_view.GetZDO().GetString(BossBattle.GroupKey);RefreshFactors();
  // Phase advance and summons run only on the network owner, for a living boss with a player
  // within 80 m.
  if(Spec==null||!_view.IsOwner()||Actor.IsDead()||Actor.GetHealth()<=0||BossBattle.NearestPlayer(Actor)==null)return;
  // The health fraction is scaled to the 0 to 100 range that Advance and the phase thresholds use.
  int mask=BossBattleRules.Advance(Spec,_mask,Actor.GetHealthPercentage()*100);
  // Helpers spawn once for each phase bit that has just turned on. If health drops past both
  // thresholds in one tick, both phases spawn. The rage bit lies beyond the phase indexes and
  // spawns nothing.
  if(mask!=_mask){int old=_mask;_view.GetZDO().Set(BossBattle.PhaseKey,mask);RefreshFactors();for(int i=0;i<Spec.Phases.Length;i++)if((mask&1<<i)!=0&&(old&1<<i)==0)SpawnHelpers(Spec.Phases[i].Helpers);}
  if(!Spec.SummonsEnabled||ZNet.instance==null||Actor.GetBaseAI()==null||!Actor.GetBaseAI().IsAlerted())return;
  // SummonKey holds the next summon time in ticks. The first pass only schedules it, so helpers
  // first appear one interval after the boss is alerted; an interval of 30 s adds 300,000,000
  // ticks.
  long now=ZNet.instance.GetTime().Ticks;long at=_view.GetZDO().GetLong(BossBattle.SummonKey);if(at==0||now>=at){_view.GetZDO().Set(BossBattle.SummonKey,now+(long)(Spec.HelperInterval*TimeSpan.TicksPerSecond));if(at!=0)SpawnHelpers(Spec.HelperCount);}}
 /// <summary>
 /// A group is required so that helpers can be tagged. Living group members other than the boss
 /// count against the cap, so with 18 alive and 5 requested only 2 spawn.
 /// </summary>
 void SpawnHelpers(int requested){var zs=ZNetScene.instance;if(requested<=0||zs==null||ZoneSystem.instance==null||Group.Length==0)return;var prefab=zs.GetPrefab(Spec.HelperPrefab);if(!BossBattle.HelperPrefab(prefab))return;int alive=Character.GetAllCharacters().Count(c=>c!=null&&!c.IsDead()&&c.GetHealth()>0&&c!=Actor&&BossBattle.Group(c)==Group);int count=BossBattleRules.SpawnCount(requested,alive);
  // Helpers are spread evenly around the boss with up to 30 degrees of jitter, at a distance of at
  // least 5 or the boss radius plus 3. Four helpers, for example, sit near 0, 90, 180 and 270
  // degrees. A point without ground height is skipped. Each helper gets the boss's group and level
  // HelperStars+1, is attached without a spec and is sent at the nearest player. On failure the
  // instance is removed through ZNetScene when owned, otherwise destroyed locally.
  for(int i=0;i<count;i++){GameObject instance=null;try{float angle=(i/(float)Mathf.Max(1,count)*360+UnityEngine.Random.Range(0f,30f))*Mathf.Deg2Rad;float r=Mathf.Max(5,Actor.GetRadius()+3);Vector3 pos=Actor.transform.position+new Vector3(Mathf.Cos(angle)*r,0,Mathf.Sin(angle)*r);if(!ZoneSystem.instance.GetGroundHeight(pos,out float y))continue;pos.y=y+0.5f;instance=UnityEngine.Object.Instantiate(prefab,pos,Quaternion.Euler(0,UnityEngine.Random.Range(0f,360f),0));var c=instance.GetComponent<Character>();var v=instance.GetComponent<ZNetView>();if(c==null||v==null||!v.IsValid()||!v.IsOwner())throw new InvalidOperationException("Нет сетевого владельца помощника");v.GetZDO().Set(BossBattle.GroupKey,Group);c.SetLevel(Spec.HelperStars+1);BossBattle.Attach(c,null);if(c.GetBaseAI() is MonsterAI a&&BossBattle.NearestPlayer(c) is {} target)BossBattle.StartAttack(a,target);}catch(Exception ex){if(instance!=null){var v=instance.GetComponent<ZNetView>();if(v!=null&&v.IsValid()&&v.IsOwner())zs.Destroy(instance);else UnityEngine.Object.Destroy(instance);}Debug.LogWarning("[Custom boss helpers] "+ex.Message);}}}}
/// <summary>
/// SetTarget and SetAlerted are looked up by reflection once. The ZDO keys are stable hashes of
/// fixed names, so every client derives the same keys.
/// </summary>
internal static class BossBattle{static readonly MethodInfo SetTarget=AccessTools.Method(typeof(MonsterAI),"SetTarget",[typeof(Character)]);static readonly MethodInfo SetAlerted=AccessTools.Method(typeof(BaseAI),"SetAlerted",[typeof(bool)]);internal static readonly int GroupKey="ValheimCheatMenu.BossGroup.v1".GetStableHashCode(),PhaseKey="ValheimCheatMenu.BossPhases.v1".GetStableHashCode(),SummonKey="ValheimCheatMenu.BossSummonAt.v1".GetStableHashCode();
 /// <summary>
 /// HelperPrefab accepts only a non-player Character that has the MonsterAI that StartAttack needs.
 /// </summary>
 internal static void StartAttack(MonsterAI ai,Player target){SetTarget.Invoke(ai,[target]);SetAlerted.Invoke(ai,[true]);}internal static bool HelperPrefab(GameObject prefab)=>prefab!=null&&prefab.GetComponent<Character>()!=null&&prefab.GetComponent<Player>()==null&&prefab.GetComponent<MonsterAI>()!=null;
 /// <summary>
 /// Players never belong to a group. The component's cached id is preferred; otherwise the ZDO is
 /// read, so a creature without the component still counts as managed.
 /// </summary>
 internal static string Group(Character actor){if(actor==null||actor is Player)return "";var managed=actor.GetComponent<BossBattleActor>();if(managed!=null&&managed.Group.Length>0)return managed.Group;var view=actor.GetComponent<ZNetView>();return view!=null&&view.IsValid()?view.GetZDO().GetString(GroupKey):"";}internal static bool Managed(Character actor)=>Group(actor).Length>0;
 /// <summary>
 /// Attach skips players, invalid views and creatures already attached. NearestPlayer compares
 /// squared distances starting from 80 m squared and ignores dead, teleporting, debug-flying and
 /// ghost players. It returns null when no player is in range.
 /// </summary>
 internal static void Attach(Character actor,CustomBossSpec spec){if(actor==null||actor is Player)return;var view=actor.GetComponent<ZNetView>();if(view==null||!view.IsValid()||actor.GetComponent<BossBattleActor>()!=null)return;actor.gameObject.AddComponent<BossBattleActor>().Configure(actor,spec);}internal static Player NearestPlayer(Character actor){Player best=null;float distance=80*80;foreach(var player in Player.GetAllPlayers()){if(player==null||player.IsDead()||player.IsTeleporting()||player.InDebugFlyMode()||player.InGhostMode())continue;float d=(player.transform.position-actor.transform.position).sqrMagnitude;if(d<distance)(best,distance)=(player,d);}return best;}}
/// <summary>
/// Runs last so its answer wins: a managed creature treats only players as enemies, while other
/// pairs keep the game's result.
/// </summary>
[HarmonyPatch(typeof(BaseAI),nameof(BaseAI.IsEnemy),[typeof(Character),typeof(Character)])]internal static class BossBattleEnemyPatch{[HarmonyPriority(Priority.Last)]static void Postfix(Character __0,Character __1,ref bool __result)=>__result=BossBattleRules.Enemy(BossBattle.Managed(__0),__1 is Player,__result);}
/// <summary>
/// After the game picks targets, managed monsters drop any creature target that is not a player and
/// any static target.
/// </summary>
[HarmonyPatch(typeof(MonsterAI),"UpdateTarget")]internal static class BossBattleTargetPatch{static void Postfix(MonsterAI __instance,ref Character ___m_targetCreature,ref StaticTarget ___m_targetStatic){if(!BossBattle.Managed(__instance.GetComponent<Character>()))return;if(!(___m_targetCreature is Player))___m_targetCreature=null;___m_targetStatic=null;}}
/// <summary>
/// Returning false skips the damage RPC, so hits from a managed attacker land only on players. Hits
/// without HitData pass through.
/// </summary>
[HarmonyPatch(typeof(Character),"RPC_Damage")]internal static class BossBattleFriendlyHitPatch{static bool Prefix(Character __instance,HitData __1)=>__1==null||BossBattleRules.AllowHit(BossBattle.Managed(__1.GetAttacker()),__instance is Player);}
/// <summary>
/// Phase entered when health falls to At percent. Damage and Speed replace the base factor, and
/// Helpers spawn on entry.
/// </summary>
internal sealed class CustomBossPhase{internal float At=70,Damage=1.25f,Speed=1.1f;internal int Helpers=3;}
internal static class BossBattleCodec{static string N(float n)=>n.ToString("R",CultureInfo.InvariantCulture);
 /// <summary>
 /// Ten comma fields of battle settings, a bar, then the two phases separated by a slash, each
 /// written as four comma fields.
 /// </summary>
 internal static string Write(CustomBossSpec s)=>string.Join(",",[s.RageEnabled?"1":"0",N(s.RageAt),N(s.RageDamage),N(s.RageSpeed),s.SummonsEnabled?"1":"0",Uri.EscapeDataString(s.HelperPrefab),s.HelperCount.ToString(CultureInfo.InvariantCulture),s.HelperStars.ToString(CultureInfo.InvariantCulture),N(s.HelperInterval),s.PhasesEnabled?"1":"0"])+"|"+string.Join("/",s.Phases.Select(p=>N(p.At)+","+N(p.Damage)+","+N(p.Speed)+","+p.Helpers.ToString(CultureInfo.InvariantCulture)));
 /// <summary>
 /// Takes the two halves separately and fills the given spec in place, so on a false result it may
 /// already hold some of the read values. Exactly two phases are expected, and s.Phases must
 /// already have two slots. Bad number text throws from Parse.
 /// </summary>
 internal static bool Read(CustomBossSpec s,string config,string phases){var a=config.Split(',');var p=phases.Split('/');if(a.Length!=10||p.Length!=2||!Flag(a[0])||!Flag(a[4])||!Flag(a[9]))return false;s.RageEnabled=a[0]=="1";s.RageAt=F(a[1]);s.RageDamage=F(a[2]);s.RageSpeed=F(a[3]);s.SummonsEnabled=a[4]=="1";s.HelperPrefab=Uri.UnescapeDataString(a[5]);s.HelperCount=I(a[6]);s.HelperStars=I(a[7]);s.HelperInterval=F(a[8]);s.PhasesEnabled=a[9]=="1";for(int i=0;i<2;i++){var v=p[i].Split(',');if(v.Length!=4)return false;s.Phases[i]=new CustomBossPhase{At=F(v[0]),Damage=F(v[1]),Speed=F(v[2]),Helpers=I(v[3])};}return BossBattleRules.Valid(s);}
 static bool Flag(string s)=>s is "0"or "1";static float F(string s)=>float.Parse(s,CultureInfo.InvariantCulture);static int I(string s)=>int.Parse(s,CultureInfo.InvariantCulture);}
