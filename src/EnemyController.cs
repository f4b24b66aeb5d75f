using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Spawns each wave's enemies from the top edge of the play area, spread over the wave. Plain
/// enemies fly to a base, damage it on arrival and vanish; explosions and consumables kill them.
/// Their state is kept here, one Enemy per spawned GameObject.
/// </summary>
public class EnemyController : UnitySingleton<EnemyController>
{
    private enum EEnemyType
    {
        Ground,
        Air,
        Boss
    }

    private class Enemy
    {
        public GameObject gameObject;
        public EEnemyType type;
        public float health;
        public BaseObject target;
    }

    // Following parameters are available from editor only
    [SerializeField]
    private int maxEnemies = 20;

    [SerializeField]
    private float groundHealth = 100f;
    [SerializeField]
    private float groundSpeed = 100f;
    [SerializeField]
    private float groundDamage = 100f;
    [SerializeField]
    private int groundCredits = 20;

    [SerializeField]
    private float airHealth = 80f;
    [SerializeField]
    private float airSpeed = 150f;
    [SerializeField]
    private float airDamage = 50f;
    [SerializeField]
    private int airCredits = 30;

    [SerializeField]
    private float bossHealth = 1000f;
    [SerializeField]
    private float bossSpeed = 60f;
    [SerializeField]
    private float bossDamage = 300f;
    [SerializeField]
    private int bossCredits = 250;
    // End editor only

    private List<Enemy> enemies = new List<Enemy>();
    private List<GameObject> aliveEnemies = new List<GameObject>();
    private Queue<EEnemyType> pendingEnemies = new Queue<EEnemyType>();
    private GameObject enemyContainer;

    private float spawnInterval = 0f;
    private float spawnTimer = 0f;
    // Spawn points of the current wave are spread evenly across the top edge, in spawn order.
    private int waveSpawnCount = 0;
    private int waveSpawnIndex = 0;
    // Enemies pick their base in turn.
    private int targetIndex = 0;

    private float slowFactor = 1f;
    private float slowTimer = 0f;

    // Set by a death; the clear check runs on the next update, once the explosion that caused it
    // has paid its multi-kill bonus and the bases have checked for a failed match.
    private bool enemyDied = false;

    public List<GameObject> AliveEnemies
    {
        get { return aliveEnemies; }
    }

    public override void Awake()
    {
        base.Awake();

        enemyContainer = new GameObject("Enemies");
    }

    public override bool Update()
    {
        if (!base.Update())
        {
            return false;
        }

        // Enemies, spawning and the slow timer freeze while the battle is paused.
        if (UnitySingleton<WaveController>.Instance.Paused)
        {
            return false;
        }

        if (enemyDied)
        {
            enemyDied = false;
            UnitySingleton<WaveController>.Instance.CheckIfClearedWaves();
        }

        UpdateSpawn();
        UpdateSlow();
        UpdateEnemies();

        return true;
    }

    /// <summary>
    /// Queues the wave's enemies (the air share interleaved, bosses last) and spreads their spawns
    /// over the wave's duration.
    /// </summary>
    public void SetWaveEnemies(ChallengeData.WaveData wave)
    {
        for (int i = 0; i < wave.enemyCount; ++i)
        {
            bool isAir = Mathf.FloorToInt((i + 1) * wave.airRatio) > Mathf.FloorToInt(i * wave.airRatio);
            pendingEnemies.Enqueue(isAir ? EEnemyType.Air : EEnemyType.Ground);
        }
        for (int i = 0; i < wave.bossCount; ++i)
        {
            pendingEnemies.Enqueue(EEnemyType.Boss);
        }

        waveSpawnCount = pendingEnemies.Count;
        waveSpawnIndex = 0;
        var duration = wave.GetWaveDuration(UnitySingleton<ChallengeController>.Instance.GetCurrentChallengeDifficulty(), UnitySingleton<WaveController>.Instance.CurrentChallengeType);
        spawnInterval = duration / Mathf.Max(1, waveSpawnCount);
        spawnTimer = 0f;
    }

    private void UpdateSpawn()
    {
        if (pendingEnemies.Count == 0 || HasMaxEnemies())
        {
            return;
        }

        spawnTimer -= Time.deltaTime;
        if (spawnTimer <= 0f)
        {
            SpawnEnemy(pendingEnemies.Dequeue());
            spawnTimer += spawnInterval;
        }
    }

    private void SpawnEnemy(EEnemyType type)
    {
        var playfield = PlayfieldController.Instance;
        var width = playfield.TopRight.x - playfield.BottomLeft.x;
        var spawnPos = new Vector3(playfield.BottomLeft.x + width * (waveSpawnIndex + 0.5f) / Mathf.Max(1, waveSpawnCount), playfield.TopRight.y, 0f);
        waveSpawnIndex++;

        var enemy = new Enemy();
        enemy.type = type;
        enemy.health = (type == EEnemyType.Boss) ? bossHealth : (type == EEnemyType.Air) ? airHealth : groundHealth;
        enemy.gameObject = (GameObject) Instantiate(Resources.Load("Enemies/" + type + "Enemy"), spawnPos, Quaternion.identity);
        enemy.gameObject.transform.parent = enemyContainer.transform;
        enemy.target = FindTarget();

        enemies.Add(enemy);
        aliveEnemies.Add(enemy.gameObject);
    }

