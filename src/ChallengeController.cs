using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

/// <summary>
/// Keeps the player's challenge records (stars per challenge, saved), picks the current challenge
/// from the progress and grants the rewards of a cleared challenge.
/// </summary>
public class ChallengeController : UnitySingleton<ChallengeController>
{
    /// <summary>
    /// The player's record of one challenge. Only the name and the stars are saved; the data and
    /// the number are bound when the records are built.
    /// </summary>
    [Serializable]
    public class Challenge
    {
        public string challengeName;
        public int stars;

        private ChallengeData challengeData;
        private int challengeNumber;

        public Challenge()
        {
        }

        public Challenge(ChallengeData data, int number, int stars)
        {
            challengeName = data.name;
            challengeData = data;
            challengeNumber = number;
            this.stars = stars;
        }

        public ChallengeData.EChallengeType GetChallengeType()
        {
            return challengeData.type;
        }

        // 1-based, as shown in the title.
        public string GetChallengeNumber()
        {
            return challengeNumber.ToString();
        }

        public ChallengeData GetChallengeData()
        {
            return challengeData;
        }
    }

    // Following parameters are available from editor only
    [SerializeField]
    private int matchCreditReward = 500;

    [SerializeField]
    private int lastStandBonusPerRound = 250;

    [SerializeField]
    private int oneStarGoldReward = 10;

    [SerializeField]
    private int twoStarCardReward = 2;

    [SerializeField]
    private int threeStarCreditReward = 1000;
    // End editor only

    private static bool isInitialized = false;
    private static bool loaded = false;
    /// <summary>
    /// Cleared on every Awake, so the current challenge is picked again in each loaded scene.
    /// </summary>
    private static bool isSceneSetup = false;

    /// <summary>
    /// One record per asset of Resources/Challenges, in file name order.
    /// </summary>
    private static List<Challenge> challenges;
    private static ChallengeData[] challengesData;

    /// <summary>
    /// Index of the current challenge. It is picked at scene setup and stays for the whole scene,
    /// so the end panel still reads the cleared challenge after ClearedChallenge advanced the
    /// progress.
    /// </summary>
    private static int currentLevel = 0;

    private int grindCardAmountRolled = 0;

    public List<Challenge> Challenges
    {
        get { return challenges; }
        set { challenges = value; }
    }

    public bool IsSceneSetup
    {
        get { return isSceneSetup; }
    }

    public int CurrentLevel
    {
        get { return currentLevel; }
    }

    public int GrindCardAmountRolled
    {
        get { return grindCardAmountRolled; }
    }

    public override void Awake()
    {
        base.Awake();

        if (!isInitialized)
        {
            DontDestroyOnLoad(gameObject);
            isInitialized = true;
        }

        isSceneSetup = false;
    }

    public override bool FixedUpdate()
    {
        if (!base.FixedUpdate())
        {
            return false;
        }

        if (UnitySingleton<DataController>.Instance.AllLoaded && !loaded)
        {
            loaded = true;
        }

        if (!loaded)
        {
            return false;
        }

        if (!isSceneSetup)
        {
            // The next challenge by progress; after the last one the player stays on it.
            currentLevel = Mathf.Min(GetChallengeProgressionIndex(), challenges.Count - 1);
            isSceneSetup = true;
        }

        return true;
    }

    private void PopulateChallengesData()
    {
        challengesData = Resources.LoadAll<ChallengeData>("Challenges");
    }

    public void SaveChallenges(DataController.SAVEPRIORITY priority)
    {
        UnitySingleton<DataController>.Instance.SaveChallengeData(priority);
    }

    /// <summary>
    /// A null remote loads the file. A missing file resets the records; saved stars are kept and
    /// a challenge without a record gets one with 0 stars.
    /// </summary>
    public void LoadChallenges(List<Challenge> remoteChallenges)
    {
        PopulateChallengesData();

        List<Challenge> savedChallenges = remoteChallenges;

        if (remoteChallenges == null)
        {
            Exception error = JsonUtils<List<Challenge>>.Load("challenges1_21.json", out savedChallenges, GameUtils.ELoadType.DynamicData);

            if (error != null && error.GetType() == typeof(FileLoadException))
            {
                ResetChallenges();
                return;
            }
        }

        challenges = new List<Challenge>();

        for (int i = 0; i < challengesData.Length; i++)
        {
            Challenge saved = savedChallenges.Find(c => c.challengeName == challengesData[i].name);
            challenges.Add(new Challenge(challengesData[i], i + 1, (saved != null) ? saved.stars : 0));
        }

        currentLevel = Mathf.Min(GetChallengeProgressionIndex(), challenges.Count - 1);
    }

    public void ResetChallenges()
    {
        PopulateChallengesData();

        challenges = new List<Challenge>();

        for (int i = 0; i < challengesData.Length; i++)
        {
            challenges.Add(new Challenge(challengesData[i], i + 1, 0));
        }

        currentLevel = 0;

        SaveChallenges(DataController.SAVEPRIORITY.QUEUE);
    }

    /// <summary>
    /// Challenges cleared: those with at least one star.
    /// </summary>
    public int GetChallengeProgressionIndex()
    {
        return challenges.Count(c => c.stars > 0);
    }

    public Challenge GetCurrentChallenge()
    {
        return challenges[currentLevel];
    }

    public ChallengeData GetCurrentChallengeData()
    {
        return GetCurrentChallenge().GetChallengeData();
    }

    public ChallengeData.WaveData[] GetCurrentChallengeWavesData()
    {
        return GetCurrentChallengeData().waves;
    }

    public GameUtils.EGameDifficulty GetCurrentChallengeDifficulty()
    {
        return GetCurrentChallengeData().difficulty;
    }

