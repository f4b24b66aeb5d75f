using UnityEngine;

/// <summary>
/// A marked position a weapon can be placed on. A position needing more unlocked weapons than the
/// player has is left out of the battle (hidden in Awake), so every position can be filled.
/// </summary>
public class WeaponPositionObject : MonoBehaviour
{
    [SerializeField]
    private int node;

    [SerializeField]
    private int minUnlockedWeapons = 1;

    public int Node
    {
        get { return node; }
    }

    private void Awake()
    {
        if (UnitySingleton<WeaponController>.Instance.UnlockedWeapons.Count < minUnlockedWeapons)
        {
            gameObject.SetActive(false);
        }
    }
}
