using System;
using UnityEngine;

/// <summary>
/// A store pack (Resources/Packs/Standard, Credit, Gold and the upgrade packs).
/// </summary>
public class PackData : ScriptableObject
{
    public enum EPackType
    {
        Boosters,
        Bundles,
        Credit,
        Gold,
        Support,
        Weapon
    }

    [Serializable]
    public class ProductData
    {
        public string storeIdInternal;
    }

    public EPackType packType;
    public int packOrder;
    public string packNameID;
    public RewardData packRewardData;
    public int packRewardAmount;
    public Sprite packImage;
    public float packPrice;
    public GameUtils.ECurrencyType currencyType;
    // Only cash packs have one.
    public ProductData productData;
}
