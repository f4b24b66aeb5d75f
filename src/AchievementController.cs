/*
 * Tracks the player's achievement progress. Each AchievementData asset (loaded from Resources and
 * sorted by achievementOrder) is paired with a saved Achievement record whose ID matches the
 * asset's name. LoadAchievements must run first: it fills the asset array, takes records from a
 * remote list or the local JSON file, then reconciles the two sets. FixedUpdate waits until
 * DataController reports the data loaded, then builds the menu UI once per scene. Gameplay reports
 * progress through UpdateAchievementProgression, and clicking a completed achievement grants its
 * reward, marks it claimed, saves and redraws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public class AchievementController : UnitySingleton<AchievementController>
{
    //Static variables
    static bool isInitialized = false;
    /// <summary>
    /// loaded latches true once DataController reports achievement data loaded and is never cleared
    /// here; isSceneSetup is reset in every Awake so each newly loaded scene runs SetupScene once.
    /// </summary>
    static bool loaded = false;
    static bool isSceneSetup = false;

    /// <summary>
    /// Static, so the records outlive scene changes and every instance of this component shares one
    /// list; the Achievements property exposes that same list.
    /// </summary>
    [Tooltip("List of achievements from JSON")]
    [SerializeField]
    static List<Achievement> achievements = new List<Achievement>();
    [HideInInspector]
    public List<Achievement> Achievements { get => achievements; set => achievements = value; }
    
    //non static variable
    AchievementData[] achievementsData;
    /// <summary>
    /// Indexed like achievementsData; an entry stays null when its numbered prefab is missing from
    /// the scene, and UpdateAchievementUI skips such entries.
    /// </summary>
    Button[] achievementButtons;
    Button debugAchievementResetButton;
    Button debugAchievementCompleteButton;
    Text achievementProgression;

    //***************************************
    // 1. Unity functions
    //***************************************
    public override void Awake()
    {

        base.Awake();

        // isInitialized is static, so only the first instance to wake is marked to persist across
        // scene loads.
        if(isInitialized == false)
        {
            DontDestroyOnLoad(gameObject);
            isInitialized = true;
        }

        isSceneSetup = false;
    }

    public override bool FixedUpdate()
    {
        if(base.FixedUpdate() == false)
        {
            return false;
        }

        // Nothing is drawn until the data is reported loaded, since SetupScene reads
        // achievementsData and the records filled by LoadAchievements.
        if(this.CheckIfDataLoaded() == false)
        {
            return false;
        }

        if(isSceneSetup == false)
        {
            this.SetupScene();
        }

        return true;
    }

    //***************************************
    // 2. Public functions
    //***************************************

    //***************************************
    // 3. Private functions
    //***************************************

    bool CheckIfDataLoaded()
    {
        if(UnitySingleton<DataController>.Instance.AchievementDataLoaded == true && loaded == false)
        {
            loaded = true;
        }
        return loaded;
    }

    void SetupScene()
    {
        if(UnitySingleton<FlowStateController>.Instance.IsInMenuScene())
        {
            UnitySingleton<AchievementController>.Instance.SetupAchievementMenuUI();
        }
        // Set even outside the menu scene, so the check runs once per scene rather than every
        // physics step.
        isSceneSetup = true;
    }

    public void SetupAchievementMenuUI()
    {
        // Prefab slots are found by the pattern "prefab_achievement (n)", where n is the index
        // into the ordered data array, so slot order follows achievementOrder.
        GameObject menuCanvas = GameObject.Find("MenuUICanvas");
        GameObject achievementsFolder = menuCanvas.GetChildGameObject("AchievementsFolder");

        achievementButtons = new Button[achievementsData.Length];
        for (int i = 0; i < achievementsData.Length; i++)
        {

            GameObject achievementObject = achievementsFolder.GetChildGameObject("prefab_achievement (" + i + ")");

            if(achievementObject == null)
            {
                continue;
            }

            achievementButtons[i] = achievementObject.GetComponent<Button>();
            Achievement achievement = FindAchievements(achievementsData[i].name);
            if (achievement != null && achievement.isNew())
            {
                // Copying the index gives each lambda its own value; capturing i itself would see
                // later changes, including the advance in the loop below.
                int tempIndex = i;
                // Clearing first keeps repeated setup from stacking duplicate click handlers on
                // the same button.
                achievementButtons[i].onClick.RemoveAllListeners();
                achievementButtons[i].onClick.AddListener(() => { AchievementButtonClicked(tempIndex); });
            }

            // On the last data entry, hide every further numbered prefab until the first missing
            // index; e.g. with 5 assets and 8 prefabs, slots (5) to (7) are deactivated. Advancing
            // i here also ends the outer loop.
            if (i + 1 == achievementsData.Length)
            {
                while (true)
                {
                    i++;
                    GameObject childObject = achievementsFolder.GetChildGameObject("prefab_achievement (" + i + ")");
                    if (childObject)
                    {
                        childObject.SetActive(false);
                    }
                    else
                    {
                        break;
                    }
                }
            }
        }



        achievementProgression = achievementsFolder.GetChildGameObject("TextAchievementProgressionValue").GetComponent<Text>();

        debugAchievementResetButton = achievementsFolder.GetChildGameObject("DebugAchievementResetButton").GetComponent<Button>();

        debugAchievementCompleteButton = achievementsFolder.GetChildGameObject("DebugAchievementCompleteButton").GetComponent<Button>();

        // Both debug buttons are looked up and then hidden, so these children must exist under the
        // folder.
        debugAchievementCompleteButton.gameObject.SetActive(false);

        debugAchievementResetButton.gameObject.SetActive(false);

        UpdateAchievementUI();
    }

    /// <summary>
    /// Shows exactly one of the claim, won and off panels per slot, fills the slider and its text,
    /// and recomputes the completion percentage over all data assets.
    /// </summary>
    public void UpdateAchievementUI()
    {
        int completedAchievements = 0;
        for (int i = 0; i < achievementsData.Length; i++)
        {
            if (achievementButtons[i] == null)
            {
                continue;
            }
            Achievement achievement = FindAchievements(achievementsData[i].name);
            if (achievement == null)
            {
                Debug.LogError("Didn't find achievment, this needs to be fixed! " + achievementsData[i].name);
                continue;
            }
            //Unlocks info

            achievementButtons[i].interactable = achievement.isNew();

            GameObject completedAchievementSO = achievementButtons[i].gameObject.GetChildGameObject("achievementWon", true);
            // The won panel shows the name ID, while the claim and off panels both show the
            // description ID.
            completedAchievementSO.GetChildGameObject("TextAchievementName").GetComponent<LocalizedText>().LocalizedTextID = achievementsData[i].achievementNameID;

            GameObject newAchievementSO = achievementButtons[i].gameObject.GetChildGameObject("achievementClaim", true);
            newAchievementSO.GetChildGameObject("TextAchievementName").GetComponent<LocalizedText>().LocalizedTextID = achievementsData[i].achievementDescID;

            GameObject incompleteAchievementSO = achievementButtons[i].gameObject.GetChildGameObject("achievementOff", true);
            incompleteAchievementSO.GetChildGameObject("TextAchievementName").GetComponent<LocalizedText>().LocalizedTextID = achievementsData[i].achievementDescID;

            // Buttons are rewired only while claimable; once claimed, interactable turns false, so
            // any old listener can no longer fire.
            if (achievement.isNew())
            {
                int tempIndex = i;
                achievementButtons[i].onClick.RemoveAllListeners();
                achievementButtons[i].onClick.AddListener(() => { AchievementButtonClicked(tempIndex); });
            }
          

            Slider progressionSlider = achievementButtons[i].gameObject.GetChildGameObject("Slider").GetComponent<Slider>();
            progressionSlider.maxValue = achievementsData[i].achievementGoal;
            // A Slider clamps its value to maxValue and the text below reads the slider, so
            // progress 13 against goal 10 shows "10/10".
            progressionSlider.value = achievement.achievementProgress;


            Text sliderNumbers = achievementButtons[i].gameObject.GetChildGameObject("TextAmount").GetComponent<Text>();
            sliderNumbers.text = progressionSlider.value + "/" + progressionSlider.maxValue;

            completedAchievementSO.SetActive(false);
            newAchievementSO.SetActive(false);
            incompleteAchievementSO.SetActive(false);

            // A claimable achievement is also completed, but it shows the claim panel; the won
            // panel appears only after claiming.
            if (achievement.isNew())
            {
                newAchievementSO.SetActive(true);
            }
            else if (achievement.isCompleted())
            {
                completedAchievementSO.SetActive(true);
            }
            else
            {
                incompleteAchievementSO.SetActive(true);
            }

            if(achievement.isCompleted() == true)
            {
                completedAchievements++;
            }

        }
        // E.g. 3 completed out of 7 assets gives 42.857, formatted as "43%". Slots skipped above
        // still count in the denominator.
        achievementProgression.text = (((float)completedAchievements / (float)achievementsData.Length) * 100f).ToString("0") + "%";
    }

    /// <summary>
    /// Passes the asset's reward to PackController as achievement currency, then marks the record
    /// claimed so isNew turns false, queues a save, records an analytics event and redraws.
    /// </summary>
    void AchievementButtonClicked(int index)
    {
        UnitySingleton<PackController>.Instance.CollectReward(achievementsData[index].achievementReward, GameUtils.ECurrencyType.Achievement, true, 0, string.Empty);

        Achievement achievement = FindAchievements(achievementsData[index].name);
        achievement.hasClaimedReward = true;

        this.SaveAchievements(DataController.SAVEPRIORITY.QUEUE);

        DeltaDNA.GameEvent gEvent = new DeltaDNA.GameEvent("achievementClaimed").AddParam("achievementType", achievementsData[index].name);
        DeltaDNA.DDNA.Instance.RecordEvent(gEvent);
        UpdateAchievementUI();
    }

    /// <summary>
    /// Clears progress and claim flags on every record; neither this nor
    /// CompleteAchievementProgression saves or redraws.
    /// </summary>
    public void ResetAchievementProgression()
    {
        for (int i = 0; i < achievements.Count; i++)
        {
            achievements[i].ResetProgression();
        }
    }

    public void CompleteAchievementProgression()
    {
        for (int i = 0; i < achievements.Count; i++)
        {
            // Sets progress to each asset's goal without touching claim flags, so unclaimed
            // records become claimable.
            achievements[i].CompleteProgression();
        }
    }


    /// <summary>
    /// Applies a value to every record whose asset has the given type; the mode decides whether it
    /// replaces, only raises, only lowers or adds to progress. One save follows at the end, even if
    /// nothing changed.
    /// </summary>
    public void UpdateAchievementProgression(AchievementData.EAchievementType achievementType, float progressionValue, AchievementData.EAchievementOverride achievementOverride)
    {

        

        for (int i = 0; i < achievements.Count; i++)
        {
            if (achievements[i].GetAchievementType() == achievementType)
            {
                float oldProgression = achievements[i].achievementProgress;

                switch (achievementOverride)
                {
                    
                    case AchievementData.EAchievementOverride.Replace:
                        {
                            if (achievements[i].achievementProgress != progressionValue)
                            {
                                achievements[i].achievementProgress = progressionValue;
                            }
                            break;
                        }

                    // E.g. with progress 7: Larger with 7 leaves it, LargerOrEqual with 7 writes 7
                    // with no visible change, Larger with 9 sets 9.
                    case AchievementData.EAchievementOverride.Larger:
                        {
                            if (progressionValue > achievements[i].achievementProgress)
                            {
                                achievements[i].achievementProgress = progressionValue;
                            }
                            break;
                        }
                    case AchievementData.EAchievementOverride.LargerOrEqual:
                        {
                            if (progressionValue >= achievements[i].achievementProgress)
                            {
                                achievements[i].achievementProgress = progressionValue;
                            }
                            break;
                        }
                    case AchievementData.EAchievementOverride.Smaller:
                        {
                            if (progressionValue < achievements[i].achievementProgress)
                            {
                                achievements[i].achievementProgress = progressionValue;
                            }
                            break;
                        }
                    case AchievementData.EAchievementOverride.SmallerOrEqual:
                        {
                            if (progressionValue <= achievements[i].achievementProgress)
                            {
                                achievements[i].achievementProgress = progressionValue;
                            }
                            break;
                        }


                    case AchievementData.EAchievementOverride.Progress:
                    default:
                        {
                            // Completed records stop accumulating: continue jumps to the next
                            // record and skips its analytics event. An addition can still
                            // overshoot, e.g. 8 + 5 gives 13 against a goal of 10.
                            if (achievements[i].isCompleted())
                            {
                                continue;
                            }

                            achievements[i].achievementProgress += progressionValue;

                            break;
                        }
                }

                // Analytics receives progress scaled by 100 and truncated, e.g. 2.5 becomes 250.
                if (oldProgression != achievements[i].achievementProgress)
                {
                    DeltaDNA.GameEvent gEvent = new DeltaDNA.GameEvent("achievementProgressed").AddParam("achievementType", achievements[i].achievementID).
                                                AddParam("achievementValue", (int)(achievements[i].achievementProgress * 100f));
                    DeltaDNA.DDNA.Instance.RecordEvent(gEvent);
                }
            }
        }


        SaveAchievements(DataController.SAVEPRIORITY.NORMAL);
    }

    /// <summary>
    /// Counts records that are completed but not yet claimed.
    /// </summary>
    public int GetNewAchievementAmount()
    {
        int num = 0;
        for (int i = 0; i < achievements.Count; i++)
        {
            if (achievements[i].isNew() == true)
            {
                num++;
            }
        }
        return num;
    }

    void PopulateAchievementsData()
    {
        // Asset names double as achievement IDs, and the sort fixes the slot order used by the
        // menu.
        achievementsData = Resources.LoadAll<AchievementData>("Achievements").OrderBy(ob => ob.achievementOrder).ToArray();
    }

    /// <summary>
    /// Linear search by asset name that logs a warning and returns null when absent; Achievement's
    /// methods call it through the singleton, so the array must already be filled.
    /// </summary>
    AchievementData FindAchievementData(string achievementID)
    {
        for (int i = 0; i < achievementsData.Length; i++)
        {
            if (achievementsData[i].name == achievementID)
            {
                return achievementsData[i];
            }
        }
        Debug.LogWarning("Could not find achievement data with ID : " + achievementID);
        return null;
    }

    Achievement FindAchievements(string achievementID)
    {

        for (int i = 0; i < achievements.Count; i++)
        {
            if (achievements[i].achievementID == achievementID)
            {
                return achievements[i];
            }
        }
        Debug.LogWarning("Could not find achievement with ID : " + achievementID);
        return null;
    }

    public void SaveAchievements(DataController.SAVEPRIORITY priority)
    {
        UnitySingleton<DataController>.Instance.SaveAchievementData(priority);
    }

    public void LoadAchievements(List<Achievement> remoteAchievements)
    {
        this.PopulateAchievementsData();

        // With no remote list, the local JSON file is read, and only a FileLoadException resets to
        // fresh records, which also queues a save.
        if(remoteAchievements == null)
        {
            Exception exception = JsonUtils<List<Achievement>>.Load("achievements1_21.json", out achievements, GameUtils.ELoadType.DynamicData);
            if (exception != null && exception.GetType() == typeof(FileLoadException))
            {
                ResetAchievements();
            }
        }
        else
        {
            achievements = remoteAchievements;
        }

        // Runs for both sources, so records always match the current asset set afterwards.
        FixAchievements();
        
    }

    void FixAchievements()
    {
        bool saveOnDevice = false;
        // Iterating backwards keeps RemoveAt from shifting entries not yet visited.
        for (int i = achievements.Count - 1; i >= 0; i--)
        {
            if (FindAchievementData(achievements[i].achievementID) == null)
            {
                Debug.Log("Found old achievement: " + achievements[i].achievementID + " - cleaned");
                achievements.RemoveAt(i);
                saveOnDevice = true;
            }
        }
        for (int i = 0; i < achievementsData.Length; i++)
        {
            if (FindAchievements(achievementsData[i].name) == null)
            {
                Debug.Log("Found missing achievement: " + achievementsData[i].name + " - added");
                Achievement achievement = new Achievement();
                achievement.achievementID = achievementsData[i].name;
                achievement.achievementProgress = 0;
                achievement.hasClaimedReward = false;
                achievements.Add(achievement);
                saveOnDevice = true;
            }
        }

        // Saves only when a record was removed or added.
        if (saveOnDevice)
        {
            SaveAchievements(DataController.SAVEPRIORITY.QUEUE);
        }
    }

    public void ResetAchievements()
    {
        // A null list is replaced before clearing, so this works even when no records were ever
        // loaded.
        if (achievements == null)
        {
            achievements = new List<Achievement>();
        }
        achievements.Clear();

        for (int i = 0; i < achievementsData.Length; i++)
        {
            Achievement achievement = new Achievement();
            achievement.achievementID = achievementsData[i].name;
            achievement.achievementProgress = 0;
            achievement.hasClaimedReward = false;
            achievements.Add(achievement);
        }

        SaveAchievements(DataController.SAVEPRIORITY.QUEUE);
    }

    /// <summary>
    /// Saved per-achievement state; its goal and type come from the matching asset, looked up by
    /// achievementID on every call.
    /// </summary>
    [Serializable]
	public class Achievement
	{
        public string achievementID;
        public float achievementProgress;
        public bool hasClaimedReward;

        public Achievement()
        {
            this.achievementID = string.Empty;
            this.achievementProgress = 0f;
            this.hasClaimedReward = false;
        }

        public Achievement(Achievement copy)
        {
            this.achievementID = copy.achievementID;
            this.achievementProgress = copy.achievementProgress;
            this.hasClaimedReward = copy.hasClaimedReward;
        }

        /// <summary>
        /// Records without a matching asset report type None and never count as completed.
        /// </summary>
        public AchievementData.EAchievementType GetAchievementType()
        {
            AchievementData achievementData = UnitySingleton<AchievementController>.Instance.FindAchievementData(achievementID);
            if (achievementData == null)
            {
                return AchievementData.EAchievementType.None;
            }
            return achievementData.achievementType;
        }

        public bool isCompleted()
        {
            AchievementData achievementData = UnitySingleton<AchievementController>.Instance.FindAchievementData(achievementID);
            if (achievementData == null)
            {
                return false;
            }
            return achievementProgress >= achievementData.achievementGoal;
        }

        public bool isNew()
        {
            return isCompleted() && hasClaimedReward == false;
        }

        public void ResetProgression()
        {
            this.achievementProgress = 0f;
            this.hasClaimedReward = false;
        }

        /// <summary>
        /// Leaves progress unchanged when no asset matches.
        /// </summary>
        public void CompleteProgression()
        {
            AchievementData achievementData = UnitySingleton<AchievementController>.Instance.FindAchievementData(achievementID);
            if (achievementData == null)
            {
                return;
            }
            achievementProgress = achievementData.achievementGoal;
        }

    }
}
