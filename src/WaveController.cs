/*
 * Runs one battle challenge from start to finish. Awake wires the battle UI, and Update waits
 * until the challenge controller reports the scene is set up. It then fills the start panel once
 * and counts down an initial delay before running the first wave. After that, each frame advances
 * the wave timer, the gap before the next wave, the fading notification and the rolling score
 * display. Waves end in WaveFinished, and the match ends through ClearedWaves, FailedWaves or
 * AbortMatch, all of which reach MatchEnded, which pauses play and fills the result panel. Credits
 * and gold gained during play feed both per-source tallies and currentScore, which MatchEnded
 * totals, while pause state, back-button handlers and a pool of flying-text objects are shared
 * across these paths.
 */
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using DeltaDNA;
using UnityEngine.SceneManagement;

/// <summary>
/// Other controllers reach this class through UnitySingleton&lt;WaveController&gt;.Instance. Its
/// Update and FixedUpdate override the base versions and return false whenever the frame's work
/// stopped early.
/// </summary>
public class WaveController : UnitySingleton<WaveController>
{
	/// <summary>
	/// Outcome of the match. It stays OnGoing during play and is set to Cleared, Failed or Aborted
	/// just before MatchEnded runs. CountStars, the result texts and the retry button all branch on
	/// it.
	/// </summary>
	public enum EMatchStatus
	{
		OnGoing = 0,
		Cleared = 1,
		Failed = 2,
		Aborted = 3,
	}

	/// <summary>
	/// Seconds before the first wave starts. Start copies it into initialWaveDelayTimer, and
	/// StartInitWaveIn can replace that value.
	/// </summary>
	public const float								WAVE_INITIAL_DELAY					= 5f;
	/// <summary>
	/// How long a wave notification stays on screen. UpdateNotification fades the text only once
	/// the timer is at or below 1, so it holds full opacity for the first two seconds.
	/// </summary>
	private const float   							WAVE_NOTIFICATION_DURATION			= 3f;

	/// <summary>
	/// Normalized time of the match-end panel animation after which UpdateMatchEndPanel opens the
	/// reward prizes. A value of 0.95 means 95% through the clip's first play.
	/// </summary>
	private const float								OPEN_PRIZE_ANIM_TRANSITION_NORMALIZED_TIME = 0.95f;

	/// <summary>
	/// Animator trigger that slides the challenge start panel away. It is fired by the start button
	/// or when the automatic slide-out timer runs out.
	/// </summary>
	private const string							SLIDE_OUT_TRIGGER					= "SlideOut";
	/// <summary>
	/// Seconds the start panel stays before sliding out by itself. InitScene arms this only when
	/// the challenge has no grind-card rewards and is not a tutorial.
	/// </summary>
	private const float								CHALLENGE_START_PANEL_SLIDE_OUT_DELAY = 1.5f;
	
	// Following parameters are available from editor only
	
	[SerializeField]
	private int										waveBonusCreditPerSecondNormal = 50;
	
	/// <summary>
	/// Credits per skipped second when a wave is started early, picked per difficulty by
	/// GetWaveBonusCreditPerSecond. The Normal value also covers any difficulty that switch does
	/// not list.
	/// </summary>
	[SerializeField]
	private int										waveBonusCreditPerSecondHard = 100;
	
	[SerializeField]
	private int										waveBonusCreditPerSecondInsane = 150;
	/// <summary>
	/// Seconds without firing after which a Last Stand wave that is waiting to finish is forced
	/// through. FiredWeapon and each finished wave reset the countdown to this value.
	/// </summary>
	[SerializeField]
	private float									lastStandIdleTimerForWaveStart = 10f;
	// End editor only

	// Variables
	
	private bool 									isSceneInitialized					= false;
	
	// waves data (challenge specific)
	private ChallengeData.WaveData[] 				wavesData;
	/// <summary>
	/// Read once in InitScene. It decides how waves finish, how stars are counted and which end
	/// panels are shown.
	/// </summary>
	private ChallengeData.EChallengeType 			currentChallengeType;
	/// <summary>
	/// Number of bases and their summed health, captured in InitWave. CountStars compares them
	/// against the values at match end to award the second and third stars.
	/// </summary>
	private int 									amountOfBases;	
	private float 									allBasesHealth;
	
	// timers
	private float 									initialWaveDelayTimer				= 0f;
	
	// score variables
	private int										currentScore						= 0;
	/// <summary>
	/// Score shown on screen. It trails currentScore and is stepped up by UpdateScreenScore so the
	/// counter rolls instead of jumping.
	/// </summary>
	private int										screenScore							= 0;
	/// <summary>
	/// Gap between currentScore and screenScore recorded when the current catch-up was set, used as
	/// points per second.
	/// </summary>
	private int										scoreIncreaseRate					= 0;
	/// <summary>
	/// Per-source credit and gold tallies, filled by AddCredits and AddGold and shown line by line
	/// on the match-end stats panel.
	/// </summary>
	private int										killScore							= 0;
	private int										lootCreditScore						= 0;
	private int										lootGoldScore						= 0;
	private int										waveBonusScore						= 0;
	private int										multiKillScore						= 0;
	private int 									boosterBonus						= 0;
	/// <summary>
	/// Seconds left in the current score catch-up. When it reaches zero, screenScore is set equal
	/// to currentScore.
	/// </summary>
	private float									scoreIncreaseTimer					= 0;
	
	// Get EMatchStatus from external sources
	public EMatchStatus MatchStatus
	{ 
		get
		{ 
			return matchStatus;
		}
	}
	/// <summary>
	/// Backing field for MatchStatus. Besides driving the end panel, it stops CheckIfClearedWaves
	/// from clearing a match that has already failed.
	/// </summary>
	private EMatchStatus 							matchStatus							= EMatchStatus.OnGoing;

	/// <summary>
	/// Guards UpdateMatchEndPanel so the prize opening in PrizeController is started only once.
	/// </summary>
	private bool									starRewardPrizesShown				= false;
	/// <summary>
	/// Stars the challenge had when ClearedWaves ran, read before the clear is reported. MatchEnded
	/// treats a star's prize as newly won only when this count is below that star.
	/// </summary>
	private int										originalStars						= 0;
	
	// Set up GameObject variables	
	private GameObject 								battleCanvas;
	
	/// <summary>
	/// Top-bar wave label, progress bar, next-wave countdown label and early-start button, all
	/// looked up by child name under the battle canvas in Awake.
	/// </summary>
	private Text 									waveTextField;
	private Slider 									waveProgression;
	private Text 									waveNextField;
	private Button 									waveStartButton;
	
	private Text 									notificationField;
	private Text 									scoreTextField;
	
	/// <summary>
	/// Result panel, hidden until MatchEnded shows it. Its Animator state is also polled by
	/// UpdateMatchEndPanel.
	/// </summary>
	private GameObject 								matchEndPanel;
	private Text 									matchEndInfoTitle;
	
	/// <summary>
	/// Exposes the match-end menu button. Its interactable state is switched off on victory until
	/// the prizes have been opened.
	/// </summary>
	public Button 									MenuButton
	{
		get
		{
			return matchEndMenuButton;
		}
	}

	private Button 									matchEndMenuButton;
	private Button 									matchEndRetryButton;

	/// <summary>
	/// Refill offer shown when a consumable runs out. CheckGetMoreConsumables shows it and pauses
	/// play, and HideGetMoreConsumablePanel hides it and resumes play.
	/// </summary>
	private GameObject getMoreConsumablePanel;
	private Button dismissGetMoreButton;
	private GameObject getMoreOverlay;
	
	// Pause
	public Button 									PauseButton
	{
		get
		{ 
			return pauseButton; 
		}
	}
	/// <summary>
	/// The pause button's click opens the pause overlay; the overlay's own background and continue
	/// buttons close it again.
	/// </summary>
	private Button 									pauseButton;
	
	private GameObject 								pauseOverlay;
	private Button 									pauseOverlayButton;
	private Text 									challengeNamePauseText;
	
	private Slider 									musicSlider;
	private Slider 									soundSlider;	
	// Closing Layer
	
	private Button									closeGetMoreButton;
	/// <summary>
	/// Watch and Buy buttons of the refill offer. FixedUpdate refreshes whether they can be pressed
	/// while the offer or pause overlay is open.
	/// </summary>
	private Button 									getMoreWatchButton;
	private Button 									getMoreBuyButton;
	private Text 									getMoreBuyCostText;
	private Text 									getMoreGoldAvailableText;
	// Continue / Abort
	private Button 									pauseContinueButton;
	private Button 									pauseAbortButton;
	
	// Change resolution button
	private Button									fullResolutionButton;
	private Button 									twoThirdsResolutionButton;
	private Button 									halfResolutionButton;
	
	/// <summary>
	/// Debug and resolution buttons are looked up but hidden in Awake and get no listeners in this
	/// class.
	/// </summary>
	private Button 									debugCheatButton1;
	private Button 									debugCheatButton2;
	private Button 									debugWatchAdButton1;
	private Button 									debugWatchAdReset1;

	// Challenge Start Panel
	private GameObject 								challengeStartPanel;
	private Text									challengeNameText;
	private GameObject								grindCardsPanel;
	private Text									grindCardRewardAmountText;
	private Button 									startChallengeButton;
	/// <summary>
	/// Animator on the start panel's container. It receives SLIDE_OUT_TRIGGER from the start button
	/// or from the automatic timer.
	/// </summary>
	private Animator 								challengeStartAnimator;
	/// <summary>
	/// Countdown to an automatic slide-out of the start panel. A value of zero or less means no
	/// slide-out is pending.
	/// </summary>
	private float 									challengeStartPanelTimer			= 0f;

	// Wave timers
	private int 									currentWaveIndex					= 0;
	/// <summary>
	/// One-based wave number shown to the player. In Last Stand it keeps growing across rounds
	/// while currentWaveIndex wraps back to 0. For example, with 5 waves the sixth wave shown runs
	/// index 0 again.
	/// </summary>
	private int										currentWaveNumber					= 0;
	/// <summary>
	/// Number of complete passes through the wave list in Last Stand. CountStars turns 1, 2, and 3
	/// or more passes into that many stars.
	/// </summary>
	private int 									currentLastStandRoundIndex			= 0;
	/// <summary>
	/// Set when a Last Stand wave's timer runs out. The wave then finishes only once non-boss
	/// enemies are cleared or the idle countdown expires.
	/// </summary>
	private bool									waitingForNextLastStandRound		= false;
	/// <summary>
	/// Remaining and total time of the running wave. Their ratio drives the progress bar.
	/// </summary>
	private float									waveDurationTimer					= 0f;
	private float									waveDuration						= 0f;
	/// <summary>
	/// Countdown to the next wave. While it is positive, UpdateTimeBetweenWaves shows it, and the
	/// early-start button turns the remaining whole seconds into bonus credits.
	/// </summary>
	private float									timeBetweenWavesTimer				= 0f;
	
