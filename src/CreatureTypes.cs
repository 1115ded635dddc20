using UnityEngine;

namespace ValheimCheatMenu
{
/// <summary>
/// One creature of the spawn catalog, read from a scene prefab.
/// </summary>
internal sealed class SpawnCreatureEntry
{
    public GameObject Prefab;
    public string PrefabName;
    public string DisplayName;
    public float BaseHealth;
    public bool IsBoss;
    public string Resistances;
}

/// <summary>
/// One species of a wave plan: Count creatures of Prefab with Stars stars.
/// </summary>
[System.Serializable]
internal sealed class WaveEntry
{
    public string Prefab;
    public int Count = 1;
    public int Stars;
}

/// <summary>
/// A temporary order given to one creature, with the state to restore when it ends.
/// </summary>
internal sealed class AiDirective
{
    public Character Actor;
    public BaseAI Ai;
    public MonsterAI Monster;
    public AiOrder Order;
    public Character Target;
    public bool OriginalAlert;
    public Character OriginalTarget;
    public GameObject OriginalFollow;
    public object OriginalStatic;
}

internal static class AiOrderRules
{
    /// <summary>
    /// Only live creatures with AI that this client owns take orders; players never do.
    /// </summary>
    internal static bool Eligible(bool isPlayer, bool alive, bool owner, bool hasAi) => !isPlayer && alive && owner && hasAi;

    /// <summary>
    /// Every order except Normal and Attack keeps the creature from judging others as enemies.
    /// </summary>
    internal static bool Peaceful(AiOrder order) => order == AiOrder.Peaceful || order == AiOrder.Follow || order == AiOrder.Hold;
}
}
