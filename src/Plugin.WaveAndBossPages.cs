/*
 * Draws two in-game menu pages with Unity IMGUI. The first is a three-column wave page where the
 * user picks creatures, tunes a wave composition and round parameters, starts, pauses, stops or
 * clears a wave series, and saves named presets. The second set of methods draws the boss editor's
 * battle and special-ability controls, which write their results back into _bossDraft. Every
 * layout routine stacks controls downward by advancing a y cursor, often passed by ref, and scroll
 * views are sized from fixed per-row height estimates. GUI.enabled is saved and restored around
 * blocks that lock editing while WaveRunning, and presets and boss templates persist as single
 * config strings.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Random = UnityEngine.Random;

namespace ValheimCheatMenu {
    public partial class Plugin : BaseUnityPlugin {
        /// <summary>
        /// Splits the area into 27% and 38% columns plus the remainder, with two 12 px gaps. For
        /// example, a width of 1000 gives left 0–270, centre 282–662 and right 674–1000.
        /// </summary>
        private void DrawWaves(Rect area) {
            // Both the theme and the spawn catalog are used further down this method, so they are
            // prepared before any drawing.
            EnsureSpawnTheme();
            EnsureSpawnCatalog();
            float gap = 12f;
            float leftW = area.width * 0.27f;
            float centreW = area.width * 0.38f;
            Rect left = new Rect(0f,0f,leftW,area.height);
            Rect centre = new Rect(leftW+gap,0f,centreW,area.height);
            Rect right = new Rect(centre.xMax+gap,0f,area.width-centre.xMax-gap,area.height);
            SpawnThemePanel(left,"СУЩЕСТВА",0);
            SpawnThemePanel(centre,"СОСТАВ И СЛОЖНОСТЬ",2);
            SpawnThemePanel(right,"ВОЛНЫ",3);

            Rect search = new Rect(14f,73f,left.width-28f,36f);
            _waveSearch = GUI.TextField(search,_waveSearch,_playerInputStyle);
            // The placeholder is drawn over the text field only while the search is empty.
            if(string.IsNullOrEmpty(_waveSearch)) WaveLabel(search,"Поиск существа…");
            // Keeps only prefabs that have a BaseAI component and whose display or prefab name
            // contains the search text, ignoring case. An empty search matches everything because
            // IndexOf of an empty string returns 0.
            var catalog = _spawnCatalog.Where(c => c.Prefab != null && c.Prefab.GetComponent<BaseAI>() != null &&
                (c.DisplayName.IndexOf(_waveSearch,StringComparison.OrdinalIgnoreCase) >= 0 ||
                 c.PrefabName.IndexOf(_waveSearch,StringComparison.OrdinalIgnoreCase) >= 0)).ToList();
            Rect catalogRect = new Rect(12f,120f,left.width-24f,Mathf.Max(50f,left.height-134f));
            // Each catalog row takes 48 px, so the content is Count*48 tall, but never shorter
            // than the view itself.
            _waveCatalogScroll = GUI.BeginScrollView(catalogRect,_waveCatalogScroll,new Rect(0f,0f,catalogRect.width-20f,Mathf.Max(catalogRect.height,catalog.Count*48)));
            // Catalog buttons are locked while waves run. The previous GUI.enabled value is
            // restored afterwards, so an outer disabled state still wins.
            bool guardCatalog = GUI.enabled; GUI.enabled = guardCatalog && !WaveRunning;
            // Only visible rows are drawn. With scroll.y = 500, drawing starts at row 10 (480 px)
            // and stops once a row starts more than one row below the visible bottom.
            int firstCatalog = Mathf.Max(0,(int)(_waveCatalogScroll.y/48f));
            for(int i=firstCatalog;i<catalog.Count&&i*48<_waveCatalogScroll.y+catalogRect.height+48f;i++){ var entry = catalog[i];
                if(WorldButton(new Rect(0f,i*48f,catalogRect.width-22f,42f),entry.DisplayName,false)){
                    // A species is matched by prefab name, so it can be added only once, and the
                    // composition holds at most 8 species.
                    if(_waveDraft.Entries.Any(e => e.Prefab == entry.PrefabName)) _waveStatus = "Этот вид уже добавлен.";
                    else if(_waveDraft.Entries.Count >= 8) _waveStatus = "Максимум 8 видов в составе.";
                    else _waveDraft.Entries.Add(new WaveEntry{Prefab = entry.PrefabName});
                }
            }
            GUI.enabled = guardCatalog;
            GUI.EndScrollView();

            Rect setup = new Rect(centre.x+16f,73f,centre.width-32f,centre.height-88f);
            // Estimates the scroll height as a 546 px fixed part, plus 158 px per entry card, plus
            // 58 px for the empty hint. For example, 3 entries give 546 + 474 = 1020 px.
            float contentH = 546f + _waveDraft.Entries.Count*158f + (_waveDraft.Entries.Count==0?58f:0f);
            _waveSetupScroll = GUI.BeginScrollView(setup,_waveSetupScroll,new Rect(0f,0f,setup.width-20f,Mathf.Max(setup.height,contentH)));
            float w = setup.width-22f, y = 0f;
            bool guardSetup = GUI.enabled; GUI.enabled = guardSetup && !WaveRunning;
            WaveSectionHeading(new Rect(0f,y,w,38f),"СОСТАВ ВОЛНЫ"); y += 48f;
            if(_waveDraft.Entries.Count==0){ WaveLabel(new Rect(12f,y,w-24f,48f),"Добавь существ из списка слева."); y += 58f; }
            for(int i=0;i<_waveDraft.Entries.Count;i++){ var e=_waveDraft.Entries[i]; WaveCard(new Rect(0f,y,w,146f));
                WaveLabel(new Rect(14f,y+8f,w-74f,30f),WaveCreatureName(e.Prefab));
                // RemoveAt(i--) with continue stops the rest of the removed card from drawing. It
                // also re-reads index i, which now holds the next entry, and y is not advanced so
                // that entry takes the freed slot.
                if(WorldButton(new Rect(w-48f,y+10f,34f,30f),"×",false)){ _waveDraft.Entries.RemoveAt(i--); continue; }
                Rect exact = new Rect(14f,y+41f,w-28f,22f);
                GUIStyle exactStyle = new GUIStyle(_playerLabelStyle) { fontSize = 14, normal = { textColor = new Color(0.72f,0.67f,0.55f) } };
                GUI.Label(exact,MenuLanguage.Text(e.Prefab),ShellText(exactStyle,e.Prefab,exact,true));
                WaveLabel(new Rect(14f,y+68f,(w-28f)*.5f,28f),"Количество: "+e.Count);
                WaveLabel(new Rect(w*.5f,y+68f,w*.5f-14f,28f),"Звёзды: "+e.Stars);
                // Slider floats are rounded to whole numbers: a count of 1–20 and 0–10 stars.
                e.Count = Mathf.RoundToInt(GUI.HorizontalSlider(new Rect(22f,y+104f,w*.5f-42f,24f),e.Count,1,20,_playerTrackStyle,_playerThumbStyle));
                e.Stars = Mathf.RoundToInt(GUI.HorizontalSlider(new Rect(w*.5f+16f,y+104f,w*.5f-38f,24f),e.Stars,0,10,_playerTrackStyle,_playerThumbStyle));
                y += 158f; }
            y += 8f; WaveCard(new Rect(0f,y,w,474f)); WaveSectionHeading(new Rect(12f,y+10f,w-24f,38f),"ПАРАМЕТРЫ НАБОРА");
            // Controls inside the parameters card use coordinates relative to this group, and
            // WaveSlider moves sy down by ref.
            GUI.BeginGroup(new Rect(14f,y+60f,w-28f,402f));
            float sy = 0f, sw = w-28f;
            // The preset name is limited to 48 characters.
            _waveDraft.Name = GUI.TextField(new Rect(0f,sy,sw,36f),_waveDraft.Name,48,_playerInputStyle); sy += 46f;
            _waveDraft.Rounds = WaveSlider("Раундов",_waveDraft.Rounds,5,50,sw,ref sy);
            _waveDraft.Growth = WaveSlider("Добавлять мобов за раунд",_waveDraft.Growth,0,10,sw,ref sy);
            // A value of 0 here turns off the periodic star increase, as the label states.
            _waveDraft.StarEvery = WaveSlider("+1 звезда каждые N раундов (0 — выкл.)",_waveDraft.StarEvery,0,50,sw,ref sy);
            _waveDraft.Delay = WaveSlider("Перерыв, секунд",_waveDraft.Delay,0,120,sw,ref sy);
            _waveDraft.Radius = WaveSlider("Разброс от точки, метров",_waveDraft.Radius,3,30,sw,ref sy);
            GUI.EndGroup(); GUI.enabled = guardSetup; GUI.EndScrollView();

            Rect control = new Rect(right.x+16f,73f,right.width-32f,right.height-88f);
            // The control column's content height is 842 px fixed plus 48 px per saved preset row.
            _waveControlScroll = GUI.BeginScrollView(control,_waveControlScroll,new Rect(0f,0f,control.width-20f,Mathf.Max(control.height,842f+_wavePresets.Count*48f)));
            w = control.width-22f; y = 0f; bool guardControl = GUI.enabled;
            // Pause takes priority over the phase. The Delay phase shows the seconds left rounded
            // up, so 4.2 is shown as 5 s. Any phase not listed is shown as stopped.
            string state = _waveClock.Paused ? "Пауза" : _waveClock.Phase==WavePhase.Spawning ? "Призыв" :
                _waveClock.Phase==WavePhase.Fighting ? "Бой" : _waveClock.Phase==WavePhase.Delay ? "Перерыв: "+Mathf.CeilToInt(_waveClock.Remaining)+" с" :
                _waveClock.Phase==WavePhase.Complete ? "Завершено" : "Остановлено";
            // While a run exists, the round total comes from it. Otherwise it comes from the
            // draft.
            WaveLabel(new Rect(0f,y,w,60f),state+"\nРаунд "+_waveClock.Round+"/"+((_waveRun==null)?_waveDraft.Rounds:_waveRun.Rounds)+" · Живых: "+_waveActors.Count); y += 70f;
            if(WorldButton(new Rect(0f,y,w,40f),"ИНДИКАТОР В ИГРЕ: "+(_waveHudConfig.Value?"ВКЛ":"ВЫКЛ"),_waveHudConfig.Value)){
                // The toggle is written to disk right away when BepInEx does not save
                // automatically on set.
                _waveHudConfig.Value = !_waveHudConfig.Value; if(!Config.SaveOnConfigSet) Config.Save();
            } y += 48f;
            GUI.enabled = guardControl && !WaveRunning;
            // The anchor is placed 10 m along the player's facing direction. Clicking when there
            // is no local player changes nothing.
            if(WorldButton(new Rect(0f,y,w,42f),"ТОЧКА ПЕРЕД ПЕРСОНАЖЕМ",false) && Player.m_localPlayer != null){
                _waveAnchor = Player.m_localPlayer.transform.position + Player.m_localPlayer.transform.forward * 10f; _waveHasAnchor = true;
                _waveStatus = "Точка сохранена в 10 м перед персонажем.";
            } y += 48f;
            // Only the x and z coordinates are shown, rounded to whole metres.
            WaveLabel(new Rect(0f,y,w,38f),_waveHasAnchor ? "Точка: "+_waveAnchor.x.ToString("0")+", "+_waveAnchor.z.ToString("0") : "Точка не задана"); y += 42f;
            if(WorldButton(new Rect(0f,y,w,44f),"НАЧАТЬ ВОЛНЫ",false)) StartWaves(); y += 50f;
            GUI.enabled = guardControl && WaveRunning;
            if(WorldButton(new Rect(0f,y,w,40f),_waveClock.Paused?"ПРОДОЛЖИТЬ":"ПАУЗА ВЫДАЧИ",false)) _waveClock.Paused = !_waveClock.Paused; y += 46f;
            // Skipping ahead is offered only during an unpaused Delay phase, and it works by
            // zeroing the remaining countdown.
            GUI.enabled = guardControl && _waveClock.Phase == WavePhase.Delay && !_waveClock.Paused;
            if(WorldButton(new Rect(0f,y,w,40f),"СЛЕДУЮЩАЯ ВОЛНА",false)) _waveClock.Remaining = 0f; y += 46f;
            GUI.enabled = guardControl && WaveRunning;
            if(WorldButton(new Rect(0f,y,w,40f),"ОСТАНОВИТЬ И ОСТАВИТЬ",false)) StopWaves("Выдача остановлена. Уже появившиеся мобы остались в мире."); y += 46f;
            // Clearing actors depends only on whether tracked actors exist, so it stays available
            // after the waves have stopped.
            GUI.enabled = guardControl && _waveActors.Count>0;
            if(WorldButton(new Rect(0f,y,w,44f),"УДАЛИТЬ УЧАСТНИКОВ ВОЛН",false)) RemoveWaveActors(); y += 52f;
            GUI.enabled = guardControl;
            WaveLabel(new Rect(0f,y,w,100f),_waveStatus); y += 108f;
            WaveLabel(new Rect(0f,y,w,70f),"Пауза не останавливает ИИ. До 60 мобов за волну, до 10 звёзд. Отойди дальше 120 м — выдача остановится."); y += 80f;
            WaveSectionHeading(new Rect(0f,y,w,36f),"СОХРАНЁННЫЕ НАБОРЫ"); y += 44f;
            // Saving needs a draft that passes Valid() and no run in progress.
            GUI.enabled = guardControl && !WaveRunning && _waveDraft.Valid();
            if(WorldButton(new Rect(0f,y,w,42f),"СОХРАНИТЬ НАБОР",false)){
                int saved = _wavePresets.FindIndex(p => p.Name == _waveDraft.Name);
                // A preset with the same name is overwritten in place with no limit check. A new
                // name is appended only while fewer than 20 presets exist, otherwise only a status
                // message is set.
                if(saved >= 0) _wavePresets[saved] = WavePresets.Copy(_waveDraft); else if(_wavePresets.Count<20) _wavePresets.Add(WavePresets.Copy(_waveDraft)); else _waveStatus="Максимум 20 наборов. Удали один из сохранённых.";
                SaveWavePresets(); } y += 52f;
            GUI.enabled = guardControl && !WaveRunning;
            // Loading stores a copy, so later edits to the draft do not change the saved preset.
            for(int i=0;i<_wavePresets.Count;i++){ if(WorldButton(new Rect(0f,y,w-42f,40f),_wavePresets[i].Name,false)) _waveDraft = WavePresets.Copy(_wavePresets[i]);
                // Deletion saves at once and uses i-- so the shifted next preset is not skipped.
                if(WorldButton(new Rect(w-38f,y,38f,40f),"×",false)){ _wavePresets.RemoveAt(i--); SaveWavePresets(); } y += 48f; }
            GUI.enabled = guardControl; GUI.EndScrollView();
        }

        /// <summary>
        /// Serializes the whole preset list into the single config string.
        /// </summary>
        private void SaveWavePresets() { _waveConfig.Value = WavePresets.Write(_wavePresets); if(!Config.SaveOnConfigSet) Config.Save(); }
        /// <summary>
        /// A usable projectile prefab has both Projectile and ZNetView components and no Character
        /// component. A null prefab fails the test.
        /// </summary>
        private static bool BossProjectilePrefab(GameObject g) { return g != null && g.GetComponent<Projectile>() != null && g.GetComponent<ZNetView>() != null && g.GetComponent<Character>() == null; }
        /// <summary>
        /// Cycles 0 → 1 → 2 → 0, where 0 means from the start of the fight. A nonzero phase gets a
        /// reminder in its label while phases are off.
        /// </summary>
        private int BossAbilityPhase(int value,float w,ref float y){ string label = value==0?"С НАЧАЛА БОЯ":"С ФАЗЫ "+value+(_bossDraft.PhasesEnabled?"":" · ВКЛЮЧИ ФАЗЫ"); if(WorldButton(new Rect(0f,y,w,40f),label,false)) value = (value+1)%3; y += 48f; return value; }
        /// <summary>
        /// Steps through BossDamageNames and wraps to the first entry after the last one.
        /// </summary>
        private int BossDamageType(int value,float w,ref float y){ if(WorldButton(new Rect(0f,y,w,40f),"УРОН: "+BossDamageNames[value],false)) value = (value+1)%BossDamageNames.Length; y += 48f; return value; }
        /// <summary>
        /// Each ability toggle shows its settings only while that ability is on, and every row
        /// advances the shared y cursor.
        /// </summary>
        private void DrawBossAbilityControls(float w,ref float y){
            BossAbilitySpec a = _bossDraft.Abilities;
            if(WorldButton(new Rect(0f,y,w,42f),"УДАР ПО ОБЛАСТИ: "+(a.Aoe?"ВКЛ":"ВЫКЛ"),a.Aoe))a.Aoe=!a.Aoe; y+=50f;
            if(a.Aoe){a.AoePhase=BossAbilityPhase(a.AoePhase,w,ref y);a.AoeType=BossDamageType(a.AoeType,w,ref y);a.Radius=BossBattleSlider("Радиус, м",a.Radius,2f,20f,w,ref y,true);a.AoeDamage=BossBattleSlider("Базовый урон",a.AoeDamage,1f,10000f,w,ref y,true);a.AoeInterval=BossBattleSlider("Перезарядка, сек.",a.AoeInterval,5f,120f,w,ref y,true);a.Windup=BossBattleSlider("Предупреждение, сек.",a.Windup,1f,5f,w,ref y,true);}
            if(WorldButton(new Rect(0f,y,w,42f),"ЗАЛП СНАРЯДОВ: "+(a.Volley?"ВКЛ":"ВЫКЛ"),a.Volley))a.Volley=!a.Volley; y+=50f;
            if(a.Volley){a.VolleyPhase=BossAbilityPhase(a.VolleyPhase,w,ref y);a.VolleyType=BossDamageType(a.VolleyType,w,ref y);
            // The projectile list is rebuilt, sorted by name, only when the ZNetScene instance
            // changes or the cached list is empty.
            if(_bossProjectileScene != ZNetScene.instance || _bossProjectiles.Count == 0){_bossProjectileScene = ZNetScene.instance;_bossProjectiles.Clear();if(_bossProjectileScene != null && _bossProjectileScene.m_prefabs != null)_bossProjectiles.AddRange(_bossProjectileScene.m_prefabs.Where(BossProjectilePrefab).OrderBy(p => p.name));}
            // An empty projectile name shows as not chosen. Underscores are shown as spaces for
            // readability.
            BuildingText(new Rect(0f,y,w,64f),"СНАРЯД: "+(a.Projectile.Length==0?"НЕ ВЫБРАН":a.Projectile.Replace('_',' '))); y+=70f;
            _bossProjectileSearch=GUI.TextField(new Rect(0f,y,w,36f),_bossProjectileSearch,_playerInputStyle); y+=42f;
            // The search is matched against both the spaced and the raw prefab name.
            var allProjectiles=_bossProjectiles.Where(p => p != null && StorageTextMatch(p.name.Replace('_',' '),p.name,_bossProjectileSearch)).ToList();
            Rect projectileBox=new Rect(0f,y,w,170f); y+=182f;
            _bossProjectileScroll=GUI.BeginScrollView(projectileBox,_bossProjectileScroll,new Rect(0f,0f,w-22f,Mathf.Max(170,allProjectiles.Count*44)));
            // Rows are 44 px tall. Drawing stops at scroll.y + 214, which is the 170 px box plus
            // one row.
            for(int i=Mathf.Max(0,(int)(_bossProjectileScroll.y/44f));i<allProjectiles.Count&&i*44<_bossProjectileScroll.y+214f;i++)
                if(WorldButton(new Rect(0f,i*44f,w-24f,38f),allProjectiles[i].name.Replace('_',' '),a.Projectile==allProjectiles[i].name))a.Projectile=allProjectiles[i].name;
            GUI.EndScrollView();
            a.Shots=(int)BossBattleSlider("Снарядов в залпе",a.Shots,1f,12f,w,ref y,true);a.VolleyDamage=BossBattleSlider("Базовый урон снаряда",a.VolleyDamage,1f,10000f,w,ref y,true);a.VolleyInterval=BossBattleSlider("Перезарядка, сек.",a.VolleyInterval,5f,120f,w,ref y,true);a.ProjectileSpeed=BossBattleSlider("Скорость снаряда, м/с",a.ProjectileSpeed,10f,80f,w,ref y,true);}
            if(WorldButton(new Rect(0f,y,w,42f),"ЭФФЕКТ ПРИ ПОПАДАНИИ: "+(a.Status?"ВКЛ":"ВЫКЛ"),a.Status))a.Status=!a.Status; y+=50f;
            // The status kind cycles through three entries. Index 2, frost slow, relabels the dose
            // slider as strength.
            if(a.Status){a.StatusPhase=BossAbilityPhase(a.StatusPhase,w,ref y);string[] names={"Горение","Яд","Замедление морозом"};if(WorldButton(new Rect(0f,y,w,42f),names[a.StatusKind],false))a.StatusKind=(a.StatusKind+1)%names.Length;y+=50f;a.StatusSeconds=BossBattleSlider("Длительность, сек.",a.StatusSeconds,1f,120f,w,ref y,true);a.StatusChance=BossBattleSlider("Шанс, %",a.StatusChance,0f,100f,w,ref y,true);a.StatusDose=BossBattleSlider(a.StatusKind==2?"Сила замедления":"Урон эффекта за всё время",a.StatusDose,1f,1000f,w,ref y,true);}
            BuildingText(new Rect(0f,y,w,150f),"Урон спецатак умножается на урон босса, фазу и ярость. Кольцо на земле предупреждает об ударе; из зоны можно выйти. Дополнительный эффект применяется, когда попадание отнимает HP игрока."); y+=160f;
        }
        /// <summary>
        /// Checks a boss spec before it is used and writes the reason to _bossStatus when it fails.
        /// A volley needs a scene prefab that passes BossProjectilePrefab. A helper is checked only
        /// when interval summons are on, or when phases are on and some phase summons helpers.
        /// </summary>
        private bool CheckBossHelper(CustomBossSpec spec) {
            if(spec.Abilities.Volley){GameObject projectile=ZNetScene.instance==null?null:ZNetScene.instance.GetPrefab(spec.Abilities.Projectile);if(!BossProjectilePrefab(projectile)){_bossStatus="Выбери доступный снаряд в разделе «Спецатаки».";return false;}}
            if(!spec.SummonsEnabled && (!spec.PhasesEnabled || !spec.Phases.Any(p => p.Helpers > 0))) return true;
            if(ZNetScene.instance!=null && BossBattle.HelperPrefab(ZNetScene.instance.GetPrefab(spec.HelperPrefab))) return true;
            _bossStatus = "Выбери доступного помощника с боевым ИИ в разделе «Бой и фазы».";
            return false;
        }
        /// <summary>
        /// Prints the label with the current value, then draws the slider, moving y down 74 px in
        /// total. The result is rounded to a whole number or to two decimals, so 3.14159 becomes
        /// 3.14.
        /// </summary>
        private float BossBattleSlider(string text,float value,float min,float max,float w,ref float y,bool integer=false){
            BuildingText(new Rect(8f,y,w-16f,32f),text+": "+value.ToString(integer?"0":"0.##")); y+=36f;
            value=GUI.HorizontalSlider(new Rect(14f,y,w-28f,24f),value,min,max,_playerTrackStyle,_playerThumbStyle);
            y+=38f;return integer?Mathf.Round(value):Mathf.Round(value*100f)/100f;
        }
        private void DrawBossBattleControls(float w,ref float y){
            if(WorldButton(new Rect(0f,y,w,40f),"ЯРОСТЬ: "+(_bossDraft.RageEnabled?"ВКЛ":"ВЫКЛ"),_bossDraft.RageEnabled))_bossDraft.RageEnabled=!_bossDraft.RageEnabled; y+=48f;
            if(_bossDraft.RageEnabled){_bossDraft.RageAt=BossBattleSlider("Включить при HP, %",_bossDraft.RageAt,1f,99f,w,ref y,true);_bossDraft.RageDamage=BossBattleSlider("Урон ярости, ×",_bossDraft.RageDamage,1f,10f,w,ref y);_bossDraft.RageSpeed=BossBattleSlider("Скорость ярости, ×",_bossDraft.RageSpeed,1f,3f,w,ref y);}
            if(WorldButton(new Rect(0f,y,w,40f),"ПРИЗЫВ ПО ИНТЕРВАЛУ: "+(_bossDraft.SummonsEnabled?"ВКЛ":"ВЫКЛ"),_bossDraft.SummonsEnabled))_bossDraft.SummonsEnabled=!_bossDraft.SummonsEnabled; y+=48f;
            if(_bossDraft.SummonsEnabled){_bossDraft.HelperCount=(int)BossBattleSlider("Помощников за призыв",_bossDraft.HelperCount,1f,10f,w,ref y,true);_bossDraft.HelperInterval=BossBattleSlider("Интервал, сек.",_bossDraft.HelperInterval,5f,300f,w,ref y,true);}
            if(WorldButton(new Rect(0f,y,w,40f),"ФАЗЫ БОЯ: "+(_bossDraft.PhasesEnabled?"ВКЛ":"ВЫКЛ"),_bossDraft.PhasesEnabled))_bossDraft.PhasesEnabled=!_bossDraft.PhasesEnabled; y+=48f;
            // Phase 1's threshold is kept above phase 2's. With phase 1 at 60% and phase 2 at 30%,
            // phase 1 may range over 31–99 and phase 2 over 1–59.
            if(_bossDraft.PhasesEnabled){for(int i=0;i<_bossDraft.Phases.Length;i++){var p=_bossDraft.Phases[i];WaveCard(new Rect(0f,y,w,340f));BuildingText(new Rect(8f,y+6f,w-16f,30f),"ФАЗА "+(i+1)+" · ОДИН РАЗ ЗА БОЙ");y+=40f;p.At=BossBattleSlider("Остаток HP, %",p.At,i==0?_bossDraft.Phases[1].At+1f:1f,i==0?99f:_bossDraft.Phases[0].At-1f,w,ref y,true);p.Damage=BossBattleSlider("Урон фазы, ×",p.Damage,1f,10f,w,ref y);p.Speed=BossBattleSlider("Скорость фазы, ×",p.Speed,1f,3f,w,ref y);p.Helpers=(int)BossBattleSlider("Призвать помощников",p.Helpers,0f,10f,w,ref y,true);y+=12f;}}
            // The helper picker uses the same condition as CheckBossHelper, so it appears exactly
            // when a helper will be required.
            if(_bossDraft.SummonsEnabled || (_bossDraft.PhasesEnabled && _bossDraft.Phases.Any(p => p.Helpers > 0))) {
                // If the stored helper prefab is not in the spawn catalog, the label shows none
                // chosen.
                var helper = _spawnCatalog.FirstOrDefault(p => p.PrefabName == _bossDraft.HelperPrefab);
                BuildingText(new Rect(0f,y,w,64f),"ПОМОЩНИКИ: "+(helper==null?"НЕ ВЫБРАНЫ":helper.DisplayName)); y+=68f;
                _bossHelperSearch=GUI.TextField(new Rect(0f,y,w,36f),_bossHelperSearch,_playerInputStyle); y+=42f;
                var all=_spawnCatalog.Where(p => BossBattle.HelperPrefab(p.Prefab) && StorageTextMatch(p.DisplayName,p.PrefabName,_bossHelperSearch)).ToList();
                Rect box=new Rect(0f,y,w,170f); y+=182f;
                _bossHelperScroll=GUI.BeginScrollView(box,_bossHelperScroll,new Rect(0f,0f,w-22f,Mathf.Max(170,all.Count*44)));
                for(int i=Mathf.Max(0,(int)(_bossHelperScroll.y/44f));i<all.Count&&i*44<_bossHelperScroll.y+214f;i++)
                    if(WorldButton(new Rect(0f,i*44f,w-24f,38f),all[i].DisplayName,all[i].PrefabName==_bossDraft.HelperPrefab))_bossDraft.HelperPrefab=all[i].PrefabName;
                GUI.EndScrollView();
                // Helper stars are rounded and limited to 0–10.
                _bossDraft.HelperStars=(int)BossBattleSlider("Звёзды помощников",_bossDraft.HelperStars,0f,10f,w,ref y,true);
            }
            BuildingText(new Rect(0f,y,w,140f),"Босс и помощники атакуют только игроков и не наносят урон друг другу. Максимум 20 живых помощников рядом. Усиление текущей фазы умножается на параметры босса, ярость — дополнительно. Фазы сохраняются в мире."); y+=150f;
        }
        /// <summary>
        /// Binds the template config entry with an empty default and decodes the library from its
        /// stored string.
        /// </summary>
        private void InitializeCustomBosses() { _bossConfig = Config.Bind("Creatures","CustomBossTemplates","","До 30 шаблонов собственных боссов."); _bossTemplates = CustomBossCodec.ReadLibrary(_bossConfig.Value); }
    }
}
