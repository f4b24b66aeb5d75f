using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A placed weapon: a base with ammo, its images, bars and sounds. WeaponController places it
/// (sets BaseID and Node), then it registers as a base and as a weapon in Start.
/// </summary>
public class WeaponObject : BaseObject
{
    [SerializeField]
    private AudioClip emptySound;

    [SerializeField]
    private AudioClip fireSound;

    private int node;
    private int currentAmmo;
    private Text ammoText;
    private Image cooldownRadialBar;
    private Image ammoRegenRadialBar;
    private GameObject weaponImageTop;
    private GameObject weaponImageBottom;

    public int Node
    {
        get { return node; }
        set { node = value; }
    }

    public int CurrentAmmo
    {
        get { return currentAmmo; }
        set
        {
            currentAmmo = value;
            ammoText.text = currentAmmo.ToString();
        }
    }

    public Text AmmoText
    {
        get { return ammoText; }
    }

    public Image CooldownRadialBar
    {
        get { return cooldownRadialBar; }
    }

    public Image AmmoRegenRadialBar
    {
        get { return ammoRegenRadialBar; }
    }

    public GameObject WeaponImageTop
    {
        get { return weaponImageTop; }
    }

    public GameObject WeaponImageBottom
    {
        get { return weaponImageBottom; }
    }

    public AudioClip EmptySound
    {
        get { return emptySound; }
    }

    public AudioClip FireSound
    {
        get { return fireSound; }
    }

    protected override void Awake()
    {
        base.Awake();

        ammoText = GameUtils.GetChildGameObject(gameObject, "AmmoText", true).GetComponent<Text>();
        cooldownRadialBar = GameUtils.GetChildGameObject(gameObject, "CooldownRadialBar", true).GetComponent<Image>();
        ammoRegenRadialBar = GameUtils.GetChildGameObject(gameObject, "AmmoRegenRadialBar", true).GetComponent<Image>();
        weaponImageTop = GameUtils.GetChildGameObject(gameObject, "WeaponImageTop", true);
        weaponImageBottom = GameUtils.GetChildGameObject(gameObject, "WeaponImageBottom", true);
    }

    protected override void Start()
    {
        base.Start();

        UnitySingleton<WeaponController>.Instance.RegisterWeapon(BaseID, gameObject, () => { UnitySingleton<WeaponController>.Instance.SelectWeapon(BaseID); });
    }

    /// <summary>
    /// Health and starting ammo from the weapon's data, with its upgrades.
    /// </summary>
    public void InitWeaponData(WeaponData weaponData)
    {
        InitHealth(UnitySingleton<WeaponController>.Instance.GetWeaponBaseStat(weaponData.baseID, GameUtils.EWeaponUpgrade.HEALTH));
        CurrentAmmo = (int) UnitySingleton<WeaponController>.Instance.GetWeaponBaseStat(weaponData.baseID, GameUtils.EWeaponUpgrade.RELOAD);
    }

    /// <summary>
    /// Shows or hides the whole weapon (its images, button and canvas).
    /// </summary>
    public void SetVisibility(bool visible)
    {
        for (int i = 0; i < transform.childCount; ++i)
        {
            transform.GetChild(i).gameObject.SetActive(visible);
        }
    }

    protected override void Die()
    {
        UnitySingleton<WeaponController>.Instance.UnregisterWeapon(BaseID);
        base.Die();
    }
}
