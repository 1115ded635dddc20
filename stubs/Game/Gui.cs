// Stand-in for the game's camera and interface singletons: the game camera (follow or free fly),
// HUD, inventory window, map, messages, boss HUD, chat, console and popups, input helpers, material overrides.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>The player's camera: follows the local player's eye at a distance, or flies freely.</summary>
public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    public float m_distance = 4f, m_fov = 65f, m_freeFlySpeed = 20f, m_mouseSensitivity = 2f;
    private Camera m_camera;
    private Camera m_skyCamera;
    private bool m_freeFly;

    private void Awake()
    {
        instance = this;
        m_camera = GetComponent<Camera>() ?? gameObject.AddComponent<Camera>();
        var sky = new GameObject("SkyCamera");
        sky.transform.SetParent(transform, false);
        m_skyCamera = sky.AddComponent<Camera>();
        m_camera.fieldOfView = m_skyCamera.fieldOfView = m_fov;
    }

    private void OnDestroy() { if (instance == this) instance = null; }
    private void LateUpdate() => UpdateCamera(Time.unscaledDeltaTime);

    public Camera GetCamera() => m_camera;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateCamera(float dt)
    {
        if (m_freeFly)
        {
            Vector2 mouse = ZInput.GetMouseDelta();
            Vector3 euler = transform.eulerAngles;
            transform.rotation = Quaternion.Euler(euler.x - mouse.y * m_mouseSensitivity, euler.y + mouse.x * m_mouseSensitivity, 0f);
            Vector3 move = Vector3.zero;
            if (Input.GetKey(KeyCode.W)) move += transform.forward;
            if (Input.GetKey(KeyCode.S)) move -= transform.forward;
            if (Input.GetKey(KeyCode.D)) move += transform.right;
            if (Input.GetKey(KeyCode.A)) move -= transform.right;
            transform.position += move * m_freeFlySpeed * dt;
        }
        else if (Player.m_localPlayer != null)
        {
            Transform eye = Player.m_localPlayer.m_eye != null ? Player.m_localPlayer.m_eye : Player.m_localPlayer.transform;
            transform.position = eye.position + Vector3.up * 1.6f - transform.forward * m_distance;
        }
        m_camera.fieldOfView = m_fov;
        m_skyCamera.fieldOfView = m_fov;
    }
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public bool m_pieceSelectionVisible, m_radialOpen;
    private bool m_visible = true;
    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }
    public static bool IsPieceSelectionVisible() => instance != null && instance.m_pieceSelectionVisible;
    public static bool InRadial() => instance != null && instance.m_radialOpen;
    public bool IsVisible() => m_visible;
    private void SetVisible(bool visible) => m_visible = visible;
}

/// <summary>The inventory window, optionally with an open chest.</summary>
public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    private Container m_currentContainer;
    private bool m_visible;
    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }
    public static bool IsVisible() => instance != null && instance.m_visible;

    public void Show(Container container)
    {
        Hide();
        m_visible = true;
        m_currentContainer = container;
        if (container != null) container.SetInUse(true);
    }

    public void Hide()
    {
        if (m_currentContainer != null) m_currentContainer.SetInUse(false);
        m_currentContainer = null;
        m_visible = false;
    }

}

public class Minimap : MonoBehaviour
{
    public static Minimap instance;
    public bool m_largeMapOpen;
    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }
    public static bool IsOpen() => instance != null && instance.m_largeMapOpen;
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
    public static MessageHud instance;
    public readonly List<string> m_messages = new List<string>();
    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>
    /// Only appends a line to m_messages, keeping the newest 30, and ignores icon; the game's
    /// message HUD puts the text on screen.
    /// </summary>
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        m_messages.Add(type + ": " + Localization.instance.Localize(text) + (amount > 0 ? " x" + amount : ""));
        if (m_messages.Count > 30) m_messages.RemoveAt(0);
    }
}

/// <summary>Health bars of creatures near the player; a live boss within 100 m is the active boss.</summary>
public class EnemyHud : MonoBehaviour
{
    public static EnemyHud instance;
    public float m_bossRange = 100f;
    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    public Character GetActiveBoss()
    {
        Player player = Player.m_localPlayer;
        if (player == null) return null;
        return Character.GetAllCharacters().Where(c => c != null && c.IsBoss() && !c.IsDead()
                && (c.transform.position - player.transform.position).magnitude <= m_bossRange)
            .OrderBy(c => (c.transform.position - player.transform.position).sqrMagnitude).FirstOrDefault();
    }
}

public class StoreGui : MonoBehaviour
{
    public static StoreGui instance;
    public bool m_visible;
    private void Awake() { instance = this; }
    public static bool IsVisible() => instance != null && instance.m_visible;
}

public class TextViewer : MonoBehaviour
{
    public static TextViewer instance;
    public bool m_visible;
    private void Awake() { instance = this; }
    public bool IsVisible() => m_visible;
}

public static class UnifiedPopup
{
    public static bool s_visible;
    public static bool IsVisible() => s_visible;
}

public static class PlayerCustomizaton
{
    public static bool s_barberVisible;
    public static bool IsBarberGuiVisible() => s_barberVisible;
}

public static class PlayerController
{
    /// <summary>Set while the game ignores player input for a moment (after closing a window).</summary>
    public static bool HasInputDelay { get; set; }
}

public static class ZInput
{
    public static Vector2 GetMouseDelta() => new Vector2(Input.GetAxis("Mouse X"), Input.GetAxis("Mouse Y"));
}

/// <summary>Per-object material property overrides (tints), kept until reset.</summary>
public class MaterialMan : MonoBehaviour
{
    public static MaterialMan instance;
    private readonly Dictionary<GameObject, Dictionary<int, Color>> m_overrides = new Dictionary<GameObject, Dictionary<int, Color>>();
    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>
    /// Only records the color per object and property; includeInactive is ignored and no renderer
    /// is touched, whereas the game's material manager applies the value to the object's renderers.
    /// TryGetValue reads back what is recorded here.
    /// </summary>
    public void SetValue(GameObject go, int nameID, Color value, bool includeInactive = false)
    {
        if (!m_overrides.TryGetValue(go, out var values)) m_overrides[go] = values = new Dictionary<int, Color>();
        values[nameID] = value;
    }

    public void ResetValue(GameObject go, int nameID)
    {
        if (m_overrides.TryGetValue(go, out var values) && values.Remove(nameID) && values.Count == 0) m_overrides.Remove(go);
    }

    public bool TryGetValue(GameObject go, int nameID, out Color value)
    {
        value = default;
        return go != null && m_overrides.TryGetValue(go, out var values) && values.TryGetValue(nameID, out value);
    }
}

/// <summary>The chat window; it has focus while the player types in it.</summary>
public class Chat : MonoBehaviour
{
    public static Chat instance;
    public bool m_focused;
    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }
    public bool HasFocus() => m_focused;
}

/// <summary>The game's command console.</summary>
public class Console : MonoBehaviour
{
    public static Console instance;
    public bool m_visible;
    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }
    public static bool IsVisible() => instance != null && instance.m_visible;
}

/// <summary>The game's text input dialog (signs, names).</summary>
public class TextInput : MonoBehaviour
{
    public static TextInput instance;
    public bool m_visible;
    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }
    public static bool IsVisible() => instance != null && instance.m_visible;
}
