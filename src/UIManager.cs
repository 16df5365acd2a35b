/*
 * Drives the game's screen-space UI through one shared instance. It swaps menu canvases and the
 * cursor lock, mirrors four toggles and four match settings to PlayerPrefs, and builds a portrait
 * frame and a floating name tag for each AI. Start loads the saved values into the controls. The
 * toggle handlers write back and save at once, while the numeric settings are written only when
 * the settings menu is closed. While GameManager reports the match started, Update refreshes the
 * timer, team scores and sudden-death banner every frame. Frames are kept per team in creation
 * order and shown one page of maxVisiblePortraits at a time.
 */
using UnityEngine;
using UnityEngine.UI;
using AIGame.Core;
using TMPro;
using System.Collections.Generic;

public class UIManager : MonoBehaviour
{
    private static UIManager instance;
    /// <summary>
    /// Resolves the instance lazily. It uses the cached instance, else the first UIManager found in
    /// the scene, else a new empty GameObject with the component added. An instance created this
    /// way has none of the serialized references set.
    /// </summary>
    public static UIManager Instance
    {
        get
        {
            if (instance == null)
            {
                instance = FindAnyObjectByType<UIManager>();
                if (instance == null)
                {
                    instance = new GameObject("UIManager").AddComponent<UIManager>();
                }
            }
            return instance;
        }
    }

    [Header("Canvas References")]
    [SerializeField] private GameObject nameCanvas;
    [SerializeField] private Canvas crosshairCanvas;
    [SerializeField] private Canvas inGameMenuCanvas;
    [SerializeField] private Canvas startMenuCanvas;
    [SerializeField] private Canvas settingsMenuCanvas;
    [SerializeField] private Canvas gameUI;
    [SerializeField] private Canvas keybindsCanvas;
    [SerializeField] private GameObject winCanvas;

    [Header("UI Elements")]
    [field:SerializeField] public Toggle VisionConesToggle { get; set; }
    [field:SerializeField] public Toggle NamesToggle { get; set; }
    [field:SerializeField] public Toggle CrosshairToggle { get; set; }
    [field:SerializeField] public Toggle ImmortalToggle { get; set; }

    [Header("GameSettings")]
    [SerializeField] private TMP_InputField inputUnlockTime;
    [SerializeField] private TMP_InputField inputControlTime;
    [SerializeField] private TMP_InputField inputCaptureBonus;
    [SerializeField] private TMP_InputField inputMatchTimeLimit;

    [Header("Team Selection UI")]
    [SerializeField] private TMP_Dropdown blueDropdown;
    [SerializeField] private TMP_Dropdown redDropdown;
    [SerializeField] private TMP_InputField agentsPerTeamInput;

    [Header("Power Bar")]
    [SerializeField] public GameObject powerBar;
    [SerializeField] public Image powerFill;

    [Header("Win Screen")]
    [SerializeField] private TMP_Text winnerMsg;
    [SerializeField] private TMP_Text winnerMsgBackground;
    [SerializeField] private GameObject blueWinScreen;
    [SerializeField] private GameObject redWinScreen;

    [Header("Character Frame UI")]
    [SerializeField] private Transform blueTeamTransform;
    [SerializeField] private Transform redTeamTransform;
    [SerializeField] CharacterFrame blueFramePrefab;
    [SerializeField] CharacterFrame redFramePrefab;
    [SerializeField] WorldToScreenFollower namePrefab;

    [Header("Match Timer UI")]
    [SerializeField] private TMP_Text matchTimerText;
    [SerializeField] private TMP_Text suddenDeathText;
    [SerializeField] private TMP_Text redKnockoutText;
    [SerializeField] private TMP_Text blueKnockoutText;
    [SerializeField] private TMP_Text redFlagCaptureText;
    [SerializeField] private TMP_Text blueFlagCaptureText;

    [Header("Portrait Scrolling")]
    [SerializeField] private int maxVisiblePortraits = 5;

