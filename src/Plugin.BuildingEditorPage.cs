/*
 * Draws the three-panel building editor page of the plugin menu and manages the in-world preview
 * of planned edits before they are applied. The left panel groups the selected pieces by prefab
 * name. The middle panel switches between move/rotate, type replacement and deletion, and edits
 * the settings for that mode. The right panel either lists replacement prefabs or shows
 * instructions. Changing any part of the draft goes through EditDraftChanged, which throws away an
 * existing preview, so a shown preview matches the current settings. BuildEditGhosts turns the
 * planned changes into translucent mesh copies plus world bounds, and the fuel helpers locate a
 * refillable device on a piece, cache its SetFuel method per type and read its stored fuel.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace ValheimCheatMenu
{
    // Main BepInEx plugin.
    public partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Splits the area into three panels: the left takes 25% of the width, the editor 38%, and
        /// the preview panel gets whatever is left after two 12-unit gaps. For example, a width of
        /// 1000 gives left 0–250, editor 262–642 and preview 654–1000.
        /// </summary>
        private void DrawBuildingEditor(Rect area)
        {
            EnsureWorkshopTheme();
            float gap = 12f;
            float left = area.width * 0.25f;
            float middle = area.width * 0.38f;
            Rect selected = new Rect(0f, 0f, left, area.height);
            Rect editor = new Rect(left + gap, 0f, middle, area.height);
            Rect preview = new Rect(editor.xMax + gap, 0f, area.width - editor.xMax - gap, area.height);
            WorkshopPanel(selected, "ВЫДЕЛЕННАЯ ГРУППА", 0);
            WorkshopPanel(editor, "РЕДАКТИРОВАНИЕ", 1);
            WorkshopPanel(preview, _editMode == 1 ? "НОВАЯ ДЕТАЛЬ" : "ПРЕДПРОСМОТР", 2);

            // Null entries are dropped because Unity objects that have been destroyed compare
            // equal to null. Groups are keyed by prefab name, or by the object name when no prefab
            // is found, and sorted so rows keep their order from frame to frame.
            List<Piece> selectedPieces = _buildingSelected.Where(p => p != null).ToList();
            var groups = selectedPieces.GroupBy(p => BuildingPrefab(p)?.name ?? p.gameObject.name).OrderBy(g => g.Key).ToList();
            // The original GUI.enabled is saved so controls can be switched off while a building
            // job is running, then restored once the panels are drawn.
            bool enabled = GUI.enabled;
            GUI.enabled = enabled && _buildingJob == null;

            if (WorldButton(new Rect(14f, 74f, selected.width - 28f, 40f), "ИЗМЕНИТЬ ВЫДЕЛЕНИЕ", false))
            {
                EnsureShellPages();
                // Opens the shell page whose LegacyTab is 18. If no page matches, the click does
                // nothing.
                int selectPage = _shellPages.FindIndex(p => p.LegacyTab == 18);
                if (selectPage >= 0) SelectShellPage(selectPage);
            }
            Rect statusRect = new Rect(14f, 123f, selected.width - 28f, 58f);
            // In delete mode the count comes from the delete preview, which exists only after a
            // check. The other modes count the selected pieces that pass StaticBuilding.
            string targetText = _editMode == 2
                ? "Для удаления: " + ((_deletePreview != null) ? _deletePreview.Records.Count.ToString() : "нажми «Проверить»")
                : "Для редактирования: " + selectedPieces.Count(p => StaticBuilding(p.gameObject, false));
            BuildingText(statusRect, "Выделено: " + selectedPieces.Count + "\n" + targetText);

            Rect listRect = new Rect(12f, 190f, selected.width - 24f, Math.Max(20f, selected.height - 206f));
            // The content height is the larger of the view height and 100 per group, so a
            // scrollbar appears only when the rows overflow.
            _editSelectedScroll = GUI.BeginScrollView(listRect, _editSelectedScroll, new Rect(0f, 0f, listRect.width - 20f, Mathf.Max(listRect.height, groups.Count * 100f)));
            for (int i = 0; i < groups.Count; i++)
            {
                IGrouping<string, Piece> g = groups[i];
                Piece first = g.First();
                Rect row = new Rect(0f, i * 100f, listRect.width - 22f, 90f);
                // The button has an empty label and serves as the row background. Clicking the
                // group that is already chosen changes nothing, so the draft and any preview are
                // cleared only on a real change of source type.
                if (WorldButton(row, "", _editSource == g.Key) && _editSource != g.Key) { _editSource = g.Key; EditDraftChanged(); }
                if (first.m_icon != null) DrawItemIcon(new ItemSearchEntry { Icon = first.m_icon }, new Rect(8f, row.y + 12f, 44f, 44f));
                BuildingText(new Rect(58f, row.y + 6f, row.width - 66f, 44f), BuildingName(first) + " × " + g.Count());
                Rect internalRect = new Rect(8f, row.y + 55f, row.width - 16f, 28f);
                GUI.Label(internalRect, MenuLanguage.Text(g.Key), ShellText(new GUIStyle(_playerLabelStyle) { fontSize = 14 }, g.Key, internalRect, true));
            }
            GUI.EndScrollView();

            Rect settingsRect = new Rect(editor.x + 16f, 74f, editor.width - 32f, editor.height - 90f);
            _editSettingsScroll = GUI.BeginScrollView(settingsRect, _editSettingsScroll, new Rect(0f, 0f, settingsRect.width - 20f, Mathf.Max(settingsRect.height, 1150f)));
            float w = settingsRect.width - 22f, y = 0f;
            // Modes are 0 move/rotate, 1 replace type and 2 delete. Each switch goes through
            // EditDraftChanged so a preview built for another mode is discarded.
            if (WorldButton(new Rect(0f, y, w * 0.49f, 44f), "СДВИГ / ПОВОРОТ", _editMode == 0) && _editMode != 0) { _editMode = 0; EditDraftChanged(); }
            if (WorldButton(new Rect(w * 0.51f, y, w * 0.49f, 44f), "ЗАМЕНА ТИПА", _editMode == 1) && _editMode != 1) { _editMode = 1; EditDraftChanged(); }
            y += 58f;
            if (WorldButton(new Rect(0f, y, w, 42f), "УДАЛЕНИЕ ГРУППЫ", _editMode == 2) && _editMode != 2) { _editMode = 2; EditDraftChanged(); }
            y += 54f;
            if (_editMode == 0)
            {
                // Large position steps intentionally allow only nearby movement, not teleporting a
                // fortress across the map with one click.
                BuildingText(new Rect(0f, y, w, 30f), "Шаг смещения, м"); y += 36f;
                float[] moves = { 0.1f, 0.5f, 1f, 2f, 5f };
                // Step buttons are highlighted with Mathf.Approximately because the chosen step is
                // a float.
                for (int i = 0; i < moves.Length; i++) if (WorldButton(new Rect(i * w / 5f, y, w / 5f - 4f, 36f), moves[i].ToString("0.#"), Mathf.Approximately(_editMoveStep, moves[i]))) _editMoveStep = moves[i];
                y += 50f;
                // Each offset axis is clamped to ±50 m and the yaw below to ±180°.
                DrawEditNumber("X — восток / запад, м", ref _editX, _editMoveStep, -50f, 50f, w, ref y);
                DrawEditNumber("Y — вверх / вниз, м", ref _editY, _editMoveStep, -50f, 50f, w, ref y);
                DrawEditNumber("Z — север / юг, м", ref _editZ, _editMoveStep, -50f, 50f, w, ref y);
                BuildingText(new Rect(0f, y, w, 30f), "Шаг поворота вокруг центра группы"); y += 36f;
                float[] rotations = { 1f, 5f, 15f, 22.5f, 45f, 90f };
                for (int i = 0; i < rotations.Length; i++) if (WorldButton(new Rect(i * w / 6f, y, w / 6f - 4f, 36f), rotations[i].ToString("0.#") + "°", Mathf.Approximately(_editRotateStep, rotations[i]))) _editRotateStep = rotations[i];
                y += 50f;
                DrawEditNumber("Поворот группы, °", ref _editYaw, _editRotateStep, -180f, 180f, w, ref y);
            }
            else if (_editMode == 1)
            {
                string fromText = _editSource == null ? "Выбери исходный тип слева" : _editSource;
                string toText = _editTarget == null ? "Выбери новую деталь справа" : ResolveItemDisplayName(_editTarget.GetComponent<Piece>().m_name) + "\n" + _editTarget.name;
                WaveSectionHeading(new Rect(0f, y, w, 36f), "БЫЛО"); y += 44f;
                BuildingText(new Rect(0f, y, w, 70f), fromText); y += 82f;
                WaveSectionHeading(new Rect(0f, y, w, 36f), "СТАНЕТ"); y += 44f;
                BuildingText(new Rect(0f, y, w, 90f), toText); y += 102f;
                BuildingText(new Rect(0f, y, w, 130f), "Заменяется выбранный тип среди выделенных деталей. Положение и поворот сохраняются, прочность переносится в процентах. Другие типы в группе остаются на месте."); y += 142f;
            }
            else
            {
                WaveSectionHeading(new Rect(0f, y, w, 36f), "УДАЛЕНИЕ ВЫДЕЛЕННЫХ ДЕТАЛЕЙ");
                y += 44f;
                BuildingText(new Rect(0f, y, w, 190f), "Удаляются доступные строительные детали и двери, поставленные игроком. Сундуки, устройства с содержимым и сетевыми связями пропускаются.\n\nПредпросмотр красным покажет точный состав. Ресурсы при удалении не выпадают. Ctrl+Z восстановит детали.");
                y += 202f;
            }
            // The same button creates the move/replace preview or the delete check. Only the label
            // depends on the mode.
            if (WorldButton(new Rect(0f, y, w, 46f), _editMode == 2 ? "ПРОВЕРИТЬ УДАЛЕНИЕ" : "СОЗДАТЬ ПРЕДПРОСМОТР", false)) CreateEditPreview();
            y += 54f;
            // Show, apply and cancel need an existing preview and no running job. GUI.enabled is
            // set from the saved value so the outer disabled state still applies.
            GUI.enabled = enabled && _buildingJob == null && _editPreview != null;
            // Hiding the menu is what lets the ghosts and the banner from DrawBuildingEditPreview
            // appear.
            if (WorldButton(new Rect(0f, y, w, 44f), "ПОКАЗАТЬ В ИГРЕ", false)) SetMenuVisible(false);
            y += 52f;
            if (WorldButton(new Rect(0f, y, w, 48f), _deletePreview == null ? "ПРИМЕНИТЬ ИЗМЕНЕНИЯ" : "УДАЛИТЬ " + _deletePreview.Records.Count + " ДЕТАЛЕЙ", true)) ApplyBuildingEdits();
            y += 56f;
            if (WorldButton(new Rect(0f, y, w, 40f), "ОТМЕНИТЬ ПРЕДПРОСМОТР", false))
            {
                CancelEditPreview(); _editStatus = "Предпросмотр отменён. Мир не изменён.";
            }
            y += 50f;
            // Undo is available only while the building history has entries.
            GUI.enabled = enabled && _buildingJob == null && _buildingHistory.Count > 0;
            if (WorldButton(new Rect(0f, y, w, 44f), "ОТМЕНИТЬ ДЕЙСТВИЕ · CTRL+Z", false)) UndoBuildingAction();
            y += 56f;
            GUI.enabled = enabled;
            BuildingText(new Rect(0f, y, w, 150f), _editStatus);
            y += 160f;
            BuildingText(new Rect(0f, y, w, 130f), "Работает со статическими деталями без содержимого и сетевых связей. Расхода или возврата ресурсов нет. Устойчивость остаётся игровой — при потере опор детали могут разрушиться.");
            GUI.EndScrollView();

            if (_editMode == 1)
            {
                Rect searchBox = new Rect(preview.x + 14f, 74f, preview.width - 28f, 36f);
                _editTargetSearch = GUI.TextField(searchBox, _editTargetSearch, _playerInputStyle);
                if (string.IsNullOrEmpty(_editTargetSearch)) BuildingText(searchBox, "Поиск новой детали…");
                // Matches the search text against both the localized display name and the internal
                // prefab name.
                List<GameObject> targets = _editPrefabs.Where(p => p != null && StorageTextMatch(ResolveItemDisplayName(p.GetComponent<Piece>().m_name), p.name, _editTargetSearch)).ToList();
                // The loading suffix is shown while _editPrefabNames is still set.
                BuildingText(new Rect(preview.x + 14f, 116f, preview.width - 28f, 30f), "Деталей: " + targets.Count + (_editPrefabNames != null ? " · загрузка…" : ""));
                Rect targetList = new Rect(preview.x + 12f, 154f, preview.width - 24f, Math.Max(20f, preview.height - 170f));
                _editCatalogScroll = GUI.BeginScrollView(targetList, _editCatalogScroll, new Rect(0f, 0f, targetList.width - 20f, Mathf.Max(targetList.height, targets.Count * 86f)));
                GUI.enabled = enabled && _buildingJob == null;
                // Only rows near the visible window are drawn, at 86 units per row. For scroll 430
                // and height 500 the loop starts at row 5 and runs while i*86 < 1016, so rows 5 to
                // 11 are drawn.
                for (int i = Mathf.Max(0, (int)(_editCatalogScroll.y / 86f)); i < targets.Count && i * 86 < _editCatalogScroll.y + targetList.height + 86f; i++)
                {
                    GameObject prefab = targets[i];
                    Piece def = prefab.GetComponent<Piece>();
                    float entryWidth = targetList.width - 22f;
                    // A click on the prefab that is already chosen is ignored, so the preview
                    // survives repeated clicks.
                    if (WorldButton(new Rect(0f, i * 86f, entryWidth, 78f), "", _editTarget == prefab) && _editTarget != prefab)
                    { _editTarget = prefab; EditDraftChanged(); }
                    if (def.m_icon != null) DrawItemIcon(new ItemSearchEntry { Icon = def.m_icon }, new Rect(10f, i * 86f + 12f, 48f, 48f));
                    BuildingText(new Rect(66f, i * 86f + 4f, entryWidth - 76f, 38f), ResolveItemDisplayName(def.m_name));
                    Rect internalRect = new Rect(66f, i * 86f + 40f, entryWidth - 76f, 28f);
                    GUI.Label(internalRect, MenuLanguage.Text(prefab.name), ShellText(new GUIStyle(_playerLabelStyle) { fontSize = 14 }, prefab.name, internalRect, true));
                }
                GUI.enabled = enabled;
                GUI.EndScrollView();
            }
            else
            {
                BuildingText(new Rect(preview.x + 24f, 84f, preview.width - 48f, 300f), _editMode == 2 ? "1. Выдели группу.\n2. Нажми «Проверить удаление».\n3. Посмотри красную подсветку в игре.\n4. Вернись и нажми «Удалить».\n\nCtrl+Z восстановит удалённые детали с их прочностью и состоянием дверей." : "1. Выдели группу.\n2. Задай сдвиг и угол.\n3. Создай предпросмотр и посмотри его в игре.\n4. Вернись в меню и нажми «Применить».\n\nГолубой — новое положение. Золотой — выделенные исходные детали.");
                BuildingText(new Rect(preview.x + 24f, 404f, preview.width - 48f, 170f), "Ctrl+Z отменяет последнее действие. Изменённые или разрушенные после применения детали пропускаются.\n\nНа сервере живое обновление статических деталей у других игроков требует этот мод; обычный клиент увидит его после перезагрузки зоны.");
            }
        }

        /// <summary>
        /// Clears every preview kind together (base restore, delete, edit and blueprint id), so one
        /// cancel removes whichever preview is active.
        /// </summary>
        private void CancelEditPreview()
        {
            _baseRestorePreview = null;
            _deletePreview = null;
            _editPreview = null;
            _blueprintPreviewId = null;
            _editGhostBounds.Clear();
            if (_editGhostRoot != null)
            {
                // Object.Destroy takes effect only at the end of the frame, so the root is
                // deactivated first to hide the ghosts at once.
                _editGhostRoot.SetActive(false);
                Destroy(_editGhostRoot);
                _editGhostRoot = null;
            }
            // The material was created with HideAndDontSave, so Unity does not unload it on its
            // own and it is destroyed here.
            if (_editGhostMaterial != null) { Destroy(_editGhostMaterial); _editGhostMaterial = null; }
        }

        /// <summary>
        /// Acts only when an edit preview exists, replacing the status text so the user knows to
        /// rebuild it.
        /// </summary>
        private void EditDraftChanged()
        {
            if (_editPreview != null)
            {
                CancelEditPreview();
                _editStatus = "Параметры изменены. Создай новый предпросмотр.";
            }
        }

        /// <summary>
        /// Walks from node up to root, excluding root itself, and fails as soon as any object on
        /// the way is inactive through its own activeSelf. If the walk runs off the top of the
        /// hierarchy without meeting root, it returns true.
        /// </summary>
        private bool EditMeshActive(Transform node, Transform root)
        {
            while (node != null && node != root) { if (!node.gameObject.activeSelf) return false; node = node.parent; }
            return true;
        }

        /// <summary>
        /// Requires _editPreview to be set, since it is enumerated directly. The root uses layer 2,
        /// Unity's built-in Ignore Raycast layer, and HideAndDontSave keeps it out of the hierarchy
        /// and scene saves.
        /// </summary>
        private void BuildEditGhosts()
        {
            _editGhostRoot = new GameObject("ValheimCheatMenu_BuildingPreview") { hideFlags = HideFlags.HideAndDontSave, layer = 2 };
            // If neither shader exists, no material is made. Bounds are still collected, but no
            // ghost meshes are created.
            Shader shader = Shader.Find("Hidden/Internal-Colored") ?? Shader.Find("Sprites/Default");
            if (shader != null)
            {
                // Red marks deletion and cyan marks a move or replacement. Queue 3000 is the start
                // of Unity's transparent queue.
                _editGhostMaterial = new Material(shader) { hideFlags = HideFlags.HideAndDontSave, renderQueue = 3000, color = _deletePreview != null ? new Color(1f, 0.12f, 0.05f, 0.65f) : new Color(0.1f, 0.8f, 1f, 0.38f) };
                // Sets alpha blending with culling off and depth writes off, so the back faces and
                // overlapping ghosts stay visible through each other.
                _editGhostMaterial.SetInt("_SrcBlend", (int)BlendMode.SrcAlpha);
                _editGhostMaterial.SetInt("_DstBlend", (int)BlendMode.OneMinusSrcAlpha);
                _editGhostMaterial.SetInt("_Cull", (int)CullMode.Off);
                _editGhostMaterial.SetInt("_ZWrite", 0);
                _editGhostMaterial.SetInt("_ZTest", (int)CompareFunction.LessEqual);
            }
            int count = 0;
            foreach (EditChange c in _editPreview)
            {
                // Replacements and placements take their meshes from the new prefab. Plain moves
                // reuse the piece's current hierarchy.
                Transform source = c.Replacement || c.Placement ? c.After.Prefab.transform : c.Current.transform;
                Matrix4x4 target = Matrix4x4.TRS(c.After.Position, c.After.Rotation, c.After.Scale);
                MeshRenderer[] renderers = source.GetComponentsInChildren<MeshRenderer>(true);
                HashSet<Renderer> inactive = new HashSet<Renderer>();
                foreach (LODGroup group in source.GetComponentsInChildren<LODGroup>(true))
                {
                    LOD[] lods = group.GetLODs();
                    // Renderers of lower LOD levels are marked hidden first, then the LOD0
                    // renderers are taken back out. A renderer shared with LOD0 therefore stays
                    // visible, and only the most detailed level is copied.
                    foreach (LOD lod in lods.Skip(1)) foreach (Renderer renderer in lod.renderers) inactive.Add(renderer);
                    if (lods.Length > 0) foreach (Renderer visible in lods[0].renderers) inactive.Remove(visible);
                }
                bool hasBounds = false;
                Bounds preparedBounds = new Bounds(c.After.Position, Vector3.zero);
                foreach (MeshRenderer renderer in renderers)
                {
                    MeshFilter meshFilter = renderer.GetComponent<MeshFilter>();
                    // Skips disabled or inactive renderers, hidden LOD levels and renderers
                    // without a mesh, so the ghost shows only what the source would display.
                    if (!renderer.enabled || !EditMeshActive(renderer.transform, source) || inactive.Contains(renderer) || meshFilter == null || meshFilter.sharedMesh == null) continue;
                    // Expresses the renderer relative to the source root, then places that under
                    // the target TRS, as if the root stood at the planned position, rotation and
                    // scale.
                    Matrix4x4 relative = source.worldToLocalMatrix * renderer.transform.localToWorldMatrix;
                    Matrix4x4 prepared = target * relative;
                    Bounds b = meshFilter.sharedMesh.bounds;
                    for (int i = 0; i < 8; i++)
                    {
                        // The three low bits of i pick the sign per axis to list all eight corners
                        // of the local mesh bounds. For example, i = 5 (binary 101) gives +x, −y,
                        // +z. The corners are transformed and merged into one world-space box per
                        // change.
                        Vector3 corner = b.center + Vector3.Scale(b.extents, new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f));
                        Vector3 point = prepared.MultiplyPoint3x4(corner);
                        if (!hasBounds) { preparedBounds = new Bounds(point, Vector3.zero); hasBounds = true; }
                        else preparedBounds.Encapsulate(point);
                    }
                    // At most 1500 ghost meshes are created across all changes. Bounds keep being
                    // collected beyond that limit.
                    if (_editGhostMaterial == null || count >= 1500) continue;
                    Transform copied = CopyEditMeshChain(renderer.transform, source, _editGhostRoot.transform, target);
                    copied.gameObject.AddComponent<MeshFilter>().sharedMesh = meshFilter.sharedMesh;
                    MeshRenderer ghostRenderer = copied.gameObject.AddComponent<MeshRenderer>();
                    // One material slot per submesh, and at least one, so every submesh is drawn
                    // with the ghost material.
                    ghostRenderer.sharedMaterials = Enumerable.Repeat(_editGhostMaterial, Math.Max(1, meshFilter.sharedMesh.subMeshCount)).ToArray();
                    ghostRenderer.shadowCastingMode = ShadowCastingMode.Off;
                    ghostRenderer.receiveShadows = false;
                    ghostRenderer.lightProbeUsage = LightProbeUsage.Off;
                    ghostRenderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
                    count++;
                }
                // A change with no visible mesh adds no box, so _editGhostBounds can hold fewer
                // entries than _editPreview.
                if (hasBounds) _editGhostBounds.Add(preparedBounds);
            }
            // The ghosts start visible only while the menu window is closed and photo mode is off.
            _editGhostRoot.SetActive(!_showWindow && !_photoMode);
        }

        /// <summary>
        /// Collects the path from the renderer up to, but not including, root. It then rebuilds
        /// that path under a new root placed from the target matrix's translation column, rotation
        /// and lossyScale. Local transforms are copied from the top down, so the returned leaf ends
        /// up where the original mesh would be if root sat at the target. When source is root
        /// itself, the new root is returned.
        /// </summary>
        private Transform CopyEditMeshChain(Transform source, Transform root, Transform parent, Matrix4x4 target)
        {
            List<Transform> chain = new List<Transform>();
            for (Transform node = source; node != root; node = node.parent) chain.Add(node);
            GameObject rootCopy = new GameObject("PreviewPiece") { hideFlags = HideFlags.HideAndDontSave, layer = 2 };
            rootCopy.transform.SetParent(parent, false);
            rootCopy.transform.SetPositionAndRotation(target.GetColumn(3), target.rotation);
            rootCopy.transform.localScale = target.lossyScale;
            Transform result = rootCopy.transform;
            for (int i = chain.Count - 1; i >= 0; i--)
            {
                GameObject copy = new GameObject("PreviewMesh") { hideFlags = HideFlags.HideAndDontSave, layer = 2 };
                copy.transform.SetParent(result, false);
                copy.transform.localPosition = chain[i].localPosition;
                copy.transform.localRotation = chain[i].localRotation;
                copy.transform.localScale = chain[i].localScale;
                result = copy.transform;
            }
            return result;
        }


        /// <summary>
        /// Draws the banner only on Repaint events while a preview exists, the menu is closed,
        /// photo mode is off and world input is not blocked. The camera comes from GameCamera
        /// through the CameraField reflection field, or from Camera.main, and the method stops if
        /// none is found.
        /// </summary>
        private void DrawBuildingEditPreview()
        {
            if (WorldBuildInputBlocked || _editPreview == null || _showWindow || _photoMode || Player.m_localPlayer == null || Event.current.type != EventType.Repaint) return;
            Camera camera = GameCamera.instance == null ? Camera.main : CameraField.GetValue(GameCamera.instance) as Camera;
            if (camera == null) return;
            Matrix4x4 oldMatrix = GUI.matrix;
            Color oldColor = GUI.color;
            Color oldContent = GUI.contentColor;
            int oldDepth = GUI.depth;
            // GUI matrix, colours and depth are set for the overlay and restored in finally, so
            // these settings do not leak into other OnGUI drawing even if drawing throws.
            try { GUI.matrix = Matrix4x4.identity; GUI.color = Color.white; GUI.contentColor = Color.white; GUI.depth = -810;
            // Shows F6 when no menu shortcut config entry exists.
            string banner = "ПРЕДПРОСМОТР · " + _editPreview.Count + " деталей\n" + (_menuShortcut == null ? "F6" : _menuShortcut.Value.ToString()) + " — вернуться в меню · Esc — отменить";
            Color old = GUI.color; GUI.color = new Color(0f, 0f, 0f, 0.8f); GUI.DrawTexture(new Rect(16f, 90f, 490f, 66f), Texture2D.whiteTexture); GUI.color = old;
            GUI.Label(new Rect(24f, 94f, 475f, 58f), MenuLanguage.Text(banner), new GUIStyle(GUI.skin.label) { fontSize = 18, wordWrap = true, normal = { textColor = new Color(0.4f, 0.9f, 1f) } });
            }
            finally { GUI.matrix = oldMatrix; GUI.color = oldColor; GUI.contentColor = oldContent; GUI.depth = oldDepth; }
        }

        /// <summary>
        /// Checks device kinds in a fixed order: fireplace, smelter, cooking station, shield
        /// generator. Each kind is gated by its own toggle, and the first match wins, so a piece
        /// with both a fireplace and a smelter is treated as a fireplace when lights are enabled.
        /// </summary>
        private BuildingFuel GetBuildingFuel(Piece piece)
        {
            if (piece == null) return null;
            BuildingFuel target = null;
            var fire = piece.GetComponent<Fireplace>();
            var smelter = piece.GetComponent<Smelter>();
            var oven = piece.GetComponent<CookingStation>();
            var shield = piece.GetComponent<ShieldGenerator>();
            if (_fuelLights && fire != null && fire.m_canRefill && !fire.m_infiniteFuel) target = new BuildingFuel { Device = fire, Maximum = fire.m_maxFuel, Fuels = new[] { fire.m_fuelItem }, Kind = "Огонь / свет" };
            else if (_fuelSmelters && smelter != null && smelter.m_maxFuel > 0) target = new BuildingFuel { Device = smelter, Maximum = smelter.m_maxFuel, Fuels = new[] { smelter.m_fuelItem }, Kind = "Плавильня" };
            else if (_fuelOvens && oven != null && oven.m_useFuel) target = new BuildingFuel { Device = oven, Maximum = oven.m_maxFuel, Fuels = new[] { oven.m_fuelItem }, Kind = "Печь" };
            else if (_fuelShields && shield != null) target = new BuildingFuel { Device = shield, Maximum = shield.m_maxFuel, Fuels = shield.m_fuelItems == null ? new ItemDrop[0] : shield.m_fuelItems.ToArray(), Kind = "Генератор щита" };
            // Rejects devices with a zero, negative or non-finite fuel capacity.
            if (target == null || target.Maximum <= 0f || !BuildingRules.Finite(target.Maximum)) return null;
            // Removes null or data-less fuel items and duplicates. A device left with no usable
            // fuel returns null.
            target.Fuels = target.Fuels.Where(f => f != null && f.m_itemData != null).Distinct().ToArray();
            if (target.Fuels.Length == 0) return null;
            target.Piece = piece;
            // SetFuel(float) is found by reflection once per device type and cached, null results
            // included, so a type without the method is not searched again.
            if (!BuildingFuelSetters.TryGetValue(target.Device.GetType(), out target.Setter))
            {
                target.Setter = AccessTools.Method(target.Device.GetType(), "SetFuel", new[] { typeof(float) });
                BuildingFuelSetters[target.Device.GetType()] = target.Setter;
            }
            return target.Setter == null ? null : target;
        }

        /// <summary>
        /// Throws when the piece's network view is missing, invalid or has no ZDO, which means the
        /// device is not loaded.
        /// </summary>
        private float ReadBuildingFuel(BuildingFuel target)
        {
            ZNetView view = BuildingView(target.Piece);
            if (view == null || !view.IsValid() || view.GetZDO() == null) throw new InvalidOperationException("Устройство выгружено.");
            // When no fuel value is stored, shield generators report their m_defaultFuel and other
            // devices report 0.
            return view.GetZDO().GetFloat(ZDOVars.s_fuel, target.Device is ShieldGenerator shield ? shield.m_defaultFuel : 0f);
        }

        /// <summary>
        /// An inventory item counts as this fuel only if it has a positive stack and its drop
        /// prefab name matches the fuel object's name. It must also not be equipped and must carry
        /// no custom data, which keeps equipped or tagged items out of the count.
        /// </summary>
        private static bool BuildingFuelMatches(ItemDrop.ItemData item, ItemDrop fuel) => item != null && fuel != null && item.m_stack > 0 && item.m_dropPrefab != null && item.m_dropPrefab.name == fuel.gameObject.name && !item.m_equipped && (item.m_customData == null || item.m_customData.Count == 0);
    }
}
