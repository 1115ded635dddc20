/*
 * Restores a saved base from a snapshot in two steps. PrepareBaseRecovery compares every snapshot
 * slot with the live world and shows ghosts for only the missing pieces. ApplyBaseRecovery later
 * re-checks those slots and places the pieces. The plan is shared through _baseRestorePreview, so
 * applying needs a prior prepare in the same world, scene instance and player id. DrawBaseRecovery
 * draws the panel that drives both steps, along with snapshot selection and saving. PackBaseState
 * and UnpackBaseState turn a piece's EditState into a versioned Base64 binary record and back,
 * checking size limits on both sides.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace ValheimCheatMenu
{
    public partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Builds a restore plan by sorting each snapshot slot into present, missing or blocked,
        /// and only shows a preview when at least one slot is missing.
        /// </summary>
        private void PrepareBaseRecovery()
        {
            var snap = SelectedBaseSnapshot(); var p = Player.m_localPlayer;
            // Clears any earlier preview first, so a stale plan or stale ghosts never survive a
            // new check, even when one of the guards below returns early.
            CancelEditPreview();
            // Returns silently with no status change when there is no snapshot, no live player or
            // scene, or a building job is already running.
            if (snap == null || p == null || p.IsDead() || ZNet.instance == null || ZNetScene.instance == null || _buildingJob != null) return;
            // Slots are tied to absolute places in one world, so a snapshot from another world is
            // refused outright.
            if (snap.World != ZNet.instance.GetWorldUID()) { _baseStatus = "Снимок принадлежит другому миру. Восстановление доступно только в исходном мире."; return; }
            var plan = new BaseRestorePlan { Snapshot = snap, Scene = ZNetScene.instance, Player = p.GetPlayerID() };
            for (int i = 0; i < snap.Shape.Pieces.Count; i++)
            {
                // Each slot has its own try, so one slot that throws counts as blocked and is
                // logged, and the remaining slots are still checked.
                try
                {
                    var state = BaseSlotState(snap, i);
                    // ClassifyBaseSlot result 0 is treated as present, 1 as missing, and any other
                    // value as blocked; live is only used in the present case.
                    var cls = ClassifyBaseSlot(snap, i, state, out var live);
                    // Records the live object's ZDO id for this slot index, so the snapshot can
                    // later be pointed at the piece that actually stands there.
                    if (cls == 0) { plan.Present++; plan.Existing[i] = BuildingView(live).GetZDO().m_uid; }
                    else if (cls == 1) plan.Missing.Add(new BaseRestoreSlot { Index = i, State = state });
                    else plan.Blocked++;
                }
                catch (Exception ex) { plan.Blocked++; Logger.LogWarning("[Base check] " + ex.Message); }
            }
            _baseStatus = "Целых: " + plan.Present + ". Недостающих: " + plan.Missing.Count + ". Изменённых, занятых или недоступных: " + plan.Blocked + ".";
            // With nothing missing the plan is dropped and no ghosts are built, so the restore
            // button stays disabled.
            if (plan.Missing.Count == 0) return;
            try
            {
                // The plan is stored before the ghosts are built; if ghost creation throws,
                // CancelEditPreview in the catch clears it again.
                _baseRestorePreview = plan;
                // Each missing slot becomes a placement change whose After is the saved state,
                // which is what BuildEditGhosts draws.
                _editPreview = plan.Missing.Select(s => new EditChange { Placement = true, After = s.State }).ToList();
                BuildEditGhosts();
                _baseStatus += " Голубой — только недостающие части. Проверь предпросмотр и нажми «Восстановить».";
            }
            catch (Exception ex) { CancelEditPreview(); _baseStatus = "Предпросмотр не создан: " + ex.Message; }
        }
        /// <summary>
        /// Places the missing pieces from the stored plan, records one undo entry and writes the
        /// new object ids back into the snapshot.
        /// </summary>
        private void ApplyBaseRecovery()
        {
            var plan = _baseRestorePreview;
            var p = Player.m_localPlayer;
            // Scene is compared by reference, so a plan made before the scene was reloaded, or by
            // another player id, is ignored.
            if (plan == null || p == null || p.IsDead() || _buildingJob != null ||
                plan.Scene != ZNetScene.instance || ZNet.instance == null ||
                plan.Snapshot.World != ZNet.instance.GetWorldUID() || plan.Player != p.GetPlayerID()) return;
            List<EditChange> made = new List<EditChange>();
            int skipped = 0;
            foreach (var m in plan.Missing)
            {
                try
                {
                    // Re-classifies each slot because the world may have changed between preview
                    // and apply.
                    var cls = ClassifyBaseSlot(plan.Snapshot, m.Index, m.State, out var now);
                    // A slot filled since the preview is skipped, but its live id is still
                    // recorded so the snapshot points at it.
                    if (cls == 0) { plan.Existing[m.Index] = BuildingView(now).GetZDO().m_uid; skipped++; continue; }
                    if (cls != 1) { skipped++; continue; }
                    var created = CreateEditedPiece(m.State, m.State, true);
                    var view = BuildingView(created);
                    made.Add(new EditChange { Current = created, LiveZdo = view.GetZDO(), After = m.State, Placement = true });
                    plan.Existing[m.Index] = view.GetZDO().m_uid;
                    // A failure while refreshing wear is only logged; the piece stays placed and
                    // counted as made.
                    try { RefreshEditedWear(created); } catch (Exception ex) { Logger.LogWarning("[Base support] " + ex.Message); }
                }
                catch (Exception ex) { skipped++; Logger.LogWarning("[Base restore] " + ex); }
            }
            // The whole batch becomes a single undo entry, and only when at least one piece was
            // created.
            if (made.Count != 0) PushBuildingUndo(new BuildingUndo { Name = "Восстановление базы: " + made.Count, Edits = made });
            // Existing is keyed by slot index, so Data[reference.Key] is the saved record for that
            // slot; copying the ZDO id links the record to the current object.
            foreach (var reference in plan.Existing)
            {
                var data = plan.Snapshot.Data[reference.Key];
                data.User = reference.Value.UserID; data.Id = reference.Value.ID;
            }
            _baseStatus = "Восстановлено: " + made.Count + ". Пропущено при применении: " + skipped + ". Целые детали не изменены. Ctrl+Z отменяет добавление.";
            // A save failure does not undo the placement; it is only appended to the status text.
            try { SaveBaseLibrary(); } catch (Exception ex) { _baseStatus += " Не удалось сохранить новые ссылки снимка: " + ex.Message; }
            // Pushes the new transforms to physics so later collider queries see the placed pieces
            // at once.
            Physics.SyncTransforms();
            ClearEditedNeighbors(); CancelEditPreview();
            _buildingScanAt = _buildingHighlightAt = 0f;
            _buildingStatus = _editStatus = _baseStatus;
        }
        private void DrawBaseRecovery(Rect area)
        {
            EnsureWorkshopTheme(); SyncBuildingSelection(false);
            // The left panel takes 35% of the width and the right the rest, less a 12px gap; at
            // width 1000 the left is 350 wide and the right starts at 362 with width 638.
            var left = new Rect(0, 0, area.width * .35f, area.height);
            var right = new Rect(area.width * .35f + 12, 0, area.width * .65f - 12, area.height);
            WorkshopPanel(left, "СНИМКИ БАЗ", 0);
            WorkshopPanel(right, "ВОССТАНОВЛЕНИЕ БАЗЫ", 1);
            BuildingText(new Rect(16, 74, left.width - 32, 54), "Снимков: " + _baseSnapshots.Count + " / 10\nДо 200 строительных деталей в снимке");
            var viewport = new Rect(14, 140, left.width - 28, Mathf.Max(20, left.height - 156));
            // Each snapshot row is 92 px tall, and the content is never shorter than the viewport;
            // 5 snapshots give 460 px.
            _baseLibraryScroll = GUI.BeginScrollView(viewport, _baseLibraryScroll, new Rect(0, 0, viewport.width - 22, Mathf.Max(viewport.height, _baseSnapshots.Count * 92)));
            foreach (var it in _baseSnapshots.Select((s, i) => new { s, i }))
            {
                bool sameWorld = ZNet.instance != null && it.s.World == ZNet.instance.GetWorldUID();
                // Clicking the snapshot that is already selected does nothing; choosing another
                // one cancels the current preview.
                if (WorldButton(new Rect(0, it.i * 92, viewport.width - 24, 84), it.s.Shape.Name + "\n" + it.s.Shape.Pieces.Count + " деталей" + (sameWorld ? "" : " · другой мир"), it.s.Shape.Id == _baseSelectedId) && _baseSelectedId != it.s.Shape.Id)
                {
                    CancelEditPreview(); _baseSelectedId = it.s.Shape.Id; _baseName = it.s.Shape.Name;
                    _baseStatus = "Выбран снимок «" + it.s.Shape.Name + "». Подойди к исходному месту базы и проверь восстановление.";
                }
            }
            GUI.EndScrollView();

            var inner = new Rect(right.x + 22, 74, right.width - 44, right.height - 90);
            _baseSettingsScroll = GUI.BeginScrollView(inner, _baseSettingsScroll, new Rect(0, 0, inner.width - 22, Mathf.Max(inner.height, 1200)));
            float width = inner.width - 24, y = 0;
            // The incoming GUI.enabled is saved so every gate below combines with it and it is
            // restored afterwards.
            bool wasEnabled = GUI.enabled; var selected = SelectedBaseSnapshot();
            BuildingText(new Rect(0, y, width, 76), "Сохрани снимок, пока база целая. Позже восстановятся только отсутствующие части в исходном мире и на исходных местах. Сундуки и устройства не входят в снимок.");
            y += 88; GUI.enabled = wasEnabled && _buildingJob == null && Player.m_localPlayer != null;
            if (WorldButton(new Rect(0, y, width, 44), "ВЫДЕЛИТЬ БАЗУ ДВУМЯ ТОЧКАМИ", true)) BeginWorldBuildingSelection(25);
            y += 52; BuildingText(new Rect(0, y, width, 34), "Выделено: " + BuildingSelectionCount + " / 200"); y += 40;
            _baseName = GUI.TextField(new Rect(0, y, width, 40), _baseName, 48, _playerInputStyle); y += 50;
            if (WorldButton(new Rect(0, y, width, 44), "СОХРАНИТЬ НОВЫЙ СНИМОК БАЗЫ", false)) SaveBaseSnapshot(false);
            y += 52;
            // Updating a snapshot from the selection is only offered for a selected snapshot from
            // the current world.
            GUI.enabled = wasEnabled && _buildingJob == null && selected != null && ZNet.instance != null && selected.World == ZNet.instance.GetWorldUID();
            if (WorldButton(new Rect(0, y, width, 42), "ОБНОВИТЬ СНИМОК ИЗ ВЫДЕЛЕНИЯ", false)) SaveBaseSnapshot(true);
            y += 52; WaveSectionHeading(new Rect(0, y, width, 36), "ВОССТАНОВЛЕНИЕ ИЗ СНИМКА"); y += 44;
            BuildingText(new Rect(0, y, width, 58), selected == null ? "Выбери сохранённую базу слева" : selected.Shape.Name + " · " + selected.Shape.Pieces.Count + " деталей\nМесто: " + string.Join(" / ", selected.Origin.Select(n => n.ToString("0.#")))); y += 70;
            // The check button is still under the update gate above, so it is disabled for
            // snapshots from another world.
            if (WorldButton(new Rect(0, y, width, 46), "ПРОВЕРИТЬ И ПОКАЗАТЬ НЕДОСТАЮЩЕЕ", false)) PrepareBaseRecovery(); y += 54;
            // Preview, apply and cancel are enabled only while a restore plan exists.
            GUI.enabled = wasEnabled && _buildingJob == null && _baseRestorePreview != null;
            // Hiding the menu lets the player look at the ghosts in the world.
            if (WorldButton(new Rect(0, y, width, 42), "ПОКАЗАТЬ ПРЕДПРОСМОТР В ИГРЕ", false)) SetMenuVisible(false); y += 50;
            if (WorldButton(new Rect(0, y, width, 48), "ВОССТАНОВИТЬ НЕДОСТАЮЩИЕ ЧАСТИ", true)) ApplyBaseRecovery(); y += 56;
            if (WorldButton(new Rect(0, y, width, 40), "ОТМЕНИТЬ ПРЕДПРОСМОТР", false)) { CancelEditPreview(); _baseStatus = "Предпросмотр отменён."; } y += 48;
            GUI.enabled = wasEnabled && _buildingJob == null && _buildingHistory.Count > 0;
            // The undo result is reported through the building status, so it is copied into the
            // base status.
            if (WorldButton(new Rect(0, y, width, 42), "ОТМЕНИТЬ ДОБАВЛЕНИЕ · CTRL+Z", false)) { UndoBuildingAction(); _baseStatus = _buildingStatus; } y += 50;
            GUI.enabled = wasEnabled;
            WaveCard(new Rect(0, y, width, 146)); BuildingText(new Rect(10, y + 8, width - 20, 130), _baseStatus); y += 160;
            BuildingText(new Rect(0, y, width, 120), "Проверка и восстановление — в пределах 100 м от персонажа. Перемещённые/изменённые детали и занятые места пропускаются. Существующие детали не ремонтируются и не заменяются. Снимки сохраняются между запусками.");
            GUI.EndScrollView();
        }

        /// <summary>
        /// Writes the count, then each key followed by its value through the callback; more than
        /// 256 rows is refused, matching the read limit.
        /// </summary>
        private static void WriteSnapshotList<T>(System.IO.BinaryWriter w, List<KeyValuePair<int, T>> rows, Action<T> write)
        {
            if (rows.Count > 256) throw new InvalidOperationException("Слишком много свойств детали");
            w.Write(rows.Count);
            for (int i = 0; i < rows.Count; i++) { w.Write(rows[i].Key); write(rows[i].Value); }
        }
        private static List<KeyValuePair<int, T>> ReadSnapshotList<T>(System.IO.BinaryReader r, Func<T> read)
        {
            // A negative count or one above 256 is treated as corrupt data before any rows are
            // read.
            int count = r.ReadInt32();
            if (count < 0 || count > 256) throw new FormatException("Слишком много свойств детали");
            var rows = new List<KeyValuePair<int, T>>();
            for (int i = 0; i < count; i++) rows.Add(new KeyValuePair<int, T>(r.ReadInt32(), read()));
            return rows;
        }
        private static string PackBaseState(EditState s)
        {
            using (var ms = new System.IO.MemoryStream())
            using (var w = new System.IO.BinaryWriter(ms))
            {
                // The leading 1 is the format version that UnpackBaseState requires; all fields
                // after it must be written in exactly the order they are read.
                w.Write(1); w.Write(s.Creator); w.Write(s.CreatorIndex);
                w.Write(s.DoorState.HasValue);
                if (s.DoorState.HasValue) w.Write(s.DoorState.Value);
                WriteSnapshotList(w, s.Floats, v => w.Write(v));
                WriteSnapshotList(w, s.Vectors, v => { w.Write(v.x); w.Write(v.y); w.Write(v.z); });
                WriteSnapshotList(w, s.Quaternions, v => { w.Write(v.x); w.Write(v.y); w.Write(v.z); w.Write(v.w); });
                WriteSnapshotList(w, s.Ints, v => w.Write(v));
                WriteSnapshotList(w, s.Longs, v => w.Write(v));
                // A null string is stored as empty, so it reads back as an empty string, not null.
                WriteSnapshotList(w, s.Strings, v => w.Write(v ?? ""));
                // A null byte array is stored as length 0 and reads back as an empty array.
                WriteSnapshotList(w, s.Bytes, v => { w.Write(v == null ? 0 : v.Length); if (v != null) w.Write(v); });
                w.Flush(); string packed = System.Convert.ToBase64String(ms.ToArray());
                // The limit applies to the Base64 text, so about 12 KiB of raw bytes fits.
                if (packed.Length > 16 * 1024) throw new InvalidOperationException("Слишком много данных детали");
                // Decoding into a throwaway state rejects, at save time, any record that would
                // fail to load later, such as one holding a non-finite float.
                UnpackBaseState(new EditState(), packed);
                return packed;
            }
        }
        /// <summary>
        /// Overwrites the fields of s from a version 1 record; any malformed, oversized or
        /// truncated input throws and may leave s partly filled.
        /// </summary>
        private static void UnpackBaseState(EditState s, string data)
        {
            using (var ms = new System.IO.MemoryStream(System.Convert.FromBase64String(data)))
            using (var r = new System.IO.BinaryReader(ms))
            {
                if (r.ReadInt32() != 1) throw new FormatException("Неизвестный формат свойств");
                s.Creator = r.ReadInt64(); s.CreatorIndex = r.ReadInt32();
                s.DoorState = r.ReadBoolean() ? r.ReadInt32() : null;
                // Every float, including each vector and quaternion component, must pass
                // BuildingRules.Finite or the record is rejected.
                Func<float> f = () => { float value = r.ReadSingle(); if (!BuildingRules.Finite(value)) throw new FormatException(); return value; };
                s.Floats = ReadSnapshotList(r, f);
                s.Vectors = ReadSnapshotList(r, () => new Vector3(f(), f(), f()));
                s.Quaternions = ReadSnapshotList(r, () => new Quaternion(f(), f(), f(), f()));
                s.Ints = ReadSnapshotList(r, r.ReadInt32);
                s.Longs = ReadSnapshotList(r, r.ReadInt64);
                s.Strings = ReadSnapshotList(r, () => { string text = r.ReadString(); if (text.Length > 2048) throw new FormatException(); return text; });
                // Byte arrays must be 0 to 8192 long, and a short read throws instead of returning
                // a truncated array.
                s.Bytes = ReadSnapshotList(r, () => { int n = r.ReadInt32(); if (n < 0 || n > 8192) throw new FormatException(); byte[] b = r.ReadBytes(n); if (b.Length != n) throw new System.IO.EndOfStreamException(); return b; });
                // Leftover bytes after the last list also mark the record as invalid.
                if (ms.Position != ms.Length) throw new FormatException("Лишние данные снимка");
            }
        }
        /// <summary>
        /// Wraps DrawEditNumber and reports a blueprint draft change only when the text actually
        /// changed.
        /// </summary>
        private void DrawBlueprintNumber(string label, ref string text, float step, float min, float max, float width, ref float y)
        {
            string old = text; DrawEditNumber(label, ref text, step, min, max, width, ref y);
            if (old != text) BlueprintDraftChanged();
        }
    }
}