	// notification variables
	private float 									notificationTimer					= 0f;
	/// <summary>
	/// Localized wave label, cached once in InitScene so the per-frame wave text does not look it
	/// up again.
	/// </summary>
	private string 									waveLocalizedName					= string.Empty;
	
	// other variables
	private bool 									paused								= false;
	/// <summary>
	/// Holds the match at the initial countdown. While it is true, UpdateInitialWaveDelay returns
	/// false, so none of the wave, notification or score updates run.
	/// </summary>
	private bool									initWavePaused						= false;
	/// <summary>
	/// Becomes true in InitWave and is exposed read-only, so other code can tell whether the first
	/// wave has been set up.
	/// </summary>
	private bool									initWaveStarted						= false;
	
	
	// Advertisment Variables
	private int[]									getMoreConsumableCounters			= new int[5];
	/// <summary>
	/// Slot that the refill offer was last opened for. The ad and gold handlers refill this slot
	/// and count it in getMoreConsumableCounters, which has five slots; CanGetMoreConsumable then
	/// refuses a second refill of the same slot.
	/// </summary>
	private int										getMoreConsumableIndex				= 0;
	
	/// <summary>
	/// Seconds of unpaused play counted after the initial delay. It is sent, truncated to whole
	/// seconds, in the Last Stand analytics event.
	/// </summary>
	private float 									timePlayed							= 0f;
	/// <summary>
	/// Counts down only while a Last Stand wave waits to finish. FiredWeapon and each finished wave
	/// reset it.
	/// </summary>
	private float									lastStandWaveIdleTimer				= 0f;

	/// <summary>
	/// Filled through ClearedChallenge's out parameter in ClearedWaves. It stays null for failed
	/// and aborted matches, which keeps UpdateMatchEndPanel from doing anything then.
	/// </summary>
	List<PrizeController.RewardRollInfo>			challengeRewardsToOpen				= null;

	// Accessors
	
	public void FiredWeapon()
	{
		// Any shot restarts the Last Stand idle countdown, so a player who keeps firing is never
		// pushed into the next wave by the idle rule alone.
		lastStandWaveIdleTimer							= lastStandIdleTimerForWaveStart;
	}

	public int CurrentWaveIndex
	{
		get
		{
			return currentWaveIndex;
		}
	}

	public int CurrentLastStandRoundIndex
	{
		get
		{
			return currentLastStandRoundIndex;
		}
	}

	/// <summary>
	/// Writable from outside, so other controllers can halt the wave updates, which stop in Update
	/// while this is true.
	/// </summary>
	public bool Paused
	{
		get
		{
			return paused;
		}
		set
		{
			paused								= value;
		}
	}
	
	public bool InitWavePaused
	{
		get
		{
			return initWavePaused;
		}
		set
		{
			initWavePaused						= value;
		}
	}
	
	public bool InitWaveStarted
	{
		get
		{
			return initWaveStarted;
		}
	}
	
	// Read-only
	public int CurrentScore
	{
		get
		{
			return currentScore;
		}
	}
	
	public ChallengeData.EChallengeType CurrentChallengeType
	{
		get
		{
			return currentChallengeType;
		}
	}

	// Unity methods
	public override void Awake() 
	{
		base.Awake();

		// Parent object for pooled flying texts. It is created first, so GetFlyingTextFromPool
		// always has a container to attach new instances to.
		flyingTextContainer								= new GameObject("FlyingText");

		// Starts the idle countdown full, so the first Last Stand wait gets the whole configured
		// time.
		lastStandWaveIdleTimer							= lastStandIdleTimerForWaveStart;

		RegisterDependency(UnitySingleton<ChallengeController>.Instance);
		RegisterDependency(UnitySingleton<LocalizationManager>.Instance);

		// During play, the back button opens the pause overlay. PauseOn, PauseButtonPressed and
		// MatchEnded swap this handler as the state changes, and OnDestroy removes whichever ones
		// remain.
		UnitySingleton<FlowStateController>.Instance.RegisterBackButton(PauseOn);
	
		// Every UI element below is found by child name under this canvas or one of its panels.
		battleCanvas 									= GameObject.Find("BattleUICanvas");
	
		// Update Top UI
		waveTextField 									= GameUtils.GetChildGameObject(battleCanvas, "WaveField", false).GetComponent<Text>();
		waveProgression 								= GameUtils.GetChildGameObject(battleCanvas, "WaveProgression", false).GetComponent<Slider>();
		waveNextField 									= GameUtils.GetChildGameObject(battleCanvas, "WaveNextField", false).GetComponent<Text>();
		waveStartButton 								= GameUtils.GetChildGameObject(battleCanvas, "WaveStartButton", false).GetComponent<Button>();
		
		// Territory Conquered panel, Retry, Menu
		notificationField 								= GameUtils.GetChildGameObject(battleCanvas, "NotificationField", false).GetComponent<Text>();
		scoreTextField 									= GameUtils.GetChildGameObject(battleCanvas, "ScoreField", false).GetComponent<Text>();
		
		// The result panel and both of its buttons start hidden; MatchEnded shows them.
		matchEndPanel 									= GameUtils.GetChildGameObject(battleCanvas, "prefab_matchEndPanel", true);
		matchEndInfoTitle 								= GameUtils.GetChildGameObject(matchEndPanel, "MatchEndInfoTitle", true).GetComponent<Text>();
		matchEndMenuButton 								= GameUtils.GetChildGameObject(matchEndPanel, "MenuButton", true).GetComponent<Button>();
		matchEndRetryButton 							= GameUtils.GetChildGameObject(matchEndPanel, "RetryButton", true).GetComponent<Button>();
		matchEndMenuButton.gameObject.SetActive(false);
		matchEndRetryButton.gameObject.SetActive(false);
		matchEndPanel.SetActive(false);
		
		// Pause
		pauseButton 									= GameUtils.GetChildGameObject(battleCanvas, "PauseButton", false).GetComponent<Button>();
		
		pauseOverlay 									= GameUtils.GetChildGameObject(battleCanvas, "PauseOverlay", true);
		challengeNamePauseText 							= GameUtils.GetChildGameObject(pauseOverlay, "ChallengeNamePauseField", true).GetComponent<Text>();

		// The refill offer sits on the battle canvas, while its buttons live on the inner overlay
		// that CheckGetMoreConsumables moves to the consumable's button.
		getMoreConsumablePanel = GameUtils.GetChildGameObject(battleCanvas, "GetMoreConsumablePanel", true);
		dismissGetMoreButton = GameUtils.GetChildGameObject(getMoreConsumablePanel, "DismissGetMoreConsumableButton", true).GetComponent<Button>();
		getMoreOverlay = GameUtils.GetChildGameObject(getMoreConsumablePanel, "GetMoreOverlay", true);
		
		// The sliders are found with GetComponentInChildren, because each named object wraps a
		// slider along with a percentage label that the value handlers update.
		musicSlider 									= GameUtils.GetChildGameObject(pauseOverlay, "MusicSlider", true).GetComponentInChildren<Slider>();
		soundSlider 									= GameUtils.GetChildGameObject(pauseOverlay, "SoundSlider", true).GetComponentInChildren<Slider>();

		pauseOverlayButton 								= GameUtils.GetChildGameObject(pauseOverlay, "PauseOverlayButton", true).GetComponent<Button>();
		pauseContinueButton 							= GameUtils.GetChildGameObject(pauseOverlay, "ContinueButton", true).GetComponent<Button>();
		pauseAbortButton 								= GameUtils.GetChildGameObject(pauseOverlay, "AbortButton", true).GetComponent<Button>();
		closeGetMoreButton								= GameUtils.GetChildGameObject(getMoreOverlay, "CloseGetMoreConsumableButton", true).GetComponent<Button>();
		getMoreWatchButton								= GameUtils.GetChildGameObject(getMoreOverlay, "Watch", true).GetComponent<Button>();
		getMoreBuyButton								= GameUtils.GetChildGameObject(getMoreOverlay, "Buy", true).GetComponent<Button>();
		getMoreBuyCostText								= GameUtils.GetChildGameObject(getMoreBuyButton.gameObject, "Text", true).GetComponent<Text>();
		getMoreGoldAvailableText						= GameUtils.GetChildGameObject(getMoreOverlay, "GoldAvailable", true).GetComponent<Text>();
		// Challenge Start Panel
		challengeStartPanel 							= GameUtils.GetChildGameObject(battleCanvas, "ChallengeStartPanel", true);
		challengeNameText 								= GameUtils.GetChildGameObject(challengeStartPanel, "ChallengeNameField", true).GetComponent<Text>();
		grindCardsPanel									= GameUtils.GetChildGameObject(challengeStartPanel, "RewardWindow (1)", true);
		grindCardRewardAmountText						= GameUtils.GetChildGameObject(challengeStartPanel, "qtyText", true).GetComponent<Text>();
		startChallengeButton 							= GameUtils.GetChildGameObject(challengeStartPanel, "StartBtn", true).GetComponent<Button>();
		// Stays hidden unless InitScene finds grind-card rewards to show, in which case the player
		// slides the panel out by hand.
		startChallengeButton.gameObject.SetActive(false);

		// Overlay Hide
		pauseOverlay.SetActive(false);
		getMoreConsumablePanel.SetActive(false);
		
		// Reward Window Hide
		grindCardsPanel.SetActive(false);
		
		// The start panel stays visible at first and leaves only through the slide-out trigger.
		challengeStartPanel.SetActive(true);
	
		startChallengeButton.onClick.AddListener(() => { StartChallengeButtonClicked(); });
		matchEndMenuButton.onClick.AddListener(() => { MenuButtonPressed(); });
		matchEndRetryButton.onClick.AddListener(() => { RetryButtonPressed(); });
		
		// The pause button and the overlay's background button share one handler, which opens the
		// overlay with true and closes it with false.
		pauseButton.onClick.AddListener(() => { PauseButtonPressed(true); });
		pauseOverlayButton.onClick.AddListener(() => { PauseButtonPressed(false); });
		
		musicSlider.onValueChanged.AddListener(delegate {MusicSliderValueChanged(); });
		soundSlider.onValueChanged.AddListener(delegate {SoundSliderValueChanged(); });
		// Continue closes the overlay like the overlay background does, while Abort ends the match
		// through AbortButtonPressed.
		pauseContinueButton.onClick.AddListener(() => { PauseButtonPressed(false); });
		pauseAbortButton.onClick.AddListener(() => { AbortButtonPressed(); });
		
		waveStartButton.onClick.AddListener(() => { WaveStartButtonClicked(); });
		dismissGetMoreButton.onClick.AddListener(() => HideGetMoreConsumablePanel());

		// Closing and dismissing the refill offer both hide it and resume play without granting
		// anything.
		getMoreWatchButton.onClick.AddListener(() =>  WatchAdButtonClicked());
		closeGetMoreButton.onClick.AddListener(() => HideGetMoreConsumablePanel());
		getMoreBuyButton.onClick.AddListener(() => GetMoreBuyButtonClicked());
		
		//Change resolution
		fullResolutionButton							= GameUtils.GetChildGameObject(pauseOverlay, "FullResolutionButton", true).GetComponent<Button>();
		twoThirdsResolutionButton						= GameUtils.GetChildGameObject(pauseOverlay, "TwoThirdsResolutionButton", true).GetComponent<Button>();
		halfResolutionButton							= GameUtils.GetChildGameObject(pauseOverlay, "HalfResolutionButton", true).GetComponent<Button>();
		
		//Version number
		Text versionText								= GameUtils.GetChildGameObject(pauseOverlay, "TextVersion", true).GetComponent<Text>();
		versionText.text								= "Version: " + Application.version;
		
		debugCheatButton1								= GameUtils.GetChildGameObject(pauseOverlay, "DebugCheatButton1", true).GetComponent<Button>();
		debugCheatButton2								= GameUtils.GetChildGameObject(pauseOverlay, "DebugCheatButton2", true).GetComponent<Button>();
		debugWatchAdButton1								= GameUtils.GetChildGameObject(pauseOverlay, "DebugWatchAdButton1", true).GetComponent<Button>();
		debugWatchAdReset1								= GameUtils.GetChildGameObject(pauseOverlay, "DebugWatchAdReset1", true).GetComponent<Button>();
		debugCheatButton1.gameObject.SetActive(false);
		debugCheatButton2.gameObject.SetActive(false);
		debugWatchAdButton1.gameObject.SetActive(false);
		debugWatchAdReset1.gameObject.SetActive(false);
		fullResolutionButton.gameObject.SetActive(false);
		twoThirdsResolutionButton.gameObject.SetActive(false);
		halfResolutionButton.gameObject.SetActive(false);
		GameUtils.GetChildGameObject(pauseOverlay, "DebugLabelResolution", true).SetActive(false);

		challengeStartAnimator							= GameUtils.GetChildGameObject(battleCanvas, "ChallengeStartContainer", true).GetComponent<Animator>();
		
		// Init timers
		challengeStartPanelTimer 						= 0f;
	
		// init variables
		paused 											= false;
		matchStatus 									= EMatchStatus.OnGoing;
		initWavePaused 									= false;
		initWaveStarted									= false;
		
		// Advertisment Variables
		getMoreConsumableCounters = new int[5];

		// reset Wave panel
		waveTextField.text 								= string.Empty;
		waveProgression.value 							= 0;
		waveProgression.gameObject.SetActive(false);
		waveNextField.gameObject.SetActive(false);
		waveStartButton.gameObject.SetActive(false);
		
		// reset notification panel
		notificationField.text 							= string.Empty;
		scoreTextField.text 							= string.Empty;
		starRewardPrizesShown							= false;
		
		timePlayed										= 0f;
	}

