// Stand-in for the game's effects and world events: effect lists that spawn their prefabs, and the
// random event system that chooses forced music.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

[Serializable]
public class EffectList
{
    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public bool m_attach;
        public bool m_scale;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    public bool HasEffects() => m_effectPrefabs != null && m_effectPrefabs.Any(e => e != null && e.m_enabled && e.m_prefab != null);

    /// <summary>Spawns every enabled effect prefab at the pose; returns the new objects.</summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1)
    {
        var created = new List<GameObject>();
        foreach (EffectData e in m_effectPrefabs ?? new EffectData[0])
        {
            if (e == null || !e.m_enabled || e.m_prefab == null) continue;
            GameObject go = UnityEngine.Object.Instantiate(e.m_prefab, basePos, baseRot);
            if (e.m_scale) go.transform.localScale = go.transform.localScale * scale;
            if (e.m_attach && baseParent != null) go.transform.SetParent(baseParent, true);
            created.Add(go);
        }
        return created.ToArray();
    }
}

/// <summary>World events (raids) with their music; one may be active at a time.</summary>
public class RandEventSystem : MonoBehaviour
{
    [Serializable]
    public class RandomEvent
    {
        public string m_name = "";
        public bool m_enabled = true;
        public string m_forceMusic = "";
        public float m_duration = 60f;
    }

    public static RandEventSystem instance;
    public List<RandomEvent> m_events = new List<RandomEvent>();
    public RandomEvent m_activeEvent;
    /// <summary>The music chosen in the last update (what the music player would play).</summary>
    public string m_currentMusic;

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }
    private void Update() => m_currentMusic = GetMusicOverride();

    public void SetActiveEvent(string name) => m_activeEvent = m_events.FirstOrDefault(e => e != null && e.m_name == name);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetMusicOverride() => m_activeEvent != null && !string.IsNullOrEmpty(m_activeEvent.m_forceMusic) ? m_activeEvent.m_forceMusic : null;
}
