using UnityEngine;

/// <summary>
/// Base stats of a weapon and how much each upgrade level adds (Resources/Weapons).
/// </summary>
public class WeaponData : ScriptableObject
{
    public GameUtils.BaseID baseID;
    public int unlockLvl;

    public float maxHealth;
    public float healthPerUpgradeLvl;
    public float speed;
    public float projectileSpeedPerUpgradeLvl;
    public float groundPower;
    public float airPower;
    // Each damage level multiplies the damage by this.
    public float damageMultiplier;
    public float radius;
    public float explosionRadiusPerUpgradeLvl;
    // Seconds per regenerated round.
    public float regeneration;
    public float regenSpeedPerUpgradeLvl;
    public int startingAmmo;
    public float startingAmmoPerUpgradeLvl;
    public float cooldown;
    public float sightRadius;
    public float sightRadiusPerUpgradeLvl;
}