	private void	Start()
	{
		// Arms the countdown that UpdateInitialWaveDelay uses to launch the first wave.
		initialWaveDelayTimer							= WAVE_INITIAL_DELAY;
	}

	/// <summary>
	/// Callback for the ad requested by WatchAdButtonClicked. Only a finished ad counts the refill,
	/// hides the offer (which resumes play) and activates the consumable with the advertisement
	/// trigger. An unfinished ad leaves the offer open and paused.
	/// </summary>
	private void OnRewardAdClosedHandler(bool finished)
	{
		if ( finished )
		{
			getMoreConsumableCounters[getMoreConsumableIndex]++;
			HideGetMoreConsumablePanel();
			
			UnitySingleton<ConsumableController>.Instance.ActivateConsumable(getMoreConsumableIndex, true, ConsumableController.EConsumableTrigger.ADVERTISMENT);
		}
	}

	/// <summary>
	/// Refreshes the refill buttons each physics step, but only while the refill overlay or the
	/// pause overlay is active. It returns false when it skipped the work.
	/// </summary>
	public override bool FixedUpdate()
	{
		if ( !base.FixedUpdate() )
		{
			return false;
		}

		if ( !getMoreOverlay.activeSelf && !pauseOverlay.activeSelf )
		{
			return false;
		}
		
		// Watch needs a ready ad and an unused refill. Buy needs an unused refill and at least 20
		// gold, the same price that CheckGetMoreConsumables displays and GetMoreBuyButtonClicked
		// charges.
		bool adReady = UnitySingleton<AdvertismentController>.Instance.AdvertismentReady();
		
		if ( !adReady || !CanGetMoreConsumable(getMoreConsumableIndex) )
		{
			getMoreWatchButton.interactable = false;
		}
		else
		{
			getMoreWatchButton.interactable = true;
		}
		
		getMoreBuyButton.interactable = ( CanGetMoreConsumable(getMoreConsumableIndex) && UnitySingleton<CurrencyController>.Instance.Currency.gold >= 20);
		return true;
	}

	private void PopulateWavesData()
	{
		wavesData										= UnitySingleton<ChallengeController>.Instance.GetCurrentChallengeWavesData();
	}

	/// <summary>
	/// Runs gates in order: base update, scene setup, the one-time InitScene, the panels, then
	/// pause, weapon placement and the initial delay. It returns true only when the wave,
	/// notification and score updates all ran this frame.
	/// </summary>
	public override bool	Update()
	{
		if ( !base.Update() )
		{
			return false;
		}

		if ( !UnitySingleton<ChallengeController>.Instance.IsSceneSetup )
		{
			return false;
		}

		if ( !isSceneInitialized )
		{
			InitScene();
		}
		
		// The panels update before the pause check, so the automatic slide-out and the prize
		// opening still progress after MatchEnded has set paused.
		UpdateChallengeStartPanel();
		UpdateMatchEndPanel();

		if ( paused )
		{
			return false;
		}
		
		if ( !UnitySingleton<WeaponController>.Instance.WeaponsPlaced() )
		{
			return false;
		}

		// Stays false until the initial delay has fired InitWave, so the wave updates below do not
		// run before wavesData is loaded.
		if ( !UpdateInitialWaveDelay() )
		{
			return false;
		}
		
		UpdateWaveInfo();
		UpdateTimeBetweenWaves();
		UpdateNotification();
		UpdateScreenScore();
		
		timePlayed										+= Time.deltaTime;

		return true;
	}
	
	/// <summary>
	/// Builds the start-panel title as prefix, number, " - ", then name. The prefix depends on Last
	/// Stand difficulty or falls back to the generic level text, and the same title is copied to
	/// the pause overlay.
	/// </summary>
	private void InitScene()
	{ 
		currentChallengeType							= UnitySingleton<ChallengeController>.Instance.GetCurrentChallenge().GetChallengeType();
		
		string lastStandTitle = string.Empty;
		string levelNumber = UnitySingleton<ChallengeController>.Instance.GetCurrentChallenge().GetChallengeNumber();
		string levelName = UnitySingleton<LocalizationManager>.Instance.GetLocalizedString(UnitySingleton<ChallengeController>.Instance.GetCurrentChallengeData().challengeNameID);
		
		// set up Challenge Name & Background
		if ( currentChallengeType == ChallengeData.EChallengeType.LastStand )
		{
			// A difficulty not listed here leaves the prefix empty, so the title starts with a
			// space.
			switch ( UnitySingleton<ChallengeController>.Instance.GetCurrentChallengeDifficulty() )
			{
				case GameUtils.EGameDifficulty.Normal:
					lastStandTitle						= UnitySingleton<LocalizationManager>.Instance.GetLocalizedString(LocalizationManager.NORMAL_LAST_STAND_TITLE);
					break;						
				case GameUtils.EGameDifficulty.Hard:
					lastStandTitle						= UnitySingleton<LocalizationManager>.Instance.GetLocalizedString(LocalizationManager.HARD_LAST_STAND_TITLE);
					break;						
				case GameUtils.EGameDifficulty.Insane:
					lastStandTitle						= UnitySingleton<LocalizationManager>.Instance.GetLocalizedString(LocalizationManager.INSANE_LAST_STAND_TITLE);
					break;
			}
		}
		else
		{
			lastStandTitle								= UnitySingleton<LocalizationManager>.Instance.GetLocalizedString(LocalizationManager.LEVEL_TEXT);
		}
		
		challengeNameText.text							= lastStandTitle + " " + levelNumber  + " - " + levelName;
		
		challengeNamePauseText.text						= challengeNameText.text;
		
		// Grind-card rewards decide whether the panel waits for the player's Start press or slides
		// out by timer.
		ChallengeData.GrindCardRarity[] grindCardRarities = UnitySingleton<ChallengeController>.Instance.GetCurrentChallengeGrindCardRarities();
		
		if ( grindCardRarities != null && grindCardRarities.Length > 0 )
		{
			startChallengeButton.gameObject.SetActive(true);
			grindCardsPanel.SetActive(true);
			int grindCardAmount							= UnitySingleton<ChallengeController>.Instance.GetGrindCardMaxAmount();

			// With a maximum of 4 the label reads "1 - 4" plus the cards text; with a maximum of 1
			// it reads "1" plus the cards text.
			if ( grindCardAmount > 1 )
			{
				grindCardRewardAmountText.text			= "1 - " + grindCardAmount + " " + UnitySingleton<LocalizationManager>.Instance.GetLocalizedString(LocalizationManager.CARDS_TEXT);
			}
			else
			{
				grindCardRewardAmountText.text			= grindCardAmount + " " + UnitySingleton<LocalizationManager>.Instance.GetLocalizedString(LocalizationManager.CARDS_TEXT);
			}

			// Sorted by ascending rarity value, so the lowest values, which get the Rare label
			// below, fill the first slots.
			grindCardRarities							= grindCardRarities.OrderBy(ob => ob.rarity).ToArray();
			
			// Up to six reward slots are filled in order from the sorted list.
			for ( int cardIndex = 0; cardIndex < 6 && cardIndex < grindCardRarities.Length; cardIndex++ )
			{
				GameObject rewardDescription			= GameUtils.GetChildGameObject(grindCardsPanel, "rewardDescription (" + cardIndex + ")", true);
				GameUtils.GetChildGameObject(rewardDescription, "cardIcon", true).GetComponent<Image>().sprite = GameUtils.GetGrindCardWeaponIcon(grindCardRarities[cardIndex].weaponID);
				Text nameText							= GameUtils.GetChildGameObject(rewardDescription, "NameText", true).GetComponent<Text>();
				
				nameText.text							= GameUtils.GetWeaponUpgradeLocalizedName(grindCardRarities[cardIndex].weaponID, grindCardRarities[cardIndex].weaponUpgrade);
				
				// Thresholds: at most 10 shows Rare, above 10 up to 15 shows Uncommon, and above
				// 15 shows Common. For example, a rarity of 12 shows Uncommon.
				if ( grindCardRarities[cardIndex].rarity <= 10 )
				{
					GameUtils.GetChildGameObject(rewardDescription, "RarityRareText", true).SetActive(true);
				}
				else if ( grindCardRarities[cardIndex].rarity <= 15 )
				{
					GameUtils.GetChildGameObject(rewardDescription, "RarityUncommonText", true).SetActive(true);
				}
				else
				{
					GameUtils.GetChildGameObject(rewardDescription, "RarityCommonText", true).SetActive(true);
				}
			}
		}
		else
		{
			// Without grind cards there is no Start button, so non-tutorial challenges slide the
			// panel out after the delay. In a tutorial the timer stays at zero and this class
			// never slides the panel out.
			startChallengeButton.gameObject.SetActive(false);
			grindCardsPanel.SetActive(false);
			if ( !UnitySingleton<ChallengeController>.Instance.IsTutorial() )
			{
				challengeStartPanelTimer				= CHALLENGE_START_PANEL_SLIDE_OUT_DELAY;
			}
		}
		
		waveLocalizedName 								= UnitySingleton<LocalizationManager>.Instance.GetLocalizedString(LocalizationManager.WAVE_TEXT);
		
		isSceneInitialized 								= true;
	}

