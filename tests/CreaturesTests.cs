using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace ValheimCheatMenu.Tests
{
    public class CreaturesTests
    {
        private static WavePlan Plan(params (string prefab, int count, int stars)[] entries)
        {
            var plan = new WavePlan();
            foreach (var e in entries) plan.Entries.Add(new WaveEntry { Prefab = e.prefab, Count = e.count, Stars = e.stars });
            return plan;
        }

        [Fact]
        public void WavePlanLimits()
        {
            Assert.True(Plan(("Boar", 3, 0), ("Neck", 2, 1)).Valid());
            Assert.False(new WavePlan().Valid());
            Assert.False(Plan(("Boar", 0, 0)).Valid());
            Assert.False(Plan(("Boar", 1, 0), ("Boar", 1, 0)).Valid());
            Assert.False(Plan(("Boar", 20, 0), ("Neck", 20, 0), ("Troll", 1, 0)).Valid());
        }

        [Fact]
        public void WavePlanGrowsCountAndStarsKeepingTheMix()
        {
            var plan = Plan(("Boar", 2, 1), ("Neck", 1, 0));
            plan.Growth = 2; plan.StarEvery = 5;
            Assert.Equal(3, plan.CountFor(1));
            Assert.Equal(9, plan.CountFor(4));
            Assert.Equal(3, plan.StarsFor(plan.Entries[0], 11));
            plan.StarEvery = 0;
            Assert.Equal(1, plan.StarsFor(plan.Entries[0], 11));
            var round = plan.Build(2);
            Assert.Equal(new[] { "Boar", "Boar", "Neck", "Boar", "Boar" }, round.Select(e => e.Prefab));
            plan.Growth = 10;
            Assert.Equal(60, plan.CountFor(50));
        }

        [Fact]
        public void WaveClockRunsRoundsBreaksAndEnds()
        {
            var clock = new WaveClock();
            clock.Start();
            Assert.False(clock.Tick(1f, false, 0, 2, 5f));
            Assert.Equal(WavePhase.Spawning, clock.Phase);
            Assert.False(clock.Tick(1f, true, 3, 2, 5f));
            Assert.Equal(WavePhase.Fighting, clock.Phase);
            Assert.False(clock.Tick(1f, true, 0, 2, 5f));
            Assert.Equal(WavePhase.Delay, clock.Phase);
            clock.Paused = true;
            Assert.False(clock.Tick(10f, true, 0, 2, 5f));
            clock.Paused = false;
            Assert.False(clock.Tick(-3f, true, 0, 2, 5f));
            Assert.Equal(5f, clock.Remaining);
            Assert.True(clock.Tick(5f, true, 0, 2, 5f));
            Assert.Equal(2, clock.Round);
            clock.Tick(1f, true, 0, 2, 5f);
            Assert.Equal(WavePhase.Complete, clock.Phase);
        }

        [Fact]
        public void WavePresetsRoundTripAndSkipBadItems()
        {
            var plan = Plan(("Boar|;x", 3, 2));
            plan.Name = "Кабаны, 1";
            string text = WavePresets.Write(new[] { plan, new WavePlan() });
            var read = WavePresets.Read("junk;1|a|1,2|x;" + text);
            Assert.Single(read);
            Assert.Equal("Кабаны, 1", read[0].Name);
            Assert.Equal("Boar|;x", read[0].Entries[0].Prefab);
            Assert.Equal(2, read[0].Entries[0].Stars);
            Assert.Equal(20, WavePresets.Read(WavePresets.Write(Enumerable.Repeat(plan, 25))).Count);
        }

        private static CustomBossSpec Boss()
        {
            var spec = new CustomBossSpec { Name = "Вождь", Prefab = "Boar", Health = 5000, Size = 2.5f, KeepBaseDrops = false };
            spec.Rewards.Add(new CustomBossReward { Prefab = "Coins", Amount = 50, Chance = 40 });
            spec.RageEnabled = true; spec.PhasesEnabled = true; spec.HelperPrefab = "Neck";
            spec.Abilities.Aoe = true; spec.Abilities.AoePhase = 1;
            return spec;
        }

        [Fact]
        public void BossCodecRoundTripsAndRejectsBadText()
        {
            var spec = Boss();
            var copy = CustomBossCodec.Read(CustomBossCodec.Write(spec));
            Assert.Equal(CustomBossCodec.Write(spec), CustomBossCodec.Write(copy));
            Assert.Equal(2.5f, copy.Size);
            Assert.Equal(1, copy.Abilities.AoePhase);
            Assert.Null(CustomBossCodec.Read("4|" + spec.Id + "|x"));
            Assert.Null(CustomBossCodec.Read(CustomBossCodec.Write(spec).Replace("|0|", "|7|")));
            spec.Name = " ";
            Assert.Throws<System.InvalidOperationException>(() => CustomBossCodec.Write(spec));
        }

        [Fact]
        public void BossLibraryKeepsFirstOfAnIdAndStopsAtThirty()
        {
            var a = Boss(); var b = CustomBossCodec.Copy(a); b.Name = "Другой";
            var library = CustomBossCodec.ReadLibrary(CustomBossCodec.Write(a) + ";bad;" + CustomBossCodec.Write(b));
            Assert.Equal("Вождь", Assert.Single(library).Name);
            var many = string.Join(";", Enumerable.Range(0, 35).Select(_ => CustomBossCodec.Write(new CustomBossSpec { Prefab = "Boar" })));
            Assert.Equal(30, CustomBossCodec.ReadLibrary(many).Count);
        }

        [Fact]
        public void BossBattlePhasesRageAndHelpers()
        {
            var spec = Boss();
            int mask = BossBattleRules.Advance(spec, 0, 60);
            Assert.Equal(1, mask);
            mask = BossBattleRules.Advance(spec, mask, 20);
            Assert.Equal(3 | BossBattleRules.RageBit, mask);
            Assert.Equal(mask, BossBattleRules.Advance(spec, mask, 90));
            Assert.Equal(1.5f * 1.5f, BossBattleRules.Factor(spec, mask, true), 3);
            Assert.Equal(1.25f, BossBattleRules.Factor(spec, 1, true), 3);
            Assert.Equal(2, BossBattleRules.SpawnCount(5, 18));
            Assert.Equal(0, BossBattleRules.SpawnCount(5, 25));
            Assert.False(BossBattleRules.Enemy(true, false, true));
            Assert.True(BossBattleRules.Enemy(false, false, true));
            Assert.False(BossBattleRules.AllowHit(true, false));
            spec.SummonsEnabled = true; spec.HelperPrefab = "";
            Assert.False(spec.Valid());
        }

        [Fact]
        public void BossRewardChance()
        {
            var reward = new CustomBossReward { Prefab = "Coins", Chance = 40 };
            Assert.True(reward.Wins(0.39f));
            Assert.False(reward.Wins(0.4f));
            reward.Chance = 0;
            Assert.False(reward.Wins(0f));
        }

        [Fact]
        public void AiOrderRulesAdmitOnlyOwnedLiveCreaturesWithAi()
        {
            Assert.True(AiOrderRules.Eligible(false, true, true, true));
            Assert.False(AiOrderRules.Eligible(true, true, true, true));
            Assert.False(AiOrderRules.Eligible(false, false, true, true));
            Assert.False(AiOrderRules.Eligible(false, true, false, true));
            Assert.False(AiOrderRules.Eligible(false, true, true, false));
            Assert.Equal(new[] { AiOrder.Peaceful, AiOrder.Follow, AiOrder.Hold },
                new[] { AiOrder.Normal, AiOrder.Peaceful, AiOrder.Follow, AiOrder.Hold, AiOrder.Attack }.Where(AiOrderRules.Peaceful));
        }
    }
}
