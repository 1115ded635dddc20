/*
 * Holds the creature-side state of the partial Plugin class and draws the spawn page and the
 * custom boss page. UpdateCreatures runs each frame: it steps the spawn catalog, restores AI
 * orders when the local player changes, rescans nearby creatures once a second while the window is
 * open, and drops the preview once the window closes. Both pages share one offscreen preview
 * model, told apart by a key. A boss summon plays start effects, waits out their delay in a
 * coroutine, then spawns the base prefab, writes the spec into its ZDO and applies it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace ValheimCheatMenu
{
    /// <summary>
    /// Creatures: the spawn page and its preview, the AI directives' bookkeeping, the wave HUD, the
    /// custom boss page and the camera tools' fields.
    /// </summary>
    public partial class Plugin : BaseUnityPlugin
    {
        private string _waveSearch = "";
        private string _spawnStatus = "";
        private string _spawnSearch = "";
        private string _spawnCountText = "1";
        private readonly List<SpawnCreatureEntry> _spawnSearchResults = new List<SpawnCreatureEntry>();
        private readonly List<Material> _spawnPreviewMaterials = new List<Material>();
        private float _spawnPreviewYaw, _spawnPreviewDistance, _spawnPreviewBaseDistance;
        private string _spawnPreviewFramedPrefabName;
        private Vector2 _spawnListScroll;
        /// <summary>
        /// The draft is what the boss page edits. Templates are saved copies, written to
        /// _bossConfig as codec strings joined with ';'.
        /// </summary>
        private CustomBossSpec _bossDraft = new CustomBossSpec();
        private List<CustomBossSpec> _bossTemplates = new List<CustomBossSpec>();
        private string _bossStatus = "";
        private readonly List<GameObject> _bossProjectiles = new List<GameObject>();
        private string _bossProjectileSearch = "", _bossHelperSearch = "", _bossBaseSearch = "", _bossRewardSearch = "";
        private static readonly string[] BossDamageNames = { "ДРОБЯЩИЙ", "РУБЯЩИЙ", "КОЛЮЩИЙ", "ОГОНЬ", "МОРОЗ", "МОЛНИЯ", "ЯД" };
        /// <summary>
        /// Both GameCamera fields are non-public and are resolved once through Harmony's
        /// AccessTools.
        /// </summary>
        private static readonly FieldInfo FreeFlyField = AccessTools.Field(typeof(GameCamera), "m_freeFly");
        private static readonly FieldInfo SkyField = AccessTools.Field(typeof(GameCamera), "m_skyCamera");
        private float _cameraSpeed = 10f, _cameraFov = 65f;

        private bool TryGetGroundHeight(float x, float z, out float y)
        {
            // y stays 0 and false comes back when there is no ZoneSystem; otherwise the result is
            // whatever GetGroundHeight reports for that x and z.
            y = 0f;
            return ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(new Vector3(x, 0f, z), out y);
        }

        /// <summary>
        /// Per-frame work of the creature pages: the catalog batches, the AI scan while the menu is
        /// open, and dropping the preview model once the menu closes.
        /// </summary>
        private void UpdateCreatures()
        {
            AiTools = this;
            BuildSpawnCatalogBatch();
            Player player = Player.m_localPlayer;
            // A null player, as on leaving a world, also counts as a change. The orders are
            // restored before the lists are cleared, so creatures that still exist get their old
            // targets back.
            if (player != _aiSessionPlayer)
            {
                // A new character or world: the old creatures and orders are gone.
                RestoreAllAi();
                _aiNearby.Clear(); _aiSelected = null; _aiAttackTarget = null; _aiScanAt = 0f;
                _aiSessionPlayer = player;
            }
            // The scan runs at most once per second of unscaled time, so a paused time scale does
            // not stop it. It keeps only living, non-player characters with an AI within
            // _aiRadius, nearest first: with a radius of 30, a creature 40 m away is left out.
            if (player != null && _showWindow && Time.unscaledTime >= _aiScanAt)
            {
                _aiScanAt = Time.unscaledTime + 1f;
                _aiNearby.Clear();
                _aiNearby.AddRange(Character.GetAllCharacters().Where(c => c != null && !(c is Player) && !c.IsDead() && c.GetBaseAI() != null
                    && Vector3.Distance(c.transform.position, player.transform.position) <= _aiRadius)
                    .OrderBy(c => Vector3.Distance(c.transform.position, player.transform.position)));
            }
            if (!_showWindow && _spawnPreviewRoot != null) DestroySpawnPreview();
        }

        private AiDirective FindAiDirective(BaseAI ai)
        {
            Character actor = ai == null ? null : ai.GetComponent<Character>();
            // Directives are keyed by the Character's instance ID. One counts only while its Ai is
            // the same BaseAI, otherwise null comes back.
            return actor != null && _aiDirectives.TryGetValue(actor.GetInstanceID(), out AiDirective directive) && directive.Ai == ai ? directive : null;
        }

        /// <summary>
        /// Drops the directive and puts back the target, follow target and alert state saved with
        /// the first order.
        /// </summary>
        private void RestoreAiDirective(AiDirective directive)
        {
            // The cast to object skips Unity's null overload, so a directive whose actor was
            // destroyed is still removed. The check below then stops before touching that actor.
            if ((object)directive.Actor != null) _aiDirectives.Remove(directive.Actor.GetInstanceID());
            if (directive.Actor == null || directive.Ai == null) return;
            if (directive.Monster != null)
            {
                AiTarget.SetValue(directive.Monster, directive.OriginalTarget);
                AiStatic.SetValue(directive.Monster, directive.OriginalStatic);
                directive.Monster.SetFollowTarget(directive.OriginalFollow);
            }
            // The alert state is restored by a reflected call, for any BaseAI; target and follow
            // are restored only for a MonsterAI.
            AiSetAlert.Invoke(directive.Ai, new object[] { directive.OriginalAlert });
        }

        private void RestoreAllAi()
        {
            // ToList copies the values first, because RestoreAiDirective removes entries from the
            // dictionary during the loop.
            foreach (AiDirective directive in _aiDirectives.Values.ToList()) RestoreAiDirective(directive);
            _aiDirectives.Clear();
        }

        private void ClearAiTargets(AiDirective directive)
        {
            // Only a MonsterAI has its targets cleared; other AI is left as it is.
            if (directive.Monster == null) return;
            AiTarget.SetValue(directive.Monster, null);
            AiStatic.SetValue(directive.Monster, null);
            directive.Monster.SetFollowTarget(null);
        }

        private int GetSpawnPreviewLayer()
        {
            // The highest unnamed layer keeps the model out of the game cameras; -1 when none is free.
            for (int layer = 31; layer >= 8; layer--) if (string.IsNullOrEmpty(LayerMask.LayerToName(layer))) return layer;
            return -1;
        }

        /// <summary>
        /// Builds the preview of a catalog entry, keyed by name so the boss page (with its size)
        /// and the spawn page do not share one model. The copy is made from the inactive prefab and
        /// loses its scripts before it wakes, so it joins neither the world nor the network.
        /// </summary>
        private void ShowSpawnPreview(SpawnCreatureEntry entry, string key)
        {
            // A missing entry or prefab removes any preview that is showing.
            if (entry == null || entry.Prefab == null) { if (_spawnPreviewRoot != null) DestroySpawnPreview(); return; }
            // The same key returns at once, so this can run on every GUI pass without rebuilding.
            // The boss page adds ".custom-boss" to its key, so switching pages with the same
            // creature still builds a new model.
            if (_spawnPreviewObject != null && _spawnPreviewObject.name == key) return;
            DestroySpawnPreview();
            _spawnPreviewRoot = new GameObject("ValheimCheatMenu_SpawnPreview");
            _spawnPreviewRoot.transform.position = new Vector3(0f, 5000f, 0f);
            bool active = entry.Prefab.activeSelf;
            entry.Prefab.SetActive(false);
            // The finally block puts back the prefab's own active state even if Instantiate
            // throws.
            try { _spawnPreviewObject = Instantiate(entry.Prefab, _spawnPreviewRoot.transform.position, Quaternion.identity); }
            finally { entry.Prefab.SetActive(active); }
            _spawnPreviewObject.name = key;
            _spawnPreviewObject.transform.SetParent(_spawnPreviewRoot.transform, true);
            // Reversed, so scripts that depend on others go first.
            foreach (MonoBehaviour script in _spawnPreviewObject.GetComponentsInChildren<MonoBehaviour>(true).Reverse()) DestroyImmediate(script);
            // Bodies are made kinematic, so physics does not move the model.
            foreach (Rigidbody body in _spawnPreviewObject.GetComponentsInChildren<Rigidbody>(true)) body.isKinematic = true;
            _spawnPreviewObject.SetActive(true);
            _spawnPreviewYaw = 180f; _spawnPreviewPitch = 0f;
            _spawnPreviewObject.transform.localRotation = Quaternion.Euler(0f, _spawnPreviewYaw, 0f);
            SetSpawnPreviewLayer(_spawnPreviewObject);
            IsolateSpawnPreviewMaterials();
            RestrictSpawnPreviewLights();
            CreateSpawnPreviewCamera();
            CalculateSpawnPreviewBounds();
        }

        private void DestroySpawnPreview()
        {
            // The render texture is released before it is destroyed. Cloned materials are
            // destroyed one by one, because destroying the root leaves them behind.
            if (_spawnPreviewTexture != null) { _spawnPreviewTexture.Release(); Destroy(_spawnPreviewTexture); }
            if (_spawnPreviewRoot != null) Destroy(_spawnPreviewRoot);
            foreach (Material material in _spawnPreviewMaterials) if (material != null) Destroy(material);
            _spawnPreviewMaterials.Clear();
            // Clearing every field makes the next ShowSpawnPreview build from scratch. Clearing
            // _bossPreviewInstance makes the boss page take the base scale again.
            _spawnPreviewRoot = null; _spawnPreviewObject = null; _spawnPreviewCharacter = null; _spawnPreviewCamera = null;
            _spawnPreviewKeyLight = null; _spawnPreviewTexture = null; _spawnPreviewDragging = false; _bossPreviewInstance = null;
        }

        /// <summary>
        /// The creature list on the left; the preview, the spawn controls and the status on the
        /// right.
        /// </summary>
        private void DrawSpawnPage(Rect area)
        {
            EnsureSpawnTheme();
            EnsureSpawnCatalog();
            // The list takes 36% of the width, and the right panel takes the rest after a 12-pixel
            // gap.
            Rect left = new Rect(area.x, area.y, area.width * 0.36f, area.height);
            Rect right = new Rect(left.xMax + 12f, area.y, area.width - left.width - 12f, area.height);
            SpawnThemePanel(left, "СУЩЕСТВА", 0);
            SpawnThemePanel(right, "ПРИЗЫВ", 1);
            string search = GUI.TextField(new Rect(left.x + 14f, left.y + 73f, left.width - 28f, 36f), _spawnSearch, _playerInputStyle);
            // Results are rebuilt only when the search text changes, not on every pass.
            if (search != _spawnSearch) { _spawnSearch = search; RebuildSpawnSearchResults(); }
            Rect list = new Rect(left.x + 12f, left.y + 120f, left.width - 24f, Mathf.Max(50f, left.height - 134f));
            _spawnListScroll = GUI.BeginScrollView(list, _spawnListScroll, new Rect(0f, 0f, list.width - 20f, Mathf.Max(list.height, _spawnSearchResults.Count * 48f)));
            // Only the rows inside the viewport get buttons, as in the wave catalog.
            for (int i = Mathf.Max(0, (int)(_spawnListScroll.y / 48f)); i < _spawnSearchResults.Count && i * 48f < _spawnListScroll.y + list.height + 48f; i++)
            {
                SpawnCreatureEntry entry = _spawnSearchResults[i];
                if (WorldButton(new Rect(0f, i * 48f, list.width - 22f, 42f), entry.DisplayName + (entry.IsBoss ? " ★" : ""), entry == _selectedSpawnCreature)) _selectedSpawnCreature = entry;
            }
            GUI.EndScrollView();

            float x = right.x + 16f, width = right.width - 32f, y = right.y + 73f;
            // The preview is square: half the width minus 8, but no taller than the panel's height
            // minus 110.
            float side = Mathf.Min(width * 0.5f - 8f, right.height - 110f);
            ShowSpawnPreview(_selectedSpawnCreature, _selectedSpawnCreature == null ? null : _selectedSpawnCreature.PrefabName);
            DrawSpawnPreview(new Rect(x, y, side, side));
            Rect info = new Rect(x + side + 16f, y, width - side - 16f, side);
            string details = _selectedSpawnCreature == null ? "Выбери существо в списке." : _selectedSpawnCreature.DisplayName + "\n" + _selectedSpawnCreature.PrefabName
                + "\nЗдоровье: " + _selectedSpawnCreature.BaseHealth.ToString("0") + (_selectedSpawnCreature.IsBoss ? "\nБосс" : "") + "\n\n" + _selectedSpawnCreature.Resistances;
            _creatureDetailsScroll = GUI.BeginScrollView(info, _creatureDetailsScroll, new Rect(0f, 0f, info.width - 20f, 420f));
            WaveLabel(new Rect(0f, 0f, info.width - 22f, 420f), details);
            GUI.EndScrollView();
            GUILayout.BeginArea(new Rect(x, y + side + 4f, width, right.yMax - y - side - 16f));
            DrawSpawnControls();
            GUILayout.Label(MenuLanguage.Text(_spawnStatus));
            GUILayout.EndArea();
        }

        /// <summary>
        /// A small overlay of the running wave; after the last round it stays for a few seconds.
        /// </summary>
        private void DrawWaveHud()
        {
            // Drawing happens only on Repaint events, once per frame rather than on layout and
            // input passes as well. It is skipped in photo mode or when the config entry is off.
            if (_waveHudConfig == null || !_waveHudConfig.Value || _photoMode || Event.current.type != EventType.Repaint) return;
            // After the run stops, the overlay stays until _waveHudUntil.
            if (!WaveRunning && Time.unscaledTime >= _waveHudUntil) return;
            UseThemedHudSkin();
            string phase = _waveClock.Paused ? "Пауза" : _waveClock.Phase == WavePhase.Spawning ? "Призыв" : _waveClock.Phase == WavePhase.Fighting ? "Бой"
                : _waveClock.Phase == WavePhase.Delay ? "Перерыв: " + Mathf.CeilToInt(_waveClock.Remaining) + " с" : "Все волны пройдены";
            int rounds = _waveRun == null ? _waveDraft.Rounds : _waveRun.Rounds;
            // Remaining counts live actors plus queued entries not yet spawned: 3 alive, a queue
            // of 10 and a spawn index of 7 give 6.
            int remaining = _waveActors.Count + (_waveQueue == null ? 0 : Mathf.Max(0, _waveQueue.Count - _waveSpawnIndex));
            Rect inner = DrawHudPanel(new Rect(Screen.width * 0.5f - 170f, 16f, 340f, 132f), "ВОЛНЫ", 1f);
            DrawHudText(inner, "Раунд " + _waveClock.Round + "/" + rounds + " · Осталось: " + remaining + "\n" + phase, true);
        }

        /// <summary>
        /// Sets the status effect's total damage over the given seconds; frost takes the dose as
        /// its damage, which decides how strongly it slows.
        /// </summary>
        internal static void ConfigureEffectDamage(StatusEffect effect, string name, float dose, int seconds)
        {
            // The name must match exactly, and an effect whose type differs from its name only
            // gets its time to live.
            effect.m_ttl = seconds;
            switch (name)
            {
                case "Burning": if (effect is SE_Burning burning) burning.AddFireDamage(dose); break;
                case "Poison": if (effect is SE_Poison poison) poison.AddDamage(dose); break;
                case "Frost": if (effect is SE_Frost frost) frost.AddDamage(dose); break;
            }
        }

        /// <summary>
        /// Legacy tab 24: templates and the base creature on the left, the settings in three
        /// sub-pages in the centre, the preview and the actions on the right.
        /// </summary>
        private void DrawBossPage(Rect area)
        {
            EnsureSpawnTheme();
            EnsureSpawnCatalog();
            float gap = 12f;
            // The columns take 28% and 40% of the width, and the right one takes what is left
            // after two 12-pixel gaps.
            Rect left = new Rect(area.x, area.y, area.width * 0.28f, area.height);
            Rect centre = new Rect(left.xMax + gap, area.y, area.width * 0.40f, area.height);
            Rect right = new Rect(centre.xMax + gap, area.y, area.xMax - centre.xMax - gap, area.height);
            SpawnThemePanel(left, "ШАБЛОНЫ И ОСНОВА", 0);
            SpawnThemePanel(centre, "НАСТРОЙКИ БОССА", 2);
            SpawnThemePanel(right, "ПРИЗЫВ", 3);

            float x = left.x + 14f, w = left.width - 28f, y = left.y + 73f;
            // A new boss also clears the selected template and the base, so nothing carries over
            // from the last one.
            if (WorldButton(new Rect(x, y, w, 38f), "НОВЫЙ БОСС", false)) { _bossDraft = new CustomBossSpec(); _bossSelectedId = null; _bossBase = null; }
            y += 46f;
            Rect templates = new Rect(x, y, w, Mathf.Min(200f, left.height * 0.3f));
            _bossTemplateScroll = GUI.BeginScrollView(templates, _bossTemplateScroll, new Rect(0f, 0f, w - 20f, Mathf.Max(templates.height, _bossTemplates.Count * 44f)));
            for (int i = 0; i < _bossTemplates.Count; i++)
            {
                CustomBossSpec template = _bossTemplates[i];
                if (WorldButton(new Rect(0f, i * 44f, w - 64f, 38f), template.Name, template.Id == _bossSelectedId))
                {
                    // The draft is a copy, so editing it leaves the saved template as it was.
                    _bossDraft = CustomBossCodec.Copy(template); _bossSelectedId = template.Id;
                    _bossBase = _spawnCatalog.FirstOrDefault(c => c.PrefabName == template.Prefab);
                }
                if (WorldButton(new Rect(w - 60f, i * 44f, 36f, 38f), "×", false))
                {
                    // RemoveAt(i--) keeps the loop on the template that moved into the removed
                    // slot. The list is saved at once.
                    _bossTemplates.RemoveAt(i--); SaveBossTemplates(); _bossStatus = "Шаблон удалён.";
                }
            }
            GUI.EndScrollView();
            y = templates.yMax + 10f;
            WaveLabel(new Rect(x, y, w, 30f), "Основа: " + (_bossBase == null ? "не выбрана" : _bossBase.DisplayName)); y += 34f;
            _bossBaseSearch = GUI.TextField(new Rect(x, y, w, 36f), _bossBaseSearch, _playerInputStyle); y += 44f;
            var bases = _spawnCatalog.Where(c => BossBattle.HelperPrefab(c.Prefab) && StorageTextMatch(c.DisplayName, c.PrefabName, _bossBaseSearch)).ToList();
            Rect baseList = new Rect(x, y, w, Mathf.Max(50f, left.yMax - y - 14f));
            _bossListScroll = GUI.BeginScrollView(baseList, _bossListScroll, new Rect(0f, 0f, w - 20f, Mathf.Max(baseList.height, bases.Count * 44f)));
            for (int i = Mathf.Max(0, (int)(_bossListScroll.y / 44f)); i < bases.Count && i * 44f < _bossListScroll.y + baseList.height + 44f; i++)
                if (WorldButton(new Rect(0f, i * 44f, w - 24f, 38f), bases[i].DisplayName, bases[i] == _bossBase)) { _bossBase = bases[i]; _bossDraft.Prefab = bases[i].PrefabName; }
            GUI.EndScrollView();

            x = centre.x + 16f; w = centre.width - 32f; y = centre.y + 73f;
            string[] pages = { "ОСНОВНОЕ", "БОЙ И ФАЗЫ", "СПЕЦАТАКИ" };
            for (int i = 0; i < pages.Length; i++)
                if (WorldButton(new Rect(x + i * w / 3f, y, w / 3f - 6f, 38f), pages[i], _bossSettingsPage == i)) _bossSettingsPage = i;
            Rect settings = new Rect(x, y + 48f, w, centre.yMax - y - 62f);
            // The settings content has a fixed height of 2400, whichever sub-page is shown.
            _bossSettingsScroll = GUI.BeginScrollView(settings, _bossSettingsScroll, new Rect(0f, 0f, w - 20f, 2400f));
            float sw = w - 24f, sy = 0f;
            if (_bossSettingsPage == 1) DrawBossBattleControls(sw, ref sy);
            else if (_bossSettingsPage == 2) DrawBossAbilityControls(sw, ref sy);
            else DrawBossMainControls(sw, ref sy);
            GUI.EndScrollView();

            x = right.x + 16f; w = right.width - 32f; y = right.y + 73f;
            float side = Mathf.Min(w, right.height * 0.45f);
            ShowSpawnPreview(_bossBase, _bossBase == null ? null : _bossBase.PrefabName + ".custom-boss");
            // When a new preview model appears, its own scale is kept and the applied size is
            // reset to 1, so scaling always starts from the base. A base scale of 1 with Size 2.5
            // gives 2.5, and going back to Size 1 gives 1 rather than a compounded value.
            if (_spawnPreviewObject != null && _bossPreviewInstance != _spawnPreviewObject)
            {
                _bossPreviewInstance = _spawnPreviewObject; _bossPreviewBaseScale = _spawnPreviewObject.transform.localScale; _bossPreviewSize = 1f;
            }
            if (_bossPreviewInstance != null && _bossPreviewSize != _bossDraft.Size)
            {
                _bossPreviewInstance.transform.localScale = _bossPreviewBaseScale * _bossDraft.Size; _bossPreviewSize = _bossDraft.Size;
            }
            DrawSpawnPreview(new Rect(x, y, w, side)); y += side + 10f;
            // Only the call depends on the click; the y step after it always runs, so the layout
            // below stays put.
            if (WorldButton(new Rect(x, y, w, 40f), "СОХРАНИТЬ ШАБЛОН", false)) SaveBossTemplate(); y += 48f;
            // The summon button is disabled while a summon is pending, and GUI.enabled is put back
            // afterwards so later controls are not affected.
            bool oldEnabled = GUI.enabled; GUI.enabled = oldEnabled && !_bossSummoning;
            if (WorldButton(new Rect(x, y, w, 44f), _bossSummoning ? "ПРИЗЫВ…" : "ПРИЗВАТЬ БОССА", false)) SummonBoss(); y += 52f;
            GUI.enabled = oldEnabled;
            WaveLabel(new Rect(x, y, w, Mathf.Max(40f, right.yMax - y - 14f)), _bossStatus);
        }

        private void DrawBossMainControls(float w, ref float y)
        {
            BuildingText(new Rect(0f, y, w, 30f), "Имя босса"); y += 34f;
            // The name field accepts at most 48 characters.
            _bossDraft.Name = GUI.TextField(new Rect(0f, y, w, 36f), _bossDraft.Name, 48, _playerInputStyle); y += 46f;
            _bossDraft.Health = BossBattleSlider("Здоровье", _bossDraft.Health, 1f, 100000f, w, ref y, true);
            _bossDraft.Damage = BossBattleSlider("Урон, ×", _bossDraft.Damage, 0.1f, 20f, w, ref y);
            _bossDraft.Speed = BossBattleSlider("Скорость, ×", _bossDraft.Speed, 0.1f, 5f, w, ref y);
            _bossDraft.Size = BossBattleSlider("Размер, ×", _bossDraft.Size, 0.25f, 5f, w, ref y);
            if (WorldButton(new Rect(0f, y, w, 40f), "ОБЫЧНАЯ ДОБЫЧА: " + (_bossDraft.KeepBaseDrops ? "ВКЛ" : "ВЫКЛ"), _bossDraft.KeepBaseDrops)) _bossDraft.KeepBaseDrops = !_bossDraft.KeepBaseDrops;
            y += 48f;
            WaveSectionHeading(new Rect(0f, y, w, 36f), "НАГРАДЫ (ДО 8)"); y += 44f;
            for (int i = 0; i < _bossDraft.Rewards.Count; i++)
            {
                CustomBossReward reward = _bossDraft.Rewards[i];
                WaveCard(new Rect(0f, y, w, 196f));
                BuildingText(new Rect(8f, y + 6f, w - 60f, 30f), ResolveItemDisplayName(reward.Prefab));
                // Removing a reward steps i back and skips its sliders, so the next reward is
                // drawn in this slot.
                if (WorldButton(new Rect(w - 44f, y + 6f, 36f, 30f), "×", false)) { _bossDraft.Rewards.RemoveAt(i--); continue; }
                y += 42f;
                // The amount slider returns a float that is truncated to an int.
                reward.Amount = (int)BossBattleSlider("Количество", reward.Amount, 1f, 100f, w, ref y, true);
                reward.Chance = BossBattleSlider("Шанс, %", reward.Chance, 0f, 100f, w, ref y, true);
                y += 10f;
            }
            _bossRewardSearch = GUI.TextField(new Rect(0f, y, w, 36f), _bossRewardSearch, _playerInputStyle); y += 42f;
            // Without an ObjectDB the catalog is empty; otherwise it holds items whose localized
            // name or prefab name matches the search.
            var items = ObjectDB.instance == null ? new List<GameObject>() : ObjectDB.instance.m_items.Where(p => p != null && p.GetComponent<ItemDrop>() != null
                && StorageTextMatch(ResolveItemDisplayName(p.GetComponent<ItemDrop>().m_itemData.m_shared.m_name), p.name, _bossRewardSearch)).ToList();
            Rect box = new Rect(0f, y, w, 220f); y += 232f;
            _bossRewardCatalogScroll = GUI.BeginScrollView(box, _bossRewardCatalogScroll, new Rect(0f, 0f, w - 22f, Mathf.Max(220f, items.Count * 44f)));
            // Rows are drawn only up to 264, the 220-high box plus one 44-high row.
            for (int i = Mathf.Max(0, (int)(_bossRewardCatalogScroll.y / 44f)); i < items.Count && i * 44f < _bossRewardCatalogScroll.y + 264f; i++)
            {
                string prefab = items[i].name;
                if (!WorldButton(new Rect(0f, i * 44f, w - 24f, 38f), ResolveItemDisplayName(items[i].GetComponent<ItemDrop>().m_itemData.m_shared.m_name), false)) continue;
                // A duplicate prefab or a ninth reward is refused with a status message, and the
                // draft stays as it was.
                if (_bossDraft.Rewards.Any(r => r.Prefab == prefab)) _bossStatus = "Эта награда уже добавлена.";
                else if (_bossDraft.Rewards.Count >= 8) _bossStatus = "Максимум 8 наград.";
                else _bossDraft.Rewards.Add(new CustomBossReward { Prefab = prefab });
            }
            GUI.EndScrollView();
        }

        private void SaveBossTemplates()
        {
            _bossConfig.Value = string.Join(";", _bossTemplates.Select(CustomBossCodec.Write));
            // With SaveOnConfigSet on, setting Value already writes the file, so Save is called
            // only when it is off.
            if (!Config.SaveOnConfigSet) Config.Save();
        }

        /// <summary>
        /// A template with the draft's Id is replaced; a new one is added while fewer than 30 exist.
        /// </summary>
        private void SaveBossTemplate()
        {
            if (_bossBase != null) _bossDraft.Prefab = _bossBase.PrefabName;
            if (!_bossDraft.Valid()) { _bossStatus = "Проверь настройки: имя 1–48 символов без < >, выбранная основа и помощники, награды до 8."; return; }
            // A template is matched by Id. The limit of 30 applies only when a new one would be
            // added.
            int index = _bossTemplates.FindIndex(t => t.Id == _bossDraft.Id);
            if (index < 0 && _bossTemplates.Count >= 30) { _bossStatus = "Максимум 30 шаблонов. Удали один из сохранённых."; return; }
            // A copy is stored, so later edits to the draft do not change the saved template until
            // it is saved again.
            CustomBossSpec copy = CustomBossCodec.Copy(_bossDraft);
            if (index >= 0) _bossTemplates[index] = copy; else _bossTemplates.Add(copy);
            _bossSelectedId = copy.Id;
            SaveBossTemplates();
            _bossStatus = "Шаблон сохранён: " + copy.Name;
        }

        /// <summary>
        /// The altar's start effects play at a point 8 m ahead; after their delay the base creature
        /// spawns there with a copy of the draft written into its ZDO and applied.
        /// </summary>
        private void SummonBoss()
        {
            Player player = Player.m_localPlayer;
            if (player == null || player.IsDead() || ZNetScene.instance == null) { _bossStatus = "Сначала войди в мир."; return; }
            if (_bossBase == null) { _bossStatus = "Выбери существо-основу."; return; }
            _bossDraft.Prefab = _bossBase.PrefabName;
            if (!_bossDraft.Valid()) { _bossStatus = "Проверь настройки: имя 1–48 символов без < >, выбранные помощники, награды до 8."; return; }
            if (!CheckBossHelper(_bossDraft)) return;
            // The point is 8 m along the player's facing, with its height taken from the ground
            // there.
            Vector3 position = player.transform.position + player.transform.forward * 8f;
            if (!TryGetGroundHeight(position.x, position.z, out float ground)) { _bossStatus = "Рельеф не загружен."; return; }
            position.y = ground;
            // The spec is copied, so edits to the draft during the entrance delay do not change
            // this summon.
            CustomBossSpec spec = CustomBossCodec.Copy(_bossDraft);
            BossEntranceEffects effects = BossEntrance.FindEffects(spec.Prefab);
            // Pending is set before the coroutine starts, and the same request is passed to it, so
            // the coroutine can tell whether a newer summon replaced it.
            BossEntrance.Pending = new BossEntranceRequest { Owner = player, Scene = ZNetScene.instance, Position = position };
            if (effects != null) BossEntrance.Play(effects.Start, position);
            _bossSummoning = true;
            _bossStatus = "Призыв: " + spec.Name + "…";
            StartCoroutine(FinishBossSummon(BossEntrance.Pending, spec, effects));
        }

        private IEnumerator FinishBossSummon(BossEntranceRequest request, CustomBossSpec spec, BossEntranceEffects effects)
        {
            // Without a positive delay the coroutine does not yield here, so the boss spawns
            // within the StartCoroutine call.
            if (effects != null && effects.Delay > 0f) yield return new WaitForSeconds(effects.Delay);
            // The flag is cleared before the checks, so a cancelled summon also frees the button.
            _bossSummoning = false;
            // A newer summon, another world or a dead owner cancels this one.
            if (BossEntrance.Pending != request || !request.Current) { _bossStatus = "Призыв отменён."; yield break; }
            BossEntrance.Cancel();
            GameObject prefab = ZNetScene.instance.GetPrefab(spec.Prefab);
            if (prefab == null) { _bossStatus = "Пропал префаб " + spec.Prefab; yield break; }
            Vector3 look = request.Owner.transform.position - request.Position; look.y = 0f;
            // The boss appears 0.5 m above the ground, facing the owner. When the owner stands
            // within 0.1 m horizontally, it keeps the identity rotation.
            GameObject instance = Instantiate(prefab, request.Position + Vector3.up * 0.5f, look.sqrMagnitude > 0.01f ? Quaternion.LookRotation(look) : Quaternion.identity);
            Character boss = instance.GetComponent<Character>();
            ZNetView view = instance.GetComponent<ZNetView>();
            // An instance without a Character or a valid ZNetView is destroyed again.
            if (boss == null || view == null || !view.IsValid()) { Destroy(instance); _bossStatus = "Не удалось создать босса."; yield break; }
            // The spec is written into the ZDO before Apply runs, and the Done effects play only
            // after both.
            view.GetZDO().Set(CustomBossRuntime.DataKey, CustomBossCodec.Write(spec));
            CustomBossRuntime.Apply(boss, spec);
            if (effects != null) BossEntrance.Play(effects.Done, request.Position, boss);
            _bossStatus = "Босс призван: " + spec.Name;
        }
    }
}