	/// <summary>
	/// Returns true once the countdown has reached zero. On the frame it crosses zero it calls
	/// InitWave and also returns true, so that frame's wave updates run at once; for example, 0.01
	/// s left with a 0.016 s frame gives -0.006 and starts the wave. While initWavePaused is set it
	/// neither counts down nor returns true.
	/// </summary>
	private bool UpdateInitialWaveDelay()
	{
		if ( initWavePaused )
		{
			return false;
		}

		if ( initialWaveDelayTimer > 0f )
		{
			initialWaveDelayTimer -= Time.deltaTime;
			
			if ( initialWaveDelayTimer <= 0f )
			{
				InitWave();
			}
			else
			{
				return false;
			}
		}
		
		return true;
	}

	/// <summary>
	/// Rearms the initial countdown with a new delay in seconds; InitWave runs on the frame the
	/// countdown crosses zero.
	/// </summary>
	public void StartInitWaveIn(float initWaveDelay)
	{
		initialWaveDelayTimer							= initWaveDelay;
	}
	
	/// <summary>
	/// Resets the wave counters, loads the wave data, records the base count and health for star
	/// scoring, sends the challengeStarted analytics event, then runs wave index 0.
	/// </summary>
	private void InitWave()
	{ 
		currentWaveIndex 								= 0;
		currentWaveNumber 								= currentWaveIndex + 1;
		currentLastStandRoundIndex						= 0;
		initWaveStarted									= true;
		
		// get wave data
		PopulateWavesData();

		// get current attributes
		amountOfBases 									= UnitySingleton<BaseController>.Instance.Bases.Count;
		// Baseline for the three-star check, which compares it with the summed health at match
		// end.
		allBasesHealth 									= CountAllBasesHealth();
		
		// "D6" pads to six digits, so 1234 shows as 001234.
		scoreTextField.text 							= screenScore.ToString("D6");
		
		// Event
		GameEvent gameEvent = new GameEvent("challengeStarted")
			.AddParam("sceneName", SceneManager.GetActiveScene().name)
			.AddParam("challengeLevel", UnitySingleton<ChallengeController>.Instance.CurrentLevel)
			.AddParam("challengeNumber", UnitySingleton<ChallengeController>.Instance.GetCurrentChallenge().GetChallengeNumber())
			.AddParam("challengeDifficulty", UnitySingleton<ChallengeController>.Instance.GetCurrentChallengeDifficulty().ToString()
			         );
		
		DDNA.Instance.RecordEvent(gameEvent);
		
		// Run first wave
		RunWave();
	}
	
	/// <summary>
	/// The wave timer only counts down while the enemy controller is below its enemy cap, so a
	/// crowded field lengthens the wave. The progress bar shows the elapsed fraction; for example,
	/// a duration of 30 with 12 left shows 0.6.
	/// </summary>
	private void UpdateWaveInfo()
	{
		// check if wave finished
		if ( waveDurationTimer > 0f
		     && !UnitySingleton<EnemyController>.Instance.HasMaxEnemies() )
		{
			waveDurationTimer							-= Time.deltaTime;
			waveProgression.value						= 1 - (waveDurationTimer/waveDuration);
			
			// Normal waves finish as soon as time runs out. Last Stand instead marks the wave as
			// waiting, so the player must deal with the remaining enemies first.
			if ( waveDurationTimer <= 0 )
			{
				if ( currentChallengeType == ChallengeData.EChallengeType.LastStand )
				{
					waitingForNextLastStandRound		= true;
				}
				else
				{
					WaveFinished();
				}
			}
		}
		
		if ( waitingForNextLastStandRound )
		{
			lastStandWaveIdleTimer						-= Time.deltaTime;
		}
		
		// Finishes a waiting Last Stand wave once non-boss enemies are gone or the idle countdown
		// drops below zero, for example after 10 seconds with no FiredWeapon call. Both the idle
		// timer and the waiting flag are then reset.
		if ( waitingForNextLastStandRound && (UnitySingleton<EnemyController>.Instance.HasClearedAllNonBossEnemies() || lastStandWaveIdleTimer < 0f) )
		{
			WaveFinished();
			lastStandWaveIdleTimer						= lastStandIdleTimerForWaveStart;
			waitingForNextLastStandRound				= false;
		}
		
		// Normal challenges show the position out of the total, for example wave 03/10. Last Stand
		// has no total, so it shows only the number.
		if ( currentChallengeType == ChallengeData.EChallengeType.Normal )
		{
			waveTextField.text 							= waveLocalizedName + " " + currentWaveNumber.ToString("D2") + "/" + wavesData.Length.ToString("D2");
		}
		else if ( currentChallengeType == ChallengeData.EChallengeType.LastStand )
		{
			waveTextField.text = waveLocalizedName + " " + currentWaveNumber.ToString ("D2");
		}
	}
	
	/// <summary>
	/// Shows the gap with "0" formatting, which rounds, so 4.6 seconds displays as 5. It starts the
	/// next wave on the frame the gap crosses zero; WaveStartButtonClicked zeroes the timer before
	/// starting a wave itself, so that wave is not started twice.
	/// </summary>
	private void UpdateTimeBetweenWaves()
	{
		// count down to the next wave
		if ( timeBetweenWavesTimer > 0f )
		{
			timeBetweenWavesTimer						-= Time.deltaTime;
			waveNextField.text							= UnitySingleton<LocalizationManager>.Instance.GetLocalizedString(LocalizationManager.NEXT_WAVE_IN_TEXT) 
				+ " " + timeBetweenWavesTimer.ToString("0") + " sec";
			
			if ( timeBetweenWavesTimer <= 0 )
			{
				StartNextWave();
			}
		}
	}
	
	/// <summary>
	/// During the final second of the notification, alpha drops by about one per second, so the
	/// text fades from full to near zero. The text is cleared at zero, and ShowNotification
	/// restores full alpha for the next message.
	/// </summary>
	private void UpdateNotification()
	{
		// updating notification effect
		if ( notificationTimer > 0f )
		{
			notificationTimer 							-= Time.deltaTime;
			
			if ( notificationTimer <= 1f )
			{
				Color tmp 								= notificationField.color;
				tmp.a 									-= 1f * Time.deltaTime;
				notificationField.color 				= tmp;
			}
			
			if ( notificationTimer <= 0f )
			{
				notificationField.text 					= string.Empty;
			}
		}
	}
	
	/// <summary>
	/// Moves screenScore toward currentScore. Because each step changes the gap, the rate check
	/// below usually resets on the next frame, so each frame adds roughly gap times deltaTime; for
	/// example, a gap of 500 at 60 fps adds 8. It stops exactly at currentScore.
	/// </summary>
	private void UpdateScreenScore()
	{
		// updating score effect
		if ( screenScore < currentScore )
		{
			// Set time to increase to new score if it hasn't been set
			if ( scoreIncreaseTimer <= 0 || scoreIncreaseRate != (currentScore - screenScore) )
			{
				scoreIncreaseTimer						= 1f;
				scoreIncreaseRate						= currentScore - screenScore;
			}
			
			scoreIncreaseTimer 							-= Time.deltaTime;
			
			// Set screen score to current score if time has finished
			if ( scoreIncreaseTimer <= 0 )
			{
				screenScore = currentScore;
			}
			else
			{
				// Increase screen score by a proportinal % relative to time left to make iot look smooth
				int addedScore							= (int)(scoreIncreaseRate * Time.deltaTime);
				// The minimum of 1 keeps small gaps moving when gap times deltaTime truncates to
				// 0, for example a gap of 30 at 60 fps.
				addedScore								= Mathf.Clamp(addedScore, 1, int.MaxValue);
				screenScore 							+= addedScore;
			}
			
			scoreTextField.text 						= screenScore.ToString("D6");
		}
	}

	/// <summary>
	/// Fires the slide-out trigger once, on the frame the automatic timer crosses zero.
	/// </summary>
	private void	UpdateChallengeStartPanel()
	{
		if ( challengeStartPanelTimer > 0f )
		{
			challengeStartPanelTimer					-= Time.deltaTime;

			if ( challengeStartPanelTimer <= 0f )
			{
				challengeStartAnimator.SetTrigger(SLIDE_OUT_TRIGGER);
			}
		}
	}

	/// <summary>
	/// After a cleared match, waits until the panel's "anim_matchEndPanel" state is past 95% of its
	/// normalized time. It then hands the rewards to PrizeController and enables the menu button
	/// that MatchEnded disabled for victories. An empty reward list skips the prize step and
	/// enables the button at once.
	/// </summary>
	private void	UpdateMatchEndPanel()
	{
		if ( starRewardPrizesShown == false && challengeRewardsToOpen != null )
		{
			if ( challengeRewardsToOpen.Count > 0 )
			{
				Animator		anim					= matchEndPanel.GetComponent<Animator>();
				AnimatorStateInfo currAnimInfo			= anim.GetCurrentAnimatorStateInfo(0);

				if ( currAnimInfo.IsName("anim_matchEndPanel") )
				{
					if ( anim.GetCurrentAnimatorStateInfo(0).normalizedTime > OPEN_PRIZE_ANIM_TRANSITION_NORMALIZED_TIME )
					{
						UnitySingleton<PrizeController>.Instance.InitOpenPrize(challengeRewardsToOpen);
						starRewardPrizesShown			= true;
		
						matchEndMenuButton.interactable	= true;
					}
				}
			}
			else
			{
				matchEndMenuButton.interactable			= true;
			}
		}
	}
	