    [Header("Game State")]
    private bool menuOpen;
    private CameraMode currentCameraMode = CameraMode.FreeFly;
    public enum CameraMode { FreeFly, FollowAI, Player }
    
    /// <summary>
    /// Maps each AI to its frame. The two team lists keep creation order, and an AI's index in its
    /// list decides which page it appears on.
    /// </summary>
    private Dictionary<BaseAI, CharacterFrame> agentFrameMap = new Dictionary<BaseAI, CharacterFrame>();
    private List<BaseAI> blueTeamAgents = new List<BaseAI>();
    private List<BaseAI> redTeamAgents = new List<BaseAI>();

    private void Start()
    {
        LoadUISettings();
    }
    
    /// <summary>
    /// Reads GameManager.Instance every frame, so a GameManager must exist while this component is
    /// enabled.
    /// </summary>
    private void Update()
    {
        if (GameManager.Instance.GameStarted)
        {
            UpdateMatchTimer();
            UpdateKnockoutCounts();
            UpdateFlagCaptureCounts();
            UpdateSuddenDeathIndicator();
        }
    }
    
    /// <summary>
    /// Applies the toggle to every AI currently in BaseAI.All, then saves it under "Vision".
    /// </summary>
    public void ToggleVisionCones()
    {
        foreach (BaseAI ai in BaseAI.All)
        {
            ai.ShowVisionCone(VisionConesToggle.isOn);
        }
        PlayerPrefs.SetString("Vision", VisionConesToggle.isOn.ToString());
        PlayerPrefs.Save();
    }

    public void ToggleNames()
    {
        PlayerPrefs.SetString("Names", NamesToggle.isOn.ToString());
        PlayerPrefs.Save();
        ApplyNamesVisibility();
    }
    
    /// <summary>
    /// Following an AI hides the names whatever the toggle says. Free-fly and player modes both
    /// obey the toggle.
    /// </summary>
    private void ApplyNamesVisibility()
    {
        switch (currentCameraMode)
        {
            case CameraMode.FreeFly:
                nameCanvas.SetActive(NamesToggle.isOn);
                break;
            case CameraMode.FollowAI:
                nameCanvas.SetActive(false);
                break;
            case CameraMode.Player:
                nameCanvas.SetActive(NamesToggle.isOn);
                break;
        }
    }

    /// <summary>
    /// The mode is stored before visibility is re-evaluated, because ApplyNamesVisibility reads the
    /// field.
    /// </summary>
    public void SetCameraMode(CameraMode mode)
    {
        currentCameraMode = mode;
        ApplyNamesVisibility();
    }
    
    public void SetFreeFlyMode()
    {
        SetCameraMode(CameraMode.FreeFly);
    }
    
    public void SetFollowAIMode()
    {
        SetCameraMode(CameraMode.FollowAI);
    }
    
    public void SetPlayerMode()
    {
        SetCameraMode(CameraMode.Player);
    }
    
    public void ToggleCrosshair()
    {
        crosshairCanvas.gameObject.SetActive(CrosshairToggle.isOn);
        PlayerPrefs.SetString("Crosshair", CrosshairToggle.isOn.ToString());
        PlayerPrefs.Save();
    }
    
    public void ToggleImmortality()
    {
        PlayerPrefs.SetString("Immortal", ImmortalToggle.isOn.ToString());
        PlayerPrefs.Save();
    }

    /// <summary>
    /// Shows and unlocks the cursor and tells GameManager a menu is open. HideAllMenus reverses all
    /// three.
    /// </summary>
    public void ShowInGameMenu()
    {
        HideAllMenuCanvases();

        inGameMenuCanvas.gameObject.SetActive(true);
        menuOpen = true;
        Cursor.visible = true;
        Cursor.lockState = CursorLockMode.None;
        GameManager.Instance.MenuOpen = true;
    }

