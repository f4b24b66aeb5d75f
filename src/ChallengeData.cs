using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// One challenge (level): its waves, grind card rewards and match rewards.
/// </summary>
public class ChallengeData : ScriptableObject
{
    public enum EChallengeType
    {
        Normal,
        LastStand
    }

    [Serializable]
    public class WaveData
    {
        public int enemyCount;
        public int bossCount;
        // Share of the enemies that fly (0..1).
        public float airRatio;
        // Seconds on Normal difficulty.
        public float duration;

        public float GetWaveDuration(GameUtils.EGameDifficulty difficulty, EChallengeType type)
        {
            switch (difficulty)
            {
                case GameUtils.EGameDifficulty.Hard:
                    return duration * 0.8f;
                case GameUtils.EGameDifficulty.Insane:
                    return duration * 0.6f;
                default:
                    return duration;
            }
        }
    }

    [Serializable]
    public class GrindCardRarity
    {
        // Percent chance.
        public int rarity;
        public GameUtils.BaseID weaponID;
        public GameUtils.EWeaponUpgrade weaponUpgrade;
    }

    public string challengeNameID;
    // Upgrade level cap of the weapons in a Last Stand (negative: no cap).
    public int weaponLvlLimit = -1;
    public EChallengeType type;
    public GameUtils.EGameDifficulty difficulty;
    public WaveData[] waves;
    public float timeBetweenWaves;
    public GrindCardRarity[] grindCardRarities = new GrindCardRarity[0];
    public int grindCardMaxAmount;
    public List<RewardData> rewards = new List<RewardData>();
    public bool isTutorial;
    public bool isBoss;
}
