using UnityEngine;

/// <summary>
/// A pooled projectile: flies from its start to its target, then explodes there and goes back to
/// WeaponController's pool. SetSpeed is a velocity, except for the laser, where it is the shot's
/// duration in seconds.
/// </summary>
public class MovingWeaponObject : MonoBehaviour
{
    private float flightDuration = 0f;
    private float flightTimer = 0f;

    public GameUtils.BaseID WeaponID { get; set; }
    public Vector3 StartPosition { get; set; }
    public Vector3 TargetPosition { get; set; }
    public float SetSpeed { get; set; }
    public float GroundPower { get; set; }
    public float AirPower { get; set; }
    public float Radius { get; set; }

    public void Init()
    {
        transform.position = StartPosition;

        flightTimer = 0f;
        flightDuration = (WeaponID == GameUtils.BaseID.LASER) ? SetSpeed : (TargetPosition - StartPosition).magnitude / SetSpeed;
    }

    private void Update()
    {
        // Projectiles freeze while the battle is paused.
        if (UnitySingleton<WaveController>.Instance.Paused)
        {
            return;
        }

        flightTimer += Time.deltaTime;
        transform.position = Vector3.Lerp(StartPosition, TargetPosition, flightTimer / flightDuration);

        if (flightTimer >= flightDuration)
        {
            UnitySingleton<WeaponController>.Instance.SpawnExplosion(TargetPosition, GroundPower, AirPower, Radius);
            UnitySingleton<WeaponController>.Instance.PutProjectileInPool(WeaponID, gameObject);
        }
    }
}