    /// <summary>
    /// Depends on menuOpen, which ShowStartMenu and ShowSettingsMenu do not set. From those screens
    /// this call therefore opens the in-game menu.
    /// </summary>
    public void ToggleMenu()
    {
        if (menuOpen)
        {
            HideAllMenus();
        }
        else
        {
            ShowInGameMenu();
        }
    }
    
    private void LoadUISettings()
    {
        LoadVisionSettings();
        LoadNamesSettings();
        LoadCrosshairSettings();
        LoadImmortalitySettings();
        LoadGameSettings();
    }
    
    private void LoadVisionSettings()
    {
        // A missing key returns an empty string and keeps the default of true. A stored value that
        // fails to parse yields false, since TryParse writes false on failure. The other Load
        // methods follow the same pattern.
        bool visionConesEnabled = true;
        string savedVisionCones = PlayerPrefs.GetString("Vision");
        if (!string.IsNullOrEmpty(savedVisionCones))
        {
            bool.TryParse(savedVisionCones, out visionConesEnabled);
        }
        VisionConesToggle.isOn = visionConesEnabled;
    }

    public void ApplyVisionSettings()
    {
        foreach (BaseAI ai in BaseAI.All)
        {
            ai.ShowVisionCone(VisionConesToggle.isOn);
        }
    }

    private void LoadNamesSettings()
    {
        bool namesEnabled = true;
        string savedNames = PlayerPrefs.GetString("Names");
        if (!string.IsNullOrEmpty(savedNames))
        {
            bool.TryParse(savedNames, out namesEnabled);
        }
        // Sets the canvas straight from the saved value rather than through ApplyNamesVisibility,
        // so the camera mode is not consulted at startup.
        nameCanvas.SetActive(namesEnabled);
        NamesToggle.isOn = namesEnabled;
    }
    
    private void LoadCrosshairSettings()
    {
        bool crosshairEnabled = true;
        string savedCrosshair = PlayerPrefs.GetString("Crosshair");
        if (!string.IsNullOrEmpty(savedCrosshair))
        {
            bool.TryParse(savedCrosshair, out crosshairEnabled);
        }
        crosshairCanvas.gameObject.SetActive(crosshairEnabled);
        CrosshairToggle.isOn = crosshairEnabled;
    }
    
    private void LoadImmortalitySettings()
    {
        // Immortality defaults to off. Only the toggle is set here.
        bool immortalityEnabled = false;
        string savedImmortal = PlayerPrefs.GetString("Immortal");
        if (!string.IsNullOrEmpty(savedImmortal))
        {
            bool.TryParse(savedImmortal, out immortalityEnabled);
        }
        ImmortalToggle.isOn = immortalityEnabled;
    }

    public bool IsMenuOpen => menuOpen;
    
    public Transform GetNameCanvasTransform()
    {
        return nameCanvas.transform;
    }

    private void HideAllMenuCanvases()
    {
        inGameMenuCanvas.gameObject.SetActive(false);
        startMenuCanvas.gameObject.SetActive(false);
        settingsMenuCanvas.gameObject.SetActive(false);
        // The keybinds canvas is optional, while the other three canvases must be assigned.
        if (keybindsCanvas != null) keybindsCanvas.gameObject.SetActive(false);
    }

    public void HideAllMenus()
    {
        HideAllMenuCanvases();
        menuOpen = false;
        Cursor.visible = false;
        Cursor.lockState = CursorLockMode.Locked;
        GameManager.Instance.MenuOpen = false;
    }

    /// <summary>
    /// Unlike ShowInGameMenu, leaves menuOpen and GameManager.MenuOpen unchanged.
    /// </summary>
    public void ShowStartMenu()
    {
        HideAllMenuCanvases();
        startMenuCanvas.gameObject.SetActive(true);
        Cursor.visible = true;
        Cursor.lockState = CursorLockMode.None;
    }

    public void ShowSettingsMenu()
    {
        HideAllMenuCanvases();
        settingsMenuCanvas.gameObject.SetActive(true);
        Cursor.visible = true;
        Cursor.lockState = CursorLockMode.None;
        // Re-reads the stored values into the fields, discarding edits left from an earlier visit
        // that were never saved.
        LoadGameSettings();
    }
    
