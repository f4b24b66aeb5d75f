using UnityEngine;

/// <summary>
/// A base the enemies attack: the city, a weapon or a building. It registers with BaseController
/// when it comes alive and is destroyed at zero health.
/// </summary>
public class BaseObject : MonoBehaviour
{
    [SerializeField]
    private GameUtils.BaseID baseID = GameUtils.BaseID.NONE;

    [SerializeField]
    private float maxHealth = 1000f;

    private float health;

    public GameUtils.BaseID BaseID
    {
        get { return baseID; }
        set { baseID = value; }
    }

    public float Health
    {
        get { return health; }
    }

    public float MaxHealth
    {
        get { return maxHealth; }
    }

    protected virtual void Awake()
    {
        health = maxHealth;
    }

    protected virtual void Start()
    {
        UnitySingleton<BaseController>.Instance.RegisterBase(baseID, gameObject);
    }

    /// <summary>
    /// Sets a new maximum and fills the health to it.
    /// </summary>
    protected void InitHealth(float newMaxHealth)
    {
        maxHealth = newMaxHealth;
        health = maxHealth;
    }

    public void TakeDamage(float damage)
    {
        health = Mathf.Max(0f, health - damage);
        UnitySingleton<AudioManager>.Instance.PlaySound(AudioManager.ESoundType.BaseHit);

        if (health <= 0f)
        {
            Die();
        }
    }

    public void Heal(float amount)
    {
        health = Mathf.Min(maxHealth, health + amount);
    }

    protected virtual void Die()
    {
        UnitySingleton<BaseController>.Instance.UnregisterBase(baseID);
        UnitySingleton<AudioManager>.Instance.PlaySound(AudioManager.ESoundType.BaseDestroy);
        Destroy(gameObject);
    }
}