	/// <summary>
	/// Gives the current wave's data to the enemy controller, sizes the wave timer from difficulty
	/// and challenge type, announces the wave and switches the bottom UI to the progress bar.
	/// </summary>
	private void RunWave()
	{
		// init wave enemies
		UnitySingleton<EnemyController>.Instance.SetWaveEnemies(wavesData[currentWaveIndex]);
		
		// get wave duration
		waveDuration 									= wavesData[currentWaveIndex].GetWaveDuration(UnitySingleton<ChallengeController>.Instance.GetCurrentChallengeDifficulty(), currentChallengeType);
		waveDurationTimer 								= waveDuration;
		
		// display notification field with next wave number
		ShowNotification(UnitySingleton<LocalizationManager>.Instance.GetLocalizedString(LocalizationManager.WAVE_TEXT) + " " + currentWaveNumber);
		
		// prepare wave progress info
		waveProgression.gameObject.SetActive(true);
		waveNextField.gameObject.SetActive(false);
		waveStartButton.gameObject.SetActive(false);

		UnitySingleton<AudioManager>.Instance.PlaySound(AudioManager.ESoundType.NewWave); 
	}
	
	/// <summary>
	/// Restores full opacity because UpdateNotification may have faded the previous message, then
	/// restarts the display timer.
	/// </summary>
	private void ShowNotification(string msg)
	{
		notificationField.text 							= msg;
		Color tmp 										= notificationField.color;
		tmp.a 											= 1f;
		notificationField.color 						= tmp;
		notificationTimer 								= WAVE_NOTIFICATION_DURATION;
	}
	
	/// <summary>
	/// Public, so other code can end a wave. In Last Stand, finishing the last wave counts one more
	/// round and sets the index to -1, so StartNextWave's increment wraps it to 0. A Normal
	/// challenge schedules the gap and shows the early-start button unless this was the last wave,
	/// whose end is left to CheckIfClearedWaves. Every call adds one to the wave achievement
	/// progress.
	/// </summary>
	public void WaveFinished()
	{
		if ( currentChallengeType == ChallengeData.EChallengeType.LastStand )
		{
			if ( IsCurrentWaveLast() )
			{
				currentLastStandRoundIndex++;
				currentWaveIndex					= -1;
			}

			// prepare info about when new wave starts
			timeBetweenWavesTimer						= UnitySingleton<ChallengeController>.Instance.GetCurrentChallengeTimeBetweenWaves();
			waveProgression.gameObject.SetActive(false);
			waveNextField.gameObject.SetActive(true);
			// Last Stand never offers an early start, so no wave-skip bonus is earned there.
			waveStartButton.gameObject.SetActive(false);
		}
		else if ( currentChallengeType == ChallengeData.EChallengeType.Normal && !IsCurrentWaveLast() )
		{ // if not last wave prepare next wave if player survives
			// prepare info about when new wave starts
			timeBetweenWavesTimer						= UnitySingleton<ChallengeController>.Instance.GetCurrentChallengeTimeBetweenWaves();
			waveProgression.gameObject.SetActive(false);
			waveNextField.gameObject.SetActive(true);
			waveStartButton.gameObject.SetActive(true);
		}

	    UnitySingleton<AchievementController>.Instance.UpdateAchievementProgression(AchievementData.EAchievementType.Wave, 1.0f, AchievementData.EAchievementOverride.Progress);
    }
	
	/// <summary>
	/// Advances the index and the displayed number together. It is called by the between-waves
	/// timer or by the early-start button.
	/// </summary>
	private void StartNextWave()
	{ 
		currentWaveIndex++;
		currentWaveNumber++;
		RunWave();
	}
	
	/// <summary>
	/// The stars counted now are passed to ClearedChallenge, which returns the rewards to open
	/// through its out parameter. originalStars is read first so the panel can tell which star
	/// prizes are new.
	/// </summary>
	private void ClearedWaves()
	{ 
		matchStatus 									= EMatchStatus.Cleared;
		originalStars									= UnitySingleton<ChallengeController>.Instance.GetCurrentChallenge().stars;

		UnitySingleton<ChallengeController>.Instance.ClearedChallenge(CountStars(), out challengeRewardsToOpen);

		MatchEnded();
	}
	
	public void FailedWaves()
	{ 
		if ( currentChallengeType == ChallengeData.EChallengeType.LastStand )
		{
		// due to the difference on how this game mode works,
		// we now consider it as a victory if the player is able to get through
		// at least one wave
			ClearedWaves();
		}
		else
		{
			// Set before MatchEnded, because the panel's title, colors, buttons and zeroed rewards
			// all read matchStatus.
			matchStatus = EMatchStatus.Failed;
			
		// stop the battle music
			MatchEnded();
			
			// Event
			GameEvent gameEvent = new GameEvent("challengeFailed")
				.AddParam("sceneName", SceneManager.GetActiveScene().name)
				.AddParam("challengeLevel", UnitySingleton<ChallengeController>.Instance.CurrentLevel)
				.AddParam("challengeNumber", UnitySingleton<ChallengeController>.Instance.GetCurrentChallenge().GetChallengeNumber())
				.AddParam("challengeDifficulty", UnitySingleton<ChallengeController>.Instance.GetCurrentChallengeDifficulty().ToString()
				         );
			
			DDNA.Instance.RecordEvent(gameEvent);
		}
	}
	
	/// <summary>
	/// Aborting a Last Stand run ends it as cleared, so the rounds already completed still count
	/// for stars. Other challenges end as Aborted.
	/// </summary>
	private void AbortMatch()
	{ 
		if ( currentChallengeType == ChallengeData.EChallengeType.LastStand )
		{
			ClearedWaves();
		}
		else
		{
			matchStatus = EMatchStatus.Aborted;
			MatchEnded();
		}
	}
	