    public void HideSettingsMenu()
    {
        // Saves the fields before switching screens. Leaving the settings menu by any other path
        // leaves typed values unsaved.
        SaveAllSettings();
        ShowStartMenu();
    }

    public void SetGameUIActive(bool active)
    {
        gameUI.gameObject.SetActive(active);
        
        // Automatically show match UI when setting game UI active
        if (active)
        {
            ShowMatchUI();
        }
    }
    
    public void ShowMatchUI()
    {
        // Ensure all match-related UI elements are visible
        if (matchTimerText != null) matchTimerText.gameObject.SetActive(true);
        if (redKnockoutText != null) redKnockoutText.gameObject.SetActive(true);
        if (blueKnockoutText != null) blueKnockoutText.gameObject.SetActive(true);
        if (redFlagCaptureText != null) redFlagCaptureText.gameObject.SetActive(true);
        if (blueFlagCaptureText != null) blueFlagCaptureText.gameObject.SetActive(true);
        // The banner stays hidden until UpdateSuddenDeathIndicator turns it on.
        if (suddenDeathText != null) suddenDeathText.gameObject.SetActive(false); // Initially hidden
    }

    public void SetWinCanvasActive(bool active)
    {
        winCanvas.SetActive(active);
    }
    
    /// <summary>
    /// Only Red and Blue activate a team screen; any other value shows just the win canvas. The
    /// text is copied into a second label used as its backdrop. For example, the name "red" gives
    /// "RED WINS!".
    /// </summary>
    public void ShowWinScreen(Team winningTeam, string teamName)
    {
        winCanvas.SetActive(true);
        switch (winningTeam)
        {
            case Team.Red:
                redWinScreen.SetActive(true);
                winnerMsg.text = teamName.ToUpper() + " WINS!";
                winnerMsgBackground.text = winnerMsg.text;
                break;
            case Team.Blue:
                blueWinScreen.SetActive(true);
                winnerMsg.text = teamName.ToUpper()  + " WINS!";
                winnerMsgBackground.text = winnerMsg.text;
                break;
        }
    }

    public (int blue, int red) GetTeamSelections()
    {
        // Returns dropdown indices, which match the order of the list passed to
        // SetupDropdownOptions.
        return (blueDropdown.value, redDropdown.value);
    }

    public int GetAgentsPerTeam()
    {
        // Falls back to 1 when the text is not an integer. Zero or negative numbers pass through
        // unchanged.
        return int.TryParse(agentsPerTeamInput.text, out int result) ? result : 1;
    }

    public void SetupDropdownOptions(List<string> options)
    {
        // Both dropdowns get the same list, so an index means the same entry on either side.
        blueDropdown.ClearOptions();
        redDropdown.ClearOptions();
        blueDropdown.AddOptions(options);
        redDropdown.AddOptions(options);
    }
    
    public void CreateAgentUI(BaseAI agent, Team team)
    {
        // Any team other than Blue uses the red prefab, parent and list.
        CharacterFrame portraitPrefab = team == Team.Blue ? blueFramePrefab : redFramePrefab;
        Transform parentTransform = team == Team.Blue ? blueTeamTransform : redTeamTransform;
        CharacterFrame framePortrait = Instantiate(portraitPrefab, parentTransform);
        framePortrait.Setup(agent, agent.gameObject.GetComponent<FlagCarrier>());
        // The frame is mapped and appended before paging is reset. The new AI is therefore visible
        // only if its index is below maxVisiblePortraits.
        agentFrameMap[agent] = framePortrait;
        if (team == Team.Blue)
        {
            blueTeamAgents.Add(agent);
        }
        else
        {
            redTeamAgents.Add(agent);
        }
        // --- Add names
        WorldToScreenFollower nameFollower = Instantiate(namePrefab, GetNameCanvasTransform());
        // The tag follows a child named NamePlatePos; Find returns null when the AI has no such
        // child.
        nameFollower.target = agent.transform.Find("NamePlatePos");
        nameFollower.SetName(agent.MyName, team);
        // Resets both teams to their first page.
        UpdatePortraitVisibility();
    }

