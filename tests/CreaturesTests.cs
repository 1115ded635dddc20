using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

namespace ValheimCheatMenu.Tests
{
    [Collection("Host")]
    public class CreaturesTests
    {
        private static Host.HostSession Open(string page, Host.HostSession s = null)
        {
            s ??= new Host.HostSession();
            s.Run("key F6"); s.Run("click " + page + " 1"); s.Run("frames 3");
            return s;
        }

        private static FieldInfo Field(string name) => typeof(Plugin).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic);

        private static List<string> Creatures(Host.HostSession s, string name) =>
            s.Run("world").Split('\n').Where(l => l.StartsWith("character " + name) && !l.Contains(" dead")).ToList();

        private static void Hit(string name, float damage)
        {
            foreach (Character c in Character.GetAllCharacters().Where(c => !(c is Player) && c.name.StartsWith(name)).ToList())
            {
                var hit = new HitData(); hit.m_damage.m_blunt = damage; c.Damage(hit);
            }
        }

        [Fact]
        public void SpawnPutsTheChosenCreaturesAheadAtStarsPlusOne()
        {
            var s = Open("Призыв существ");
            s.Run("click Boar"); s.Run("click 2 ★"); s.Run("click +"); s.Run("click +");
            s.Run("click ПРИЗВАТЬ СУЩЕСТВО");
            var boars = Creatures(s, "Boar");
            Assert.Equal(3, boars.Count);
            Assert.All(boars, l => Assert.Contains("stars 2", l));
            Assert.All(Character.GetAllCharacters().Where(c => !(c is Player)), c => Assert.InRange(c.transform.position.z, 1.9f, 6.1f));
            Field("_spawnCountText").SetValue(s.Plugin, "0");
            s.Run("click ПРИЗВАТЬ СУЩЕСТВО");
            Assert.Contains("Количество должно быть от 1 до 20", s.Run("screen"));
            Assert.Equal(3, Creatures(s, "Boar").Count);
        }

        [Fact]
        public void WavesAdvanceWhenARoundDiesShowTheHudAndKeepPresets()
        {
            var s = Open("Волны врагов");
            s.Run("click ТОЧКА ПЕРЕД"); s.Run("click НАЧАТЬ ВОЛНЫ");
            Assert.Contains("Добавь 1–8 видов", s.Run("screen"));
            s.Run("click Boar"); s.Run("click НАЧАТЬ ВОЛНЫ"); s.Run("frames 5");
            Assert.Single(Creatures(s, "Boar"));
            Assert.Contains("Раунд 1/5 · Осталось: 1", s.Run("screen"));
            Hit("Boar", 1e6f); s.Run("frames 2");
            Assert.Contains("Перерыв", s.Run("screen"));
            s.Run("click СЛЕДУЮЩАЯ ВОЛНА"); s.Run("frames 30");
            Assert.Equal(2, Creatures(s, "Boar").Count);
            Assert.Contains("Раунд 2/5", s.Run("screen"));
            s.Run("click ОСТАНОВИТЬ И ОСТАВИТЬ"); s.Run("click СОХРАНИТЬ НАБОР");
            Assert.Contains("WavePresets = 1|", s.Run("config"));

            var r = Open("Волны врагов", s.Restart());
            r.Run("click Новый набор");
            Assert.Contains("Количество: 1", r.Run("screen"));
            r.Run("click ×");
            Assert.Contains("WavePresets = " + System.Environment.NewLine, r.Run("config"));
        }

