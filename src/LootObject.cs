using UnityEngine;

/// <summary>
/// A loot drop on the playfield; the match is not cleared while one is left.
/// </summary>
public class LootObject : MonoBehaviour
{
    public enum ELootType
    {
        OhShit,
        Pulse,
        Reload,
        Slower,
        Repair
    }
}