    private void LoadGameSettings()
    {
        // Each default applies when its key was never saved: 30, 100, 10 and 300.
        float unlockTime = PlayerPrefs.GetFloat("UnlockTime", 30f);
        inputUnlockTime.text = unlockTime.ToString();
        
        float controlTime = PlayerPrefs.GetFloat("ControlTime", 100f);
        inputControlTime.text = controlTime.ToString();

        float captureBonus = PlayerPrefs.GetFloat("CaptureBonus", 10f);
        inputCaptureBonus.text = captureBonus.ToString();

        float matchTimeLimit = PlayerPrefs.GetFloat("MatchTimeLimit", 300f);
        inputMatchTimeLimit.text = matchTimeLimit.ToString();
    }
    
    // Save all settings
    private void SaveAllSettings()
    {
        // A missing, empty or non-numeric field leaves its stored value as it was.
        if (inputUnlockTime != null && float.TryParse(inputUnlockTime.text, out float unlockTime))
        {
            PlayerPrefs.SetFloat("UnlockTime", unlockTime);
        }
        
        if (inputControlTime != null && float.TryParse(inputControlTime.text, out float controlTime))
        {
            PlayerPrefs.SetFloat("ControlTime", controlTime);
        }

        if (inputCaptureBonus != null && float.TryParse(inputCaptureBonus.text, out float captureBonus))
        {
            PlayerPrefs.SetFloat("CaptureBonus", captureBonus);
        }
        
        if (inputMatchTimeLimit != null && float.TryParse(inputMatchTimeLimit.text, out float timeLimit))
        {
            PlayerPrefs.SetFloat("MatchTimeLimit", timeLimit);
        }
        
        PlayerPrefs.Save();
    }

    private void ApplyGameSettings()
    {
        // Pushes the field values straight into the live ControlPoint and GameManager, skipping
        // any object that does not exist yet. The capture bonus has no target here.
        if (ControlPoint.Instance != null)
        {
            if (float.TryParse(inputUnlockTime.text, out float unlockTime))
            {
                ControlPoint.Instance.UnlockTime = unlockTime;
            }
            
            if (float.TryParse(inputControlTime.text, out float controlTime))
            {
                ControlPoint.Instance.ControlTime = controlTime;
            }
        }
        
        if (GameManager.Instance != null)
        {
            if (float.TryParse(inputMatchTimeLimit.text, out float timeLimit))
            {
                GameManager.Instance.MatchTimeLimit = timeLimit;
            }
        }
    }

    public void ShowKeybindsMenu()
    {
        // Does nothing without a keybinds canvas. Otherwise it opens like the in-game menu, with
        // menuOpen set so that ToggleMenu closes it.
        if (keybindsCanvas != null)
        {
            HideAllMenuCanvases();
            keybindsCanvas.gameObject.SetActive(true);
            menuOpen = true;
            Cursor.visible = true;
            Cursor.lockState = CursorLockMode.None;
            GameManager.Instance.MenuOpen = true;
        }
    }

    private void UpdateMatchTimer()
    {
        if (matchTimerText != null)
        {
            float remainingTime = GameManager.Instance.GetRemainingTime();
            // Example: 125.7 seconds gives 2 minutes and 5 seconds, shown as "02:05". The final
            // minute is drawn in red.
            int minutes = Mathf.FloorToInt(remainingTime / 60);
            int seconds = Mathf.FloorToInt(remainingTime % 60);
            matchTimerText.text = string.Format("{0:00}:{1:00}", minutes, seconds);
            if (remainingTime <= 60 && remainingTime > 0)
            {
                matchTimerText.color = Color.red;
            }
            else if (remainingTime <= 0)
            {
                // Zero or negative time is forced to "00:00", because a negative value would floor
                // to -1 minutes.
                matchTimerText.text = "00:00";
                matchTimerText.color = Color.red;
            }
            else
            {
                matchTimerText.color = Color.white;
            }
        }
    }
    
