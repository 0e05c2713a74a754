// Stand-in for the game's valuable types (ValuableObject, ItemValuableBox, ValuableDirector). Not the
// game: valuables with a dollar value that join the round's haul list while they lie in an
// extraction point, and a director that turns its curves into the level's spawn targets.

using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>A valuable: worth dollarValueCurrent; joins RoundDirector.dollarHaulList inside an extraction point.</summary>
public class ValuableObject : MonoBehaviour
{
    public float dollarValueOriginal;
    public float dollarValueCurrent;
    /// <summary>When above 0 at Start, the value is set to it (surplus bags).</summary>
    public int dollarValueOverride;
    public bool dollarValueSet;
    /// <summary>
    /// The haul latch: set when the valuable was handed to AddToDollarHaulList while in an
    /// extraction point, cleared when it leaves (or by whoever refuses the add, so it is retried).
    /// </summary>
    public bool addedToDollarHaulList;
    public PhysGrabObject physGrabObject;
    public RoomVolumeCheck roomVolumeCheck;

    private void Awake()
    {
        physGrabObject = GetComponent<PhysGrabObject>();
        roomVolumeCheck = GetComponent<RoomVolumeCheck>();
        addedToDollarHaulList = false;
    }

    private void Start()
    {
        if (dollarValueOverride > 0)
        {
            DollarValueSetLogic(dollarValueOverride);
        }
        else if (!dollarValueSet)
        {
            DollarValueSetLogic(dollarValueOriginal);
        }
    }

    private void Update()
    {
        bool inExtraction = roomVolumeCheck != null && roomVolumeCheck.inExtractionPoint;
        if (inExtraction && !addedToDollarHaulList)
        {
            addedToDollarHaulList = true;
            AddToDollarHaulList();
        }
        else if (!inExtraction && addedToDollarHaulList)
        {
            addedToDollarHaulList = false;
            RemoveFromDollarHaulList();
        }
    }

    /// <summary>Sets the original and current value.</summary>
    public void DollarValueSetLogic(float value)
    {
        dollarValueOriginal = value;
        dollarValueCurrent = value;
        dollarValueSet = true;
    }

    /// <summary>Puts this valuable in the round's haul list (once).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddToDollarHaulList()
    {
        RoundDirector director = RoundDirector.instance;
        if (director == null)
        {
            return;
        }
        if (!director.dollarHaulList.Contains(gameObject))
        {
            director.dollarHaulList.Add(gameObject);
        }
    }

    public void RemoveFromDollarHaulList()
    {
        if (RoundDirector.instance != null)
        {
            RoundDirector.instance.dollarHaulList.Remove(gameObject);
        }
    }
}

/// <summary>A box of value: joins the round's box haul list inside an extraction point.</summary>
public class ItemValuableBox : MonoBehaviour
{
    public int dollarValueCurrent;
    /// <summary>The latch: set while the box is in the haul list.</summary>
    public bool addedToExtractionHaul;
    public PhysGrabObject physGrabObject;
    public RoomVolumeCheck roomVolumeCheck;

    private void Awake()
    {
        physGrabObject = GetComponent<PhysGrabObject>();
        roomVolumeCheck = GetComponent<RoomVolumeCheck>();
        addedToExtractionHaul = false;
    }

    private void Update()
    {
        bool inExtraction = roomVolumeCheck != null && roomVolumeCheck.inExtractionPoint;
        if (inExtraction && !addedToExtractionHaul)
        {
            addedToExtractionHaul = true;
            AddToExtractionHaulLocal();
        }
        else if (!inExtraction && addedToExtractionHaul)
        {
            addedToExtractionHaul = false;
            if (RoundDirector.instance != null)
            {
                RoundDirector.instance.dollarHaulListBoxes.Remove(this);
            }
        }
    }

    /// <summary>Puts this box in the round's box haul list (once).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddToExtractionHaulLocal()
    {
        RoundDirector director = RoundDirector.instance;
        if (director != null && !director.dollarHaulListBoxes.Contains(this))
        {
            director.dollarHaulListBoxes.Add(this);
        }
    }
}

/// <summary>
/// The level's valuable budget: SetupHost evaluates the value and tiny-amount curves at the run's level
/// (curve 1 for the first ten levels, curve 2 after). The other size curves and totalMaxAmount are only
/// what the plug-in scales.
/// </summary>
public class ValuableDirector : MonoBehaviour
{
    public static ValuableDirector instance;

    public AnimationCurve totalMaxValueCurve1;
    public AnimationCurve totalMaxValueCurve2;
    public AnimationCurve tinyMaxAmountCurve1;
    public AnimationCurve tinyMaxAmountCurve2;
    public AnimationCurve smallMaxAmountCurve1;
    public AnimationCurve smallMaxAmountCurve2;
    public AnimationCurve mediumMaxAmountCurve1;
    public AnimationCurve mediumMaxAmountCurve2;
    public AnimationCurve bigMaxAmountCurve1;
    public AnimationCurve bigMaxAmountCurve2;
    public AnimationCurve wideMaxAmountCurve1;
    public AnimationCurve wideMaxAmountCurve2;
    public AnimationCurve tallMaxAmountCurve1;
    public AnimationCurve tallMaxAmountCurve2;
    public AnimationCurve veryTallMaxAmountCurve1;
    public AnimationCurve veryTallMaxAmountCurve2;
    /// <summary>Most valuables a level may hold.</summary>
    public int totalMaxAmount = 50;

    // Results of SetupHost.
    public float totalMaxValue;
    public int tinyMaxAmount;

    private void Awake()
    {
        instance = this;
    }

    /// <summary>On the master: computes the level's value and amounts from the curves.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupHost()
    {
        int level = RunManager.instance != null ? RunManager.instance.levelsCompleted : 0;
        bool early = level < 10;
        float time = early ? level / 10f : (level - 10) / 10f;
        totalMaxValue = Evaluate(early ? totalMaxValueCurve1 : totalMaxValueCurve2, time);
        tinyMaxAmount = Amount(early ? tinyMaxAmountCurve1 : tinyMaxAmountCurve2, time);
    }

    private static int Amount(AnimationCurve curve, float time)
    {
        return Mathf.Max(0, Mathf.RoundToInt(Evaluate(curve, time)));
    }

    private static float Evaluate(AnimationCurve curve, float time)
    {
        return curve != null ? curve.Evaluate(time) : 0f;
    }
}
