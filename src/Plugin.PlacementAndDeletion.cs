/*
 * Builds placement previews for saved blueprints and spawns them; it also previews, deletes and
 * restores batches of selected building pieces. Both flows first fill _editPreview with EditChange
 * entries and draw ghosts. A later call then rechecks every entry against the live world before
 * spawning or destroying anything. Each flow ends by pushing an undo entry, syncing physics,
 * clearing neighbour state and zeroing the scan and highlight timestamps. Deletion batches are
 * tied to the scene, world UID and player ID captured at preview time, and DeletionSession refuses
 * any batch whose values differ from the current ones.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace ValheimCheatMenu
{
    public partial class Plugin : BaseUnityPlugin
    {
        #region Preview lifecycle
        /// <summary>
        /// Falls back to the selected blueprint and returns silently during a building job or
        /// without a live player. The old preview is cancelled before any validation, so a rejected
        /// attempt leaves no stale ghosts behind.
        /// </summary>
        private void PreviewBlueprint(BuildingBlueprint blueprint = null)
        {
            blueprint = blueprint ?? SelectedBlueprint();
            Player player = Player.m_localPlayer;
            if(_buildingJob != null || player == null || player.IsDead()) return;
            CancelEditPreview();
            if(blueprint == null || !blueprint.Valid())
            {
                _blueprintStatus = "Выбери сохранённый чертёж.";
                return;
            }
            if(!_blueprintHasAnchor)
            {
                _blueprintStatus = "Сначала задай точку размещения перед персонажем.";
                return;
            }
            float x, y, z, yaw;
            // The single `|` forces all four parses to run, so every out value is assigned. The
            // `||` then runs AllowedOffset only when every field parsed; any parse failure skips
            // it and returns.
            if(!EditParse(_blueprintX, out x) | !EditParse(_blueprintY, out y)
                | !EditParse(_blueprintZ, out z) | !EditParse(_blueprintYaw, out yaw)
                || !BuildingEditRules.AllowedOffset(x, y, z, yaw))
            {
                _blueprintStatus = "Смещение: от −50 до 50 м; угол: от −180° до 180°.";
                return;
            }
            try
            {
                List<EditChange> plan = new List<EditChange>();
                foreach(BlueprintPiece piece in blueprint.Pieces)
                {
                    // A missing or non-static prefab throws, and the catch below discards the
                    // whole preview, so one bad piece blocks the entire blueprint.
                    GameObject prefab = ZNetScene.instance.GetPrefab(piece.Prefab);
                    if(!StaticBuilding(prefab, true))
                        throw new InvalidOperationException(
                            "Недоступная или неподдерживаемая деталь: " + piece.Prefab);
                    // Layout as read here: 0–2 local position, 3–6 rotation quaternion, 7–9 scale,
                    // and 10 health as a fraction of the prefab's maximum.
                    float[] v = piece.Values;
                    // The stored local position is passed with a zero pivot and a destination of
                    // the anchor plus the typed offset, together with the same yaw that turns each
                    // piece's rotation below.
                    EditPoint place = BuildingEditRules.Transform(new EditPoint(v[0], v[1], v[2]),
                        new EditPoint(0, 0, 0), new EditPoint(
                        _blueprintAnchor.x + x, _blueprintAnchor.y + y, _blueprintAnchor.z + z), yaw);
                    // The yaw around world Y is applied on top of each piece's normalized stored
                    // rotation, so the copy turns as one body. The creator is left empty here and
                    // set only after spawning in ApplyBlueprint.
                    EditState state = new EditState { Prefab = prefab,
                        Position = new Vector3((float)place.X, (float)place.Y, (float)place.Z),
                        Rotation = Quaternion.Euler(0f, yaw, 0f)
                            * new Quaternion(v[3], v[4], v[5], v[6]).normalized,
                        Scale = new Vector3(v[7], v[8], v[9]),
                        Maximum = prefab.GetComponent<WearNTear>().m_health, Creator = 0,
                        CreatorIndex = -1 };
                    // Example: a prefab with m_health 400 and a stored fraction of 0.5 gives 200.
                    state.Health = state.Maximum * v[10];
                    // This rejects NaN, infinite and non-positive values. A stored fraction of 0
                    // gives health 0 and aborts the preview.
                    if (!BuildingRules.Finite(state.Maximum)
                        || !BuildingRules.Finite(state.Health)
                        || state.Maximum <= 0f || state.Health <= 0f)
                        throw new InvalidOperationException("Недопустимая прочность детали: " + piece.Prefab);
                    if(!EditDestination(state.Position))
                        throw new InvalidOperationException(
                            "Часть чертежа вне загруженной зоны, дальше 100 м или закрыта оберегом.");
                    plan.Add(new EditChange { After = state, Placement = true });
                }
                // The preview and its blueprint id are stored only after every piece has passed,
                // so a preview is always complete.
                _editPreview = plan;
                _blueprintPreviewId = blueprint.Id;
                BuildEditGhosts();
                _blueprintStatus = "Предпросмотр «" + blueprint.Name + "»: " + plan.Count +
                    " деталей. Проверь положение и опоры, затем нажми «Разместить копию».";
            }
            catch(Exception ex)
            {
                CancelEditPreview();
                _blueprintStatus = "Предпросмотр не создан: " + ex.Message;
                Logger.LogWarning("[Blueprint preview] " + ex);
            }
        }

        /// <summary>
        /// Reads the local platform user ID by reflection through three properties in turn: the
        /// static DistributionPlatform, its LocalUser, then PlatformUserID. If any type or property
        /// cannot be resolved, an exception is thrown. Since it is only called inside
        /// ApplyBlueprint's try, that happens before any piece is spawned.
        /// </summary>
        private object BlueprintPlatformUser()
        {
            object manager = AccessTools.Property(
                AccessTools.TypeByName("Splatform.PlatformManager"), "DistributionPlatform")
                .GetValue(null, null);
            object local = AccessTools.Property(
                AccessTools.TypeByName("Splatform.IDistributionPlatform"), "LocalUser")
                .GetValue(manager, null);
            return AccessTools.Property(
                AccessTools.TypeByName("Splatform.IUser"), "PlatformUserID").GetValue(local, null);
        }

        /// <summary>
        /// Refuses while a base-restore preview is pending. It accepts only previews whose entries
        /// are all placements, so a deletion or edit preview in _editPreview is never spawned here.
        /// </summary>
        private void ApplyBlueprint()
        {
            if(_baseRestorePreview != null)
            {
                _blueprintStatus = "Применяй восстановление на странице «Восстановление базы».";
                return;
            }
            if(_editPreview == null || !_editPreview.All(c => c.Placement) || _buildingJob != null
                || Player.m_localPlayer == null || Player.m_localPlayer.IsDead())
                return;
            List<EditChange> plan = _editPreview;
            List<EditChange> created = new List<EditChange>();
            // Prevalidate everything before the first spawn: placement must stay atomic.
            if(plan.Any(c => !StaticBuilding(c.After.Prefab, true)
                || !EditDestination(c.After.Position)))
            {
                CancelEditPreview();
                _blueprintStatus = "Зона или доступ изменились. Обнови предпросмотр.";
                return;
            }
            try
            {
                // The platform user and the SetCreator method are resolved once, before the loop.
                // A failure at this point leaves created empty, so nothing needs rolling back.
                object platformUser = BlueprintPlatformUser();
                MethodInfo setCreator = AccessTools.Method(typeof(Piece), "SetCreator");
                foreach(EditChange change in plan)
                {
                    // The ghost state serves as both arguments. The change joins created right
                    // after its ZDO is read, so any later failure in the same iteration still gets
                    // the piece removed by the catch.
                    change.Current = CreateEditedPiece(
                        change.After, change.After, true);
                    ZNetView view = BuildingView(change.Current);
                    change.LiveZdo = view.GetZDO();
                    created.Add(change);
                    setCreator.Invoke(change.Current, new object[] {
                        Player.m_localPlayer.GetPlayerID(), platformUser
                    });
                    // After is recaptured from the live piece so that undo compares against what
                    // actually spawned. Scale is then written to the ZDO both as a vector and as
                    // its x component.
                    change.After = CaptureEditState(change.Current);
                    change.LiveZdo.Set(ZDOVars.s_scaleHash, change.After.Scale);
                    change.LiveZdo.Set(ZDOVars.s_scaleScalarHash, change.After.Scale.x);
                }
                // One undo entry covers the whole batch, so a single Ctrl+Z removes the copy.
                PushBuildingUndo(new BuildingUndo { Name =
                    "Размещение чертежа: " + created.Count, Edits = created });
                _blueprintStatus = "Размещено деталей: " + created.Count +
                    ". Ctrl+Z — убрать копию. Расхода ресурсов нет.";
            }
            catch(Exception ex)
            {
                // Rollback destroys each created piece that is still accessible. Pieces that
                // cannot be destroyed, or whose destruction throws, go into left and get their own
                // undo entry so they can be removed later.
                List<EditChange> left = new List<EditChange>();
                foreach(EditChange change in created)
                {
                    try
                    {
                        if(change.Current != null && BuildingAccess(change.Current, true))
                            ZNetScene.instance.Destroy(change.Current.gameObject);
                        else if(change.Current != null) left.Add(change);
                    }
                    catch{ left.Add(change); }
                }
                if(left.Count > 0) PushBuildingUndo(new BuildingUndo
                {
                    Name = "Незавершённая копия: " + left.Count,
                    Edits = left
                });
                _blueprintStatus = "Размещение остановлено: " + ex.Message +
                    (left.Count == 0 ? ". Созданные детали убраны." :
                    ". Осталось деталей: " + left.Count + "; доступна отмена.");
                Logger.LogError("[Blueprint placement] " + ex);
            }
            // Runs on both the success and failure paths: transforms are synced first so the wear
            // refresh sees the new colliders. A wear refresh failure is only logged.
            Physics.SyncTransforms();
            foreach(EditChange change in created)
            {
                if(change.Current != null && BuildingView(change.Current) != null
                    && BuildingView(change.Current).IsValid())
                {
                    try { RefreshEditedWear(change.Current); }
                    catch(Exception ex)
                    { Logger.LogWarning("[Blueprint support] " + ex.Message); }
                }
            }
            // Neighbour state, the preview and both timestamps are reset whether the placement
            // succeeded or not.
            ClearEditedNeighbors();
            CancelEditPreview();
            _buildingScanAt = 0f;
            _buildingHighlightAt = 0f;
        }
        #endregion

        #region Batch deletion
        /// <summary>
        /// Valid only when the scene object, the world UID and the player ID all equal the ones
        /// stored in the batch and the player is alive, so a batch never acts in another world or
        /// session.
        /// </summary>
        private bool DeletionSession(BuildingDeletion batch)
        { Player player = Player.m_localPlayer;
            return batch != null && player != null && !player.IsDead()
                && ZNet.instance != null && ZNetScene.instance != null
                && ZNetScene.instance == batch.Scene
                && ZNet.instance.GetWorldUID() == batch.World
                && player.GetPlayerID() == batch.Player; }

        /// <summary>
        /// The piece must be player-placed, accessible, and within the allowed destination. Both
        /// the live object and the prefab registered in its ZDO must be static, with doors allowed.
        /// </summary>
        private bool DeletionCandidate(Piece piece)
        {
            return piece != null && piece.IsPlacedByPlayer()
                && BuildingAccess(piece, true) && EditDestination(piece.transform.position)
                && StaticBuilding(piece.gameObject, true) && StaticBuilding(BuildingPrefab(piece), true);
        }

        /// <summary>
        /// Syncs the selection first and snapshots at most BuildingSelectionLimit pieces with
        /// ToArray, so the loop is unaffected by later changes to the selection.
        /// </summary>
        private void CreateDeletionPreview()
        {
            CancelEditPreview();
            SyncBuildingSelection(true);
            Player player = Player.m_localPlayer;
            if(player == null || player.IsDead() || ZNet.instance == null
                || ZNetScene.instance == null || _buildingJob != null) return;
            BuildingDeletion batch = new BuildingDeletion { World = ZNet.instance.GetWorldUID(),
                Player = player.GetPlayerID(), Scene = ZNetScene.instance };
            foreach(Piece piece in _buildingSelected.Take(BuildingSelectionLimit).ToArray())
            {
                try
                {
                    if(!DeletionCandidate(piece)){ batch.Skipped++; continue; }
                    ZNetView view = BuildingView(piece);
                    // CaptureEditState throws for pieces with network connections or no health;
                    // the catch counts those as skipped rather than aborting the batch.
                    DeletedBuilding record = new DeletedBuilding { Original = piece, Id = view.GetZDO().m_uid,
                        Zdo = view.GetZDO(), State = CaptureEditState(piece) };
                    // Records the ZDO ids of pieces within 0.2 m at preview time.
                    // DeletionAnchorFree later accepts those as allowed overlaps when restoring.
                    List<Piece> anchors = new List<Piece>();
                    Piece.GetAllPiecesInRadius(record.State.Position, 0.2f, anchors);
                    foreach(Piece anchor in anchors)
                    {
                        ZNetView anchorView = BuildingView(anchor);
                        if(anchorView != null && anchorView.IsValid())
                            record.ExistingAnchors.Add(anchorView.GetZDO().m_uid);
                    }
                    batch.Records.Add(record);
                }
                catch(Exception ex){ batch.Skipped++; Logger.LogWarning("[Delete preview] " + ex.Message); }
            }
            // An empty batch sets no preview, so Apply has nothing to act on.
            if(batch.Records.Count == 0)
            {
                _editStatus = "Нет доступных строительных деталей для удаления. Устройства, содержимое и чужие объекты пропускаются.";
                return;
            }
            try
            {
                _deletePreview = batch;
                // Each entry uses the captured state as both Before and After, so the ghosts show
                // the pieces in place.
                _editPreview = batch.Records.Select(r => new EditChange
                    { Current = r.Original, LiveZdo = r.Zdo, Before = r.State, After = r.State }).ToList();
                BuildEditGhosts();
                _editStatus = "Будет удалено: " + batch.Records.Count + ". Пропущено: " + batch.Skipped +
                    ". Красный — детали на удаление. Проверь их в игре и нажми «Удалить». Ctrl+Z восстановит удалённое.";
            }
            catch(Exception ex){ CancelEditPreview(); _editStatus = "Предпросмотр удаления не создан: " + ex.Message; }
        }

        /// <summary>
        /// Checks the whole batch before the first destroy, then rechecks each record just before
        /// destroying it, and stops at the first failure.
        /// </summary>
        private void ApplyBuildingDeletion()
        {
            BuildingDeletion batch = _deletePreview;
            if(!DeletionSession(batch) || _buildingJob != null) return;
            if(batch.Records.Any(r => !DeletionCandidate(r.Original)
                || !EditMatches(r.Original, r.Zdo, r.State, true)))
            {
                CancelEditPreview();
                _editStatus = "Детали или доступ изменились. Создай новый предпросмотр удаления.";
                return;
            }
            // Copies the world, player and scene so that DeletionSession accepts the completed
            // batch when undo runs.
            BuildingDeletion completed = new BuildingDeletion { World = batch.World,
                Player = batch.Player, Scene = batch.Scene };
            string error = null;
            foreach(DeletedBuilding record in batch.Records)
            {
                try
                {
                    if(!DeletionSession(batch) || !DeletionCandidate(record.Original)
                        || !EditMatches(record.Original, record.Zdo, record.State, true))
                        throw new InvalidOperationException("Изменился доступ или состояние детали");
                    batch.Scene.Destroy(record.Original.gameObject);
                    completed.Records.Add(record);
                    // Destroyed pieces leave both selection sets, so the selection does not keep
                    // dead references.
                    _buildingSelected.Remove(record.Original);
                    _buildingSelection.Keys.Remove(record.Id);
                }
                catch(Exception ex)
                {
                    ZNetView view = BuildingView(record.Original);
                    // Server-side destroy may already be finished; do not hide a removed piece.
                    if(record.Original == null || view == null || !view.IsValid())
                        if(!completed.Records.Contains(record)) completed.Records.Add(record);
                    error = ex.Message;
                    Logger.LogWarning("[Building delete] " + ex);
                    // Stops at the first failure; later records stay in the world and are not
                    // added to the undo entry.
                    break;
                }
            }
            // An undo entry is pushed only when at least one piece was removed.
            if(completed.Records.Count > 0)
                PushBuildingUndo(new BuildingUndo { Name = "Удаление: " + completed.Records.Count + " деталей",
                    Deleted = completed });
            _editStatus = _buildingStatus = "Удалено: " + completed.Records.Count + " / " + batch.Records.Count +
                ". Пропущено при подготовке: " + batch.Skipped + ". Ctrl+Z — восстановить." +
                (error == null ? "" : " Остановлено: " + error + ".");
            CancelEditPreview();
            Physics.SyncTransforms();
            ClearEditedNeighbors();
            SyncBuildingSelection(true);
            _buildingScanAt = _buildingHighlightAt = 0f;
        }

        /// <summary>
        /// The saved spot counts as free only if every piece within 5 cm of it (0.0025 is 0.05
        /// squared) either was already nearby at preview time or was restored from this batch. For
        /// example, a wall built at that spot after the deletion blocks the restore. A nearby piece
        /// whose view is invalid also blocks it.
        /// </summary>
        private bool DeletionAnchorFree(DeletedBuilding record, BuildingDeletion batch)
        {
            List<Piece> anchors = new List<Piece>();
            Piece.GetAllPiecesInRadius(record.State.Position, 0.2f, anchors);
            foreach(Piece anchor in anchors)
            {
                if(anchor == null || (anchor.transform.position - record.State.Position).sqrMagnitude > 0.0025f) continue;
                ZNetView view = BuildingView(anchor);
                if(view == null || !view.IsValid()) return false;
                if(!record.ExistingAnchors.Contains(view.GetZDO().m_uid)
                    && !batch.Records.Any(r => r.RestoredOnce
                        && r.RestoredId.Equals(view.GetZDO().m_uid))) return false;
            }
            return true;
        }

        private void UndoBuildingDeletion(BuildingDeletion batch)
        {
            // In the wrong session the whole batch is pushed back onto the undo stack, so the
            // restore is not lost.
            if(!DeletionSession(batch))
            { PushBuildingUndo(new BuildingUndo { Name = "Восстановление удаления", Deleted = batch });
                _buildingStatus = _editStatus = "Нужен исходный мир и персонаж для восстановления."; return; }
            int restored = 0;
            List<DeletedBuilding> remaining = new List<DeletedBuilding>();
            foreach(DeletedBuilding record in batch.Records)
            {
                // Records already restored are skipped, so a repeated Ctrl+Z only retries the
                // rest.
                if(record.RestoredOnce) continue;
                try
                {
                    // A record is deferred without error if the old ZDO or instance still exists
                    // (the deletion is still syncing), the destination is not allowed, the prefab
                    // is not static, or the spot is taken.
                    if(ZDOMan.instance == null || ZDOMan.instance.GetZDO(record.Id) != null
                        || batch.Scene.FindInstance(record.Id) != null
                        || !EditDestination(record.State.Position)
                        || !StaticBuilding(record.State.Prefab, true) || !DeletionAnchorFree(record, batch))
                    { remaining.Add(record); continue; }
                    // RestoredId is stored so that DeletionAnchorFree accepts this piece as a
                    // neighbour of later records in the same batch.
                    record.Restored = CreateEditedPiece(record.State, record.State, true);
                    record.RestoredId = BuildingView(record.Restored).GetZDO().m_uid;
                    record.RestoredOnce = true;
                    restored++;
                    RedirectBuildingReferences(record.Original, record.Restored, record.Id);
                    _buildingSelected.Add(record.Restored);
                    _buildingSelection.Keys.Add(BuildingView(record.Restored).GetZDO().m_uid);
                    try { RefreshEditedWear(record.Restored); }
                    catch(Exception ex){ Logger.LogWarning("[Delete restore support] " + ex.Message); }
                }
                catch(Exception ex)
                {
                    // A record that failed after RestoredOnce was set is not queued again, so it
                    // is never spawned twice.
                    if(!record.RestoredOnce) remaining.Add(record);
                    Logger.LogWarning("[Delete undo] " + ex);
                }
            }
            // The same batch object is pushed back. Its restored records are skipped on the next
            // attempt by the RestoredOnce check.
            if(remaining.Count > 0) PushBuildingUndo(new BuildingUndo
                { Name = "Осталось восстановить: " + remaining.Count, Deleted = batch });
            Physics.SyncTransforms();
            ClearEditedNeighbors();
            _buildingScanAt = _buildingHighlightAt = 0f;
            _editStatus = _buildingStatus = "Восстановлено: " + restored + ". Осталось: " + remaining.Count +
                (remaining.Count > 0 ?
                ". Место занято, зона недоступна или удаление ещё синхронизируется. " +
                "Устрани причину и повтори Ctrl+Z." : ". Выделение восстановлено.");
        }
        #endregion

        /// <summary>
        /// Logs once per scene instance, and only after the "woodwall" prefab is loaded. For each
        /// listed prefab it logs both StaticBuilding results, the ZNetView count, each Rigidbody's
        /// kinematic flag and every script's type and assembly.
        /// </summary>
        private void AuditBuildingPrefabs()
        {
            ZNetScene scene = ZNetScene.instance;
            if(scene == null || scene == _buildingAuditScene || scene.GetPrefab("woodwall") == null) return;
            _buildingAuditScene = scene;
            foreach(string name in new[] { "woodwall", "wood_roof", "wood_roof_ocorner",
                "stone_floor_2x2", "wood_door", "wood_gate", "darkwood_gate", "iron_grate" })
            {
                GameObject prefab = scene.GetPrefab(name);
                if(prefab == null) continue;
                Logger.LogInfo("[Building audit] " + name + " static=" + StaticBuilding(prefab, false) +
                    "; blueprint=" + StaticBuilding(prefab, true) +
                    "; views=" + prefab.GetComponentsInChildren<ZNetView>(true).Length +
                    "; bodies=" + string.Join(", ", prefab.GetComponentsInChildren<Rigidbody>(true).Select(
                        r => r.name + ":kinematic=" + r.isKinematic)) +
                    "; scripts=" + string.Join(", ", prefab.GetComponentsInChildren<MonoBehaviour>(true).Select(
                        c => c == null ? "missing" : c.GetType().FullName + "@" + c.gameObject.name +
                            "[" + c.GetType().Assembly.GetName().Name + "]")));
            }
        }

        /// <summary>
        /// The root needs Piece, WearNTear and ZNetView, and the hierarchy, inactive children
        /// included, must hold exactly one ZNetView. Any Rigidbody fails the check, except a
        /// kinematic one on a door when doors are allowed. Every MonoBehaviour must exist, since
        /// missing scripts are null, and must pass StaticComponent.
        /// </summary>
        private bool StaticBuilding(GameObject obj, bool allowBlueprintDoor = false)
        {
            if(obj == null || obj.GetComponent<Piece>() == null || obj.GetComponent<WearNTear>() == null
                || obj.GetComponent<ZNetView>() == null) return false;
            bool door = allowBlueprintDoor && obj.GetComponent<Door>() != null;
            if(obj.GetComponentsInChildren<ZNetView>(true).Length != 1) return false;
            // Door collider/interaction triggers are fixed geometry. A solid
            // body is not, because it may carry physical or simulation state.
            if(obj.GetComponentsInChildren<Rigidbody>(true).Any(body => !door || !body.isKinematic)) return false;
            return obj.GetComponentsInChildren<MonoBehaviour>(true).All(c => c != null
                && BuildingEditRules.StaticComponent(c.GetType().FullName, c.GetType().Assembly.GetName().Name,
                    c.GetType().Assembly == typeof(Piece).Assembly, door));
        }

        /// <summary>
        /// Resolves the prefab from the prefab hash stored in the ZDO, not from the object's name.
        /// It returns null without a valid view or a scene.
        /// </summary>
        private GameObject BuildingPrefab(Piece piece)
        {
            ZNetView view = BuildingView(piece);
            return view != null && view.IsValid() && ZNetScene.instance != null
                ? ZNetScene.instance.GetPrefab(view.GetZDO().GetPrefab()) : null;
        }

        /// <summary>
        /// DoorState is filled only for pieces with a Door. Extra ZDO data is copied into the
        /// state's lists by GetData.
        /// </summary>
        private EditState CaptureEditState(Piece piece)
        {
            WearNTear wear = piece.GetComponent<WearNTear>();
            ZDO zdo = BuildingView(piece).GetZDO();
            EditState state = new EditState { Prefab = BuildingPrefab(piece),
                Position = piece.transform.position, Rotation = piece.transform.rotation,
                Scale = piece.transform.localScale,
                Health = BuildingHealth(piece, wear), Maximum = wear.m_health,
                Creator = piece.GetCreator(), CreatorIndex = piece.GetCreatorPlatformUserIdIndex(),
                DoorState = piece.GetComponent<Door>() == null ? null : zdo.GetInt(ZDOVars.s_state, 0) };
            ZDOConnection connection;
            ZDOExtraData.GetData(zdo.m_uid, out state.Floats, out state.Vectors,
                out state.Quaternions, out state.Ints, out state.Longs, out state.Strings,
                out state.Bytes, out connection);
            // Copy-on-read protects stored editor state and the top-level byte values.
            state.Bytes = state.Bytes.Select(p => new KeyValuePair<int, byte[]>(p.Key,
                p.Value == null ? null : (byte[])p.Value.Clone())).ToList();
            // Pieces with a ZDO connection are rejected, because the captured state cannot carry
            // that link.
            if(connection != null) throw new InvalidOperationException(
                "Деталь имеет сетевые связи и не поддерживает массовое редактирование.");
            // Rejects a missing prefab and health that is non-finite or zero or below, so
            // destroyed pieces are never captured.
            if(state.Prefab == null || !BuildingRules.Finite(state.Health) || state.Health <= 0f)
                throw new InvalidOperationException("Деталь разрушена или её префаб недоступен.");
            return state;
        }

        /// <summary>
        /// Besides access, the same ZDO and static shape, the piece must match the captured state
        /// within tolerances. Position and scale must each be within 1 mm (squared 1e-6), rotation
        /// under 0.02°, and health within 0.01. Creator and door state must match exactly.
        /// </summary>
        private bool EditMatches(Piece piece, ZDO zdo, EditState state, bool allowBlueprintDoor = false)
        {
            if(!BuildingAccess(piece, true) || BuildingView(piece).GetZDO() != zdo
                || !StaticBuilding(piece.gameObject, allowBlueprintDoor))
                return false;
            if(state.DoorState.HasValue && zdo.GetInt(ZDOVars.s_state, 0) != state.DoorState.Value)
                return false;
            WearNTear wear = piece.GetComponent<WearNTear>();
            return BuildingPrefab(piece) == state.Prefab
                && (piece.transform.position - state.Position).sqrMagnitude < 1e-6f
                && Quaternion.Angle(piece.transform.rotation, state.Rotation) < 0.02f
                && (piece.transform.localScale - state.Scale).sqrMagnitude < 1e-6f
                && Mathf.Abs(BuildingHealth(piece, wear) - state.Health) < 0.01f
                && piece.GetCreator() == state.Creator;
        }

        private bool EditDestination(Vector3 position)
        {
            Player player=Player.m_localPlayer;
            // Requires finite coordinates, a distance of at most 100 m from the player (10000 is
            // 100 squared), a position inside the active area, and ward access.
            return player!=null && ZNetScene.instance!=null && BuildingRules.Finite(position.x)
                && BuildingRules.Finite(position.y) && BuildingRules.Finite(position.z)
                && (position-player.transform.position).sqrMagnitude<=10000f
                && !ZNetScene.instance.OutsideActiveArea(position)
                && PrivateArea.CheckAccess(position, 0f, false, false);
        }

        private bool ReadEditNumbers(out Vector3 offset, out float yaw)
        {
            float x, y, z;
            // The single `&` forces every parse to run so each out value is assigned; offset is
            // still returned even when the result is false.
            bool ok=EditParse(_editX,out x)&EditParse(_editY,out y)
                &EditParse(_editZ,out z)&EditParse(_editYaw,out yaw);
            offset=new Vector3(x,y,z);
            return ok&&BuildingEditRules.AllowedOffset(x,y,z,yaw);
        }

        private static bool EditParse(string text,out float value)
        {
            // A comma is accepted as the decimal mark, so "1,5" parses as 1.5. Null becomes an
            // empty string, which fails to parse. Finite rejects the NaN and infinity values that
            // TryParse would accept.
            return float.TryParse((text??"").Replace(',','.'),NumberStyles.Float,
                CultureInfo.InvariantCulture,out value)&&BuildingRules.Finite(value);
        }
    }
}