    private void UpdateKnockoutCounts()
    {
        // A team missing from the dictionary keeps whatever text its label already showed.
        if (redKnockoutText != null && GameManager.Instance.KnockoutCounts.ContainsKey(Team.Red))
        {
            redKnockoutText.text = GameManager.Instance.KnockoutCounts[Team.Red].ToString();
        }
        
        if (blueKnockoutText != null && GameManager.Instance.KnockoutCounts.ContainsKey(Team.Blue))
        {
            blueKnockoutText.text = GameManager.Instance.KnockoutCounts[Team.Blue].ToString();
        }
    }
    
    private void UpdateFlagCaptureCounts()
    {
        if (redFlagCaptureText != null && GameManager.Instance.FlagCaptureCounts.ContainsKey(Team.Red))
        {
            redFlagCaptureText.text = GameManager.Instance.FlagCaptureCounts[Team.Red].ToString();
        }
        
        if (blueFlagCaptureText != null && GameManager.Instance.FlagCaptureCounts.ContainsKey(Team.Blue))
        {
            blueFlagCaptureText.text = GameManager.Instance.FlagCaptureCounts[Team.Blue].ToString();
        }
    }

    private void UpdateSuddenDeathIndicator()
    {
        if (suddenDeathText != null)
        {
            bool isSuddenDeath = GameManager.Instance.IsSuddenDeath();
            suddenDeathText.gameObject.SetActive(isSuddenDeath);
            
            if (isSuddenDeath)
            {
                suddenDeathText.text = "SUDDEN DEATH!";
                suddenDeathText.color = Color.red;
                
                // Simple pulsing effect
                float pulse = Mathf.PingPong(Time.time * 2f, 1.0f);
                Color pulseColor = suddenDeathText.color;
                pulseColor.a = pulse;
                suddenDeathText.color = pulseColor;
            }
        }
    }
    
    public void ScrollToAgent(BaseAI agent)
    {
        if (agent == null || !agentFrameMap.ContainsKey(agent))
            return;
            
        // The team comes from MyDetectable.TeamID and must match the list the AI was added to. The
        // other team's page is left as it is.
        List<BaseAI> teamAgents = agent.MyDetectable.TeamID == Team.Blue ? blueTeamAgents : redTeamAgents;
        int agentIndex = teamAgents.IndexOf(agent);
        
        if (agentIndex == -1)
            return;
        // Example: with 5 per page, index 7 gives page 1 and start 5, so indices 5 to 9 are shown.
        int targetPage = agentIndex / maxVisiblePortraits;

        int startIndex = targetPage * maxVisiblePortraits;
        
        UpdateTeamPortraitVisibility(teamAgents, startIndex);
    }

    private void UpdatePortraitVisibility()
    {
        UpdateTeamPortraitVisibility(blueTeamAgents, 0);
        UpdateTeamPortraitVisibility(redTeamAgents, 0);
    }
    
    private void UpdateTeamPortraitVisibility(List<BaseAI> teamAgents, int startIndex)
    {
        for (int i = 0; i < teamAgents.Count; i++)
        {
            BaseAI agent = teamAgents[i];
            if (agentFrameMap.ContainsKey(agent))
            {
                // Only frames whose index is at least startIndex and below startIndex +
                // maxVisiblePortraits stay active. AIs without a mapped frame are skipped.
                bool shouldBeVisible = (i >= startIndex && i < startIndex + maxVisiblePortraits);
                agentFrameMap[agent].gameObject.SetActive(shouldBeVisible);
            }
        }
    }
    
    public void ClearAgentTracking()
    {
        // Forgets frames and team lists but does not destroy the frame or name tag objects already
        // created.
        agentFrameMap.Clear();
        blueTeamAgents.Clear();
        redTeamAgents.Clear();
    }
}
