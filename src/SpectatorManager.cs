/*
 * Lets a spectator switch between a free-fly camera and a follow camera that tracks one agent from
 * BaseAI.All, using keys polled each frame. When the followed agent changes, the old one gets
 * OnEndSpectate before the new one becomes the camera target and gets OnStartSpectate.
 */
using AIGame.Core;
using UnityEngine;

class SpectatorManager : MonoBehaviour
{
    static SpectatorManager instance;

    internal static SpectatorManager Instance
    {
        get
        {
            // Lazy lookup: an existing scene instance is reused, and a new GameObject is created
            // only when none exists.
            if (instance == null)
            {
                instance = FindAnyObjectByType<SpectatorManager>();
                if (instance == null)
                {
                    GameObject inst = new GameObject("SpectatorManager");
                    instance = inst.AddComponent<SpectatorManager>();
                }
            }

            return instance;
        }
    }

    [field: SerializeField] public FollowCamera FollowCam { get; private set; }
    [field: SerializeField] public FreeFlyCamera FreeFlyCam { get; private set; }

    public bool Spectating { get; set; } = true;

    int spectatorIndex;
    BaseAI currentAgent;

    void Update()
    {
        if (Input.GetKeyDown(KeyCode.C)) EnableFreeFly();
        if (Input.GetKeyDown(KeyCode.Z)) EnableFollow();
        if (Input.GetKeyDown(KeyCode.Q)) NextAgent();
        if (Input.GetKeyDown(KeyCode.E)) PreviousAgent();
    }

    void EnableFollow()
    {
        // Returning early keeps repeated Z presses from stepping to another agent.
        if (FollowCam.enabled) return;
        FreeFlyCam.enabled = false;
        FollowCam.enabled = true;
        UIManager.Instance.SetFollowAIMode();
        // Following starts at the agent after spectatorIndex; with the initial index 0 and three
        // agents, index 1 is followed first.
        NextAgent();
    }

    internal void EnableFreeFly()
    {
        FreeFlyCam.enabled = true;
        FollowCam.enabled = false;
        Spectating = true;
        if (currentAgent != null)
        {
            currentAgent.OnEndSpectate();
        }

        UIManager.Instance.SetFreeFlyMode();
        GameManager.Instance.DestroyPlayers();
    }

    public void ClearAgentSelection()
    {
        if (currentAgent != null)
        {
            currentAgent.OnEndSpectate();
            currentAgent = null;
        }
    }

    void NextAgent()
    {
        // Cycling only works while following and spectating, with at least one agent.
        if (FollowCam.enabled && Spectating && BaseAI.All != null && BaseAI.All.Count > 0)
        {
            if (currentAgent != null)
            {
                currentAgent.OnEndSpectate();
            }

            // Wraps forward: with 3 agents, index 2 becomes 0.
            spectatorIndex = (spectatorIndex + 1) % BaseAI.All.Count;
            FollowCam.target = BaseAI.All[spectatorIndex].transform;
            currentAgent = BaseAI.All[spectatorIndex];
            currentAgent.OnStartSpectate();
            UIManager.Instance.ScrollToAgent(currentAgent);
        }
    }

    void PreviousAgent()
    {
        if (FollowCam.enabled && Spectating && BaseAI.All != null && BaseAI.All.Count > 0)
        {
            if (currentAgent != null)
            {
                currentAgent.OnEndSpectate();
            }

            // Adding Count keeps the dividend non-negative, because C# % keeps the sign: index 0
            // with 3 agents gives (0 - 1 + 3) % 3 = 2.
            spectatorIndex = (spectatorIndex - 1 + BaseAI.All.Count) % BaseAI.All.Count;
            FollowCam.target = BaseAI.All[spectatorIndex].transform;
            currentAgent = BaseAI.All[spectatorIndex];
            currentAgent.OnStartSpectate();
            UIManager.Instance.ScrollToAgent(currentAgent);
        }
    }
}
