/*
 * Implements the building tools: a refuel panel, a saved selection of building pieces with
 * in-world highlighting, batched refuel and repair jobs, and an undo history. The selection is
 * stored as network object ids in `_buildingSelection` and rebuilt into the live
 * `_buildingSelected` set by `SyncBuildingSelection`, so it survives pieces unloading and
 * reloading. `BeginBuildingJob` queues pieces, and `UpdateBuildingTools` works through up to ten
 * of them per frame, then `FinishBuildingJob` reports the counts. Selection changes and completed
 * repairs push entries onto `_buildingHistory`, which holds at most 20 entries and is undone in
 * reverse order by `UndoBuildingAction` through the Ctrl+Z handling.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using UnityEngine;

namespace ValheimCheatMenu
{
    public partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Splits the area into a device list on the left (56% of the width) and an action column
        /// on the right, with a 12 px gap between them.
        /// </summary>
        private void DrawBuildingFuel(Rect area)
        {
            EnsureWorkshopTheme();
            float left = area.width * 0.56f;
            Rect devices = new Rect(0f, 0f, left, area.height), fuelPanel = new Rect(left + 12f, 0f, area.width - left - 12f, area.height);
            WorkshopPanel(devices, "УСТРОЙСТВА И ТОПЛИВО", 0);
            WorkshopPanel(fuelPanel, "ЗАПРАВКА ИЗ ИНВЕНТАРЯ", 1);
            // Lists nearby pieces that pass the access check without requiring ownership and that
            // `GetBuildingFuel` recognises as fuelled, so devices owned by another client still
            // appear in the list.
            var fuels = _buildingNearby.Where(p => p != null && BuildingAccess(p, false)).Select(GetBuildingFuel).Where(f => f != null).ToList();
            BuildingText(new Rect(16f, 74f, devices.width - 32f, 36f), "Найдено: " + fuels.Count + " · Ближайшие заправляются первыми");
            Rect listArea = new Rect(16f, 122f, devices.width - 32f, Mathf.Max(20f, devices.height - 140f));
            // The scroll content is at least as tall as the view, with one 124 px row per device.
            _fuelListScroll = GUI.BeginScrollView(listArea, _fuelListScroll, new Rect(0f, 0f, listArea.width - 20f, Mathf.Max(listArea.height, fuels.Count * 124)));
            // Only visible rows are drawn. For example, a scroll offset of 300 gives a first index
            // of 2, and the loop stops once a row's top passes the visible bottom plus one extra
            // row.
            int first = Mathf.Max(0, (int)(_fuelListScroll.y / 124f));
            for (int i = first; i < fuels.Count && i * 124 < _fuelListScroll.y + listArea.height + 124; i++)
            {
                BuildingFuel f = fuels[i];
                float top = i * 124, width = listArea.width - 22f;
                WaveCard(new Rect(0f, top, width, 114f));
                if (f.Piece.m_icon != null) DrawItemIcon(new ItemSearchEntry { Icon = f.Piece.m_icon }, new Rect(12f, top + 14f, 50f, 50f));
                BuildingText(new Rect(70f, top + 5f, width - 82f, 32f), BuildingName(f.Piece));
                string fuelNames = string.Join(" / ", f.Fuels.Select(fuel => ResolveItemDisplayName(fuel.m_itemData.m_shared.m_name)));
                BuildingText(new Rect(70f, top + 38f, width - 82f, 34f), ReadBuildingFuel(f).ToString("0.#") + " / " + f.Maximum.ToString("0") + " · " + fuelNames);
                // Ownership is shown here because the refuel job itself skips any piece this
                // client does not own.
                BuildingText(new Rect(12f, top + 76f, width - 24f, 28f), "В инвентаре: " + BuildingFuelStock(f) + " · " + (BuildingView(f.Piece).IsOwner() ? "Доступно" : "Другой сетевой владелец"));
            }
            GUI.EndScrollView();
            Rect actionsArea = new Rect(fuelPanel.x + 18f, 74f, fuelPanel.width - 36f, fuelPanel.height - 90f);
            // The action content has a fixed minimum height of 950 px, so the column scrolls when
            // the panel is shorter than that.
            _fuelActionScroll = GUI.BeginScrollView(actionsArea, _fuelActionScroll, new Rect(0f, 0f, actionsArea.width - 20f, Mathf.Max(actionsArea.height, 950f)));
            float w = actionsArea.width - 22f, y = 0f; bool enabled = GUI.enabled;
            // The original `GUI.enabled` is saved first; the radius controls, toggles and buttons
            // are disabled while a job is running or no local player exists.
            GUI.enabled = enabled && _buildingJob == null && Player.m_localPlayer != null; BuildingRadiusControls(w, ref y);
            _fuelLights = BuildingToggle(new Rect(0f, y, w, 44f), "Факелы, костры и очаги", _fuelLights); y += 52f;
            _fuelSmelters = BuildingToggle(new Rect(0f, y, w, 44f), "Плавильни и доменные печи", _fuelSmelters); y += 52f;
            _fuelOvens = BuildingToggle(new Rect(0f, y, w, 44f), "Печи для еды", _fuelOvens); y += 52f;
            _fuelShields = BuildingToggle(new Rect(0f, y, w, 44f), "Генераторы щита", _fuelShields); y += 60f;
            // Starts a refuel job for every qualifying device in the radius.
            if (WorldButton(new Rect(0f, y, w, 44f), "ЗАПРАВИТЬ ВСЁ В РАДИУСЕ", false)) BeginBuildingJob(true, false); y += 52f;
            // Refuelling the selection additionally requires at least one loaded selected piece.
            GUI.enabled = enabled && _buildingJob == null && _buildingSelected.Count > 0 && Player.m_localPlayer != null;
            if (WorldButton(new Rect(0f, y, w, 44f), "ЗАПРАВИТЬ ВЫДЕЛЕННОЕ", false)) BeginBuildingJob(true, true); y += 60f;
            // Restores the saved GUI state so the status panel and help text are drawn normally.
            GUI.enabled = enabled;
            BuildingStatusPanel(w, ref y);
            BuildingText(new Rect(0f, y, w, 190f), "Расходуется только подходящее топливо из твоего инвентаря, до заполнения каждого устройства. Сундуки, сырьё для переработки и предметы с дополнительными данными не затрагиваются. Заправка не отменяется через Ctrl+Z: топливо может сразу начать гореть. Чужие сетевые объекты пропускаются.");
            GUI.EndScrollView();
        }

        /// <summary>
        /// Counts stored ids, which can be more than the loaded pieces in `_buildingSelected` when
        /// some selected pieces are unloaded.
        /// </summary>
        private int BuildingSelectionCount { get { return _buildingSelection.Keys.Count; } }

        private void RememberBuildingSelection()
        {
            // Replaces the stored ids with the ZDO uids of selected pieces that have a valid
            // network view; pieces without a ZDO are dropped.
            _buildingSelection.Set(_buildingSelected.Where(p => p != null).Select(BuildingView).Where(v => v != null && v.IsValid() && v.GetZDO() != null).Select(v => v.GetZDO().m_uid));
        }

        /// <summary>
        /// Resets all building state when `Enter` returns true for the current world uid and player
        /// id. It then rebuilds the live set from the stored ids at most every 0.5 s, unless
        /// `force` is set.
        /// </summary>
        private void SyncBuildingSelection(bool force = false)
        {
            Player player = Player.m_localPlayer;
            if (player == null || ZNet.instance == null) return;
            if (_buildingSelection.Enter(ZNet.instance.GetWorldUID(), player.GetPlayerID()))
            {
                _buildingSelected.Clear(); _buildingHistory.Clear(); _buildingJob = null;
                _buildingNearby.Clear(); _buildingSelectionBounds.Clear();
                CancelEditPreview(); _blueprintHasAnchor = false;
                Logger.LogInfo("[Building selection] Новый мир или персонаж: выделение сброшено.");
            }
            if (!force && Time.unscaledTime < _buildingResolveAt) return;
            _buildingResolveAt = Time.unscaledTime + 0.5f;
            if (ZNetScene.instance == null) return;
            // The live set is rebuilt from scratch, so ids whose objects are not currently loaded
            // simply contribute nothing until they load again.
            _buildingSelected.Clear();
            foreach (ZDOID id in _buildingSelection.Keys)
            {
                GameObject instance = ZNetScene.instance.FindInstance(id);
                Piece piece = instance == null || !instance.activeInHierarchy ? null : instance.GetComponent<Piece>();
                ZNetView view = BuildingView(piece);
                // Checking that the uid still matches guards against an instance found under one
                // id that now carries a different ZDO.
                if (view != null && view.IsValid() && view.GetZDO() != null && view.GetZDO().m_uid == id) _buildingSelected.Add(piece);
            }
        }

        /// <summary>
        /// Forces a fresh sync so the count is current, then switches to the shell page whose
        /// `LegacyTab` is 21, if such a page exists.
        /// </summary>
        private void OpenBlueprintFromSelection()
        {
            SyncBuildingSelection(true);
            if (BuildingSelectionCount == 0) { _buildingStatus = "Сначала выдели постройку двумя точками или выбери детали в списке."; return; }
            EnsureShellPages();
            int page = _shellPages.FindIndex(p => p.LegacyTab == 21);
            if (page >= 0) SelectShellPage(page);
            _blueprintStatus = "Передано выделение: " + BuildingSelectionCount + " деталей. Введи название справа и нажми «Сохранить как новый чертёж».";
            Logger.LogInfo("[Building selection] Передано в чертежи: " + BuildingSelectionCount + ", загружено: " + _buildingSelected.Count);
        }

        private bool ShouldHighlightBuilding(Piece piece)
        {
            Player player = Player.m_localPlayer;
            // A piece is highlighted only while the menu window is closed, there is no delete
            // preview, photo mode is off, the player is alive and the piece is active.
            if (_deletePreview == null && _buildingShowSelection && !_showWindow && !_photoMode && player != null && !player.IsDead() && piece != null && piece.gameObject.activeInHierarchy)
            {
                // While `WorldSelecting` is on, world-build candidates are highlighted instead of
                // the selection; 10000 is 100 squared, so highlights are limited to 100 m from the
                // player.
                if (WorldSelecting ? _worldBuildCandidates.Contains(piece) : _buildingSelected.Contains(piece))
                    return (piece.transform.position - player.transform.position).sqrMagnitude <= 10000f;
            }
            return false;
        }

        /// <summary>
        /// Clears both the tint and the emission values that `UpdateBuildingSelectionHighlight`
        /// sets.
        /// </summary>
        private void ResetBuildingHighlight(Piece piece)
        {
            if (piece == null || MaterialMan.instance == null) return;
            MaterialMan.instance.ResetValue(piece.gameObject, BuildingTint);
            MaterialMan.instance.ResetValue(piece.gameObject, BuildingEmission);
        }

        private void ClearBuildingSelectionHighlights()
        {
            foreach (Piece piece in _buildingHighlighted) ResetBuildingHighlight(piece);
            _buildingHighlighted.Clear();
        }

        /// <summary>
        /// Works in two phases. Stale highlights are removed every frame, while new ones are
        /// applied at most every 0.1 s. A separate list is used because `_buildingHighlighted`
        /// cannot be modified while it is being enumerated.
        /// </summary>
        private void UpdateBuildingSelectionHighlight()
        {
            _buildingHighlightRemoved.Clear();
            foreach (Piece piece in _buildingHighlighted)
                if (!ShouldHighlightBuilding(piece)) _buildingHighlightRemoved.Add(piece);
            foreach (Piece piece in _buildingHighlightRemoved) { ResetBuildingHighlight(piece); _buildingHighlighted.Remove(piece); }
            // Setting `_buildingHighlightAt` to 0 elsewhere forces the next call to reapply
            // highlights immediately.
            if (Time.unscaledTime < _buildingHighlightAt || MaterialMan.instance == null) return;
            _buildingHighlightAt = Time.unscaledTime + 0.1f;
            foreach (Piece piece in WorldSelecting ? _worldBuildCandidates : _buildingSelected)
            {
                if (!ShouldHighlightBuilding(piece)) continue;
                WearNTear wear = piece.GetComponent<WearNTear>();
                // Cancels a pending `ResetHighlight` invoke on the piece's `WearNTear`, so that
                // invoke does not run later on the tinted piece.
                if (wear != null) wear.CancelInvoke("ResetHighlight");
                MaterialMan.instance.SetValue(piece.gameObject, BuildingTint, new Color(1f, 0.83f, 0.08f, 1f), false);
                MaterialMan.instance.SetValue(piece.gameObject, BuildingEmission, new Color(0.35f, 0.24f, 0.015f, 1f), false);
                _buildingHighlighted.Add(piece);
            }
        }

        private ZNetView BuildingView(Piece piece) { return piece == null ? null : piece.GetComponent<ZNetView>(); }

        /// <summary>
        /// Distance is compared squared, so a radius of 20 accepts squared distances up to 400.
        /// With `_buildingPlayerOnly` set, pieces not placed by a player are rejected.
        /// </summary>
        private bool BuildingCandidate(Piece piece, Vector3 center, float radius)
        {
            if (piece == null || !piece.gameObject.activeInHierarchy || (_buildingPlayerOnly && !piece.IsPlacedByPlayer()) || (piece.transform.position - center).sqrMagnitude > radius * radius) return false;
            ZNetView view = BuildingView(piece);
            return view != null && view.IsValid() && view.GetZDO() != null;
        }

        /// <summary>
        /// With `owner` true, this client must also own the ZDO. In either case the piece's
        /// position must pass `PrivateArea.CheckAccess`.
        /// </summary>
        private bool BuildingAccess(Piece piece, bool owner)
        {
            ZNetView view = BuildingView(piece);
            if (piece != null && view != null && view.IsValid() && view.GetZDO() != null && (!owner || view.IsOwner()))
                return PrivateArea.CheckAccess(piece.transform.position, 0f, false, false);
            return false;
        }

        /// <summary>
        /// Returns an empty list without a player. Otherwise the results are filtered by
        /// `BuildingCandidate`, de-duplicated and sorted nearest first, which is the order the job
        /// limit relies on.
        /// </summary>
        private List<Piece> FindBuildingPieces()
        {
            var pieces = new List<Piece>();
            Player player = Player.m_localPlayer;
            if (player == null) return pieces;
            Piece.GetAllPiecesInRadius(player.transform.position, _buildingRadius, pieces);
            return pieces.Where(p => BuildingCandidate(p, player.transform.position, _buildingRadius)).Distinct()
                .OrderBy(p => (p.transform.position - player.transform.position).sqrMagnitude).ToList();
        }

        /// <summary>
        /// After a rescan, the next automatic scan is scheduled one second later.
        /// </summary>
        private void ScanBuildingPieces()
        {
            _buildingNearby.Clear();
            _buildingNearby.AddRange(FindBuildingPieces());
            _buildingScanAt = Time.unscaledTime + 1f;
        }

        private string BuildingName(Piece piece) { return piece == null ? "Удалённый объект" : ResolveItemDisplayName(piece.m_name); }

        /// <summary>
        /// Reads current health from the ZDO, falling back to the prefab's `m_health`; callers
        /// check the view and ZDO before calling this.
        /// </summary>
        private static float BuildingHealth(Piece piece, WearNTear wear) { return piece.GetComponent<ZNetView>().GetZDO().GetFloat(ZDOVars.s_health, wear.m_health); }

        /// <summary>
        /// Once there are more than 20 entries, the oldest is dropped.
        /// </summary>
        private void PushBuildingUndo(BuildingUndo entry)
        {
            _buildingHistory.Add(entry);
            if (_buildingHistory.Count > 20) _buildingHistory.RemoveAt(0);
        }

        /// <summary>
        /// Syncs the selection first, then stores a callback that `UndoBuildingAction` runs; a
        /// false result from the callback puts the entry back on the history.
        /// </summary>
        private void PushMenuUndo(string name, Func<bool> restore)
        {
            SyncBuildingSelection(false);
            PushBuildingUndo(new BuildingUndo { Name = name, Restore = restore });
        }

        private void SetBuildingSelection(IEnumerable<Piece> pieces, string name)
        {
            // The incoming set is trimmed to `BuildingSelectionLimit` pieces before it is
            // compared.
            var next = new HashSet<Piece>(pieces.Where(p => p != null).Take(BuildingSelectionLimit));
            SyncBuildingSelection(false);
            // Nothing changes when the loaded set is equal and no unloaded stored ids exist,
            // because the stored count must also match.
            if (_buildingSelected.SetEquals(next) && BuildingSelectionCount == next.Count) return;
            EditDraftChanged();
            // The undo entry keeps both the loaded pieces and every stored id, so the selection of
            // unloaded pieces can be restored too.
            PushBuildingUndo(new BuildingUndo { Name = name, Selection = _buildingSelected.Where(p => p != null).ToList(), SelectionIds = _buildingSelection.Keys.ToList() });
            _buildingSelected.Clear();
            _buildingSelected.UnionWith(next);
            _buildingHighlightAt = 0f;
            RememberBuildingSelection();
            Logger.LogInfo("[Building selection] " + name + ": " + BuildingSelectionCount);
        }

        private void PickBuildingInCrosshair()
        {
            Player player = Player.m_localPlayer;
            // Uses the camera read from `GameCamera` through `CameraField`, falling back to
            // `Camera.main` when no game camera exists.
            Camera camera = GameCamera.instance == null ? Camera.main : CameraField.GetValue(GameCamera.instance) as Camera;
            if (player == null || camera == null) return;
            // Casts from the screen centre against all layers, ignoring triggers and limited to
            // the building radius, and sorts the hits nearest first.
            foreach (RaycastHit hit in Physics.RaycastAll(camera.ViewportPointToRay(new Vector3(0.5f, 0.5f, 0f)), _buildingRadius, -1, QueryTriggerInteraction.Ignore).OrderBy(h => h.distance))
            {
                if (hit.collider == null || hit.collider.transform.IsChildOf(player.transform)) continue;
                Piece piece = hit.collider.GetComponentInParent<Piece>();
                // The player's own colliders are skipped, and the first other hit decides the
                // result: if it is not an accessible candidate, the search ends with the "nothing
                // found" status.
                if (piece == null || !BuildingCandidate(piece, player.transform.position, _buildingRadius) || !BuildingAccess(piece, false)) break;
                var next = new HashSet<Piece>(_buildingSelected);
                // Toggles the piece: it is removed if present, otherwise added only while the
                // limit has room.
                if (!next.Remove(piece))
                {
                    if (next.Count >= BuildingSelectionLimit) { _buildingStatus = "Максимум 200 выделенных объектов."; return; }
                    next.Add(piece);
                }
                SetBuildingSelection(next, "Выделение в прицеле");
                _buildingStatus = BuildingName(piece) + ": выделение переключено.";
                return;
            }
            _buildingStatus = "В центре экрана нет доступной детали в выбранном радиусе.";
        }

        /// <summary>
        /// Does nothing while another job is running or the player is missing or dead. The pieces
        /// come from a fresh distance-sorted scan.
        /// </summary>
        private void BeginBuildingJob(bool fuel, bool selected)
        {
            if (_buildingJob != null || Player.m_localPlayer == null || Player.m_localPlayer.IsDead()) return;
            CancelEditPreview();
            // A refuel job needs fuel data from `GetBuildingFuel`, while a repair job needs a
            // `WearNTear`. With `selected`, only loaded selected pieces qualify.
            var pieces = FindBuildingPieces().Where(p => (!selected || _buildingSelected.Contains(p)) && (fuel ? GetBuildingFuel(p) != null : p.GetComponent<WearNTear>() != null)).ToList();
            // Keeps only the nearest `BuildingLimit` pieces and records the start position and
            // radius, which are used later to check that the player stays close and each piece
            // stays in range.
            _buildingJob = new BuildingJob { Fuel = fuel, Pieces = pieces.Take(BuildingLimit).ToList(), Center = Player.m_localPlayer.transform.position, Radius = _buildingRadius };
            _buildingStatus = (fuel ? "Заправка" : "Ремонт") + ": объектов " + _buildingJob.Pieces.Count + (pieces.Count > BuildingLimit ? ". За один запуск обрабатываются ближайшие 500." : ".");
        }

        private void FinishBuildingJob(bool cancelled = false)
        {
            BuildingJob job = _buildingJob;
            if (job == null) return;
            // All repairs from one job become a single undo entry; refuel jobs push nothing.
            if (job.Repairs.Count > 0) PushBuildingUndo(new BuildingUndo { Name = "Ремонт: " + job.Repairs.Count + " объектов", Repairs = job.Repairs });
            _buildingStatus = (cancelled ? "Остановлено. " : "Готово. ") + (job.Fuel ? "Заправлено устройств: " : "Отремонтировано: ") + job.Changed + ". Уже полные/целые: " + job.Full + ". Пропущено: " + job.Skipped + "."
                + (job.Fuel ? " Нет топлива: " + job.NoFuel + ". Израсходовано: " + job.Spent + " шт. " + string.Join(" · ", job.Materials.Select(p => p.Key + ": " + p.Value)) : " Ctrl+Z — отмена ремонта.");
            _buildingJob = null;
            // Setting `_buildingScanAt` to 0 makes the next update rescan nearby pieces
            // immediately.
            _buildingScanAt = 0f;
        }

        private void RepairBuilding(Piece piece, BuildingJob job)
        {
            WearNTear wear = piece.GetComponent<WearNTear>();
            ZNetView view = BuildingView(piece);
            // Pieces without `WearNTear` or with a non-finite or non-positive maximum health count
            // as skipped.
            if (wear == null || !BuildingRules.Finite(wear.m_health) || wear.m_health <= 0f) { job.Skipped++; return; }
            float before = BuildingHealth(piece, wear);
            if (!BuildingRules.Finite(before) || before <= 0f) { job.Skipped++; return; }
            // When current health is at or above the maximum, the piece counts as full and
            // `Repair` is not called.
            if (before >= wear.m_health) { job.Full++; return; }
            if (!wear.Repair()) { job.Skipped++; return; }
            float after = BuildingHealth(piece, wear);
            // A repair is recorded only if health actually rose. For example, a maximum of 400 and
            // current health of 150 gives a record from 150 to 400.
            if (after > before && BuildingRules.Finite(after))
            {
                job.Repairs.Add(new BuildingRepairRecord { Piece = piece, Zdo = view.GetZDO(), Before = before, After = after });
                job.Changed++;
                return;
            }
            job.Skipped++;
        }

        /// <summary>
        /// Finishes any terrain stroke and syncs the selection first. Undo is refused while a job
        /// is running or the player is missing or dead.
        /// </summary>
        private void UndoBuildingAction()
        {
            FinishTerrainStroke();
            SyncBuildingSelection(false);
            if (_buildingJob != null || _buildingHistory.Count == 0 || Player.m_localPlayer == null || Player.m_localPlayer.IsDead()) return;
            CancelEditPreview();
            BuildingUndo entry = _buildingHistory[_buildingHistory.Count - 1];
            _buildingHistory.RemoveAt(_buildingHistory.Count - 1);
            // Entry kinds are checked in a fixed order: callback, terrain, deletion, edits,
            // selection, and finally repairs. A failed callback is pushed back onto the history.
            if (entry.Restore != null) { if (!entry.Restore()) PushBuildingUndo(entry); return; }
            if (entry.Terrain != null) { UndoTerrain(entry.Terrain); return; }
            if (entry.Deleted != null) { UndoBuildingDeletion(entry.Deleted); return; }
            if (entry.Edits != null) { UndoBuildingEdits(entry.Edits); return; }
            if (entry.Selection != null)
            {
                _buildingSelected.Clear();
                // Restored pieces must still pass the access check; stored ids are restored when
                // present, otherwise they are recomputed from the loaded pieces.
                _buildingSelected.UnionWith(entry.Selection.Where(p => p != null && BuildingAccess(p, false)));
                if (entry.SelectionIds != null) _buildingSelection.Set(entry.SelectionIds); else RememberBuildingSelection();
                SyncBuildingSelection(true);
                _buildingHighlightAt = 0f;
                _editStatus = _buildingStatus = "Выделение восстановлено: " + BuildingSelectionCount + " объектов.";
                return;
            }
            int restored = 0, skipped = 0;
            foreach (BuildingRepairRecord record in entry.Repairs)
            {
                try
                {
                    Piece piece = record.Piece;
                    // Each repair is reverted only on pieces this client owns that lie within 100
                    // m of the player.
                    if (!BuildingAccess(piece, true) || Vector3.Distance(piece.transform.position, Player.m_localPlayer.transform.position) > 100f) { skipped++; continue; }
                    ZNetView view = BuildingView(piece);
                    WearNTear wear = piece.GetComponent<WearNTear>();
                    // The same ZDO must still be present, and `UndoHealth` compares the recorded
                    // values with current and maximum health; otherwise the piece is skipped as
                    // changed.
                    if (view.GetZDO() != record.Zdo || wear == null || !BuildingRules.UndoHealth(record.Before, record.After, BuildingHealth(piece, wear), wear.m_health)) { skipped++; continue; }
                    view.GetZDO().Set(ZDOVars.s_health, record.Before);
                    // Writes the old health into the ZDO, then sends the health-changed RPC to
                    // everybody so other clients update.
                    view.InvokeRPC(ZNetView.Everybody, "RPC_HealthChanged", record.Before);
                    restored++;
                }
                catch (Exception ex)
                {
                    // Failures are counted per record, so one bad record does not stop the rest
                    // from being restored.
                    skipped++;
                    Logger.LogWarning("[Building undo] " + ex.Message);
                }
            }
            _editStatus = _buildingStatus = "Отмена ремонта: " + restored + ". Пропущено: " + skipped + " (объект изменён, удалён или недоступен).";
            _buildingScanAt = 0f;
        }

        private void UpdateBuildingTools()
        {
            Player player = Player.m_localPlayer;
            // When both the network and the scene are gone, the job, selection, history and nearby
            // list are dropped and the selection session is ended.
            if (ZNet.instance == null && ZNetScene.instance == null)
            {
                _buildingJob = null;
                _buildingSelected.Clear(); _buildingHistory.Clear(); _buildingNearby.Clear(); _buildingSelectionBounds.Clear();
                _buildingSelection.End();
            }
            _buildingPlayer = player;
            _buildingScene = ZNetScene.instance;
            SyncBuildingSelection(false);
            // Removes destroyed pieces, which Unity reports as null, before highlighting.
            _buildingSelected.RemoveWhere(p => p == null);
            UpdateBuildingSelectionHighlight();
            if (player == null) return;
            if (_buildingJob != null)
            {
                BuildingJob job = _buildingJob;
                // A job is cancelled when the player dies or moves more than 15 m from where it
                // started; nothing is processed while `Time.timeScale` is 0.
                if (player.IsDead() || Vector3.Distance(player.transform.position, job.Center) > 15f) FinishBuildingJob(true);
                else if (Time.timeScale > 0f)
                {
                    // At most 10 pieces are processed per frame, spreading large jobs
                    // across frames.
                    for (int step = 0; step < 10 && job.Index < job.Pieces.Count; step++)
                    {
                        Piece piece = job.Pieces[job.Index++];
                        try
                        {
                            // Each piece is rechecked when its turn comes, because it can be
                            // destroyed, moved or change owner while the job is running.
                            if (piece == null || !piece.gameObject.activeInHierarchy || (piece.transform.position - job.Center).sqrMagnitude > job.Radius * job.Radius || !BuildingAccess(piece, true)) { job.Skipped++; continue; }
                            if (job.Fuel) RefillBuilding(piece, job); else RepairBuilding(piece, job);
                        }
                        catch (Exception ex)
                        {
                            job.Skipped++;
                            Logger.LogError("[Building tools] " + ex);
                            // An exception ends the whole job, and its message is appended after
                            // the summary that `FinishBuildingJob` writes.
                            FinishBuildingJob(true);
                            _buildingStatus = _buildingStatus + " Ошибка: " + ex.Message;
                            break;
                        }
                    }
                    // The null check is needed because the catch branch may already have finished
                    // the job.
                    if (_buildingJob != null && job.Index >= job.Pieces.Count) FinishBuildingJob(false);
                }
            }
            // Rescans only while the window shows tab 18 or 19, at most once per second.
            if (_showWindow && (_activeTab == 18 || _activeTab == 19) && Time.unscaledTime >= _buildingScanAt) ScanBuildingPieces();
            // The undo shortcut is ignored while a key binding is being captured, search is open,
            // a menu control has keyboard focus, the inventory is visible or game text input is
            // active.
            if ((!WorldBuildInputBlocked || FlyingHammerInputReady(player)) && BuildingUndoShortcutDown() && _captureBinding == null && !_searchOpen
                && (!_showWindow || GUIUtility.keyboardControl == 0) && !InventoryGui.IsVisible() && !UtilityGameTextActive())
            {
                // With an empty history, the update ends here.
                if (_buildingHistory.Count == 0) return;
                UndoBuildingAction();
                _utilityInputFrame = Time.frameCount;
                // When the menu window is closed, the undo result is shown as a top-left game
                // message.
                if (!_showWindow) player.Message(MessageHud.MessageType.TopLeft, MenuLanguage.Text(_buildingStatus), 0, null, false);
            }
        }

        /// <summary>
        /// Matches only Ctrl+Z, with either Control key and without Alt or Shift, so shortcuts that
        /// add those modifiers do not trigger undo.
        /// </summary>
        private static bool BuildingUndoShortcutDown()
        {
            return Input.GetKeyDown(KeyCode.Z) && (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl))
                && !Input.GetKey(KeyCode.LeftAlt) && !Input.GetKey(KeyCode.RightAlt) && !Input.GetKey(KeyCode.LeftShift) && !Input.GetKey(KeyCode.RightShift);
        }
    }
}