	/// <summary>
	/// Swaps the back button from pause to the menu, fades the battle music, pauses play and fills
	/// the result panel; the win or loss sound plays last. Setting paused here also stops the wave
	/// updates in Update.
	/// </summary>
	private void MatchEnded()
	{ 
		UnitySingleton<FlowStateController>.Instance.UnregisterBackButton(PauseOn);
		UnitySingleton<FlowStateController>.Instance.RegisterBackButton(MenuButtonPressed);
		
		UnitySingleton<AudioManager>.Instance.FadeOutBattleMusic();
		
		// set pause
		paused 											= true;
		
		bool lastStandMode								= (currentChallengeType == ChallengeData.EChallengeType.LastStand);
		
		matchEndPanel.SetActive(true);
		string info;
		Color infoColor;
		// A cleared Last Stand shows the wave reached instead of the cleared text. An unlisted
		// status gets an empty white title.
		switch ( matchStatus )
		{
		case EMatchStatus.Cleared :
			if ( lastStandMode )
            {
                info = LocalizationManager.WAVE_TEXT + " " + currentWaveNumber;
            }
			else
			{
                info = LocalizationManager.LEVEL_CLEARED_TEXT;
            }
            infoColor									= Color.green;
			break;
		case EMatchStatus.Failed :
            info = LocalizationManager.LEVEL_FAILED_TEXT;
			infoColor									= Color.red;	
			break;
		case EMatchStatus.Aborted :
            info = LocalizationManager.LEVEL_RETREAT_TEXT;
			infoColor									= Color.yellow;
			break;
			default : info = string.Empty;
			infoColor									= Color.white;
			break;
		}
		matchEndInfoTitle.GetComponent<LocalizedText>().LocalizedFullText 
													= info;
        // set infotext to a color
        matchEndInfoTitle.color 						= infoColor;
		matchEndInfoTitle.enabled 						= true;
		
		
		matchEndMenuButton.gameObject.SetActive(true);
		// Kept disabled on a win until UpdateMatchEndPanel has started the prize opening, so the
		// player cannot leave before the rewards are shown.
		matchEndMenuButton.interactable					= (matchStatus != EMatchStatus.Cleared); //disable the menu button whenever the outcome is victory
		
		// Retry is offered after any Last Stand ending and after non-victories elsewhere; a
		// cleared normal challenge shows only the menu button.
		bool canPlayAgain								= lastStandMode || matchStatus != EMatchStatus.Cleared;
		matchEndRetryButton.gameObject.SetActive(canPlayAgain);
		
		// set up stats panel
		GameObject statsPanel 							= GameUtils.GetChildGameObject(matchEndPanel, "StatsPanel", false);
		GameUtils.GetChildGameObject(statsPanel, "SectorText", false).GetComponent<LocalizedText>().LocalizedTextID 
													= UnitySingleton<ChallengeController>.Instance.GetCurrentChallengeData().challengeNameID;
		// Rewards from ChallengeController are shown only on Cleared; every other outcome shows
		// zero.
		int creditReward								= (matchStatus != EMatchStatus.Cleared) ? 0 : UnitySingleton<ChallengeController>.Instance.GetMatchCreditReward();
		GameUtils.GetChildGameObject(statsPanel, "SectorScore", false).GetComponent<Text>().text = "+" + creditReward.ToString();
		GameUtils.GetChildGameObject(statsPanel, "KillScore", false).GetComponent<Text>().text  = "+" + killScore.ToString();
		GameUtils.GetChildGameObject(statsPanel, "LootCredit", false).GetComponent<Text>().text = "+" + lootCreditScore.ToString();
		GameUtils.GetChildGameObject(statsPanel, "LootGold", false).GetComponent<Text>().text   = "+" + lootGoldScore.ToString();

		GameObject waveScorePanel						= GameUtils.GetChildGameObject(statsPanel, "wave", true);
		// The wave-skip bonus line is hidden in Last Stand, where no early start is offered.
		waveScorePanel.SetActive(!lastStandMode);
		GameUtils.GetChildGameObject(waveScorePanel, "WaveBonusScore", false).GetComponent<Text>().text = "+" + waveBonusScore.ToString();
		
		GameUtils.GetChildGameObject(statsPanel, "MultiKillScore", false).GetComponent<Text>().text ="+" + multiKillScore.ToString();
		GameUtils.GetChildGameObject(statsPanel, "BoosterText", false).GetComponent<LocalizedText>().LocalizedFullText 
													= LocalizationManager.BONUS_BOOSTER_TEXT + " (+0%)";
		GameUtils.GetChildGameObject(statsPanel, "BoosterScore", false).GetComponent<Text>().text = "+" + boosterBonus.ToString();
		
		int matchEarnedTotalGold						= lootGoldScore;
		
		// Credits earned in the match: sector reward plus kills, loot credits, wave-skip bonus,
		// multi-kill and booster. For example, 500 + 300 + 50 + 200 + 100 + 0 = 1150, before the
		// star and Last Stand bonuses are added below.
		int matchEarnedTotalCredits						= creditReward + killScore + lootCreditScore + waveBonusScore + multiKillScore + boosterBonus;
		
		bool isBossLevel								= UnitySingleton<ChallengeController>.Instance.IsCurrentLevelBoss();
		
		GameObject specialPanel							= GameUtils.GetChildGameObject(statsPanel, "special", true);
		// The special-card panel appears only for boss levels outside Last Stand.
		specialPanel.SetActive(isBossLevel && !lastStandMode);
		
		int grindCardAmount								= (matchStatus != EMatchStatus.Cleared) ? 0 : UnitySingleton<ChallengeController>.Instance.GrindCardAmountRolled;
		
		GameUtils.GetChildGameObject(specialPanel, "SpecialAmount", true).GetComponent<Text>().text = "+" + grindCardAmount.ToString();
		
		GameObject lastStandPanel						= GameUtils.GetChildGameObject(statsPanel, "lastStandBonus", true);
		lastStandPanel.SetActive(lastStandMode);
		
		int lastStandBonus								= (matchStatus != EMatchStatus.Cleared) ? 0 : UnitySingleton<ChallengeController>.Instance.GetLastStandBonusRewardAmount();
		
		GameUtils.GetChildGameObject(lastStandPanel, "LastStandBonusAmount", true).GetComponent<Text>().text = "+" + lastStandBonus.ToString();
		
		
		// Counted after matchStatus is final, because outside Last Stand CountStars returns zero
		// unless the match was Cleared.
		int totalStars									= CountStars();
		
		GameObject oneStarRewardPanel					= GameUtils.GetChildGameObject(matchEndPanel, "OneStarRewardPanel", false);

		bool starReward1								= totalStars > 0;
		// A star's prize shows as newly earned only if this match reached the star and the
		// challenge had fewer stars before; if the star was already held, it shows as PrizeWon
		// instead. For example, originalStars 1 and totalStars 2 shows star 1 as won and star 2's
		// prize as new.
		bool star1PrizeVisible							= (originalStars >= 1) ? false : starReward1;

		GameUtils.GetChildGameObject(oneStarRewardPanel, "StarOff", true).SetActive(!starReward1);
		GameUtils.GetChildGameObject(oneStarRewardPanel, "StarOn", true).SetActive(starReward1);
		GameUtils.GetChildGameObject(oneStarRewardPanel, "StarAnimated", true).SetActive(starReward1);
		GameUtils.GetChildGameObject(oneStarRewardPanel, "PrizeVisible", true).SetActive(star1PrizeVisible);
		// The gold prize enters the totals only when it is newly earned; otherwise it counts as
		// zero.
		int			goldReward							= !star1PrizeVisible ? 0 : UnitySingleton<ChallengeController>.Instance.GetOneStarGoldRewardAmount();
		GameUtils.GetChildGameObject(oneStarRewardPanel, "PrizeText", true).GetComponent<Text>().text = "+ " + goldReward;
		GameUtils.GetChildGameObject(oneStarRewardPanel, "PrizeWon", true).SetActive((originalStars >= 1) ? starReward1 : false);
		
		GameObject star1ObjectiveOn						= GameUtils.GetChildGameObject(oneStarRewardPanel, "ObjectiveOn", true);
		star1ObjectiveOn.SetActive(starReward1);
		GameObject star1ObjectiveOff					= GameUtils.GetChildGameObject(oneStarRewardPanel, "ObjectiveOff", true);
		star1ObjectiveOff.SetActive(!starReward1);
		// The objective text is written into whichever of the On or Off objects is active, chosen
		// by the mode's objective key.
		GameObject star1ObjectivePanel					= starReward1 ? star1ObjectiveOn : star1ObjectiveOff;
		string star1Objective							= (lastStandMode)
		                                                ? LocalizationManager.LAST_STAND_FIRST_OBJECTIVE_DESC_TEXT
		                                                : LocalizationManager.MISSION_FIRST_OBJECTIVE_DESC_TEXT;
		GameUtils.GetChildGameObject(star1ObjectivePanel, "ObjectiveDesc", true).GetComponent<LocalizedText>().LocalizedTextID = star1Objective;
		
		
		GameObject twoStarRewardPanel					= GameUtils.GetChildGameObject(matchEndPanel, "TwoStarRewardPanel", false);
		
		bool starReward2								= totalStars > 1;
		bool star2PrizeVisible							= (originalStars >= 2) ? false : starReward2;

		GameUtils.GetChildGameObject(twoStarRewardPanel, "StarOff", true).SetActive(!starReward2);
		GameUtils.GetChildGameObject(twoStarRewardPanel, "StarOn", true).SetActive(starReward2);
		GameUtils.GetChildGameObject(twoStarRewardPanel, "StarAnimated", true).SetActive(starReward2);

		GameUtils.GetChildGameObject(twoStarRewardPanel, "PrizeVisible", true).SetActive(star2PrizeVisible);
		// The two-star card prize is added to the cards total only when newly earned.
		int			cardReward = !star2PrizeVisible ? 0 : UnitySingleton<ChallengeController>.Instance.GetTwoStarCardRewardAmount();
		GameUtils.GetChildGameObject(twoStarRewardPanel, "PrizeText", true).GetComponent<Text>().text = "+ " + cardReward;
		GameUtils.GetChildGameObject(twoStarRewardPanel, "PrizeWon", true).SetActive((originalStars >= 2) ? starReward2 : false);
		
		GameObject star2ObjectiveOn						= GameUtils.GetChildGameObject(twoStarRewardPanel, "ObjectiveOn", true);
		star2ObjectiveOn.SetActive(starReward2);
		GameObject star2ObjectiveOff					= GameUtils.GetChildGameObject(twoStarRewardPanel, "ObjectiveOff", true);
		star2ObjectiveOff.SetActive(!starReward2);
		GameObject star2ObjectivePanel					= starReward2 ? star2ObjectiveOn : star2ObjectiveOff;
		string star2Objective							= (lastStandMode)
		                                                ? LocalizationManager.LAST_STAND_SECOND_OBJECTIVE_DESC_TEXT
		                                                : LocalizationManager.MISSION_SECOND_OBJECTIVE_DESC_TEXT;
		GameUtils.GetChildGameObject(star2ObjectivePanel, "ObjectiveDesc", true).GetComponent<LocalizedText>().LocalizedTextID = star2Objective;
		
		
		GameObject threeStarRewardPanel					= GameUtils.GetChildGameObject(matchEndPanel, "ThreeStarRewardPanel", false);
		
		bool starReward3								= totalStars > 2;
		bool star3PrizeVisible							= (originalStars >= 3) ? false : starReward3;
		
		GameUtils.GetChildGameObject(threeStarRewardPanel, "StarOff", true).SetActive(!starReward3);
		GameUtils.GetChildGameObject(threeStarRewardPanel, "StarOn", true).SetActive(starReward3);
		GameUtils.GetChildGameObject(threeStarRewardPanel, "StarAnimated", true).SetActive(starReward3);
		GameUtils.GetChildGameObject(threeStarRewardPanel, "PrizeVisible", true).SetActive(star3PrizeVisible);
		// The three-star credit prize is added to the credits total only when newly earned.
		int			creditBonus							= !star3PrizeVisible ? 0 : UnitySingleton<ChallengeController>.Instance.GetThreeStarCreditRewardAmount();
		GameUtils.GetChildGameObject(threeStarRewardPanel, "PrizeText", true).GetComponent<Text>().text = "+ " + creditBonus;
		GameUtils.GetChildGameObject(threeStarRewardPanel, "PrizeWon", true).SetActive((originalStars >= 3) ? starReward3 : false);
		
		GameObject star3ObjectiveOn						= GameUtils.GetChildGameObject(threeStarRewardPanel, "ObjectiveOn", true);
		star3ObjectiveOn.SetActive(starReward3);
		GameObject star3ObjectiveOff					= GameUtils.GetChildGameObject(threeStarRewardPanel, "ObjectiveOff", true);
		star3ObjectiveOff.SetActive(!starReward3);
		GameObject star3ObjectivePanel					= starReward3 ? star3ObjectiveOn : star3ObjectiveOff;
		string star3Objective							= (lastStandMode)
		                                                ? LocalizationManager.LAST_STAND_THIRD_OBJECTIVE_DESC_TEXT
		                                                : LocalizationManager.MISSION_THIRD_OBJECTIVE_DESC_TEXT;
		GameUtils.GetChildGameObject(star3ObjectivePanel, "ObjectiveDesc", true).GetComponent<LocalizedText>().LocalizedTextID = star3Objective;
		
		// Totals shown at the bottom: cards are the star card prize plus rolled grind cards,
		// credits are match credits plus the three-star and Last Stand bonuses, and gold is loot
		// gold plus the one-star prize.
		int			totalCards							= cardReward + grindCardAmount;
		int 		totalCredits						= matchEarnedTotalCredits + creditBonus + lastStandBonus;
		int			totalGold							= matchEarnedTotalGold + goldReward;
		GameObject matchEndTotalRewardPanel				= GameUtils.GetChildGameObject(matchEndPanel, "TotalRewardPanel", false);
		GameUtils.GetChildGameObject(matchEndTotalRewardPanel, "TotalCredit", false).GetComponent<Text>().text 
													= "+" + totalCredits;
		GameUtils.GetChildGameObject(matchEndTotalRewardPanel, "TotalGold", false).GetComponent<Text>().text 
													= "+" + totalGold;
		GameUtils.GetChildGameObject(matchEndTotalRewardPanel, "TotalCards", false).GetComponent<Text>().text 
													= "+" + totalCards;
		
		// Only Last Stand shows the raw currentScore, which mixes credits and gold as AddCredits
		// and AddGold add them.
		GameObject lastStandPointsPanel					= GameUtils.GetChildGameObject(matchEndPanel, "LastStandPanel", false);
		lastStandPointsPanel.SetActive(lastStandMode);
		GameUtils.GetChildGameObject(lastStandPointsPanel, "ScoreText", false).GetComponent<Text>().text = currentScore.ToString() ;
		
		// Last Stand sends a summary analytics event with the final stars, rewards, wave number,
		// score and whole seconds played.
		if ( lastStandMode )
		{
			// DeltaDNA event
			GameEvent gameEvent 							= new GameEvent("lastStand")
				.AddParam("sceneName", SceneManager.GetActiveScene().name)
				.AddParam("stars", totalStars)
				.AddParam("gold", totalGold)
				.AddParam("credits", totalCredits)
				.AddParam("cards", totalCards)
				.AddParam("waveNumber", currentWaveNumber)
				.AddParam("score", currentScore)
				.AddParam("timePlayed", (int)timePlayed);
			
			DDNA.Instance.RecordEvent(gameEvent);
		}

        // Victory or defeat sound
        if (matchStatus == EMatchStatus.Cleared)
        {
            // Only Cleared plays the win sound, so a Last Stand run, which always ends as Cleared,
            // gets it too.
            UnitySingleton<AudioManager>.Instance.PlaySound(AudioManager.ESoundType.MatchWon);
        }
        else
		{
			UnitySingleton<AudioManager>.Instance.PlaySound(AudioManager.ESoundType.MatchLost);
		}
    }
	
	/// <summary>
	/// Only slides the panel out. The first wave is timed by the initial delay, not by this button.
	/// </summary>
	private void StartChallengeButtonClicked()
	{
		challengeStartAnimator.SetTrigger(SLIDE_OUT_TRIGGER);
	}

