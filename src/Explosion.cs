using UnityEngine;

/// <summary>
/// A pooled explosion: on its first update (WeaponController places it after Init) it damages the
/// enemies in reach and passes the kills on, then after a short time it goes back to the pool.
/// </summary>
public class Explosion : MonoBehaviour
{
    [SerializeField]
    private float duration = 0.5f;

    private float groundPower;
    private float airPower;
    private float radius;
    private bool exploded = false;
    private float timer = 0f;

    public void Init(float groundPower, float airPower, float radius)
    {
        this.groundPower = groundPower;
        this.airPower = airPower;
        this.radius = radius;
        exploded = false;
        timer = duration;
    }

    private void Update()
    {
        // Explosions freeze while the battle is paused.
        if (UnitySingleton<WaveController>.Instance.Paused)
        {
            return;
        }

        if (!exploded)
        {
            exploded = true;
            var position = transform.position;
            int kills = UnitySingleton<EnemyController>.Instance.DamageEnemiesInRadius(position, groundPower, airPower, radius);
            UnitySingleton<WaveController>.Instance.ManageMultipleKills(kills, position);
            UnitySingleton<AudioManager>.Instance.PlaySound(AudioManager.ESoundType.Explosion);
        }

        timer -= Time.deltaTime;
        if (timer <= 0f)
        {
            UnitySingleton<WeaponController>.Instance.PutExplosionToPool(gameObject);
        }
    }
}