        [Fact]
        public void AiOrdersHoldThroughTheGameAiAndResetRestoresThem()
        {
            var s = Open("Призыв существ");
            s.Run("click Boar"); s.Run("click +"); s.Run("click ПРИЗВАТЬ СУЩЕСТВО");
            s.Run("click Команды ИИ 1"); s.Run("frames 70");
            Assert.All(Creatures(s, "Boar"), l => Assert.Contains("alerted True target Player", l));
            s.Run("click МИРНЫЙ РЕЖИМ"); s.Run("frames 2");
            Assert.Contains("Выбери существо в прицеле", s.Run("screen"));
            Assert.All(Creatures(s, "Boar"), l => Assert.Contains("alerted True target Player", l));
            s.Run("click Применять ко всем");

            s.Run("click МИРНЫЙ РЕЖИМ"); s.Run("frames 70");
            Assert.All(Creatures(s, "Boar"), l => Assert.Contains("alerted False target - follow -", l));
            s.Run("click ЦЕЛЬ 1"); s.Run("click АТАКОВАТЬ ВЫБРАННУЮ ЦЕЛЬ"); s.Run("frames 5");
            Assert.Single(Creatures(s, "Boar"), l => l.Contains("alerted True target Boar"));
            s.Run("click АГРЕССИЯ КО МНЕ"); s.Run("frames 5");
            Assert.All(Creatures(s, "Boar"), l => Assert.Contains("alerted True target Player", l));

            Player.m_localPlayer.transform.position = new Vector3(0f, 0f, -20f);
            s.Run("click СЛЕДОВАТЬ ЗА МНОЙ"); s.Run("frames 120");
            Assert.All(Character.GetAllCharacters().Where(c => !(c is Player)), c => Assert.True(c.transform.position.z < 0f));
            s.Run("click ОСТАНОВИТЬСЯ"); s.Run("frames 2");
            var held = Character.GetAllCharacters().Where(c => !(c is Player)).Select(c => c.transform.position).ToList();
            Player.m_localPlayer.transform.position = new Vector3(0f, 0f, 20f); s.Run("frames 60");
            Assert.Equal(held, Character.GetAllCharacters().Where(c => !(c is Player)).Select(c => c.transform.position).ToList());
            Assert.All(Creatures(s, "Boar"), l => Assert.Contains("alerted False target -", l));

            s.Run("click СБРОСИТЬ ВСЕ КОМАНДЫ ИИ"); s.Run("frames 1");
            Assert.All(Creatures(s, "Boar"), l => Assert.Contains("alerted True target Player", l));
            Vector3 boar = Character.GetAllCharacters().First(c => !(c is Player)).transform.position;
            s.Run($"aim {boar.x} {boar.y + 0.5f} {boar.z}"); s.Run("click ВЫБРАТЬ ПОД ПРИЦЕЛОМ");
            Assert.Contains("Выбрано: Boar", s.Run("screen"));
        }
        [Fact]
        public void BossTemplatesSaveReloadAndDeleteAndAnEmptyNameIsRefused()
        {
            var s = Open("Свои боссы");
            s.Run("click Boar");
            var draft = (CustomBossSpec)Field("_bossDraft").GetValue(s.Plugin);
            draft.Name = "";
            s.Run("click СОХРАНИТЬ ШАБЛОН");
            Assert.Contains("Проверь настройки", s.Run("screen"));
            Assert.DoesNotContain("CustomBossTemplates = 4|", s.Run("config"));
            draft.Name = "Вождь";
            s.Run("click СОХРАНИТЬ ШАБЛОН");
            Assert.Contains("CustomBossTemplates = 4|", s.Run("config"));

            var r = Open("Свои боссы", s.Restart());
            r.Run("click Вождь");
            Assert.Equal("Вождь", ((CustomBossSpec)Field("_bossDraft").GetValue(r.Plugin)).Name);
            r.Run("click × 1");
            Assert.DoesNotContain("Button     Вождь", r.Run("screen"));
            Assert.Contains("CustomBossTemplates = " + System.Environment.NewLine, r.Run("config"));
        }

        [Fact]
        public void SummonedBossFightsInPhasesPlaysMusicAndDropsItsRewards()
        {
            var s = new Host.HostSession();
            ZNetScene.instance.GetPrefab("Eikthyr").GetComponent<Character>().m_bossEvent = "boss_eikthyr";
            RandEventSystem.instance.m_events.Add(new RandEventSystem.RandomEvent { m_name = "boss_eikthyr", m_forceMusic = "boss music" });
            Open("Свои боссы", s);
            s.Run("click Boar"); s.Run("click Wood");
            var draft = (CustomBossSpec)Field("_bossDraft").GetValue(s.Plugin);
            draft.Name = "Вождь"; draft.Size = 2f; draft.KeepBaseDrops = false;
            draft.PhasesEnabled = true; draft.HelperPrefab = "Greyling";
            s.Run("click ПРИЗВАТЬ БОССА"); s.Run("frames 320");
            string boss = Assert.Single(Creatures(s, "Boar"));
            Assert.Contains("(Вождь)", boss);
            Assert.Contains("health 1000/1000", boss);
            Assert.Contains("scale 2", boss);
            Assert.Equal("boss music", RandEventSystem.instance.m_currentMusic);
            Hit("Boar", 500f); s.Run("frames 40");
            Assert.Equal(3, Creatures(s, "Greyling").Count);
            Assert.All(Creatures(s, "Greyling"), l => Assert.DoesNotContain("target Boar", l));
            Hit("Boar", 1e6f); s.Run("frames 5");
            Assert.Contains("drop $item_wood x1", s.Run("world"));
            Assert.DoesNotContain("$item_trophyboar", s.Run("world"));
        }

        [Fact]
        public void FreeCameraFliesPhotoModeHidesTheHudAndEscapeRestores()
        {
            var s = Open("Камера");
            s.Run("click ВКЛЮЧИТЬ СВОБОДНУЮ КАМЕРУ");
            Assert.DoesNotContain("МЕНЮ ИНСТРУМЕНТОВ", s.Run("screen"));
            Vector3 before = GameCamera.instance.transform.position;
            Field("_cameraFov").SetValue(s.Plugin, 90f);
            s.Run("hold w 30");
            Assert.True(GameCamera.instance.transform.position.z > before.z + 1f);
            Assert.Contains("player Host at (0.00, 0.00, 0.00)", s.Run("world"));
            Assert.Contains("fov 90", s.Run("world"));
            s.Run("key esc"); s.Run("frames 2");
            Assert.Contains("fov 65", s.Run("world"));

            s.Run("key F6"); s.Run("click СКРЫТЬ HUD И МЕНЮ"); s.Run("frames 2");
            Assert.Contains("hud hidden", s.Run("world"));
            Assert.DoesNotContain("МЕНЮ ИНСТРУМЕНТОВ", s.Run("screen"));
            s.Run("key esc"); s.Run("frames 2");
            Assert.Contains("hud shown", s.Run("world"));
        }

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
