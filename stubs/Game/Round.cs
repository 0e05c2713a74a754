// Stand-in for the game's round and run types (RoundDirector, RunManager, GameDirector, HaulUI).
// Not the game: a plain version with the members, field names and IL shapes the plug-in reaches,
// and the behaviour its callers imply. The host (GameHost) puts these objects in place.

using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using TMPro;
using UnityEngine;

/// <summary>The round of one level: the haul list, the goals and the extraction points' activation.</summary>
public class RoundDirector : MonoBehaviour
{
    // A static FIELD (the plug-in's transpilers match `ldsfld RoundDirector::instance`).
    public static RoundDirector instance;

    /// <summary>Valuables that sit in an extraction point and count for the haul.</summary>
    public List<GameObject> dollarHaulList = new List<GameObject>();
    /// <summary>Valuable boxes that sit in an extraction point and count for the haul.</summary>
    public List<ItemValuableBox> dollarHaulListBoxes = new List<ItemValuableBox>();

    /// <summary>Value of everything in the haul lists (recomputed every frame).</summary>
    public int currentHaul;
    /// <summary>The goal a check must reach (set by the host for the level).</summary>
    public int haulGoal;
    /// <summary>The goal of the running check, shown by the haul HUD.</summary>
    public int extractionHaulGoal;
    /// <summary>The check that was activated last.</summary>
    public ExtractionPoint extractionPointCurrent;
    /// <summary>What a successful check took above its goal; paid out as a tax-return bag.</summary>
    public int extractionPointSurplus;
    /// <summary>Number of extraction points of the level.</summary>
    public int extractionPoints;
    public int extractionPointsCompleted;
    public bool allExtractionPointsCompleted;
    /// <summary>The single-active flag: a check is running, so another press is refused.</summary>
    public bool extractionPointActive;

    private void Awake()
    {
        instance = this;
    }

    private void Update()
    {
        dollarHaulList.RemoveAll(body => body == null);
        dollarHaulListBoxes.RemoveAll(box => box == null);
        int total = 0;
        foreach (GameObject body in dollarHaulList)
        {
            ValuableObject valuable = body.GetComponent<ValuableObject>();
            if (valuable != null)
            {
                total += (int)valuable.dollarValueCurrent;
            }
        }
        foreach (ItemValuableBox box in dollarHaulListBoxes)
        {
            total += box.dollarValueCurrent;
        }
        currentHaul = total;
    }

    /// <summary>Registers the level's extraction points (the host calls it after placing them).</summary>
    public void ExtractionPointsRefresh()
    {
        extractionPoints = 0;
        foreach (ExtractionPoint point in FindObjectsOfType<ExtractionPoint>())
        {
            if (!point.isShop)
            {
                extractionPoints++;
            }
        }
    }

    /// <summary>On the master: a client asks to activate the check with this view id.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RequestExtractionPointActivationRPC(int photonViewID)
    {
        if (extractionPointActive)
        {
            return;
        }
        ExtractionPointActivate(photonViewID);
    }

    /// <summary>The sending side: marks a check running and tells every client to activate it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ExtractionPointActivate(int photonViewID)
    {
        extractionPointActive = true;
        ExtractionPointActivateRPC(photonViewID);
    }

    /// <summary>Every client: the check with this view id becomes the current, Active check.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ExtractionPointActivateRPC(int photonViewID)
    {
        PhotonView view = PhotonView.Find(photonViewID);
        ExtractionPoint point = view != null ? view.GetComponent<ExtractionPoint>() : null;
        if (point == null)
        {
            return;
        }
        extractionPointActive = true;
        extractionPointCurrent = point;
        point.HaulGoalSet(haulGoal);
        extractionHaulGoal = point.haulGoal;
        point.StateSet(ExtractionPoint.State.Active);
        ExtractionPointsLock();
    }

