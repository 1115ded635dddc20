/*
 * Lets the player give temporary orders to nearby creature AI and run staged spawn waves around a
 * chosen anchor point. IssueAiOrder stores one AiDirective per creature, holding its original
 * alert, target and follow state. HandleAiTick and HandleAiTarget read those directives and return
 * false to replace the game's own AI step, or true to let it run. For waves, StartWaves checks the
 * draft and copies it into _waveRun, and PrepareWave builds the spawn queue for the current round.
 * UpdateWaves then spawns queued creatures one at a time, drives the WaveClock and stops the run
 * when the player dies, moves away or the world changes. Spawned creatures are kept in _waveActors
 * so the clock can count survivors and RemoveWaveActors can delete them.
 */
using BepInEx;
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace ValheimCheatMenu
{
    public partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Keyed by the creature's Unity instance id. An entry marks that creature's AI as under an
        /// order, and it is removed only by restoring, which is how the tick and target handlers
        /// tell directed creatures apart.
        /// </summary>
        private readonly Dictionary<int, AiDirective> _aiDirectives = new();
        /// <summary>
        /// Rows of the left panel list, drawn 78 px apart; null entries keep their slot but draw
        /// nothing.
        /// </summary>
        private readonly List<Character> _aiNearby = new();
        /// <summary>
        /// Radius in metres around the player, used by bulk orders and crosshair picks; the panel
        /// slider keeps it between 5 and 100.
        /// </summary>
        private float _aiRadius = 40f;
        private string _aiStatus = MenuLanguage.Text("Выбери существо в прицеле");
        /// <summary>
        /// Menu-edited plan; StartWaves copies it into _waveRun, so edits made during a run do not
        /// change the running waves.
        /// </summary>
        private WavePlan _waveDraft = new WavePlan();
        private readonly WaveClock _waveClock = new WaveClock();
        private List<WavePlan> _wavePresets = new List<WavePlan>();
        /// <summary>
        /// Prefab name of each creature spawned in the current round, keyed by instance id;
        /// PrepareWave clears it at the start of every round.
        /// </summary>
        private readonly Dictionary<int, string> _waveActorKinds = new Dictionary<int, string>();
        /// <summary>
        /// Creatures spawned by waves that are still alive; UpdateWaves prunes null and dead
        /// entries every frame.
        /// </summary>
        private readonly List<Character> _waveActors = new List<Character>();
        private string _waveStatus = MenuLanguage.Text("Создай волны и задай точку появления.");
        private readonly List<SpawnCreatureEntry> _spawnCatalog = new List<SpawnCreatureEntry>();
        /// <summary>
        /// Reflection handles to non-public members, looked up once; GameCamera's own camera is
        /// read through this field because the crosshair pick needs the camera actually rendering
        /// the view.
        /// </summary>
        private static readonly System.Reflection.FieldInfo CameraField = AccessTools.Field(typeof(GameCamera), "m_camera");
        private static readonly System.Reflection.FieldInfo AiTarget = AccessTools.Field(typeof(MonsterAI), "m_targetCreature");
        private static readonly System.Reflection.FieldInfo AiStatic = AccessTools.Field(typeof(MonsterAI), "m_targetStatic");
        private static readonly System.Reflection.MethodInfo AiSetAlert = AccessTools.Method(typeof(BaseAI), "SetAlerted");
        /// <summary>
        /// Resolved by its (GameObject, float) signature so the right overload is called each frame
        /// in HandleAiTick.
        /// </summary>
        private static readonly System.Reflection.MethodInfo AiFollow = AccessTools.Method(typeof(MonsterAI), "Follow", new System.Type[] { typeof(GameObject), typeof(float) });

        /// <summary>
        /// Applies an order to the selected creature or, in bulk mode, to every living non-player
        /// creature with AI within the radius of the player. With attackPlayer set, the player
        /// becomes the attack target.
        /// </summary>
        private void IssueAiOrder(AiOrder order, bool attackPlayer = false)
        {
            Player player = Player.m_localPlayer;
            if (player == null) return;
            Character target = attackPlayer ? player : _aiAttackTarget;
            // Only Attack needs a living target; the other orders ignore it.
            if (order == AiOrder.Attack && (target == null || target.IsDead()))
            {
                _aiStatus = "Сначала выбери цель атаки в списке.";
                return;
            }
            // The bulk list can include the attack target itself, which the loop then skips.
            List<Character> actors = _aiBulk
                ? Character.GetAllCharacters().Where(c => c != null && !(c is Player) && !c.IsDead()
                    && c.GetBaseAI() != null && c.gameObject.activeInHierarchy
                    && Vector3.Distance(c.transform.position, player.transform.position) <= _aiRadius).ToList()
                : new List<Character> { _aiSelected };
            int applied = 0, skipped = 0;
            foreach (Character actor in actors)
            {
                // && binds tighter than ||, so this skips null actors, and skips the target itself
                // only when the order is Attack.
                if (actor == null || actor == target && order == AiOrder.Attack)
                {
                    skipped++;
                    continue;
                }
                BaseAI baseAi = actor.GetBaseAI();
                if (!AiOrderRules.Eligible(actor is Player, !actor.IsDead(), actor.IsOwner(), baseAi != null))
                {
                    skipped++;
                    continue;
                }
                AiDirective directive = FindAiDirective(baseAi);
                // Normal restores the saved state when a directive exists, and counts as applied
                // even when there was none.
                if (order == AiOrder.Normal)
                {
                    if (directive != null) RestoreAiDirective(directive);
                    applied++;
                    continue;
                }
                MonsterAI monster = baseAi as MonsterAI;
                // Attack is refused for creatures whose AI is not MonsterAI, since attacking works
                // through MonsterAI's target fields.
                if (order == AiOrder.Attack && monster == null) { skipped++; continue; }
                // The original state is captured only on the first order. Later orders overwrite
                // Order and Target but keep these fields, so Follow, then Hold, then Normal
                // restores the state from before Follow.
                if (directive == null)
                {
                    directive = new AiDirective
                    {
                        Actor = actor,
                        Ai = baseAi,
                        Monster = monster,
                        OriginalAlert = baseAi.IsAlerted(),
                        OriginalTarget = monster == null ? null : monster.GetTargetCreature(),
                        OriginalFollow = monster == null ? null : monster.GetFollowTarget(),
                        OriginalStatic = monster == null ? null : AiStatic.GetValue(monster)
                    };
                    _aiDirectives[actor.GetInstanceID()] = directive;
                }
                directive.Order = order;
                // Attack aims at the chosen target and Follow at the player; Peaceful and Hold
                // carry no target.
                directive.Target = order == AiOrder.Attack ? target : order == AiOrder.Follow ? player : null;
                // Drops the targets the game picked, halts movement and raises alert only for
                // Attack, so the new order starts from a still creature.
                ClearAiTargets(directive);
                baseAi.StopMoving();
                actor.StopMovement();
                AiSetAlert.Invoke(baseAi, new object[] { order == AiOrder.Attack });
                applied++;
            }
            _aiStatus = "Применено: " + applied + ". Пропущено: " + skipped
                + ". Управление временное. Чужое владение и животные без атак могут ограничивать команды.";
        }

        /// <summary>
        /// Returns true to let the game's own update run. For Follow and Hold it returns false and
        /// sets result itself; Peaceful and Attack fall through to the normal update, and so does
        /// any creature not owned locally or dead.
        /// </summary>
        internal bool HandleAiTick(BaseAI ai, float delta, ref bool result)
        {
            AiDirective directive = FindAiDirective(ai);
            if (directive == null || directive.Actor == null || !directive.Actor.IsOwner() || directive.Actor.IsDead()) return true;
            if (directive.Order == AiOrder.Follow || directive.Order == AiOrder.Hold)
            {
                // The base update runs first; if it reports failure, that failure is passed on and
                // the order logic is skipped this tick.
                if (!AiBaseUpdate.Original(ai, delta)) { result = false; return false; }
                ClearAiTargets(directive);
                // A Follow whose target has died behaves like Hold and stops in place.
                if (directive.Order == AiOrder.Follow && directive.Target != null && !directive.Target.IsDead())
                    AiFollow.Invoke(ai, new object[] { directive.Target.gameObject, delta });
                else { ai.StopMoving(); directive.Actor.StopMovement(); }
                result = true;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Replaces target selection for directed, locally owned MonsterAI. sensed and seen are
        /// cleared first, so every order except a valid Attack reports nothing sensed.
        /// </summary>
        internal bool HandleAiTarget(MonsterAI ai, ref bool sensed, ref bool seen)
        {
            AiDirective directive = FindAiDirective(ai);
            if (directive == null || directive.Actor == null || !directive.Actor.IsOwner()) return true;
            sensed = false; seen = false;
            if (directive.Order == AiOrder.Attack && directive.Target != null && !directive.Target.IsDead())
            {
                AiTarget.SetValue(ai, directive.Target);
                AiStatic.SetValue(ai, null);
                ai.SetFollowTarget(null);
                // Setting the last known position to the target's current spot gives the chase an
                // up-to-date destination every tick.
                AccessTools.Field(typeof(MonsterAI), "m_lastKnownTargetPos").SetValue(ai, directive.Target.transform.position);
                sensed = ai.CanHearTarget(directive.Target);
                seen = ai.CanSeeTarget(directive.Target);
                AiSetAlert.Invoke(ai, new object[] { true });
            }
            else
            {
                ClearAiTargets(directive);
                AiSetAlert.Invoke(ai, new object[] { false });
            }
            // Returns false for every directed creature, so the game's own targeting never runs
            // for it while the directive exists.
            return false;
        }

        /// <summary>
        /// True only when the actor has a directive and AiOrderRules.Peaceful accepts its order.
        /// </summary>
        internal bool AiPeaceful(Character actor)
        {
            return actor != null && _aiDirectives.TryGetValue(actor.GetInstanceID(), out AiDirective directive) && AiOrderRules.Peaceful(directive.Order);
        }

        /// <summary>
        /// Selects the living non-player creature with AI that sits closest to the screen centre
        /// within the radius. The camera falls back to Camera.main only when GameCamera.instance is
        /// missing.
        /// </summary>
        private void PickAiCrosshair()
        {
            Camera camera = GameCamera.instance == null ? Camera.main : CameraField.GetValue(GameCamera.instance) as Camera;
            if (camera == null || Player.m_localPlayer == null) return;
            Character best = null;
            float bestScore = float.MaxValue;
            foreach (Character character in Character.GetAllCharacters())
            {
                if (character == null || character is Player || character.IsDead() || character.GetBaseAI() == null) continue;
                float distance = Vector3.Distance(character.transform.position, Player.m_localPlayer.transform.position);
                if (distance > _aiRadius) continue;
                // Projects the creature's mid-height point, not its feet, so the aim matches its
                // body.
                Vector3 screen = camera.WorldToViewportPoint(character.transform.position + Vector3.up * character.GetHeight() * 0.5f);
                // A z of zero or less means the point is behind the camera.
                if (screen.z <= 0f) continue;
                float centre = new Vector2(screen.x - 0.5f, screen.y - 0.5f).sqrMagnitude;
                // 0.0064 is 0.08 squared, so only points within 0.08 viewport units of the centre
                // count. For example, a creature at (0.55, 0.52) gives 0.0025 + 0.0004 = 0.0029
                // and is kept.
                if (centre > 0.0064f) continue;
                // The distance term only breaks near ties: 40 m adds 0.00004, far less than most
                // centre offsets, so the nearer of two equally centred creatures wins.
                float score = centre + distance * 0.000001f;
                if (score < bestScore) { bestScore = score; best = character; }
            }
            // When nothing qualifies, the selection is cleared rather than left on the previous
            // creature.
            _aiSelected = best;
            _aiStatus = best == null ? "В прицеле нет существа в выбранном радиусе." : "Выбрано: " + ResolveItemDisplayName(best.m_name);
        }

        private string AiOrderName(Character actor)
        {
            AiDirective directive = actor == null ? null : FindAiDirective(actor.GetBaseAI());
            if (directive == null) return "Обычное поведение";
            switch (directive.Order)
            {
                case AiOrder.Peaceful: return "Мирный";
                case AiOrder.Follow: return "Следует за игроком";
                case AiOrder.Hold: return "Стоит на месте";
                case AiOrder.Attack: return "Атакует цель";
                default: return "Обычное поведение";
            }
        }

        /// <summary>
        /// Draws the two-panel AI control page with IMGUI and must be called from OnGUI each frame.
        /// The left panel takes 43% of the width and lists nearby creatures; the right panel holds
        /// the order buttons in a scroll view.
        /// </summary>
        private void DrawAiControl(Rect area)
        {
            EnsureWorkshopTheme();
            Player player = Player.m_localPlayer;
            if (player == null) { GUI.Label(area, MenuLanguage.Text("Сначала войди в мир"), _playerLabelStyle); return; }
            Rect left = new Rect(area.x, area.y, area.width * 0.43f, area.height);
            Rect right = new Rect(left.xMax + 14f, area.y, area.width - left.width - 14f, area.height);
            WorkshopPanel(left, "СУЩЕСТВА РЯДОМ", 3);
            WorkshopPanel(right, "УПРАВЛЕНИЕ ИИ", 1);
            float x = left.x + 20f, width = left.width - 40f, y = left.y + 76f;
            GUI.Label(new Rect(x, y, width, 30f), MenuLanguage.Text("Радиус: " + _aiRadius.ToString("0") + " м"), _playerLabelStyle);
            y += 42f;
            float newRadius = GUI.HorizontalSlider(new Rect(x + 12f, y, width - 24f, 16f), _aiRadius, 5f, 100f, _playerTrackStyle, _playerThumbStyle);
            if (newRadius != _aiRadius) { _aiRadius = newRadius; _aiScanAt = 0f; }
            y += 38f;
            if (WorldButton(new Rect(x, y, width, 38f), "ВЫБРАТЬ ПОД ПРИЦЕЛОМ", false)) PickAiCrosshair();
            y += 50f;
            Rect listViewport = new Rect(x, y, width, Mathf.Max(20f, left.yMax - y - 24f));
            // Content height is 78 px per row, so the scroll view covers every row in _aiNearby.
            _aiListScroll = GUI.BeginScrollView(listViewport, _aiListScroll, new Rect(0f, 0f, width - 22f, _aiNearby.Count * 78f));
            for (int i = 0; i < _aiNearby.Count; i++)
            {
                Character actor = _aiNearby[i];
                if (actor == null) continue;
                string label = ResolveItemDisplayName(actor.m_name) + " · " + Vector3.Distance(actor.transform.position, player.transform.position).ToString("0") + " м\n" + AiOrderName(actor);
                // The wide row button selects the creature for orders, while the small button
                // beside it marks it as the attack target; the two choices are independent.
                if (GUI.Button(new Rect(0f, i * 78f, width - 104f, 70f), MenuLanguage.Text(label), actor == _aiSelected ? _playerOnStyle : _playerOffStyle)) _aiSelected = actor;
                if (WorldButton(new Rect(width - 98f, i * 78f + 12f, 74f, 44f), actor == _aiAttackTarget ? "ЦЕЛЬ ✓" : "ЦЕЛЬ", false)) _aiAttackTarget = actor;
            }
            GUI.EndScrollView();
            Rect actionViewport = new Rect(right.x + 22f, right.y + 76f, right.width - 44f, right.height - 98f);
            // The action column uses a fixed 700 px content height, enough for the labels, toggle
            // and buttons laid out below.
            _aiActionScroll = GUI.BeginScrollView(actionViewport, _aiActionScroll, new Rect(0f, 0f, actionViewport.width - 24f, 700f));
            width = actionViewport.width - 24f; y = 0f;
            string selectedName = _aiSelected == null ? "Существо не выбрано" : ResolveItemDisplayName(_aiSelected.m_name) + " · " + AiOrderName(_aiSelected);
            GUI.Label(new Rect(0f, y, width, 52f), MenuLanguage.Text(selectedName), ShellText(_playerHeadingStyle, selectedName, new Rect(0f, 0f, width, 52f), true));
            y += 60f;
            string targetText = _aiAttackTarget == null ? "Цель атаки не выбрана" : "Цель: " + ResolveItemDisplayName(_aiAttackTarget.m_name);
            GUI.Label(new Rect(0f, y, width, 40f), MenuLanguage.Text(targetText), ShellText(_playerLabelStyle, targetText, new Rect(0f, 0f, width, 40f), true));
            y += 50f;
            _aiBulk = GUI.Toggle(new Rect(0f, y, width, 42f), _aiBulk, MenuLanguage.Text("Применять ко всем мобам в радиусе"), _aiBulk ? _playerOnStyle : _playerOffStyle);
            y += 56f;
            bool oldEnabled = GUI.enabled;
            // Order buttons are disabled when nothing is selected and bulk mode is off, so
            // IssueAiOrder never gets a null single actor from this page.
            GUI.enabled = oldEnabled && (_aiBulk || _aiSelected != null);
            if (WorldButton(new Rect(0f, y, width, 40f), "МИРНЫЙ РЕЖИМ", false)) IssueAiOrder(AiOrder.Peaceful);
            y += 48f;
            if (WorldButton(new Rect(0f, y, width, 40f), "СЛЕДОВАТЬ ЗА МНОЙ", false)) IssueAiOrder(AiOrder.Follow);
            y += 48f;
            if (WorldButton(new Rect(0f, y, width, 40f), "ОСТАНОВИТЬСЯ", false)) IssueAiOrder(AiOrder.Hold);
            y += 48f;
            // Aggression toward the player is an Attack order with the local player as target.
            if (WorldButton(new Rect(0f, y, width, 40f), "АГРЕССИЯ КО МНЕ", false)) IssueAiOrder(AiOrder.Attack, true);
            y += 48f;
            if (WorldButton(new Rect(0f, y, width, 40f), "АТАКОВАТЬ ВЫБРАННУЮ ЦЕЛЬ", false)) IssueAiOrder(AiOrder.Attack, false);
            y += 48f;
            if (WorldButton(new Rect(0f, y, width, 40f), "ОБЫЧНОЕ ПОВЕДЕНИЕ", false)) IssueAiOrder(AiOrder.Normal);
            y += 50f;
            // GUI.enabled is restored before the reset button, so reset-all stays usable even with
            // no selection.
            GUI.enabled = oldEnabled;
            if (WorldButton(new Rect(0f, y, width, 40f), "СБРОСИТЬ ВСЕ КОМАНДЫ ИИ", false)) { RestoreAllAi(); _aiStatus = "Все временные команды сняты."; }
            y += 52f;
            GUI.Label(new Rect(0f, y, width, 110f), MenuLanguage.Text(_aiStatus), ShellText(_playerLabelStyle, _aiStatus, new Rect(0f, 0f, width, 110f), false));
            GUI.EndScrollView();
        }

        /// <summary>
        /// Idle and Complete phases are not counted as running, so UpdateWaves does nothing more in
        /// them.
        /// </summary>
        private bool WaveRunning => _waveClock.Phase == WavePhase.Spawning || _waveClock.Phase == WavePhase.Fighting
            || _waveClock.Phase == WavePhase.Delay;

        /// <summary>
        /// Presets are stored as one config string parsed by WavePresets.Read; the spawn point is
        /// not saved and has to be set in each world.
        /// </summary>
        private void InitializeWaves()
        {
            _waveConfig = Config.Bind("Creatures", "WavePresets", "", "Наборы волн: состав и сложность. Точка задаётся отдельно в текущем мире.");
            _wavePresets = WavePresets.Read(_waveConfig.Value);
            _waveHudConfig = Config.Bind("Creatures", "WaveHud", true, "Индикатор текущей волны поверх игры.");
        }

        /// <summary>
        /// Clears the queue and status but leaves spawned creatures alive and tracked.
        /// </summary>
        private void StopWaves(string reason)
        {
            _waveClock.Stop(); _waveQueue = null; _waveStatus = reason;
        }

        private void UpdateWaves()
        {
            WaveTools = this;
            Player player = Player.m_localPlayer;
            // A new character or scene resets the whole wave state, including the tracked actors
            // and the anchor, which must then be set again.
            if (player != _wavePlayer || ZNetScene.instance != _waveScene)
            {
                StopWaves("Мир или персонаж изменился. Задай новую точку появления.");
                _waveActors.Clear(); _waveActorKinds.Clear(); _waveHudUntil = 0f; _waveHasAnchor = false;
                _wavePlayer = player; _waveScene = ZNetScene.instance;
            }
            // Computed before pruning because RemoveAll drops nulls. A destroyed or unloaded Unity
            // object compares equal to null, so a member that vanished stops the waves, while
            // members that merely died are just removed.
            bool lostActor = _waveActors.Any(c => c == null);
            _waveActors.RemoveAll(c => c == null || c.IsDead());
            if (!WaveRunning) return;
            // The 120 m leash is wider than the 100 m start limit in StartWaves, leaving 20 m of
            // room to move.
            if (player == null || player.IsDead() || _waveScene == null || lostActor || Vector3.Distance(player.transform.position, _waveAnchor) > 120f)
            {
                StopWaves("Волны остановлены: смерть, выход из зоны (120 м) или выгрузка участника. Оставшиеся мобы сохранены.");
                return;
            }
            // While paused, neither spawning nor the clock advances.
            if (_waveClock.Paused) return;
            // At most one creature spawns per frame, with 0.15 s between spawns; a 20-creature
            // wave takes about 3 s to appear.
            if (_waveClock.Phase == WavePhase.Spawning && Time.time >= _waveSpawnAt && _waveQueue != null && _waveSpawnIndex < _waveQueue.Count)
            {
                try
                {
                    // Any spawn failure stops the whole run rather than leaving a wave partly
                    // built.
                    SpawnWaveActor(_waveQueue[_waveSpawnIndex]);
                    _waveSpawnIndex++;
                    _waveSpawnAt = Time.time + 0.15f;
                }
                catch (Exception e)
                {
                    Logger.LogError("[Waves] " + e);
                    StopWaves("Не удалось создать участника: " + e.Message);
                    return;
                }
            }
            // Tick gets whether the queue is fully spawned, how many members are alive, and the
            // run's round count and delay. A true result means the next round should be prepared.
            if (_waveClock.Tick(Time.deltaTime, _waveQueue != null && _waveSpawnIndex >= _waveQueue.Count, _waveActors.Count, _waveRun.Rounds, _waveRun.Delay))
                PrepareWave();
            // Runs only once, because Complete is not a running phase and the next frame returns
            // early. The HUD timer uses unscaled time so the banner lasts 6 s regardless of time
            // scale.
            if (_waveClock.Phase == WavePhase.Complete) { _waveStatus = "Все волны пройдены!"; _waveHudUntil = Time.unscaledTime + 6f; }
        }

        /// <summary>
        /// Each entry must name a prefab that has Character and BaseAI and is not a Player. The
        /// first failure writes the status and returns false.
        /// </summary>
        private bool ValidateWavePrefabs(WavePlan plan)
        {
            if (ZNetScene.instance == null) return false;
            foreach (WaveEntry entry in plan.Entries)
            {
                GameObject prefab = ZNetScene.instance.GetPrefab(entry.Prefab);
                if (prefab == null || prefab.GetComponent<Character>() == null || prefab.GetComponent<Player>() != null || prefab.GetComponent<BaseAI>() == null)
                {
                    _waveStatus = "Недоступное существо: " + entry.Prefab; return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Checks run in order: player and anchor present, no leftovers from a previous run, a
        /// valid draft, the anchor within 100 m, and spawnable prefabs. Only then is the draft
        /// copied and round one prepared.
        /// </summary>
        private void StartWaves()
        {
            _waveActors.RemoveAll(c => c == null || c.IsDead());
            if (Player.m_localPlayer == null || Player.m_localPlayer.IsDead() || !_waveHasAnchor) { _waveStatus = "Сначала задай точку появления в текущем мире."; return; }
            if (_waveActors.Count > 0) { _waveStatus = "Остались участники прошлого запуска. Убей их или используй удаление участников."; return; }
            if (!_waveDraft.Valid()) { _waveStatus = "Добавь 1–8 видов; всего не более 40 существ в первой волне."; return; }
            if (Vector3.Distance(Player.m_localPlayer.transform.position, _waveAnchor) > 100f) { _waveStatus = "Точка должна быть не дальше 100 м от персонажа."; return; }
            if (!ValidateWavePrefabs(_waveDraft)) return;
            _waveRun = WavePresets.Copy(_waveDraft);
            _waveClock.Start();
            PrepareWave();
        }

        /// <summary>
        /// Prefabs are checked again every round because the scene can change mid-run; on failure
        /// StopWaves keeps the message the validation wrote.
        /// </summary>
        private void PrepareWave()
        {
            if (!ValidateWavePrefabs(_waveRun)) { StopWaves(_waveStatus); return; }
            _waveActorKinds.Clear();
            _waveQueue = _waveRun.Build(_waveClock.Round);
            _waveSpawnIndex = 0; _waveSpawnAt = Time.time;
            _waveStatus = "Волна " + _waveClock.Round + ": " + _waveQueue.Count + " существ.";
        }

        /// <summary>
        /// Places the creature at a random point in a disc of the run's radius around the anchor,
        /// 0.5 m above the ground. It throws on failure so UpdateWaves can stop the run.
        /// </summary>
        private void SpawnWaveActor(WaveEntry entry)
        {
            GameObject prefab = _waveScene.GetPrefab(entry.Prefab);
            if (prefab == null) throw new InvalidOperationException("Пропал префаб " + entry.Prefab);
            Vector2 offset = UnityEngine.Random.insideUnitCircle * _waveRun.Radius;
            Vector3 position = _waveAnchor + new Vector3(offset.x, 0f, offset.y);
            if (!TryGetGroundHeight(position.x, position.z, out float ground))
                throw new InvalidOperationException("Рельеф не загружен — выбери точку ближе.");
            position.y = ground + 0.5f;
            GameObject go = UnityEngine.Object.Instantiate(prefab, position, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
            Character actor = go.GetComponent<Character>();
            // The new object is destroyed before throwing so a prefab without Character leaves
            // nothing behind.
            if (actor == null) { _waveScene.Destroy(go); throw new InvalidOperationException("Нет Character у " + entry.Prefab); }
            _waveActors.Add(actor);
            _waveActorKinds[actor.GetInstanceID()] = entry.Prefab;
            // Level is stars plus one, so a 0-star entry spawns at level 1.
            actor.SetLevel(entry.Stars + 1);
        }

        /// <summary>
        /// Stops the waves, then destroys the locally owned, still-living members. Creatures owned
        /// by another peer, or whose destruction throws, are counted as skipped and stay tracked.
        /// </summary>
        private void RemoveWaveActors()
        {
            StopWaves("Волны остановлены.");
            int removed = 0, skipped = 0;
            // Iterates over a copy because members are removed from the list inside the loop.
            foreach (Character actor in _waveActors.ToArray())
            {
                if (actor == null || actor.IsDead()) { _waveActors.Remove(actor); continue; }
                if (!actor.IsOwner() || ZNetScene.instance == null) { skipped++; continue; }
                try
                {
                    ZNetScene.instance.Destroy(actor.gameObject);
                    _waveActors.Remove(actor);
                    removed++;
                }
                catch (Exception e)
                {
                    skipped++;
                    Logger.LogWarning("[Waves cleanup] " + e.Message);
                }
            }
            _waveStatus = "Удалено участников: " + removed
                + ". Пропущено (чужой владелец/ошибка): " + skipped
                + ". Остальные существа и лут не затронуты.";
        }

        /// <summary>
        /// Falls back to the raw prefab name when the spawn catalog has no entry for it.
        /// </summary>
        private string WaveCreatureName(string prefab)
        {
            SpawnCreatureEntry item = _spawnCatalog.FirstOrDefault(c => c.PrefabName == prefab);
            return item == null ? prefab : item.DisplayName;
        }

        private void WaveLabel(Rect rect, string text)
        {
            GUI.Label(rect, MenuLanguage.Text(text), ShellText(_playerLabelStyle, text, rect, true));
        }

        /// <summary>
        /// Draws a titled integer slider, moves y down by 71 px in total and returns the rounded
        /// value, so callers stack several sliders by passing the same y.
        /// </summary>
        private int WaveSlider(string title, int value, int min, int max, float width, ref float y)
        {
            WaveLabel(new Rect(0f, y, width, 30f), title + ": " + value);
            y += 33f;
            value = Mathf.RoundToInt(GUI.HorizontalSlider(new Rect(8f, y, width - 16f, 24f), value, min, max, _playerTrackStyle, _playerThumbStyle));
            y += 38f;
            return value;
        }
    }
}
