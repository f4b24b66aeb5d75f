using UnityEngine;

/// <summary>
/// A building (Resources/Buildings): its health and the consumable it produces.
/// </summary>
public class BuildingData : ScriptableObject
{
    public GameUtils.BaseID baseID;
    public float maxHealth;
    public GameUtils.EConsumable consumableProduction;
}
