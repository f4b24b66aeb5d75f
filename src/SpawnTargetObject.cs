using UnityEngine;

/// <summary>
/// A pooled target marker where a shot will land: shown a moment, then back to WeaponController's
/// pool.
/// </summary>
public class SpawnTargetObject : MonoBehaviour
{
    [SerializeField]
    private float duration = 0.5f;

    private float timer = 0f;

    public void Init()
    {
        timer = duration;
    }

    private void Update()
    {
        timer -= Time.deltaTime;
        if (timer <= 0f)
        {
            UnitySingleton<WeaponController>.Instance.PutTargetMarkerToPool(gameObject);
        }
    }
}