    public float GetCurrentChallengeTimeBetweenWaves()
    {
        return GetCurrentChallengeData().timeBetweenWaves;
    }

    public ChallengeData.GrindCardRarity[] GetCurrentChallengeGrindCardRarities()
    {
        return GetCurrentChallengeData().grindCardRarities;
    }

    public int GetGrindCardMaxAmount()
    {
        return GetCurrentChallengeData().grindCardMaxAmount;
    }

    public bool IsTutorial()
    {
        return GetCurrentChallengeData().isTutorial;
    }

    public bool IsCurrentLevelBoss()
    {
        return GetCurrentChallengeData().isBoss;
    }

    public int GetMatchCreditReward()
    {
        return matchCreditReward;
    }

    /// <summary>
    /// Last Stand pays per round reached, e.g. 3 rounds at 250 give 750.
    /// </summary>
    public int GetLastStandBonusRewardAmount()
    {
        return UnitySingleton<WaveController>.Instance.CurrentLastStandRoundIndex * lastStandBonusPerRound;
    }

    public int GetOneStarGoldRewardAmount()
    {
        return oneStarGoldReward;
    }

    public int GetTwoStarCardRewardAmount()
    {
        return twoStarCardReward;
    }

    public int GetThreeStarCreditRewardAmount()
    {
        return threeStarCreditReward;
    }

    /// <summary>
    /// Grants the star prizes earned for the first time and the match rewards, rolls the grind
    /// cards, keeps the best stars (which advances the progress on a first clear) and saves. The
    /// current challenge stays the same until the next scene setup.
    /// </summary>
    public void ClearedChallenge(int stars, out List<PrizeController.RewardRollInfo> rewards)
    {
        Challenge challenge = GetCurrentChallenge();
        ChallengeData challengeData = GetCurrentChallengeData();
        List<RewardData> rewardDatas = new List<RewardData>();

        // Each star prize is paid only when that star is new.
        if (stars >= 1 && challenge.stars < 1)
        {
            rewardDatas.Add(CreateCurrencyReward(RewardData.ERewardType.Gold, GetOneStarGoldRewardAmount()));
        }

        if (stars >= 2 && challenge.stars < 2)
        {
            RewardData cardReward = ScriptableObject.CreateInstance<RewardData>();
            cardReward.rewardType = RewardData.ERewardType.Pack;
            cardReward.upgradeCardAmount = GetTwoStarCardRewardAmount();
            rewardDatas.Add(cardReward);
        }

        if (stars >= 3 && challenge.stars < 3)
        {
            rewardDatas.Add(CreateCurrencyReward(RewardData.ERewardType.Credit, GetThreeStarCreditRewardAmount()));
        }

        // Match rewards: the credit reward, the Last Stand bonus and the challenge's own rewards.
        rewardDatas.Add(CreateCurrencyReward(RewardData.ERewardType.Credit, GetMatchCreditReward()));

        if (challengeData.type == ChallengeData.EChallengeType.LastStand && GetLastStandBonusRewardAmount() > 0)
        {
            rewardDatas.Add(CreateCurrencyReward(RewardData.ERewardType.Credit, GetLastStandBonusRewardAmount()));
        }

        rewardDatas.AddRange(challengeData.rewards);

        rewards = UnitySingleton<PackController>.Instance.CollectChallengeRewards(rewardDatas, GameUtils.ECurrencyType.StarReward);

        RollGrindCards(rewards);

        challenge.stars = Mathf.Max(challenge.stars, stars);

        SaveChallenges(DataController.SAVEPRIORITY.NORMAL);
    }

    private RewardData CreateCurrencyReward(RewardData.ERewardType rewardType, int amount)
    {
        RewardData rewardData = ScriptableObject.CreateInstance<RewardData>();
        rewardData.rewardType = rewardType;
        rewardData.currencyAmount = amount;

        return rewardData;
    }

    /// <summary>
    /// 1 to GetGrindCardMaxAmount cards, each picked with a weight of its rarity, added to the
    /// player's cards and listed with the other rewards.
    /// </summary>
    private void RollGrindCards(List<PrizeController.RewardRollInfo> rewards)
    {
        grindCardAmountRolled = 0;

        ChallengeData.GrindCardRarity[] grindCardRarities = GetCurrentChallengeGrindCardRarities();

        if (grindCardRarities.Length == 0)
        {
            return;
        }

        grindCardAmountRolled = UnityEngine.Random.Range(1, GetGrindCardMaxAmount() + 1);

        RewardData grindReward = ScriptableObject.CreateInstance<RewardData>();
        grindReward.rewardType = RewardData.ERewardType.Pack;
        grindReward.upgradeCardAmount = grindCardAmountRolled;
        PrizeController.RewardRollInfo grindRollInfo = new PrizeController.RewardRollInfo(grindReward);

        int totalRarity = grindCardRarities.Sum(r => r.rarity);

        for (int i = 0; i < grindCardAmountRolled; i++)
        {
            // e.g. rarities 5, 12, 20: a roll of 10 falls in the second range (5..17).
            int roll = UnityEngine.Random.Range(0, totalRarity);
            ChallengeData.GrindCardRarity picked = null;

            for (int j = 0; j < grindCardRarities.Length; j++)
            {
                roll -= grindCardRarities[j].rarity;

                if (roll < 0)
                {
                    picked = grindCardRarities[j];
                    break;
                }
            }

            UnitySingleton<CardsController>.Instance.AddWeaponCard(picked.weaponID, picked.weaponUpgrade, 1);

            CardsController.WeaponCard card = new CardsController.WeaponCard();
            card.weaponID = picked.weaponID;
            card.weaponUpgrade = picked.weaponUpgrade;
            grindRollInfo.upgradeCardsRollInfo.Add(card);
        }

        rewards.Add(grindRollInfo);
    }
}
