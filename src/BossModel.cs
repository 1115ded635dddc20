/*
 * Holds the data model for a custom boss, its rewards and its battle settings, each with
 * validation rules. It also has the pure functions that turn health into a phase bitmask and the
 * bitmask into damage and speed factors. The mask uses bits 0 and 1 for the two phases and RageBit
 * for rage, and bits are only ever added.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ValheimCheatMenu;

internal sealed class CustomBossReward
{
    internal string Prefab="";
    internal int Amount=1;
    internal float Chance=100f;

    internal bool Valid()=>!string.IsNullOrWhiteSpace(Prefab)&&Prefab.Length<=160&&Amount>=1&&Amount<=100&&BuildingRules.Finite(Chance)&&Chance is >=0 and <=100;
    /// <summary>
    /// roll is compared with Chance as a fraction: Chance 35 wins on a roll below 0.35, 100 always
    /// wins and 0 never does.
    /// </summary>
    internal bool Wins(float roll)=>Chance>0&&(Chance>=100||roll<Chance/100);
}

internal sealed class CustomBossSpec
{
    /// <summary>
    /// A new random id in the 32-digit hex form that Valid requires.
    /// </summary>
    internal string Id=Guid.NewGuid().ToString("N");
    internal string Name="Мой босс";
    internal string Prefab="";
    internal float Health=1000,Damage=2,Speed=1,Size=1;
    internal bool KeepBaseDrops=true;
    internal List<CustomBossReward> Rewards=[];
    internal bool RageEnabled,SummonsEnabled,PhasesEnabled;
    internal float RageAt=25,RageDamage=1.5f,RageSpeed=1.2f,HelperInterval=30;
    internal string HelperPrefab="";
    internal int HelperStars;
    internal int HelperCount=3;
    internal BossAbilitySpec Abilities=new();
    internal CustomBossPhase[] Phases=[new CustomBossPhase(),new CustomBossPhase{At=30,Damage=1.5f,Speed=1.2f,Helpers=5}];

    /// <summary>
    /// Copies only battle settings and abilities. Phases are rebuilt as new objects so the two
    /// specs do not share them, while identity, stats and rewards are left alone.
    /// </summary>
    internal void CopyBattleTo(CustomBossSpec s)
    {
        s.RageEnabled=RageEnabled;s.RageAt=RageAt;s.RageDamage=RageDamage;s.RageSpeed=RageSpeed;
        s.SummonsEnabled=SummonsEnabled;s.HelperPrefab=HelperPrefab;s.HelperCount=HelperCount;s.HelperStars=HelperStars;s.HelperInterval=HelperInterval;
        s.PhasesEnabled=PhasesEnabled;s.Phases=Phases.Select(p=>new CustomBossPhase{At=p.At,Damage=p.Damage,Speed=p.Speed,Helpers=p.Helpers}).ToArray();
        s.Abilities=Abilities.Copy();
    }

    /// <summary>
    /// Names may not hold control characters or angle brackets. Rewards are capped at eight, with
    /// distinct prefab names and at most 200 items in total.
    /// </summary>
    internal bool Valid()=>Guid.TryParseExact(Id,"N",out _)&&!string.IsNullOrWhiteSpace(Name)&&Name.Length<=48&&!Name.Any(c=>char.IsControl(c)||c is'<'or'>')&&!string.IsNullOrWhiteSpace(Prefab)&&Prefab.Length<=160
        &&InRange(Health,1,10000000)&&InRange(Damage,.1f,1000)&&InRange(Speed,.1f,5)&&InRange(Size,.25f,5)&&Rewards!=null&&Rewards.Count<=8&&Rewards.All(r=>r!=null&&r.Valid())
        &&Rewards.Select(r=>r.Prefab).Distinct(StringComparer.Ordinal).Count()==Rewards.Count
        &&Rewards.Sum(r=>r.Amount)<=200
        &&BossBattleRules.Valid(this)&&Abilities!=null&&Abilities.Valid(PhasesEnabled);
    static bool InRange(float n,float min,float max)=>BuildingRules.Finite(n)&&n>=min&&n<=max;
}

internal static class BossBattleRules
{
    /// <summary>
    /// Sits above phase bits 0 and 1 so rage and phases share one mask.
    /// </summary>
    internal const int RageBit=0x100;
    /// <summary>
    /// Cap on living helpers per group.
    /// </summary>
    internal const int MaxHelpers=20;
    internal static bool Range(float n,float low,float high)=>BuildingRules.Finite(n)&&n>=low&&n<=high;
    /// <summary>
    /// Phase 0 must trigger at a higher health than phase 1. A helper prefab is required only when
    /// summons are on or an enabled phase spawns helpers.
    /// </summary>
    internal static bool Valid(CustomBossSpec s)=>Range(s.RageAt,1,99)&&Range(s.RageDamage,1,10)&&Range(s.RageSpeed,1,3)
        &&s.HelperPrefab!=null&&s.HelperPrefab.Length<=160&&s.HelperCount is >=1 and <=10&&s.HelperStars is >=0 and <=10&&Range(s.HelperInterval,5,300)
        &&s.Phases!=null&&s.Phases.Length==2
        &&s.Phases.All(p=>p!=null&&Range(p.At,1,99)&&Range(p.Damage,1,10)&&Range(p.Speed,1,3)&&p.Helpers is >=0 and <=10)
        &&s.Phases[0].At>s.Phases[1].At
        &&(s.SummonsEnabled||(s.PhasesEnabled&&s.Phases.Any(p=>p.Helpers>0))?!string.IsNullOrWhiteSpace(s.HelperPrefab):true);

    internal static int Advance(CustomBossSpec s,int mask,float healthPercent)
    {
        // NaN or out-of-range health leaves the mask unchanged.
        if(!Range(healthPercent,0,100))return mask;
        if(s.RageEnabled&&healthPercent<=s.RageAt)mask|=RageBit;
        // Bits are set, never cleared, so healing does not undo a phase. With phases at 70 and 30
        // and rage at 25, health 28 gives mask 3 and health 20 gives 0x103.
        if(s.PhasesEnabled)for(int i=0;i<s.Phases.Length;i++)if(healthPercent<=s.Phases[i].At)mask|=1<<i;
        return mask;
    }

    internal static float Factor(CustomBossSpec s,int mask,bool damage)
    {
        float factor=1;
        // A later phase replaces the earlier factor instead of multiplying it; rage then
        // multiplies, so phase damage 1.5 with rage 1.5 gives 2.25.
        if(s.PhasesEnabled)for(int i=0;i<s.Phases.Length;i++)if((mask&1<<i)!=0)factor=damage?s.Phases[i].Damage:s.Phases[i].Speed;
        if(s.RageEnabled&&(mask&RageBit)!=0)factor*=damage?s.RageDamage:s.RageSpeed;
        return factor;
    }

    /// <summary>
    /// Fills up to MaxHelpers: 18 alive and 5 requested gives 2, and 25 alive gives 0.
    /// </summary>
    internal static int SpawnCount(int requested,int alive)=>Math.Max(0,Math.Min(requested,MaxHelpers-Math.Max(0,alive)));

    /// <summary>
    /// A managed source regards only players as enemies; otherwise the game's result stands.
    /// </summary>
    internal static bool Enemy(bool managedSource,bool targetPlayer,bool original)=>managedSource?targetPlayer:original;
    internal static bool AllowHit(bool managedSource,bool targetPlayer)=>!managedSource||targetPlayer;
}