    /// <summary>
    /// The next alive base in turn, null when none is left.
    /// </summary>
    private BaseObject FindTarget()
    {
        var aliveBases = new List<BaseObject>();
        foreach (GameObject baseObject in UnitySingleton<BaseController>.Instance.Bases.Values)
        {
            if (baseObject && baseObject.GetComponent<BaseObject>().Health > 0)
            {
                aliveBases.Add(baseObject.GetComponent<BaseObject>());
            }
        }

        if (aliveBases.Count == 0)
        {
            return null;
        }

        return aliveBases[targetIndex++ % aliveBases.Count];
    }

    private void UpdateSlow()
    {
        if (slowTimer > 0f)
        {
            slowTimer -= Time.deltaTime;
            if (slowTimer <= 0f)
            {
                slowFactor = 1f;
            }
        }
    }

    private void UpdateEnemies()
    {
        for (int i = enemies.Count - 1; i >= 0; --i)
        {
            var enemy = enemies[i];

            // A destroyed base is replaced by the next alive one.
            if (enemy.target == null || enemy.target.Health <= 0)
            {
                enemy.target = FindTarget();
                if (enemy.target == null)
                {
                    continue;
                }
            }

            var step = GetSpeed(enemy.type) * slowFactor * Time.deltaTime;
            var position = enemy.gameObject.transform.position;
            var toTarget = enemy.target.transform.position - position;

            if (toTarget.sqrMagnitude <= step * step)
            {
                // Arrived: the enemy hits the base and vanishes.
                enemy.target.TakeDamage(GetDamage(enemy.type));
                RemoveEnemy(enemy);
            }
            else
            {
                enemy.gameObject.transform.position = position + toTarget.normalized * step;
            }
        }
    }

    private float GetSpeed(EEnemyType type)
    {
        return (type == EEnemyType.Boss) ? bossSpeed : (type == EEnemyType.Air) ? airSpeed : groundSpeed;
    }

    private float GetDamage(EEnemyType type)
    {
        return (type == EEnemyType.Boss) ? bossDamage : (type == EEnemyType.Air) ? airDamage : groundDamage;
    }

    private int GetCredits(EEnemyType type)
    {
        return (type == EEnemyType.Boss) ? bossCredits : (type == EEnemyType.Air) ? airCredits : groundCredits;
    }

    private void RemoveEnemy(Enemy enemy)
    {
        enemies.Remove(enemy);
        aliveEnemies.Remove(enemy.gameObject);
        Destroy(enemy.gameObject);
        enemyDied = true;
    }

    /// <summary>
    /// Returns true when the damage killed the enemy; a kill pays its credits.
    /// </summary>
    private bool DamageEnemy(Enemy enemy, float damage)
    {
        enemy.health -= damage;
        if (enemy.health > 0)
        {
            return false;
        }

        UnitySingleton<WaveController>.Instance.AddCredits(GetCredits(enemy.type), enemy.gameObject.transform.position, GameUtils.CreditsSource.EnemyKill, FlyingTextObject.EFlyingTextDirection.Up);
        RemoveEnemy(enemy);
        return true;
    }

    /// <summary>
    /// Air enemies in reach take the air power, the others the ground power. Returns the kills.
    /// </summary>
    public int DamageEnemiesInRadius(Vector3 position, float groundPower, float airPower, float radius)
    {
        int kills = 0;
        for (int i = enemies.Count - 1; i >= 0; --i)
        {
            var enemy = enemies[i];
            if ((enemy.gameObject.transform.position - position).sqrMagnitude <= radius * radius)
            {
                if (DamageEnemy(enemy, (enemy.type == EEnemyType.Air) ? airPower : groundPower))
                {
                    kills++;
                }
            }
        }
        return kills;
    }

    public void DamageAllEnemies(float damage)
    {
        for (int i = enemies.Count - 1; i >= 0; --i)
        {
            DamageEnemy(enemies[i], damage);
        }
    }

    /// <summary>
    /// Every enemy moves at factor times its speed for the duration.
    /// </summary>
    public void SlowAllEnemies(float factor, float duration)
    {
        slowFactor = factor;
        slowTimer = duration;
    }

    public bool HasMaxEnemies()
    {
        return aliveEnemies.Count >= maxEnemies;
    }

    public bool HasClearedAllNonBossEnemies()
    {
        foreach (EEnemyType type in pendingEnemies)
        {
            if (type != EEnemyType.Boss)
            {
                return false;
            }
        }
        foreach (Enemy enemy in enemies)
        {
            if (enemy.type != EEnemyType.Boss)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// None alive and none left to spawn.
    /// </summary>
    public bool HasClearedAllEnemies()
    {
        return enemies.Count == 0 && pendingEnemies.Count == 0;
    }

    public bool HasClearedAllLoot()
    {
        return FindObjectsOfType<LootObject>().Length == 0;
    }

    public void CleanUp()
    {
        foreach (Enemy enemy in enemies)
        {
            Destroy(enemy.gameObject);
        }
        enemies.Clear();
        aliveEnemies.Clear();
        pendingEnemies.Clear();
        enemyDied = false;
    }
}
