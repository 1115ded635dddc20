/*
 * Previews, applies and undoes edits to selected building pieces: moving and rotating a group
 * around its centre, or swapping each piece's prefab while keeping its saved data. The preview
 * step records a before state and an after state for each piece and shows ghosts. Applying checks
 * those records against the live world again, then creates replacements, moves pieces and destroys
 * the originals, and pushes an undo entry holding the changes that completed. Replaced pieces have
 * their selection, snapshot and history references pointed at the new object and ZDO id. A
 * per-frame update loads the prefab catalogue in batches, copies flagged poses from objects owned
 * by others onto local transforms, and clears cached support so stability is recomputed.
 */
namespace ValheimCheatMenu;

using BepInEx;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

public partial class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Builds `_editPreview` from the current selection. Mode 2 hands off to the deletion preview,
    /// mode 1 swaps prefabs in place, and mode 0 moves and rotates. Each failed check only sets
    /// `_editStatus` and leaves the world untouched.
    /// </summary>
    private void CreateEditPreview()
    {
        if (_editMode == 2)
        {
            CreateDeletionPreview();
            return;
        }
        // Any earlier preview and its ghosts are dropped first, so a failed check never leaves a
        // stale preview that could still be applied.
        CancelEditPreview();
        Player player = Player.m_localPlayer;
        if (player == null || player.IsDead() || _buildingJob != null)
            return;
        if (!ReadEditNumbers(out Vector3 delta, out float yaw))
        {
            _editStatus = "Смещение: от −50 до 50 м; угол: от −180° до 180°.";
            return;
        }
        // Null entries are skipped. In replace mode only pieces whose prefab name equals
        // `_editSource` are kept; in move mode every selected piece is kept.
        List<Piece> selected = _buildingSelected.Where(p => p != null && (_editMode == 0 || BuildingPrefab(p)?.name == _editSource)).ToList();
        if (selected.Count == 0)
        {
            _editStatus = "Нет выделенных деталей подходящего исходного типа.";
            return;
        }
        if (_editMode == 1 && (_editTarget == null || !StaticBuilding(_editTarget, false)))
        {
            _editStatus = "Выбери строительную деталь для замены.";
            return;
        }
        // A move needs an offset of at least 1 mm (squared length 1e-6) or a turn of at least
        // 0.001°; anything smaller counts as no edit.
        if (_editMode == 0 && delta.sqrMagnitude < 1e-06f && Mathf.Abs(yaw) < 0.001f)
        {
            _editStatus = "Задай смещение или поворот.";
            return;
        }
        // One unmovable or inaccessible piece rejects the whole group, and so does a piece whose
        // current position fails `EditDestination`. This keeps a group edit all-or-nothing at the
        // preview stage.
        if (selected.Any(p => !BuildingAccess(p, true) || !StaticBuilding(p.gameObject, false) || !EditDestination(p.transform.position)))
        {
            _editStatus = "В группе есть недоступные объекты или устройства. Выдели только статические строительные детали без содержимого.";
            return;
        }
        if (_editMode == 1 && selected.Any(p => BuildingPrefab(p) == _editTarget))
        {
            _editStatus = "Исходный и новый тип совпадают.";
            return;
        }
        // The pivot is the plain average of the piece positions. For example, pieces at x = 0, 2
        // and 4 give a pivot at x = 2.
        Vector3 origin = Vector3.zero;
        foreach (Piece piece in selected)
            origin += piece.transform.position;
        origin /= selected.Count;
        List<Plugin.EditChange> edits = new();
        try
        {
            foreach (Piece piece in selected)
            {
                // The captured before state is what apply and undo later compare with the live
                // piece to detect changes made by anyone else.
                Plugin.EditState before = CaptureEditState(piece);
                EditPoint transformed = BuildingEditRules.Transform(new EditPoint(before.Position.x, before.Position.y, before.Position.z), new EditPoint(origin.x, origin.y, origin.z), new EditPoint(delta.x, delta.y, delta.z), yaw);
                // Replacement keeps the pose and changes only the prefab. A move keeps the prefab
                // and applies the yaw in world space on top of the old rotation, so every piece
                // turns by the same angle about the vertical axis.
                Plugin.EditState after = new()
                {
                    Prefab = _editMode == 1 ? _editTarget : before.Prefab,
                    Position = _editMode == 1 ? before.Position : new Vector3((float)transformed.X, (float)transformed.Y, (float)transformed.Z),
                    Rotation = _editMode == 1 ? before.Rotation : Quaternion.Euler(0f, yaw, 0f) * before.Rotation,
                    Scale = before.Scale,
                    Creator = before.Creator,
                    CreatorIndex = before.CreatorIndex
                };
                // The new maximum comes from the target prefab's `WearNTear`. In replace mode the
                // current health is rescaled by `HealthFor` from the old maximum to this one.
                after.Maximum = after.Prefab.GetComponent<WearNTear>().m_health;
                after.Health = _editMode == 1 ? BuildingEditRules.HealthFor(before.Health, before.Maximum, after.Maximum) : before.Health;
                // The destination is checked per piece after transforming, because a valid start
                // point can still be carried out of range by the move.
                if (!EditDestination(after.Position))
                    throw new InvalidOperationException("Точка назначения вне загруженной зоны, дальше 100 м или закрыта оберегом.");
                edits.Add(new Plugin.EditChange { Current = piece, LiveZdo = BuildingView(piece).GetZDO(), Before = before, After = after, Replacement = _editMode == 1 });
            }
            _editPreview = edits;
            BuildEditGhosts();
            _editStatus = "Предпросмотр: " + edits.Count + " деталей. Голубой — результат; исходные детали остаются на месте. Проверь опоры: игра продолжит рассчитывать устойчивость после применения.";
        }
        catch (Exception e)
        {
            // Throwing mid-loop leaves `edits` partly filled; cancelling makes sure none of it
            // stays as a preview.
            CancelEditPreview();
            _editStatus = "Предпросмотр не создан: " + e.Message;
            base.Logger.LogWarning("[Building preview] " + e);
        }
    }

    /// <summary>
    /// Makes the game re-evaluate a piece that has just changed pose or prefab. It rebuilds
    /// colliders, clears support, drops both cached heightmaps and updates the biome through the
    /// reflected members. The piece is then queued so `UpdateBuildingEditor` clears neighbouring
    /// support one second later.
    /// </summary>
    private void RefreshEditedWear(Piece piece)
    {
        WearNTear wear = piece == null ? null : piece.GetComponent<WearNTear>();
        if (wear == null)
            return;
        EditSetupColliders.Invoke(wear, null);
        EditClearSupport.Invoke(wear, null);
        EditHeightmap.SetValue(wear, null);
        EditConnectedHeightmap.SetValue(wear, null);
        EditUpdateBiome.Invoke(wear, null);
        _editRefreshSupport.Add(piece);
        // Each call pushes the deadline back, so a burst of edits is followed by a single
        // neighbour clear after the last one.
        _editSupportAt = Time.unscaledTime + 1f;
    }

    /// <summary>
    /// Moves a piece both locally and in its ZDO. The access check runs before anything is written,
    /// and the exception aborts the calling apply or undo step.
    /// </summary>
    private void SetEditedPose(Piece piece, Plugin.EditState state)
    {
        ZNetView view = BuildingView(piece);
        if (!BuildingAccess(piece, true))
            throw new InvalidOperationException("Изменился доступ к детали.");
        piece.transform.SetPositionAndRotation(state.Position, state.Rotation);
        view.GetZDO().SetPosition(state.Position);
        view.GetZDO().SetRotation(state.Rotation);
        // This flag marks the pose as edited. Other clients look for it in `UpdateBuildingEditor`
        // and snap their copy of the piece to the ZDO pose.
        view.GetZDO().Set(EditPoseKey, 1, false);
    }

    /// <summary>
    /// Spawns a new piece, using `geometry` for prefab, pose, scale and health and `data` for every
    /// stored ZDO value and the creator. Replacement passes (After, Before), so the new prefab
    /// carries the old data; undo passes (Before, Before). On any failure the half-made object is
    /// destroyed and the exception is rethrown.
    /// </summary>
    private Piece CreateEditedPiece(Plugin.EditState geometry, Plugin.EditState data, bool allowBlueprintDoor = false)
    {
        GameObject created = null;
        try
        {
            created = UnityEngine.Object.Instantiate(geometry.Prefab, geometry.Position, geometry.Rotation);
            created.transform.localScale = geometry.Scale;
            Piece piece = created.GetComponent<Piece>();
            ZNetView view = BuildingView(piece);
            // The new object must be a static building, registered in the network and owned by
            // this client; otherwise the ZDO writes below could not be made.
            if (!StaticBuilding(created, allowBlueprintDoor) || view == null || !view.IsValid() || !view.IsOwner())
                throw new InvalidOperationException("Новая деталь не зарегистрирована в мире.");
            ZDO zdo = view.GetZDO();
            // For blueprint doors, the door state value is set to 0 before the copied values are
            // written.
            if (allowBlueprintDoor && created.GetComponent<Door>() != null)
                zdo.Set(ZDOVars.s_state, 0, false);
            // Stored health and support are left out, so health comes only from `geometry` and
            // support is recomputed instead of being carried over from the old spot.
            foreach (KeyValuePair<int, float> item in data.Floats.Where(kv => kv.Key != ZDOVars.s_health && kv.Key != ZDOVars.s_support))
                zdo.Set(item.Key, item.Value);
            foreach (KeyValuePair<int, Vector3> item in data.Vectors)
                zdo.Set(item.Key, item.Value);
            foreach (KeyValuePair<int, Quaternion> item in data.Quaternions)
                zdo.Set(item.Key, item.Value);
            foreach (KeyValuePair<int, int> item in data.Ints)
                zdo.Set(item.Key, item.Value, false);
            foreach (KeyValuePair<int, long> item in data.Longs)
                zdo.Set(item.Key, item.Value);
            foreach (KeyValuePair<int, string> item in data.Strings)
                zdo.Set(item.Key, item.Value);
            // Null byte arrays are skipped. The others are cloned so the new ZDO and the saved
            // snapshot never share one buffer.
            foreach (KeyValuePair<int, byte[]> item in data.Bytes)
                if (item.Value != null)
                    zdo.Set(item.Key, (byte[])item.Value.Clone());
            zdo.Set(ZDOVars.s_creator, data.Creator);
            zdo.Set(ZDOVars.s_creatorIndex, data.CreatorIndex, false);
            // The creator is written both to the ZDO and to the `Piece` fields through reflection,
            // so the live component agrees with the stored data without waiting for a reload.
            EditCreator.SetValue(piece, data.Creator);
            EditCreatorIndex.SetValue(piece, data.CreatorIndex);
            zdo.Set(ZDOVars.s_health, geometry.Health);
            // Health is announced to every peer in addition to being stored, so clients already
            // showing the piece update it.
            view.InvokeRPC(ZNetView.Everybody, "RPC_HealthChanged", geometry.Health);
            SetEditedPose(piece, geometry);
            return piece;
        }
        catch
        {
            if (created != null)
                ZNetScene.instance.Destroy(created);
            throw;
        }
    }

    /// <summary>
    /// After a replacement, rewrites every reference to the old piece or ZDO id: the selected set,
    /// base snapshots, the selection keys and each undo entry. Without this, later undo or
    /// selection steps would point at a destroyed object.
    /// </summary>
    private void RedirectBuildingReferences(Piece old, Piece next, ZDOID oldId)
    {
        // The new piece is added only if the old one was actually selected.
        if (_buildingSelected.Remove(old))
            _buildingSelected.Add(next);
        ZDOID newId = BuildingView(next).GetZDO().m_uid;
        RedirectBaseSnapshotIds(oldId, newId);
        if (_buildingSelection.Keys.Remove(oldId))
            _buildingSelection.Keys.Add(newId);
        foreach (Plugin.BuildingUndo item in _buildingHistory)
        {
            if (item.HammerPlacement != null && item.HammerPlacement.Id == oldId)
                item.HammerPlacement.Id = newId;
            if (item.SelectionIds != null)
                for (int i = 0; i < item.SelectionIds.Count; i++)
                    if (item.SelectionIds[i] == oldId)
                        item.SelectionIds[i] = newId;
            if (item.Selection != null)
                for (int i = 0; i < item.Selection.Count; i++)
                    if (item.Selection[i] == old)
                        item.Selection[i] = next;
            // Repair records keep both the piece and its ZDO, so both are swapped.
            if (item.Repairs != null)
                foreach (Plugin.BuildingRepairRecord repair in item.Repairs)
                    if (repair.Piece == old)
                    {
                        repair.Piece = next;
                        repair.Zdo = BuildingView(next).GetZDO();
                    }
            if (item.Edits != null)
                foreach (Plugin.EditChange edit in item.Edits)
                    if (edit.Current == old)
                    {
                        edit.Current = next;
                        edit.LiveZdo = BuildingView(next).GetZDO();
                    }
        }
    }

    /// <summary>
    /// Applies whichever preview is pending, checking them in order: base recovery, then deletion,
    /// then blueprint placement, then move or replace edits.
    /// </summary>
    private void ApplyBuildingEdits()
    {
        if (_baseRestorePreview != null)
        {
            ApplyBaseRecovery();
            return;
        }
        if (_deletePreview != null)
        {
            ApplyBuildingDeletion();
            return;
        }
        if (_editPreview?.Any(c => c.Placement) == true)
        {
            ApplyBlueprint();
            return;
        }
        if (_editPreview == null || _buildingJob != null || Player.m_localPlayer == null || Player.m_localPlayer.IsDead())
            return;
        List<Plugin.EditChange> commands = _editPreview;
        // Before anything is written, every piece must still match its before snapshot and every
        // target must still pass `EditDestination`. Otherwise the whole preview is thrown away.
        if (commands.Any(c => !EditMatches(c.Current, c.LiveZdo, c.Before, false) || !EditDestination(c.After.Position)))
        {
            CancelEditPreview();
            _editStatus = "Исходные детали, доступ или зона изменились. Создай новый предпросмотр.";
            return;
        }
        Dictionary<Plugin.EditChange, Piece> replacements = new();
        List<Plugin.EditChange> moved = new();
        List<Plugin.EditChange> completed = new();
        try
        {
            // Replacements are created first while the originals still stand. If creation fails,
            // nothing has moved yet and the catch block removes the new objects.
            foreach (Plugin.EditChange command in commands.Where(c => c.Replacement))
                replacements[command] = CreateEditedPiece(command.After, command.Before);
            foreach (Plugin.EditChange command in commands.Where(c => !c.Replacement))
            {
                moved.Add(command);
                SetEditedPose(command.Current, command.After);
            }
            // Originals are destroyed only after every replacement exists and every move is done.
            // Each finished swap counts as completed at once, because it cannot be rolled back
            // here.
            foreach (Plugin.EditChange command in commands.Where(c => c.Replacement))
            {
                if (!BuildingAccess(command.Current, true))
                    throw new InvalidOperationException("Доступ к исходной детали изменился.");
                Piece old = command.Current;
                Piece next = replacements[command];
                ZDOID oldId = command.LiveZdo.m_uid;
                ZNetScene.instance.Destroy(old.gameObject);
                RedirectBuildingReferences(old, next, oldId);
                command.Current = next;
                command.LiveZdo = BuildingView(next).GetZDO();
                completed.Add(command);
            }
            // Moves count as completed only once the whole try block succeeds. If it fails, the
            // catch block puts them back.
            completed.AddRange(moved);
        }
        catch (Exception e)
        {
            // A move whose revert fails stays in place, so it is added to completed and can still
            // be undone.
            foreach (Plugin.EditChange command in moved)
                try { SetEditedPose(command.Current, command.Before); }
                catch { if (!completed.Contains(command)) completed.Add(command); }
            // Replacements whose original was never destroyed are removed, so no duplicate pieces
            // stay in the world.
            foreach (KeyValuePair<Plugin.EditChange, Piece> item in replacements)
                if (!completed.Contains(item.Key) && item.Value != null)
                    ZNetScene.instance.Destroy(item.Value.gameObject);
            _editStatus = "Применение остановлено: " + e.Message + ". Выполнено: " + completed.Count + "; для них доступен Ctrl+Z.";
            base.Logger.LogError("[Building edit] " + e);
        }
        if (completed.Count > 0)
        {
            // The undo label is chosen from the first command's kind; one preview holds only moves
            // or only replacements, since it comes from a single edit mode.
            PushBuildingUndo(new Plugin.BuildingUndo { Name = commands[0].Replacement ? "Замена деталей: " + completed.Count : "Перемещение / поворот: " + completed.Count, Edits = completed });
            // Transforms are synced before the wear refresh, so the collider and support work sees
            // the new poses.
            Physics.SyncTransforms();
            foreach (Plugin.EditChange command in completed)
                try { RefreshEditedWear(command.Current); }
                catch (Exception e) { base.Logger.LogWarning("[Building support] " + e.Message); }
            ClearEditedNeighbors();
            // Only a fully successful run overwrites the status; after a partial failure the
            // status message set in the catch block is kept.
            if (completed.Count == commands.Count)
                _editStatus = "Применено к " + completed.Count + " деталям. Ctrl+Z — отмена. При потере опоры детали могут разрушиться по правилам игры.";
        }
        CancelEditPreview();
        // Setting these timers to zero forces an immediate rescan and highlight refresh on the
        // next update.
        _buildingScanAt = 0f;
        _buildingHighlightAt = 0f;
    }

    /// <summary>
    /// Reverts a list of edits, newest first. Any item whose piece no longer matches its after
    /// snapshot, or whose target position fails `EditDestination`, is counted as skipped and left
    /// as it is.
    /// </summary>
    private void UndoBuildingEdits(List<Plugin.EditChange> edits)
    {
        CancelEditPreview();
        int undone = 0;
        int skipped = 0;
        // Going in reverse undoes changes in the opposite order to how they were made.
        foreach (Plugin.EditChange command in edits.AsEnumerable().Reverse())
            try
            {
                // Preserve concurrent host or other-player edits.
                if (!EditMatches(command.Current, command.LiveZdo, command.After, command.Placement) ||
                    !EditDestination(command.Placement ? command.After.Position : command.Before.Position))
                {
                    skipped++;
                    continue;
                }
                // Undoing a placement just removes the placed piece and forgets it in both
                // selection collections.
                if (command.Placement)
                {
                    ZDOID placed = command.LiveZdo.m_uid;
                    ZNetScene.instance.Destroy(command.Current.gameObject);
                    _buildingSelection.Keys.Remove(placed);
                    _buildingSelected.Remove(command.Current);
                    undone++;
                    continue;
                }
                if (command.Replacement)
                {
                    Piece old = command.Current;
                    // The original prefab and data are rebuilt from the before snapshot and its
                    // stored ZDO values.
                    Piece restored = CreateEditedPiece(command.Before, command.Before);
                    ZDOID oldId = command.LiveZdo.m_uid;
                    // If the current piece cannot be destroyed, the rebuilt one is removed again,
                    // so two pieces never overlap. The rethrow marks the item as skipped.
                    try { ZNetScene.instance.Destroy(old.gameObject); }
                    catch
                    {
                        ZNetScene.instance.Destroy(restored.gameObject);
                        throw;
                    }
                    RedirectBuildingReferences(old, restored, oldId);
                    command.Current = restored;
                }
                else
                {
                    SetEditedPose(command.Current, command.Before);
                }
                RefreshEditedWear(command.Current);
                undone++;
            }
            catch (Exception e)
            {
                skipped++;
                base.Logger.LogWarning("[Building edit undo] " + e);
            }
        Physics.SyncTransforms();
        ClearEditedNeighbors();
        _buildingScanAt = _buildingHighlightAt = 0f;
        // The same summary goes to the blueprint, edit and building status fields, so it shows on
        // whichever panel is open.
        _blueprintStatus = _editStatus = _buildingStatus = "Отменено: " + undone + ". Пропущено изменённых или недоступных: " + skipped + ".";
    }

    /// <summary>
    /// Runs every frame. It resets state when the player or scene changes, builds the prefab
    /// catalogue, cancels broken previews, syncs flagged remote poses, runs the delayed support
    /// clear and handles Escape.
    /// </summary>
    private void UpdateBuildingEditor()
    {
        AuditBuildingPrefabs();
        Player player = Player.m_localPlayer;
        // A new player or scene makes previews and cached pieces point at objects from the old
        // world, so they are cleared.
        if (player != _buildingPlayer || ZNetScene.instance != _buildingScene)
        {
            CancelEditPreview();
            _blueprintHasAnchor = false;
            _editNetworkPieces.Clear();
            _editRefreshSupport.Clear();
        }
        if (player == null)
            return;
        if (_editCatalogScene != ZNetScene.instance)
        {
            _editCatalogScene = ZNetScene.instance;
            _editCatalogStarted = false;
            _editPrefabNames = null;
            _editPrefabs.Clear();
            _editTarget = null;
            _editSource = null;
        }
        // The catalogue only starts loading while the window is open on tab 20. An empty name list
        // leaves it unstarted, so loading is tried again later.
        if (_showWindow && _activeTab == 20 && !_editCatalogStarted && _editCatalogScene != null)
        {
            _editPrefabNames = _editCatalogScene.GetPrefabNames();
            _editPrefabIndex = 0;
            _editCatalogStarted = _editPrefabNames != null && _editPrefabNames.Count > 0;
            if (!_editCatalogStarted)
                _editPrefabNames = null;
        }
        if (_editPrefabNames != null)
        {
            // At most 20 prefab names are checked per frame, spreading the catalogue cost over
            // frames. For example, 1,000 names take 50 frames.
            for (int i = 0; i < 20 && _editPrefabIndex < _editPrefabNames.Count; i++)
            {
                GameObject prefab = _editCatalogScene.GetPrefab(_editPrefabNames[_editPrefabIndex++]);
                if (StaticBuilding(prefab, false))
                    _editPrefabs.Add(prefab);
            }
            if (_editPrefabIndex >= _editPrefabNames.Count)
                _editPrefabNames = null;
        }
        // The preview is cancelled if the player dies or a non-placement piece has been destroyed;
        // placements have no existing piece to lose.
        if (_editPreview != null && (player.IsDead() || _editPreview.Any(c => !c.Placement && c.Current == null)))
        {
            CancelEditPreview();
            _blueprintStatus = _editStatus = "Предпросмотр отменён: исходная деталь исчезла или персонаж погиб.";
        }
        // Ghosts are hidden while the window is open, in photo mode or when the player is dead.
        if (_editGhostRoot != null)
            _editGhostRoot.SetActive(!_showWindow && !_photoMode && !player.IsDead());
        // A new piece list within 140 units is fetched only after the previous list is fully
        // processed and at least one second has passed.
        if (Time.unscaledTime >= _editNetworkAt && _editNetworkIndex >= _editNetworkPieces.Count)
        {
            _editNetworkAt = Time.unscaledTime + 1f;
            _editNetworkIndex = 0;
            _editNetworkPieces.Clear();
            Piece.GetAllPiecesInRadius(player.transform.position, 140f, _editNetworkPieces);
        }
        // At most 15 pieces are checked per frame. Pieces this client owns are skipped, since they
        // already hold the real pose.
        for (int i = 0; i < 15 && _editNetworkIndex < _editNetworkPieces.Count; i++)
        {
            Piece piece = _editNetworkPieces[_editNetworkIndex++];
            ZNetView view = BuildingView(piece);
            if (view == null || !view.IsValid() || view.IsOwner())
                continue;
            ZDO zdo = view.GetZDO();
            if (zdo.GetInt(EditPoseKey, 0) != 1 || !StaticBuilding(piece.gameObject, false))
                continue;
            Vector3 zdoPosition = zdo.GetPosition();
            Quaternion zdoRotation = zdo.GetRotation();
            // The local transform is snapped only if it is more than 1 mm (squared 1e-6) or more
            // than 0.02° away from the ZDO pose. This avoids refreshing wear every frame over
            // float noise.
            if ((piece.transform.position - zdoPosition).sqrMagnitude > 1e-06f ||
                Quaternion.Angle(piece.transform.rotation, zdoRotation) > 0.02f)
            {
                piece.transform.SetPositionAndRotation(zdoPosition, zdoRotation);
                Physics.SyncTransforms();
                try { RefreshEditedWear(piece); }
                catch (Exception e) { base.Logger.LogWarning("[Remote building pose] " + e.Message); }
            }
        }
        // This is the delayed clear scheduled by `RefreshEditedWear`, run once its one-second
        // deadline has passed.
        if (_editRefreshSupport.Count > 0 && Time.unscaledTime >= _editSupportAt)
        {
            ClearEditedNeighbors();
            _editRefreshSupport.Clear();
        }
        // Escape cancels the preview only when no other handler used it this frame, the window is
        // closed, no key binding is being captured and no game text field is active. It then
        // claims the frame so other Escape handlers skip it.
        if (_editPreview != null && !WorldBuildInputBlocked && EscapeCloseFrame != Time.frameCount && !_showWindow &&
            _captureBinding == null && Input.GetKeyDown(KeyCode.Escape) && !UtilityGameTextActive())
        {
            CancelEditPreview();
            EscapeCloseFrame = Time.frameCount;
            _blueprintStatus = _editStatus = "Предпросмотр отменён. Мир не изменён.";
        }
    }

    /// <summary>
    /// Clears the cached support of every piece within 140 units of the player, so pieces near an
    /// edit recompute stability. A failure on one piece is logged and the loop continues.
    /// </summary>
    private void ClearEditedNeighbors()
    {
        if (Player.m_localPlayer == null)
            return;
        List<Piece> nearby = [];
        Piece.GetAllPiecesInRadius(Player.m_localPlayer.transform.position, 140f, nearby);
        foreach (Piece piece in nearby)
        {
            WearNTear wear = piece == null ? null : piece.GetComponent<WearNTear>();
            if (wear != null)
                try { EditClearSupport.Invoke(wear, null); }
                catch (Exception e) { base.Logger.LogWarning("[Building support cache] " + e.Message); }
        }
    }

    /// <summary>
    /// Draws a labelled numeric field with − and + buttons that step the value and clamp it to
    /// [min, max]. It moves `y` down by 82 in total. Text that does not parse makes the buttons do
    /// nothing.
    /// </summary>
    private void DrawEditNumber(string label, ref string text, float step, float min, float max, float width, ref float y)
    {
        BuildingText(new Rect(0f, y, width, 30f), label);
        y += 34f;
        string before = text;
        if (WorldButton(new Rect(0f, y, 44f, 38f), "−", false) && EditParse(text, out float value))
            text = Mathf.Clamp(value - step, min, max).ToString("0.###", CultureInfo.InvariantCulture);
        text = GUI.TextField(new Rect(52f, y, width - 104f, 38f), text, 12, _playerInputStyle);
        if (WorldButton(new Rect(width - 44f, y, 44f, 38f), "+", false) && EditParse(text, out value))
            text = Mathf.Clamp(value + step, min, max).ToString("0.###", CultureInfo.InvariantCulture);
        // Any change to the text, typed or stepped, is reported so the draft can react.
        if (before != text)
            EditDraftChanged();
        y += 48f;
    }
}
