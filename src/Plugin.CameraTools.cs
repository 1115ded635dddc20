/*
 * Provides a free-fly camera, a photo mode that hides the HUD and menu, the camera settings page,
 * an on-screen count of selected building pieces, and helpers for the appearance editor.
 * BeginCameraTools records the original camera state once, and StopCameraTools restores it and
 * clears the shared fields. In between, UpdateCameraTools runs each frame and ends the session
 * when the player changes, dies, teleports or presses Escape. DriveToolCamera and ApplyToolFov act
 * only on the camera stored in _controlledCamera.
 */
using System;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace ValheimCheatMenu
{
    public partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Draws only during the Repaint event and only while selection display is on, no menu or
        /// photo mode is open and at least one piece is selected.
        /// </summary>
        private void DrawBuildingSelection()
        {
            if (WorldBuildInputBlocked || !_buildingShowSelection || _showWindow || _photoMode ||
                Player.m_localPlayer == null || Event.current.type != EventType.Repaint ||
                _buildingSelected.Count == 0)
                return;

            // Falls back to Camera.main when there is no GameCamera. The camera is only checked
            // for null here and is not used for drawing.
            Camera camera = GameCamera.instance == null
                ? Camera.main
                : CameraField.GetValue(GameCamera.instance) as Camera;
            if (camera == null)
                return;

            // Saves the IMGUI state so the finally block can restore it even if drawing throws,
            // leaving later GUI code unaffected.
            Matrix4x4 oldMatrix = GUI.matrix;
            Color oldColor = GUI.color;
            Color oldContentColor = GUI.contentColor;
            int oldDepth = GUI.depth;
            try
            {
                GUI.matrix = Matrix4x4.identity;
                GUI.color = Color.white;
                GUI.contentColor = Color.white;
                // In IMGUI a lower depth draws on top, so -850 places the counter above GUI drawn
                // with higher depth values.
                GUI.depth = -850;
                GUIStyle counter = new GUIStyle(GUI.skin.label)
                {
                    fontSize = 18,
                    normal = { textColor = new Color(1f, 0.8f, 0.35f) }
                };
                GUI.Label(new Rect(18f, 52f, 380f, 32f), MenuLanguage.Text("Выделено объектов: " + _buildingSelected.Count), counter);
            }
            finally
            {
                GUI.matrix = oldMatrix; GUI.color = oldColor; GUI.contentColor = oldContentColor; GUI.depth = oldDepth;
            }
        }

        /// <summary>
        /// Mouse and key input drives the camera only when no menu, text field, inventory, map or
        /// key-binding capture is taking input.
        /// </summary>
        private bool CameraInputAvailable()
        {
            return !_showWindow && !UtilityGameTextActive() && !InventoryGui.IsVisible() &&
                !Minimap.IsOpen() && _captureBinding == null;
        }

        /// <summary>
        /// Original FOVs, free-fly flag and angles are captured only when no session exists. A
        /// second call, such as photo mode followed by free camera, keeps the first values and only
        /// switches free-fly on.
        /// </summary>
        private void BeginCameraTools(bool free)
        {
            Player player = Player.m_localPlayer;
            GameCamera camera = GameCamera.instance;
            if (player == null || camera == null || player.IsDead() || player.IsTeleporting()) return;
            if (_controlledCamera == null)
            {
                _controlledCamera = camera; _cameraPlayer = player;
                _mainPhotoCamera = CameraField.GetValue(camera) as Camera;
                _skyPhotoCamera = SkyField.GetValue(camera) as Camera;
                // Clears _controlledCamera so the session counts as not started, and a later call
                // can try again.
                if (_mainPhotoCamera == null) { _controlledCamera = null; return; }
                _oldMainFov = _mainPhotoCamera.fieldOfView;
                // Without a sky camera, 65 is recorded as its FOV. StopCameraTools only restores
                // the sky FOV when that camera exists, so the value is then unused.
                _oldSkyFov = _skyPhotoCamera == null ? 65f : _skyPhotoCamera.fieldOfView;
                _oldFreeFly = (bool)FreeFlyField.GetValue(camera);
                // eulerAngles.x lies in 0..360. DeltaAngle maps it into -180..180, so 350 becomes
                // -10, which matches the ±89 pitch clamp used while flying.
                Vector3 angles = camera.transform.eulerAngles; _cameraYaw = angles.y; _cameraPitch = Mathf.DeltaAngle(0f, angles.x);
            }
            if (free) { FreeFlyField.SetValue(camera, true); _freeCamera = true; }
        }

        private static void SetPhotoHudVisible(Hud hud, bool visible)
        {
            AccessTools.Method(typeof(Hud), "SetVisible", new[] { typeof(bool) }).Invoke(hud, new object[] { visible });
        }

        private void StartPhotoMode()
        {
            BeginCameraTools(false);
            if (_controlledCamera == null) return;
            // HUD visibility is recorded only on first entry, so pressing the button again does
            // not store the already-hidden state.
            if (!_photoMode)
            {
                _photoHud = Hud.instance;
                _oldHudVisible = _photoHud != null && _photoHud.IsVisible();
                _photoMode = true;
            }
            if (_photoHud != null) SetPhotoHudVisible(_photoHud, false);
            SetMenuVisible(false);
        }

        /// <summary>
        /// Every restore step is guarded by a null or mode check, so calling this with no active
        /// session only resets the fields.
        /// </summary>
        private void StopCameraTools()
        {
            if (_controlledCamera != null) FreeFlyField.SetValue(_controlledCamera, _oldFreeFly);
            if (_mainPhotoCamera != null) _mainPhotoCamera.fieldOfView = _oldMainFov;
            if (_skyPhotoCamera != null) _skyPhotoCamera.fieldOfView = _oldSkyFov;
            // Restores the HUD only when photo mode hid it, so ending a plain free-camera session
            // leaves the HUD as it is.
            if (_photoMode && _photoHud != null) SetPhotoHudVisible(_photoHud, _oldHudVisible);
            _photoMode = false; _freeCamera = false; _controlledCamera = null; _cameraPlayer = null;
            _photoHud = null; _mainPhotoCamera = null; _skyPhotoCamera = null;
        }

        private void UpdateCameraTools()
        {
            // Publishes this instance through CameraTools every frame.
            CameraTools = this;
            if (_freeCamera || _photoMode)
            {
                // Ends the session if the stored player is no longer the local player, has died or
                // is teleporting, so the camera is not left detached.
                if (_controlledCamera == null || _cameraPlayer != Player.m_localPlayer || _cameraPlayer == null ||
                    _cameraPlayer.IsDead() || _cameraPlayer.IsTeleporting())
                {
                    StopCameraTools();
                }
            }
            // EscapeCloseFrame ensures one Escape press is handled once per frame. Setting it
            // afterwards lets other code that checks this field skip the same press.
            if ((_freeCamera || _photoMode) && !WorldBuildInputBlocked && EscapeCloseFrame != Time.frameCount &&
                !_showWindow && _captureBinding == null && Input.GetKeyDown(KeyCode.Escape) && !UtilityGameTextActive())
            {
                StopCameraTools();
                EscapeCloseFrame = Time.frameCount;
            }
            // While photo mode is on, the HUD is hidden again on any frame in which it has become
            // visible.
            if (_photoMode && _photoHud != null && _photoHud.IsVisible()) SetPhotoHudVisible(_photoHud, false);
        }

        /// <summary>
        /// Returns false when free camera is off or this is not the controlled camera. Otherwise it
        /// moves the camera itself and returns true.
        /// </summary>
        internal bool DriveToolCamera(GameCamera camera, float delta)
        {
            if (!_freeCamera || camera != _controlledCamera) return false;
            if (WorldBuildInputBlocked) return DriveWorldBuildCamera(camera, delta);
            if (CameraInputAvailable())
            {
                Vector2 mouse = ZInput.GetMouseDelta(); _cameraYaw += mouse.x;
                // Yaw grows without bound. Pitch is clamped to ±89 so the view cannot pass
                // straight up or down and flip.
                _cameraPitch = Mathf.Clamp(_cameraPitch - mouse.y, -89f, 89f);
                camera.transform.rotation = Quaternion.Euler(_cameraPitch, _cameraYaw, 0f);
                Vector3 direction = Vector3.zero;
                if (Input.GetKey(KeyCode.W)) direction += camera.transform.forward;
                if (Input.GetKey(KeyCode.S)) direction -= camera.transform.forward;
                if (Input.GetKey(KeyCode.D)) direction += camera.transform.right;
                if (Input.GetKey(KeyCode.A)) direction -= camera.transform.right;
                if (Input.GetKey(KeyCode.E) || Input.GetKey(KeyCode.Space)) direction += Vector3.up;
                if (Input.GetKey(KeyCode.Q) || Input.GetKey(KeyCode.LeftControl)) direction -= Vector3.up;
                float speed = _cameraSpeed * (Input.GetKey(KeyCode.LeftShift) ? 3f : 1f);
                // ClampMagnitude keeps diagonal movement as fast as straight movement. Delta is
                // capped at 0.1 s, so at speed 10 with Shift (30 m/s) a 0.5 s frame hitch moves
                // the camera 3 m, not 15 m.
                camera.transform.position += Vector3.ClampMagnitude(direction, 1f) * speed * Mathf.Min(delta, 0.1f);
            }
            // FOV is applied even while input is blocked, so slider changes still take effect with
            // the menu open.
            ApplyToolFov(camera);
            return true;
        }

        internal void ApplyToolFov(GameCamera camera)
        {
            if (camera != _controlledCamera) return;
            // Mathf.Approximately skips the assignment when the FOV already matches the slider.
            if (_mainPhotoCamera != null && !Mathf.Approximately(_mainPhotoCamera.fieldOfView, _cameraFov)) _mainPhotoCamera.fieldOfView = _cameraFov;
            if (_skyPhotoCamera != null && !Mathf.Approximately(_skyPhotoCamera.fieldOfView, _cameraFov)) _skyPhotoCamera.fieldOfView = _cameraFov;
        }

        private void DrawCameraTools(Rect area)
        {
            EnsureWorkshopTheme(); WorkshopPanel(area, "КАМЕРА И СКРИНШОТЫ", 2);
            Rect page = new Rect(area.x + 24f, area.y + 78f, area.width - 48f, area.height - 100f);
            // The scroll content height is fixed at 540, which the fixed y offsets below must fit
            // within.
            _cameraPageScroll = GUI.BeginScrollView(page, _cameraPageScroll, new Rect(0f, 0f, page.width - 24f, 540f));
            float width = page.width - 24f;
            float y = 0f;
            GUI.Label(new Rect(0f, y, width, 46f), MenuLanguage.Text(_freeCamera ? "Свободная камера включена" : "Камера следует за персонажем"), _playerHeadingStyle);
            y += 58f;
            bool oldEnabled = GUI.enabled;
            // Disables the controls while there is no local player. The earlier enabled state is
            // restored before the note is drawn.
            GUI.enabled = oldEnabled && Player.m_localPlayer != null;
            if (WorldButton(new Rect(0f, y, width, 44f), _freeCamera ? "ВЕРНУТЬ КАМЕРУ К ИГРОКУ" : "ВКЛЮЧИТЬ СВОБОДНУЮ КАМЕРУ", true))
            {
                // Hiding the menu matters because CameraInputAvailable refuses input while
                // _showWindow is set.
                if (_freeCamera) StopCameraTools();
                else { BeginCameraTools(true); SetMenuVisible(false); }
            }
            y += 62f;
            GUI.Label(new Rect(0f, y, width, 28f), MenuLanguage.Text("Скорость: " + _cameraSpeed.ToString("0") + " м/с · Shift — ×3"), _playerLabelStyle);
            y += 40f; _cameraSpeed = GUI.HorizontalSlider(new Rect(12f, y, width - 24f, 16f), _cameraSpeed, 1f, 50f, _playerTrackStyle, _playerThumbStyle);
            y += 42f;
            GUI.Label(new Rect(0f, y, width, 28f), MenuLanguage.Text("Угол обзора: " + _cameraFov.ToString("0") + "°"), _playerLabelStyle);
            y += 40f; _cameraFov = GUI.HorizontalSlider(new Rect(12f, y, width - 24f, 16f), _cameraFov, 25f, 110f, _playerTrackStyle, _playerThumbStyle);
            y += 44f;
            if (WorldButton(new Rect(0f, y, width, 44f), "СКРЫТЬ HUD И МЕНЮ ДЛЯ СКРИНШОТА", false)) StartPhotoMode();
            y += 56f;
            if (WorldButton(new Rect(0f, y, width, 38f), "ВЕРНУТЬ ИНТЕРФЕЙС И ОБЫЧНУЮ КАМЕРУ", false)) StopCameraTools();
            y += 54f;
            GUI.enabled = oldEnabled;
            const string cameraNote = "WASD — полёт; E / пробел — вверх; Q / Ctrl — вниз. Мышь — обзор. F6 — меню. Escape — выход из режима камеры и фото. Скриншот — обычной клавишей Steam (по умолчанию F12). Персонаж остаётся в мире.";
            GUI.Label(new Rect(0f, y, width, 100f), MenuLanguage.Text(cameraNote), ShellText(_playerLabelStyle, cameraNote, new Rect(0f, 0f, width, 100f), false));
            GUI.EndScrollView();
        }

        /// <summary>
        /// Copies the player's hair, beard, model and hair colour into the editor fields and marks
        /// them dirty.
        /// </summary>
        private void ReadAppearance(Player player)
        {
            _appearanceOwner = player;
            _appearanceHair = player.GetHair();
            _appearanceBeard = player.GetBeard();
            _appearanceSex = player.GetPlayerModel();
            _appearanceColor = player.GetHairColor();
            _appearanceDirty = true;
            // Size is the current scale divided by the remembered original. For example, an
            // original x of 1 and a current x of 1.2 gives 1.2. For a player not yet remembered it
            // is 1.
            _appearanceSize = _sizeOwner == player && _sizeOriginal.x != 0f
                ? player.transform.localScale.x / _sizeOriginal.x
                : 1f;
            // On the first read for a player, that player's current scale becomes the original,
            // and the size is reset to 1.
            if (_sizeOwner != player)
            {
                _sizeOwner = player;
                _sizeOriginal = player.transform.localScale;
                _appearanceSize = 1f;
            }
        }

        private void DestroyAppearancePreview()
        {
            _appearanceDragging = false;
            if (_appearanceCamera != null) _appearanceCamera.enabled = false;
            if (_appearanceRoot != null) Destroy(_appearanceRoot);
            if (_appearanceTexture != null)
            {
                // Releases the render texture's GPU memory before destroying the texture object.
                _appearanceTexture.Release();
                Destroy(_appearanceTexture);
            }
            foreach (Material material in _appearanceMaterials)
            {
                if (material != null) Destroy(material);
            }
            _appearanceMaterials.Clear();
            // Nulls every preview reference so code that checks them sees the preview as gone.
            _appearanceRoot = null; _appearanceModel = null; _appearanceVis = null;
            _appearanceCamera = null; _appearanceTexture = null;
        }
    }
}