    /// <summary>Locks every idle check other than the current one.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ExtractionPointsLock()
    {
        foreach (ExtractionPoint point in FindObjectsOfType<ExtractionPoint>())
        {
            if (point != extractionPointCurrent && point.currentState == ExtractionPoint.State.Idle)
            {
                point.isLocked = true;
            }
        }
    }

    /// <summary>A check completed: the others unlock and a new check may be pressed.</summary>
    public void ExtractionPointsUnlock()
    {
        extractionPointActive = false;
        foreach (ExtractionPoint point in FindObjectsOfType<ExtractionPoint>())
        {
            point.isLocked = false;
        }
    }

    /// <summary>Called by a check entering Complete.</summary>
    public void ExtractionCompleted(ExtractionPoint point)
    {
        if (point.isShop)
        {
            extractionPointActive = false;
            return;
        }
        extractionPointsCompleted++;
        if (extractionPointsCompleted >= extractionPoints)
        {
            allExtractionPointsCompleted = true;
        }
        ExtractionPointsUnlock();
    }
}

/// <summary>The run: which kind of scene is loaded, the level counter, the restart flag.</summary>
public class RunManager : MonoBehaviour
{
    /// <summary>Stand-in only: the kind of scene the host loaded.</summary>
    public enum LevelKind
    {
        None,
        Level,
        Shop,
        Lobby,
        LobbyMenu,
        Arena,
    }

    public static RunManager instance;

    public LevelKind levelKind = LevelKind.None;
    /// <summary>Levels completed in this run.</summary>
    public int levelsCompleted;
    /// <summary>Number of level modules of the loaded level (set by the host).</summary>
    public int levelModuleCount;
    public bool restarting;
    /// <summary>Set when the truck left for the next level; the host then loads it.</summary>
    public bool levelChangeRequested;

    private void Awake()
    {
        instance = this;
    }

    /// <summary>The truck leaves: counts the level and asks the host for the next scene.</summary>
    public void ChangeLevel(bool _completedLevel)
    {
        if (_completedLevel && levelKind == LevelKind.Level)
        {
            levelsCompleted++;
        }
        levelChangeRequested = true;
    }
}

/// <summary>The game's state machine (loading, playing, outro, end, everyone dead).</summary>
public class GameDirector : MonoBehaviour
{
    public enum gameState
    {
        Load,
        Main,
        Outro,
        End,
        EndWait,
        Death,
    }

    public static GameDirector instance;

    public gameState currentState = gameState.Load;

    private void Awake()
    {
        instance = this;
    }

    private void Update()
    {
        // Once play runs, a level where every player is down is lost.
        if (currentState != gameState.Main || !SemiFunc.RunIsLevel())
        {
            return;
        }
        List<PlayerAvatar> players = SemiFunc.PlayerGetList();
        if (players.Count == 0)
        {
            return;
        }
        foreach (PlayerAvatar player in players)
        {
            if (!player.deadSet)
            {
                return;
            }
        }
        currentState = gameState.Death;
    }
}

/// <summary>The haul HUD: "$haul / $goal" of the running check.</summary>
public class HaulUI : MonoBehaviour
{
    public static HaulUI instance;

    public TextMeshProUGUI Text;

    private void Awake()
    {
        instance = this;
    }

    // The plug-in's transpiler replaces the currentHaul and extractionHaulGoal loads below.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (Text == null || RoundDirector.instance == null)
        {
            return;
        }
        ExtractionPoint point = RoundDirector.instance.extractionPointCurrent;
        if (point == null || point.currentState == ExtractionPoint.State.Idle || point.currentState == ExtractionPoint.State.Complete)
        {
            Text.text = string.Empty;
            return;
        }
        int haul = RoundDirector.instance.currentHaul;
        int goal = RoundDirector.instance.extractionHaulGoal;
        Text.text = "$" + SemiFunc.DollarGetString(haul) + " / $" + SemiFunc.DollarGetString(goal);
    }

    public void Hide()
    {
        if (Text != null)
        {
            Text.text = string.Empty;
        }
    }
}