	/// <summary>
	/// Also the back-button handler after the match ends. It records the navigation event, cleans
	/// up enemies and then asks the flow controller for the Menu state.
	/// </summary>
	private void MenuButtonPressed()
	{
		// Event
		GameEvent gameEvent = new GameEvent("navigation")
			.AddParam("navigationName", "BackToMenuButton")
			.AddParam("sceneName", SceneManager.GetActiveScene().name);
		
		DDNA.Instance.RecordEvent(gameEvent);

		UnitySingleton<EnemyController>.Instance.CleanUp();
		UnitySingleton<FlowStateController>.Instance.SetState(FlowStateController.FlowStates.Menu);
	}
	
	/// <summary>
	/// Cleans up enemies, then requests the Battle flow state again.
	/// </summary>
	private void RetryButtonPressed()
	{ 
		// Event
		GameEvent gameEvent = new GameEvent("navigation")
			.AddParam("navigationName", "RetryMissionButton")
			.AddParam("sceneName", SceneManager.GetActiveScene().name);
		
		DDNA.Instance.RecordEvent(gameEvent);

		UnitySingleton<EnemyController>.Instance.CleanUp();
		UnitySingleton<FlowStateController>.Instance.SetState(FlowStateController.FlowStates.Battle);
	}
	
	/// <summary>
	/// Closes the pause overlay first, which also puts PauseOn back as the back handler, and then
	/// ends the match. MatchEnded then swaps PauseOn for MenuButtonPressed, so afterwards the back
	/// button goes to the menu.
	/// </summary>
	private void AbortButtonPressed()
	{ 
		// Event
		GameEvent gameEvent = new GameEvent("navigation")
			.AddParam("navigationName", "AbortMissionButton")
			.AddParam("sceneName", SceneManager.GetActiveScene().name);
		
		DDNA.Instance.RecordEvent(gameEvent);

		PauseButtonPressed(false);
		AbortMatch();
	}

	/// <summary>
	/// Back-button handler during play. It opens the pause overlay and makes the next back press
	/// abort the match.
	/// </summary>
	private void PauseOn() 
	{ 
		PauseButtonPressed(true);

		UnitySingleton<FlowStateController>.Instance.UnregisterBackButton(PauseOn);
		UnitySingleton<FlowStateController>.Instance.RegisterBackButton(AbortButtonPressed);
	}

	/// <summary>
	/// Opening and closing both record the same "PauseButton" navigation event. Closing also drops
	/// the abort handler and restores PauseOn as the back handler; opening leaves the handler
	/// registration to the caller.
	/// </summary>
	private void PauseButtonPressed(bool pause)
	{
		// Event
		GameEvent gameEvent = new GameEvent("navigation")
			.AddParam("navigationName", "PauseButton")
			.AddParam("sceneName", SceneManager.GetActiveScene().name);
		
		DDNA.Instance.RecordEvent(gameEvent);

		if ( !pause )
		{
			UnitySingleton<FlowStateController>.Instance.UnregisterBackButton(AbortButtonPressed);
			UnitySingleton<FlowStateController>.Instance.RegisterBackButton(PauseOn);
		}

		paused 											= pause;
		
		// Skips the overlay if its object has been destroyed, using Unity's object truth test.
		if (pauseOverlay)
			pauseOverlay.SetActive(pause);
	
		// The sliders are reloaded from the audio manager's stored volumes on every pause change.
		// Setting a slider value fires its change handler when the value differs.
		SetAudioValues();
	}
	
	private void SetAudioValues()
	{ 
		musicSlider.value 								= UnitySingleton<AudioManager>.Instance.GetMusicVolumeJSON();
		soundSlider.value 								= UnitySingleton<AudioManager>.Instance.GetSoundVolumeJSON();
	}
	
	/// <summary>
	/// Shows the value as a whole percentage, truncated by the int cast so 0.456 shows 45%, and
	/// passes the unscaled slider value to the audio manager.
	/// </summary>
	private void MusicSliderValueChanged()
	{
		GameUtils.GetChildGameObject(musicSlider.transform.parent.gameObject , "TextPourcentage", false).GetComponent<Text>().text 
													= ((int)(musicSlider.value*100)).ToString() + "%";
		UnitySingleton<AudioManager>.Instance.SetMusicVolume(musicSlider.value);
	}
	
	private void SoundSliderValueChanged()
	{
		GameUtils.GetChildGameObject(soundSlider.transform.parent.gameObject , "TextPourcentage", false).GetComponent<Text>().text 
													= ((int)(soundSlider.value*100)).ToString() + "%";
		UnitySingleton<AudioManager>.Instance.SetSoundVolume(soundSlider.value);
	}
	
	/// <summary>
	/// Pays the bonus before zeroing the timer, because GiveCreditsForWaveTimer reads the remaining
	/// time.
	/// </summary>
	private void WaveStartButtonClicked()
	{ 
		GiveCreditsForWaveTimer();
		
		timeBetweenWavesTimer = 0f;
		StartNextWave();
	}
	
	/// <summary>
	/// Remaining seconds round up. For example, 4.2 seconds left on Hard at the default 100 per
	/// second gives 5 × 100 = 500 credits, booked as WaveNextPressed so they land in
	/// waveBonusScore. The credit text starts offset from the button image and drifts down.
	/// </summary>
	private void GiveCreditsForWaveTimer()
	{
		if ( timeBetweenWavesTimer > 0f )
		{
			int			bonusCredits					= Mathf.CeilToInt(timeBetweenWavesTimer) * GetWaveBonusCreditPerSecond();
			Vector3		buttonPosition					= GameUtils.GetChildGameObject(waveStartButton.gameObject, "Image", false).transform.position;
			Vector3		creditFlyPosition				= buttonPosition + new Vector3(10f, -50f);
			
			AddCredits(bonusCredits, creditFlyPosition, GameUtils.CreditsSource.WaveNextPressed, FlyingTextObject.EFlyingTextDirection.Down);
		}
	}

	/// <summary>
	/// Requests a rewarded ad tagged "ConsumableDepleted". The refill happens only in
	/// OnRewardAdClosedHandler if the ad finishes.
	/// </summary>
	private void	WatchAdButtonClicked()
	{
		UnitySingleton<AdvertismentController>.Instance.RequestAdvertisment(OnRewardAdClosedHandler, "ConsumableDepleted");
	}

	/// <summary>
	/// Resumes play unconditionally, undoing the pause that CheckGetMoreConsumables set when it
	/// showed the offer.
	/// </summary>
	private void HideGetMoreConsumablePanel()
	{
		getMoreConsumablePanel.SetActive(false);
		paused = false;
	}
	
	/// <summary>
	/// Checks gold again, because the button's interactable state is refreshed only in FixedUpdate.
	/// It charges 20 gold with queued save priority, counts the refill and activates the consumable
	/// with the gold trigger.
	/// </summary>
	private void GetMoreBuyButtonClicked()
	{
		if ( UnitySingleton<CurrencyController>.Instance.Currency.gold >= 20 )
		{
			UnitySingleton<CurrencyController>.Instance.ModifyGoldAmount(-20, GameUtils.GoldSource.ConsumableDepleted , DataController.SAVEPRIORITY.QUEUE);
			
			getMoreConsumableCounters[getMoreConsumableIndex]++;
			HideGetMoreConsumablePanel();
			UnitySingleton<ConsumableController>.Instance.ActivateConsumable(getMoreConsumableIndex, true, ConsumableController.EConsumableTrigger.GOLD);
		}
	}
	
	/// <summary>
	/// General-purpose flying text with the Damage type and caller-chosen color and weight, used
	/// for example for the multi-kill label.
	/// </summary>
	public void SpawnFlyingText(string msg, Vector3 pos, bool isBold, Color textColor, FlyingTextObject.EFlyingTextDirection dir)
	{
		GameObject go 									= GetFlyingTextFromPool();
		FlyingTextObject flyTextObj						= go.GetComponent<FlyingTextObject>();

		flyTextObj.Init(
			pos,
			FlyingTextObject.EFlyingTextType.Damage,
			msg,
			FlyingTextObject.EFlyingTextBehaviour.Normal,
			dir,
			textColor,
			(isBold) ? FontStyle.Bold : FontStyle.Normal
			);
	}

	/// <summary>
	/// Critical hits get the critical behaviour, red and bold; other hits use orange and normal
	/// weight. The object is returned so the caller can keep a handle on it.
	/// </summary>
	public GameObject SpawnDamageFlyingText(string msg, Vector3 pos, bool isCritical, FlyingTextObject.EFlyingTextDirection dir)
	{
		GameObject go 									= GetFlyingTextFromPool();
		FlyingTextObject flyTextObj						= go.GetComponent<FlyingTextObject>();

		flyTextObj.Init(
			pos,
			FlyingTextObject.EFlyingTextType.Damage,
			msg,
			(isCritical ? FlyingTextObject.EFlyingTextBehaviour.Critical : FlyingTextObject.EFlyingTextBehaviour.Normal),
			dir,
			(isCritical ? Color.red : GameUtils.COLOR_ORANGE),
			(isCritical ? FontStyle.Bold : FontStyle.Normal)
			);

		return go;
	}
	
	/// <summary>
	/// Heal numbers reuse the Damage type with yellow, normal-weight text, and the object is
	/// returned to the caller.
	/// </summary>
	public GameObject SpawnHealFlyingText(string msg, Vector3 pos, FlyingTextObject.EFlyingTextDirection dir)
	{
		GameObject go 									= GetFlyingTextFromPool();
		FlyingTextObject flyTextObj						= go.GetComponent<FlyingTextObject>();

		flyTextObj.Init(
			pos,
			FlyingTextObject.EFlyingTextType.Damage,
			msg,
			FlyingTextObject.EFlyingTextBehaviour.Normal,
			dir,
			GameUtils.COLOR_YELLOW,
			FontStyle.Normal
			);

		return go;
	}
	
	/// <summary>
	/// Credit gains use the Credits type in yellow; AddCredits is the main caller.
	/// </summary>
	public void SpawnCreditFlyingText(string msg, Vector3 pos, FlyingTextObject.EFlyingTextDirection dir)
	{
		GameObject go 									= GetFlyingTextFromPool();
		FlyingTextObject flyTextObj						= go.GetComponent<FlyingTextObject>();

		flyTextObj.Init(
			pos,
			FlyingTextObject.EFlyingTextType.Credits,
			msg,
			FlyingTextObject.EFlyingTextBehaviour.Normal,
			dir,
			GameUtils.COLOR_YELLOW,
			FontStyle.Normal
			);	
	}
	
	/// <summary>
	/// Gold gains use the Gold type in yellow; AddGold is the main caller.
	/// </summary>
	public void SpawnGoldFlyingText(string msg, Vector3 pos, FlyingTextObject.EFlyingTextDirection dir)
	{
		GameObject go 									= GetFlyingTextFromPool();
		FlyingTextObject flyTextObj						= go.GetComponent<FlyingTextObject>();

		flyTextObj.Init(
			pos,
			FlyingTextObject.EFlyingTextType.Gold,
			msg,
			FlyingTextObject.EFlyingTextBehaviour.Normal,
			dir,
			GameUtils.COLOR_YELLOW,
			FontStyle.Normal
			);	
	}
	
