/*
 * Keeps world-map player markers current, builds a searchable catalog of creature prefabs a batch
 * at a time, spawns the selected creature in front of the local player at a chosen star level, and
 * runs an off-screen preview of a model. EnsureSpawnCatalog only starts a load.
 * BuildSpawnCatalogBatch must then be called repeatedly until it sets _spawnCatalogLoaded, and at
 * that point it fills _spawnSearchResults through RebuildSpawnSearchResults. The spawn controls
 * write _spawnStars and _spawnCountText, and SpawnSelectedCreature reads them back. The preview
 * helpers put the model, its own camera and its own light on one preview layer, render into a
 * square texture, and frame the camera from the model's bounds. DrawSpawnPreview then turns mouse
 * input into rotation and zoom and draws that texture.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using BepInEx.Logging;
using UnityEngine;

namespace ValheimCheatMenu
{
    public partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Replaces every "player" marker on each call. The local player gets the fixed key
        /// "player|local", and remote players come from ZNet's player list, read through
        /// reflection. A remote player is added only when the entry reports a public position,
        /// carries a Vector3 position and has a key that is not already in the key set.
        /// </summary>
        private void RefreshWorldMapPlayers()
        {
            _worldMapMarkers.RemoveAll(marker => marker.Kind == "player");
            // Removed markers leave their keys in the set. Without this rebuild, the next Add for
            // "player|" + name would return false, and no remote marker would ever come back.
            RebuildWorldMapMarkerKeys();

            Player localMarkerPlayer = Player.m_localPlayer;
            if (localMarkerPlayer != null)
            {
                _worldMapMarkers.Add(new WorldMapMarker
                {
                    Position = localMarkerPlayer.transform.position,
                    Name = "Я",
                    Kind = "player",
                    Key = "player|local"
                });
                _worldMapMarkerKeys.Add("player|local");
            }

            ZNet currentNet = ZNet.instance;
            if (currentNet == null) return;

            // GetPlayerList is found by reflection. If it is missing, or ZNet has no instance,
            // only the local marker remains.
            MethodInfo getPlayers = AccessTools.Method(typeof(ZNet), "GetPlayerList");
            if (getPlayers == null) return;

            try
            {
                object result = getPlayers.Invoke(currentNet, null);
                // The result is treated as a plain IEnumerable, and each entry's members are read
                // by name through ReadMember, so the element type is never named here.
                if (!(result is System.Collections.IEnumerable players)) return;

                foreach (object info in players)
                {
                    if (info == null) continue;

                    object publicPosition = ReadMember(info, "m_publicPosition");
                    // A missing or non-bool m_publicPosition counts as not public, and the entry
                    // is skipped.
                    if (!(publicPosition is bool isPublic && isPublic)) continue;

                    object rawPosition = ReadMember(info, "m_position");
                    if (!(rawPosition is Vector3 pos)) continue;

                    // An entry within 2 units of the local player is taken to be the local player,
                    // who is already marked. For example, local (0,0,0) and entry (1,0,1) are
                    // about 1.41 apart, so the entry is skipped.
                    if (localMarkerPlayer != null &&
                        Vector3.Distance(pos, localMarkerPlayer.transform.position) < 2f) continue;

                    // Keys are built from names, so when two entries share a name only the first
                    // one gets a marker.
                    string name = ReadMember(info, "m_name") as string ?? "Игрок";
                    string key = "player|" + name;
                    if (_worldMapMarkerKeys.Add(key))
                    {
                        _worldMapMarkers.Add(new WorldMapMarker
                        {
                            Position = pos,
                            Name = name,
                            Kind = "player",
                            Key = key
                        });
                    }
                }
            }
            catch (Exception exception)
            {
                // An exception partway through keeps the markers already added in this pass and
                // only logs a warning.
                Logger.LogWarning("Не удалось обновить позиции игроков: " + exception.Message);
            }
        }

        /// <summary>
        /// Returns the value of a field named memberName, or else of a property with that name that
        /// takes no index parameters. Otherwise it returns null. A field wins over a property of
        /// the same name. AccessTools also finds non-public members.
        /// </summary>
        private object ReadMember(object instance, string memberName)
        {
            if (instance == null) return null;
            Type type = instance.GetType();

            FieldInfo field = AccessTools.Field(type, memberName);
            if (field != null) return field.GetValue(instance);

            PropertyInfo property = AccessTools.Property(type, memberName);
            if (property != null && property.GetIndexParameters().Length == 0) return property.GetValue(instance, null);

            return null;
        }

        /// <summary>
        /// Makes _worldMapMarkerKeys match the current marker list. Markers with a null or empty
        /// Key add nothing.
        /// </summary>
        private void RebuildWorldMapMarkerKeys()
        {
            _worldMapMarkerKeys.Clear();
            foreach (WorldMapMarker marker in _worldMapMarkers)
            {
                if (!string.IsNullOrEmpty(marker.Key)) _worldMapMarkerKeys.Add(marker.Key);
            }
        }

        /// <summary>
        /// Returns true only once the catalog is fully built. The first successful call copies the
        /// prefab names, resets the batch index, raises _spawnCatalogLoading and still returns
        /// false, because BuildSpawnCatalogBatch fills the catalog later. While a load runs, the
        /// method returns false without touching the status. With no scene or no prefab names, it
        /// sets a status message and returns false, so a later call can try again.
        /// </summary>
        private bool EnsureSpawnCatalog()
        {
            if (_spawnCatalogLoaded) return true;
            if (_spawnCatalogLoading) return false;

            ZNetScene scene = ZNetScene.instance;
            if (scene == null)
            {
                _spawnStatus = "Сначала загрузи игровой мир.";
                return false;
            }

            try
            {
                List<string> names = scene.GetPrefabNames();
                if (names == null || names.Count == 0)
                {
                    _spawnStatus = "Список игровых префабов пока пуст.";
                    return false;
                }

                // Both lists are cleared so that a restarted load does not add to entries from an
                // earlier one.
                _spawnCatalog.Clear();
                _spawnSearchResults.Clear();
                // Takes its own copy, so the batch loop walks a list that this code alone
                // controls.
                _spawnPrefabNames = new List<string>(names);
                _spawnCatalogBuildIndex = 0;
                _spawnCatalogLoading = true;
                _spawnStatus = "Подготовка каталога существ...";
                Logger.LogInfo("[Spawn] Начата загрузка. Префабов: " + _spawnPrefabNames.Count);
                return false;
            }
            catch (Exception exception)
            {
                _spawnStatus = "Ошибка загрузки каталога: " + exception.Message;
                Logger.LogError("[Spawn] Ошибка загрузки: " + exception);
                return false;
            }
        }


        /// <summary>
        /// Runs one slice of the catalog build started by EnsureSpawnCatalog. Each prefab name is
        /// passed to AddCreatureToCatalog. When the index reaches the end, the method sorts, marks
        /// the catalog as loaded and builds the search results.
        /// </summary>
        private void BuildSpawnCatalogBatch()
        {
            // Does nothing unless EnsureSpawnCatalog has started a load.
            if (!_spawnCatalogLoading || _spawnPrefabNames == null) return;

            ZNetScene scene = ZNetScene.instance;
            // If the world unloads during a load, the build is abandoned. _spawnCatalogLoaded
            // stays false, so the next EnsureSpawnCatalog starts again from index 0 with cleared
            // lists.
            if (scene == null)
            {
                _spawnCatalogLoading = false;
                _spawnPrefabNames = null;
                _spawnStatus = "Игровой мир выгружен.";
                return;
            }

            // Processes at most SpawnCatalogBatchSize names per call. With a batch of 30 and 70
            // names, the calls cover 0–29, 30–59 and 60–69, and the last call also finishes the
            // catalog.
            int stop = Mathf.Min(_spawnCatalogBuildIndex + SpawnCatalogBatchSize, _spawnPrefabNames.Count);
            while (_spawnCatalogBuildIndex < stop)
            {
                // The index moves forward before the call, so a prefab that throws is logged and
                // skipped rather than tried again on every batch.
                string name = _spawnPrefabNames[_spawnCatalogBuildIndex++];
                try { AddCreatureToCatalog(name); }
                catch (Exception exception) { Logger.LogDebug("[Spawn] Пропущен префаб " + name + ": " + exception.Message); }
            }

            if (_spawnCatalogBuildIndex >= _spawnPrefabNames.Count)
            {
                // Sorts once, after every batch, by display name and ignoring case.
                _spawnCatalog.Sort(delegate (SpawnCreatureEntry a, SpawnCreatureEntry b)
                {
                    return string.Compare(a.DisplayName, b.DisplayName, StringComparison.OrdinalIgnoreCase);
                });
                _spawnCatalogLoading = false;
                _spawnCatalogLoaded = true;
                _spawnPrefabNames = null;
                // Built after the sort so the filtered list keeps alphabetical order.
                RebuildSpawnSearchResults();
                _spawnStatus = "Загружено существ: " + _spawnCatalog.Count;
                Logger.LogInfo("[Spawn] Каталог готов. Существ: " + _spawnCatalog.Count);
                return;
            }

            _spawnStatus = "Загрузка существ: " + _spawnCatalogBuildIndex + " / " + _spawnPrefabNames.Count;
        }


        /// <summary>
        /// Adds a catalog entry only for a prefab that has a Character on itself or on a child and
        /// has no Player component anywhere. A prefab named "Player" in any letter case is rejected
        /// before the lookup.
        /// </summary>
        private void AddCreatureToCatalog(string prefabName)
        {
            if (string.IsNullOrEmpty(prefabName)) return;
            if (prefabName.Equals("Player", StringComparison.OrdinalIgnoreCase)) return;

            ZNetScene scene = ZNetScene.instance;
            if (scene == null) return;
            GameObject prefab = scene.GetPrefab(prefabName);
            if (prefab == null) return;

            Character character = prefab.GetComponent<Character>();
            if (character == null) character = prefab.GetComponentInChildren<Character>();
            if (character == null) return;

            if (prefab.GetComponent<Player>() != null || prefab.GetComponentInChildren<Player>() != null) return;

            string rawName = ReadMember(character, "m_name") as string;
            // m_name goes through ResolveItemDisplayName. The prefab name is used instead when
            // m_name is empty, or when the resolved text is empty or still begins with "$".
            string displayName = string.IsNullOrEmpty(rawName) ? prefabName : ResolveItemDisplayName(rawName);
            if (string.IsNullOrEmpty(displayName) || displayName.StartsWith("$")) displayName = prefabName;

            float baseHealth = 0.0f;
            object rawHealth = ReadMember(character, "m_health");
            // A missing or non-float m_health leaves BaseHealth at 0.
            if (rawHealth is float health) baseHealth = health;

            bool isBoss = false;
            // IsBoss is called only when it is a parameterless method that returns bool. A missing
            // method or any exception counts as not a boss.
            MethodInfo isBossMethod = AccessTools.Method(character.GetType(), "IsBoss");
            if (isBossMethod != null &&
                isBossMethod.ReturnType == typeof(bool) &&
                isBossMethod.GetParameters().Length == 0)
            {
                try
                {
                    object raw = isBossMethod.Invoke(character, null);
                    isBoss = raw is bool value && value;
                }
                catch { isBoss = false; }
            }

            string resistances = BuildCreatureResistanceInfo(character);
            // The resistance text is built once here and stored on the entry, so nothing is read
            // again when the entry is shown.
            _spawnCatalog.Add(new SpawnCreatureEntry { Prefab = prefab, PrefabName = prefabName, DisplayName = displayName, BaseHealth = baseHealth, IsBoss = isBoss, Resistances = resistances });
        }

        /// <summary>
        /// Reads the creature's m_damageModifiers object. Each row of the table pairs a display
        /// label with the member name read from that object. Rows whose member reads null are left
        /// out. When the object is missing, or no row produces text, the same "unavailable" message
        /// is returned.
        /// </summary>
        private string BuildCreatureResistanceInfo(Character character)
        {
            object raw = ReadMember(character, "m_damageModifiers");
            if (raw == null) return "Сведения о сопротивлениях недоступны.";

            string[,] types = new string[,] {
                {"Дробящий","m_blunt"},{"Рубящий","m_slash"},{"Колющий","m_pierce"},
                {"Огонь","m_fire"},{"Мороз","m_frost"},{"Молния","m_lightning"},
                {"Яд","m_poison"},{"Духовный","m_spirit"},{"Рубка","m_chop"},{"Кирка","m_pickaxe"}
            };

            StringBuilder builder = new StringBuilder();
            for (int index = 0; index < types.GetLength(0); index++)
            {
                string label = types[index, 0];
                string member = types[index, 1];
                object value = ReadMember(raw, member);
                if (value == null) continue;
                // Puts a newline only between lines, so the text never starts with a blank line.
                if (builder.Length > 0) builder.Append("\n");
                builder.Append(label).Append(": ").Append(FormatCreatureDamageModifier(value.ToString()));
            }
            return builder.Length > 0 ? builder.ToString() : "Сведения о сопротивлениях недоступны.";
        }

        /// <summary>
        /// Maps a modifier name, ignoring case, to its label. For example, "VeryResistant" becomes
        /// "veryresistant" and returns "Высокое сопротивление". Unknown non-empty text comes back
        /// unchanged, and null or empty text gives "Неизвестно".
        /// </summary>
        private string FormatCreatureDamageModifier(string value)
        {
            switch ((value ?? "").ToLowerInvariant())
            {
                case "veryweak": return "Очень слаб";
                case "weak": return "Слабость";
                case "normal": return "Обычный урон";
                case "resistant": return "Сопротивление";
                case "veryresistant": return "Высокое сопротивление";
                case "immune": return "Иммунитет";
                case "ignore": return "Игнорирует";
                default: return string.IsNullOrEmpty(value) ? "Неизвестно" : value;
            }
        }

        /// <summary>
        /// Keeps catalog entries whose display name or prefab name contains the trimmed filter,
        /// ignoring case. An empty filter keeps everything. For example, " troll " becomes "troll"
        /// and matches a prefab named "Troll". The catalog's sorted order is preserved.
        /// </summary>
        private void RebuildSpawnSearchResults()
        {
            _spawnSearchResults.Clear();
            string filter = (_spawnSearch ?? "").Trim();
            foreach (SpawnCreatureEntry entry in _spawnCatalog)
            {
                if (string.IsNullOrEmpty(filter) ||
                    entry.DisplayName.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0 ||
                    entry.PrefabName.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    _spawnSearchResults.Add(entry);
                }
            }

            // A selection hidden by the filter is cleared. This turns off the spawn button in
            // DrawSpawnControls.
            if (_selectedSpawnCreature != null && !_spawnSearchResults.Contains(_selectedSpawnCreature))
            {
                _selectedSpawnCreature = null;
            }
        }


        /// <summary>
        /// Draws eleven star buttons, 0 to 5 on the first row and 6 to 10 on the second, followed
        /// by the count editor and the spawn button. The level shown is the star count plus one.
        /// </summary>
        private void DrawSpawnControls()
        {
            GUILayout.Space(15);
            GUILayout.Label(MenuLanguage.Text("=== Настройки призыва ==="));

            GUILayout.Label(MenuLanguage.Text("Количество звёзд:"));
            GUILayout.BeginHorizontal();

            for (int stars = 0; stars <= 5; stars++)
                DrawSpawnStarButton(stars);

            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();

            for (int stars = 6; stars <= 10; stars++)
                DrawSpawnStarButton(stars);

            GUILayout.EndHorizontal();
            GUILayout.Label(MenuLanguage.Text("Уровень существа: " + (_spawnStars + 1)));
            GUILayout.Space(10);

            GUILayout.BeginHorizontal();
            GUILayout.Label(MenuLanguage.Text("Количество:"), GUILayout.Width(100));

            if (GUILayout.Button("-", GUILayout.Width(32)))
            {
                // Text that does not parse counts as 1 before the step. So "abc" with "-" gives 1,
                // because 0 is clamped up to 1, and "abc" with "+" gives 2.
                int current = 1;
                if (!int.TryParse(_spawnCountText, out current))
                    current = 1;

                _spawnCountText = Mathf.Clamp(current - 1, 1, MaxCreaturesPerSpawn).ToString();
            }

            // Any text can be typed here. It is checked only when SpawnSelectedCreature runs.
            _spawnCountText = GUILayout.TextField(_spawnCountText, GUILayout.Width(55));

            if (GUILayout.Button("+", GUILayout.Width(32)))
            {
                int current = 1;
                if (!int.TryParse(_spawnCountText, out current))
                    current = 1;

                _spawnCountText = Mathf.Clamp(current + 1, 1, MaxCreaturesPerSpawn).ToString();
            }

            GUILayout.Label(MenuLanguage.Text("Максимум: " + 20));

            GUILayout.EndHorizontal();

            GUILayout.Space(12);


            bool previousEnabled = GUI.enabled;
            // Also honours a GUI.enabled that the caller has already turned off. The old value is
            // restored afterwards so that later controls are not greyed out.
            GUI.enabled = previousEnabled && _selectedSpawnCreature != null;
            if (GUILayout.Button(MenuLanguage.Text("ПРИЗВАТЬ СУЩЕСТВО"), GUILayout.Height(44)))
            {
                SpawnSelectedCreature();
            }
            GUI.enabled = previousEnabled;
        }

        /// <summary>
        /// Checks for the local player, a selection, a count from 1 to MaxCreaturesPerSpawn and a
        /// scene. Each failed check sets a status message and returns. It then creates count
        /// instances scattered around a point 4 units in front of the player, sets each one's
        /// level, and reports how many were created.
        /// </summary>
        private void SpawnSelectedCreature()
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                _spawnStatus = "Сначала загрузи персонажа в мир.";
                return;
            }

            if (_selectedSpawnCreature == null)
            {
                _spawnStatus = "Сначала выбери существо.";
                return;
            }

            int count;
            if (!int.TryParse(_spawnCountText.Trim(), out count) || count < 1 || count > MaxCreaturesPerSpawn)
            {
                _spawnStatus = "Количество должно быть от 1 до " + 20 + ".";
                return;
            }

            ZNetScene scene = ZNetScene.instance;
            if (scene == null)
            {
                _spawnStatus = "Игровая сцена недоступна.";
                return;
            }

            // The prefab is looked up again by name rather than taken from the entry's stored
            // reference.
            GameObject prefab = scene.GetPrefab(_selectedSpawnCreature.PrefabName);
            if (prefab == null)
            {
                _spawnStatus = "Не удалось найти префаб существа.";
                return;
            }

            // Level is stars plus one. For example, 0 stars gives level 1 and 3 stars give level
            // 4.
            int requestedLevel = _spawnStars + 1;
            int spawned = 0;
            bool levelWasAdjusted = false;
            Vector3 forward = player.transform.forward;
            Vector3 center = player.transform.position + forward * 4.0f;

            try
            {
                for (int i = 0; i < count; i++)
                {
                    // Each instance lands at a random point within 2 units of the centre. For
                    // example, an offset of (1.2,-0.5) moves x by 1.2 and z by -0.5.
                    Vector2 offset = UnityEngine.Random.insideUnitCircle * 2.0f;
                    float x = center.x + offset.x;
                    float z = center.z + offset.y;
                    float height;
                    // When a ground height is found, the creature is placed 0.5 above it.
                    // Otherwise it is placed 1 unit above the player's own height.
                    if (TryGetGroundHeight(x, z, out height)) height += 0.5f;
                    else height = player.transform.position.y + 1.0f;
                    Vector3 position = new Vector3(x, height, z);

                    // The centre lies ahead of the player, so a rotation facing -forward turns
                    // each creature back toward the player.
                    GameObject spawnedObject = UnityEngine.Object.Instantiate(
                        prefab,
                        position,
                        Quaternion.LookRotation(-forward, Vector3.up)
                    );

                    if (spawnedObject == null) continue;

                    Character character = spawnedObject.GetComponent<Character>();
                    if (character == null)
                        character = spawnedObject.GetComponentInChildren<Character>();

                    if (character == null)
                    {
                        // An instance with no Character is destroyed and not counted, so spawned
                        // can end up lower than count.
                        UnityEngine.Object.Destroy(spawnedObject);
                        Logger.LogWarning("[Spawn] У созданного объекта отсутствует Character: " + prefab.name);
                        continue;
                    }

                    character.SetLevel(requestedLevel);

                    // When GetLevel exists and returns a level other than the one requested, a
                    // warning line is added to the status.
                    MethodInfo getLevel = AccessTools.Method(character.GetType(), "GetLevel", Type.EmptyTypes);
                    if (getLevel != null)
                    {
                        object value = getLevel.Invoke(character, null);
                        if (value is int resultingLevel && resultingLevel != requestedLevel)
                            levelWasAdjusted = true;
                    }

                    spawned++;
                }

                // Reached only when every instance was destroyed or returned null.
                if (spawned == 0)
                {
                    _spawnStatus = "Не удалось призвать существ.";
                    return;
                }

                _spawnStatus =
                    "Призвано: " + _selectedSpawnCreature.DisplayName +
                    " ×" + spawned + " | Звёзд: " + _spawnStars;

                if (levelWasAdjusted)
                    _spawnStatus += "\nВнимание: игра ограничила уровень некоторых существ.";

                Logger.LogInfo(
                    "[Spawn] Существо: " + _selectedSpawnCreature.PrefabName +
                    "; количество: " + spawned +
                    "; уровень: " + requestedLevel
                );
            }
            catch (Exception exception)
            {
                _spawnStatus = "Ошибка призыва: " + exception.Message;
                Logger.LogError("[Spawn] Ошибка: " + exception);
            }
        }

        /// <summary>
        /// Draws one star button with a green tint when it is selected and a grey tint otherwise.
        /// The previous background colour is restored afterwards so that later buttons are not
        /// tinted.
        /// </summary>
        private void DrawSpawnStarButton(int stars)
        {
            bool selected = _spawnStars == stars;

            Color previousColor = GUI.backgroundColor;
            GUI.backgroundColor = selected
                ? new Color(0.30f, 0.48f, 0.34f)
                : new Color(0.28f, 0.29f, 0.31f);

            string label = MenuLanguage.Text(stars == 0 ? "0" : stars + " ★");

            if (GUILayout.Button(label, GUILayout.Height(32)))
            {
                _spawnStars = stars;
                Logger.LogInfo("[Spawn] Выбрано звёзд: " + stars);
            }

            GUI.backgroundColor = previousColor;
        }

        /// <summary>
        /// Moves the root and every descendant, inactive ones included, onto the preview layer. The
        /// preview camera's culling mask holds only that layer, so it draws these objects. A
        /// negative layer leaves everything unchanged.
        /// </summary>
        private void SetSpawnPreviewLayer(GameObject root)
        {
            if (root == null) return;

            int previewLayer = GetSpawnPreviewLayer();
            if (previewLayer < 0) return;

            Transform[] transforms = root.GetComponentsInChildren<Transform>(true);
            foreach (Transform transformItem in transforms)
            {
                if (transformItem != null)
                    transformItem.gameObject.layer = previewLayer;
            }

            Logger.LogInfo("[Spawn Preview] Модель переведена на слой: " + previewLayer);
        }

        private void RestrictSpawnPreviewLights()
        {
            if (_spawnPreviewObject == null) return;

            int previewLayer = GetSpawnPreviewLayer();
            if (previewLayer < 0) return;

            // A single-bit mask. For example, layer 8 gives 256.
            int previewMask = 1 << previewLayer;
            // Lights carried by the model are limited to the preview layer and lose their shadows.
            Light[] lights = _spawnPreviewObject.GetComponentsInChildren<Light>(true);
            foreach (Light lightItem in lights)
            {
                if (lightItem == null) continue;
                lightItem.cullingMask = previewMask;
                // Directional lights affect every visible layer, including the 3D world
                if (lightItem.type == LightType.Directional) lightItem.enabled = false;
                lightItem.shadows = LightShadows.None;
            }
            Logger.LogInfo("[Spawn Preview] Ограничено источников света: " + lights.Length);
        }

        /// <summary>
        /// Gives every renderer in the preview its own copy of each non-null shared material.
        /// Changes to the preview then reach only the copies and not the shared materials. A null
        /// slot stays null in the new array. _spawnPreviewMaterials collects every copy made here.
        /// </summary>
        private void IsolateSpawnPreviewMaterials()
        {
            if (_spawnPreviewObject == null) return;

            Renderer[] renderers = _spawnPreviewObject.GetComponentsInChildren<Renderer>(true);
            int replaced = 0;
            foreach (Renderer renderer in renderers)
            {
                if (renderer == null) continue;
                Material[] materials = renderer.sharedMaterials;
                Material[] clones = new Material[materials.Length];
                for (int materialIndex = 0; materialIndex < materials.Length; materialIndex++)
                {
                    Material source = materials[materialIndex];
                    if (source == null) continue;
                    Material clone = new Material(source);
                    clone.name = source.name + "_SpawnPreview";
                    clones[materialIndex] = clone;
                    _spawnPreviewMaterials.Add(clone);
                    replaced++;
                }
                renderer.sharedMaterials = clones;
            }
            Logger.LogInfo("[Spawn Preview] Изолировано материалов: " + replaced);
        }

        /// <summary>
        /// Creates a square 640×640 target with a 24-bit depth buffer and a camera that renders
        /// only the preview layer into it. The camera is parented to _spawnPreviewRoot, which must
        /// already exist. A negative layer means nothing is created.
        /// </summary>
        private void CreateSpawnPreviewCamera()
        {
            int previewLayer = GetSpawnPreviewLayer();
            if (previewLayer < 0) return;

            _spawnPreviewTexture = new RenderTexture(640, 640, 24, RenderTextureFormat.ARGB32);
            _spawnPreviewTexture.name = "ValheimCheatMenu_SpawnPreviewTexture";
            _spawnPreviewTexture.filterMode = FilterMode.Bilinear;
            // One sample per pixel, which matches allowMSAA being off below.
            _spawnPreviewTexture.antiAliasing = 1;
            _spawnPreviewTexture.Create();

            GameObject cameraObject = new GameObject("SpawnPreviewCamera");
            cameraObject.transform.SetParent(_spawnPreviewRoot.transform, false);
            cameraObject.layer = previewLayer;

            _spawnPreviewCamera = cameraObject.AddComponent<Camera>();
            // Render before IMGUI/canvas so the dark menu surface never paints over the model
            _spawnPreviewCamera.depth = -100;
            _spawnPreviewCamera.renderingPath = RenderingPath.Forward;
            _spawnPreviewCamera.allowHDR = false;
            _spawnPreviewCamera.allowMSAA = false;
            _spawnPreviewCamera.useOcclusionCulling = false;
            _spawnPreviewCamera.targetTexture = _spawnPreviewTexture;
            _spawnPreviewCamera.enabled = true;
            _spawnPreviewCamera.cullingMask = 1 << previewLayer;
            _spawnPreviewCamera.clearFlags = CameraClearFlags.SolidColor;
            _spawnPreviewCamera.backgroundColor = new Color(0.10f, 0.095f, 0.085f, 1.0f);
            _spawnPreviewCamera.fieldOfView = 30f;
            _spawnPreviewCamera.nearClipPlane = 0.05f;
            _spawnPreviewCamera.farClipPlane = 500.0f;
            // Matches the square texture, so the picture is not stretched.
            _spawnPreviewCamera.aspect = 1.0f;

            CreateSpawnPreviewLight("SpawnPreview_KeyLight", new Color(1.0f, 0.88f, 0.72f), 1.25f, new Vector3(35.0f, -35.0f, 0.0f));
        }

        /// <summary>
        /// Adds one point light on the preview layer under _spawnPreviewRoot. The light is kept in
        /// _spawnPreviewKeyLight so that UpdateSpawnPreviewCameraPosition can move it and rescale
        /// its range. Another call replaces that reference.
        /// </summary>
        private void CreateSpawnPreviewLight(string objectName, Color color, float intensity, Vector3 rotation)
        {
            int previewLayer = GetSpawnPreviewLayer();
            if (previewLayer < 0) return;

            GameObject lightObject = new GameObject(objectName);
            lightObject.transform.SetParent(_spawnPreviewRoot.transform, false);
            lightObject.layer = previewLayer;

            Light lightComponent = lightObject.AddComponent<Light>();
            _spawnPreviewKeyLight = lightComponent;
            lightComponent.type = LightType.Point;
            // Short attenuation keeps nearby bosses well lit without overexposing medium-sized models.
            lightComponent.range = 10.0f;
            // Forces per-pixel lighting for this light.
            lightComponent.renderMode = LightRenderMode.ForcePixel;
            lightComponent.color = color;
            lightComponent.intensity = intensity;
            lightComponent.shadows = LightShadows.None;
            lightComponent.cullingMask = 1 << previewLayer;
            lightObject.transform.rotation = Quaternion.Euler(rotation);
        }

        /// <summary>
        /// Frames the camera from the combined bounds of enabled, non-particle renderers. If there
        /// are none, it uses a 1×2×1 box centred one unit above the object. The camera distance is
        /// the largest half-extent, at least 0.5, divided by tan(fov/2) and multiplied by 1.35,
        /// with 1 as the minimum. For example, a field of view of 30 and an extent of 1 give
        /// 1/0.268×1.35, about 5.04.
        /// </summary>
        private void CalculateSpawnPreviewBounds()
        {
            if (_spawnPreviewObject == null || _spawnPreviewCamera == null) return;

            Renderer[] renderers = _spawnPreviewObject.GetComponentsInChildren<Renderer>(true);
            bool boundsInitialized = false;
            // A placeholder only. The first renderer's bounds or the fallback box always replace
            // it.
            Bounds combinedBounds = new Bounds(_spawnPreviewObject.transform.position, Vector3.one);

            foreach (Renderer rendererItem in renderers)
            {
                if (rendererItem == null || !rendererItem.enabled) continue;
                // Exclude large particle haze/effect systems when framing the creature model
                if (rendererItem is ParticleSystemRenderer) continue;

                if (!boundsInitialized)
                {
                    combinedBounds = rendererItem.bounds;
                    boundsInitialized = true;
                }
                else
                {
                    combinedBounds.Encapsulate(rendererItem.bounds);
                }
            }

            if (!boundsInitialized)
            {
                combinedBounds = new Bounds(_spawnPreviewObject.transform.position + Vector3.up, new Vector3(1.0f, 2.0f, 1.0f));
            }

            _spawnPreviewCenter = combinedBounds.center;
            float maximumDimension = Mathf.Max(combinedBounds.extents.x, combinedBounds.extents.y, combinedBounds.extents.z);
            maximumDimension = Mathf.Max(maximumDimension, 0.5f);

            float verticalRadians = _spawnPreviewCamera.fieldOfView * 0.5f * Mathf.Deg2Rad;
            _spawnPreviewBaseDistance = maximumDimension / Mathf.Tan(verticalRadians) * 1.35f;
            _spawnPreviewBaseDistance = Mathf.Max(1.0f, _spawnPreviewBaseDistance);

            // The framing key is the boss base prefab plus ".custom-boss" on tab 24 when _bossBase
            // is set. Otherwise it is the selected creature's prefab name.
            string selectedStablePrefabName =
                _activeTab == 24 && _bossBase != null ? _bossBase.PrefabName + ".custom-boss" :
                _selectedSpawnCreature != null ? _selectedSpawnCreature.PrefabName : "";
            if (!string.IsNullOrEmpty(selectedStablePrefabName))
            {
                // When the same key was framed before, its stored distance is reused, so
                // rebuilding the same model keeps the same framing.
                if (_spawnPreviewFramedPrefabName == selectedStablePrefabName && _spawnPreviewFramedDistance > 0f)
                {
                    _spawnPreviewBaseDistance = _spawnPreviewFramedDistance;
                }
                else
                {
                    _spawnPreviewFramedPrefabName = selectedStablePrefabName;
                    _spawnPreviewFramedDistance = _spawnPreviewBaseDistance;
                }
            }

            // Resets any zoom to the base distance.
            _spawnPreviewDistance = _spawnPreviewBaseDistance;
            UpdateSpawnPreviewCameraPosition();
        }

        /// <summary>
        /// Places the camera behind the centre along world -z at distance d, shifted 0.12d right
        /// and 0.08d up, and aims it at the centre. For example, d=5 gives an offset of
        /// (0.6,0.4,-5). The key light then goes 0.35d left of and 0.5d above the camera.
        /// </summary>
        private void UpdateSpawnPreviewCameraPosition()
        {
            if (_spawnPreviewCamera == null) return;

            float distance = _spawnPreviewDistance;
            Vector3 cameraPosition = _spawnPreviewCenter + new Vector3(
                distance * 0.12f,
                distance * 0.08f,
                -distance
            );

            _spawnPreviewCamera.transform.position = cameraPosition;
            _spawnPreviewCamera.transform.LookAt(_spawnPreviewCenter);

            if (_spawnPreviewKeyLight != null)
            {
                _spawnPreviewKeyLight.transform.position = cameraPosition + new Vector3(-distance * 0.35f, distance * 0.50f, 0.0f);
                // Distance-scaled range guarantees full surface coverage on both normal creatures and large bosses
                _spawnPreviewKeyLight.range = Mathf.Clamp(distance * 4.0f, 10.0f, 2000.0f);
            }
        }

        /// <summary>
        /// Draws the preview panel and handles its input. Nothing responds while GUI.enabled is
        /// off. Each handled event is consumed so that other controls do not react to it as well. A
        /// missing object, camera or texture shows a placeholder label instead.
        /// </summary>
        private void DrawSpawnPreview(Rect rect)
        {
            GUI.Box(rect, GUIContent.none);

            if (_spawnPreviewObject == null || _spawnPreviewCamera == null || _spawnPreviewTexture == null)
            {
                GUI.Label(new Rect(rect.x + 10.0f, rect.y + 10.0f, rect.width - 20.0f, 50.0f), MenuLanguage.Text("Модель пока недоступна."));
                return;
            }

            Event currentEvent = Event.current;

            if (GUI.enabled && currentEvent.type == EventType.MouseDown && currentEvent.button == 0 && rect.Contains(currentEvent.mousePosition))
            {
                // A drag can start only inside the rect. It then continues even when the pointer
                // leaves the rect, until a left-button MouseUp anywhere.
                _spawnPreviewDragging = true;
                currentEvent.Use();
            }

            if (GUI.enabled && currentEvent.type == EventType.MouseDrag && _spawnPreviewDragging)
            {
                // Horizontal mouse movement controls rotation around the vertical axis
                _spawnPreviewYaw += currentEvent.delta.x * 0.8f;
                // Vertical mouse movement controls slight tilt only, clamped so the model does not flip
                _spawnPreviewPitch = Mathf.Clamp(_spawnPreviewPitch - currentEvent.delta.y * 0.4f, -20.0f, 20.0f);

                // The model rotates and the camera stays fixed.
                _spawnPreviewObject.transform.localRotation = Quaternion.Euler(_spawnPreviewPitch, _spawnPreviewYaw, 0.0f);
                currentEvent.Use();
            }

            if (GUI.enabled && currentEvent.type == EventType.MouseUp && currentEvent.button == 0)
            {
                _spawnPreviewDragging = false;
            }

            // Zoom uses the scroll wheel, independent of rotation
            if (GUI.enabled && currentEvent.type == EventType.ScrollWheel && rect.Contains(currentEvent.mousePosition))
            {
                // Each scroll step moves the distance by 8% of the base per unit of delta. The
                // result stays between 0.55 and 2.5 times the base. For example, with a base of 5,
                // a delta of 3 adds 1.2, and the distance stays between 2.75 and 12.5.
                _spawnPreviewDistance = Mathf.Clamp(
                    _spawnPreviewDistance + currentEvent.delta.y * _spawnPreviewBaseDistance * 0.08f,
                    _spawnPreviewBaseDistance * 0.55f,
                    _spawnPreviewBaseDistance * 2.5f
                );
                UpdateSpawnPreviewCameraPosition();
                currentEvent.Use();
            }

            // Drawing happens only on Repaint, inset 2 pixels inside the box, scaled to fit and
            // without alpha blending.
            if (currentEvent.type == EventType.Repaint)
            {
                GUI.DrawTexture(
                    new Rect(rect.x + 2.0f, rect.y + 2.0f, rect.width - 4.0f, rect.height - 4.0f),
                    _spawnPreviewTexture,
                    ScaleMode.ScaleToFit,
                    false
                );

                GUI.Label(
                    new Rect(rect.x + 10.0f, rect.yMax - 32.0f, rect.width - 20.0f, 28.0f),
                    MenuLanguage.Text("ЛКМ — вращение | Колесо — масштаб"),
                    _pageSmall ?? GUI.skin.label
                );
            }
        }
    }
}
