using UnityEngine;

/// <summary>
/// Card roll chances in percent (Resources/Rarity/RarityData), indexed by BaseID,
/// EWeaponUpgrade and EConsumable.
/// </summary>
public class RarityData : ScriptableObject
{
    public float[] weaponCardsRarities;
    public float[] weaponUpgradeCardsRarities;
    public float[] consumableCardsRarities;
}