	/// <summary>
	/// Books the amount into the matching per-source tally; other sources reach only currentScore
	/// and the currency. It then shows "+amount", raises currentScore and passes the amount to the
	/// currency controller with normal save priority.
	/// </summary>
	public void AddCredits(int amount, Vector3 pos, GameUtils.CreditsSource source, FlyingTextObject.EFlyingTextDirection dir)
	{
		if ( source == GameUtils.CreditsSource.EnemyKill )
		{
			killScore += amount;	
		}
		else if ( source == GameUtils.CreditsSource.LootReward )
		{
			lootCreditScore += amount;
		}
		else if ( source == GameUtils.CreditsSource.MultiKillReward )
		{
			multiKillScore += amount;
		}
		else if ( source == GameUtils.CreditsSource.WaveNextPressed )
		{
			waveBonusScore += amount;		
		}

		SpawnCreditFlyingText("+" + amount.ToString("D"), pos, dir);

		currentScore 									+= amount;
		
		// add credits
		UnitySingleton<CurrencyController>.Instance.ModifyCreditsAmount(amount, source, DataController.SAVEPRIORITY.NORMAL);
	}
	
	/// <summary>
	/// Gold raises currentScore one for one, just like credits. Only loot drops count toward
	/// lootGoldScore on the stats panel.
	/// </summary>
	public void AddGold(int amount, Vector3 pos, GameUtils.GoldSource source, FlyingTextObject.EFlyingTextDirection dir)
	{
		if ( source == GameUtils.GoldSource.LootDrop ) 
		{
			lootGoldScore += amount;
		}
		
		SpawnGoldFlyingText("+" + amount.ToString(), pos, dir);
		
		currentScore 									+= amount;
		
		// add gold
		UnitySingleton<CurrencyController>.Instance.ModifyGoldAmount(amount, source, DataController.SAVEPRIORITY.NORMAL);
	}
	
	/// <summary>
	/// In Last Stand, stars equal the completed rounds capped at 3, so zero rounds gives 0. Other
	/// challenges get 0 unless Cleared, otherwise 1, raised to 2 when no base was lost and to 3
	/// when the summed base health equals its InitWave value. Tutorials always get 3.
	/// </summary>
	private int CountStars()
	{ 
		// returns number of stars from 0 to 3
		int starCounter 								= 0;
		
		if ( currentChallengeType == ChallengeData.EChallengeType.LastStand )
		{
			if ( currentLastStandRoundIndex == 1 )
			{
				starCounter								= 1;
			}
			else if ( currentLastStandRoundIndex == 2 )
			{
				starCounter 							= 2;
			}
			else if ( currentLastStandRoundIndex >= 3 )
			{
				starCounter								= 3;
			}
		}
		else if ( matchStatus == EMatchStatus.Cleared )
		{
			// 1 star for actually clearing the levels
			starCounter 								= 1;
			
			// If still have all the bases alive
			if ( UnitySingleton<BaseController>.Instance.Bases.Count == amountOfBases )
			{
				starCounter 							= 2;
			}
			
			// if the bases still have their full health
			if ( allBasesHealth == CountAllBasesHealth() )
			{
				starCounter 							= 3;
			}

			if ( UnitySingleton<ChallengeController>.Instance.IsTutorial() )
			{
				starCounter								= 3;
			}
		}
		
		return starCounter;
	}
	
	/// <summary>
	/// Sums Health over the values of the base controller's Bases entries and skips null entries.
	/// It is used both for the InitWave baseline and for the end-of-match comparison.
	/// </summary>
	private float CountAllBasesHealth()
	{ 
		// returns sum of bases healths
		float		 baseHealth							= 0f;
		
		for ( int baseIndex = 0; baseIndex < UnitySingleton<BaseController>.Instance.Bases.Count; baseIndex++ )
		{
			GameObject theBase						= UnitySingleton<BaseController>.Instance.Bases.ElementAt(baseIndex).Value;
			
			if ( theBase != null )
			{
				baseHealth							+= theBase.GetComponent<BaseObject>().Health;
			}
		}
		
		return baseHealth;
	}
	
	/// <summary>
	/// Public end check for normal challenges. It clears the match only when the last wave is
	/// running and both enemies and loot are gone. It does nothing after a failure or in Last
	/// Stand, whose end comes through FailedWaves or an abort.
	/// </summary>
	public void CheckIfClearedWaves()
	{
		if ( matchStatus == EMatchStatus.Failed )
		{
			return;
		}

		if ( currentChallengeType == ChallengeData.EChallengeType.LastStand )
		{ // no clear condition check here for last stand
			return;
		}
		
		// check if it's last wave
		// check if player has cleared all other waves
		if ( 
		    IsCurrentWaveLast() 
		    && UnitySingleton<EnemyController>.Instance.HasClearedAllEnemies()
		    && UnitySingleton<EnemyController>.Instance.HasClearedAllLoot()
		    )
		{
			ClearedWaves();
		}
	}
	
	/// <summary>
	/// With 10 waves this is true at index 9. Right after a Last Stand wrap, index -1 gives false.
	/// </summary>
	private bool IsCurrentWaveLast()
	{
		return currentWaveIndex + 1 == wavesData.Length;
	}
	
	/// <summary>
	/// Maps kills by one missile to bonus credits: 2 gives 100, 3 gives 200, 4 gives 500 and 5
	/// gives 1000. One kill, or six and more, gives nothing. The credit text starts 30 units above
	/// the kill label.
	/// </summary>
	public void ManageMultipleKills(int enemyKillCount, Vector3 pos)
	{
		// Check the amount of kill by a single missile
		int creditBonus 								= 0;
		string killText 								= string.Empty;
		switch (enemyKillCount) 
		{
		case 2:
			killText = LocalizationManager.DOUBLE_KILL_TEXT;
			creditBonus = 100;
			break;
		case 3:
			killText = LocalizationManager.TRIPLE_KILL_TEXT;
			creditBonus = 200;
			break;
		case 4:	
			killText = LocalizationManager.QUADRA_KILL_TEXT;
			creditBonus = 500;
			break;
		case 5:	
			killText = LocalizationManager.PENTA_KILL_TEXT;
			creditBonus = 1000;
			break;
		default:
			// no bonus
			break;
		}
		
		if (creditBonus > 0) 
		{
			AddCredits(creditBonus, pos + new Vector3(0, 30, 0), GameUtils.CreditsSource.MultiKillReward, FlyingTextObject.EFlyingTextDirection.Up);
			// Show MultiKill text
			SpawnFlyingText(UnitySingleton<LocalizationManager>.Instance.GetLocalizedString(killText), pos, false, Color.red, FlyingTextObject.EFlyingTextDirection.Up);
		}
	}
	
	/// <summary>
	/// Opens the refill offer for a depleted slot, unless that slot was already refilled. It pauses
	/// play, shows current gold and the fixed price of 20, and places the overlay at that
	/// consumable's button.
	/// </summary>
	public void CheckGetMoreConsumables(int consumableIndex)
	{
		if ( !CanGetMoreConsumable(consumableIndex) )
		{
			return;
		}
		
		getMoreConsumableIndex = consumableIndex;
		
		paused = true;
		
		getMoreGoldAvailableText.text		= UnitySingleton<CurrencyController>.Instance.Currency.gold.ToString();
		getMoreBuyCostText.text 			= 20.ToString();
		
		getMoreConsumablePanel.SetActive(true);

		UnitySingleton<ConsumableController>.Instance.SetObjectToConsumableButtonPosition(consumableIndex, getMoreOverlay);
	}
	
	/// <summary>
	/// Turns input on or off for the whole battle canvas through its CanvasGroup, blocking clicks
	/// and raycasts together.
	/// </summary>
	public void EnableBattleUI(bool isEnable)
	{
		battleCanvas.GetComponent<CanvasGroup>().interactable		= isEnable;
		battleCanvas.GetComponent<CanvasGroup>().blocksRaycasts		= isEnable;
	}

	/// <summary>
	/// A difficulty with no case of its own falls through to the Normal rate.
	/// </summary>
	private int GetWaveBonusCreditPerSecond()
	{
		switch(UnitySingleton<ChallengeController>.Instance.GetCurrentChallengeDifficulty())
		{
		default:
		case GameUtils.EGameDifficulty.Normal:
			return waveBonusCreditPerSecondNormal;
		case GameUtils.EGameDifficulty.Hard:
			return waveBonusCreditPerSecondHard;
		case GameUtils.EGameDifficulty.Insane:
			return waveBonusCreditPerSecondInsane;
		}
	}
	
	public bool CanGetMoreConsumable(int consumableIndex)
	{
		// The index must be 0 to 4 because getMoreConsumableCounters has five slots. A slot allows
		// one refill while its count is 0.
		return getMoreConsumableCounters[consumableIndex] < 1;
	}

	/// <summary>
	/// Removes all three back handlers this class may have registered, but skips this while the
	/// application is quitting.
	/// </summary>
	public override void OnDestroy()
	{
		base.OnDestroy();

		if ( !UnitySingleton<FlowStateController>.ApplicationIsQuitting )
		{
			UnitySingleton<FlowStateController>.Instance.UnregisterBackButton(PauseOn);
			UnitySingleton<FlowStateController>.Instance.UnregisterBackButton(MenuButtonPressed);
			UnitySingleton<FlowStateController>.Instance.UnregisterBackButton(AbortButtonPressed);
		}
	}

	/// <summary>
	/// Deactivates a finished flying text and queues it for reuse by GetFlyingTextFromPool.
	/// </summary>
	public void		PutFlyingTextInPool(GameObject flyingText)
	{
		flyingText.SetActive(false);
		inactiveFlyingText.Enqueue(flyingText);
	}

	/// <summary>
	/// Reuses the oldest pooled object when one exists and reactivates it; otherwise it
	/// instantiates the "FlyingText" resource under the container. Callers must Init the result,
	/// since a reused object keeps its old settings.
	/// </summary>
	public GameObject	GetFlyingTextFromPool()
	{
		GameObject				result;
		
		if ( inactiveFlyingText.Count > 0 )
		{
			result				= inactiveFlyingText.Dequeue();
			result.SetActive(true);
		}
		else
		{
			result				= (GameObject)Instantiate(Resources.Load("FlyingText"));
			result.transform.parent	= flyingTextContainer.transform;
		}

		return result;
	}

	/// <summary>
	/// Parent for every newly created flying text; it is created in Awake.
	/// </summary>
	private GameObject flyingTextContainer;
	/// <summary>
	/// Inactive flying texts waiting for reuse, in first-in, first-out order.
	/// </summary>
	private Queue<GameObject> inactiveFlyingText		= new Queue<GameObject>();
}
