// Stand-in for the game's map types (Map, MapObject, MapCustom, MapBacktrack, MapBacktrackPoint,
// DirtFinderMapFloor). Not the game: map markers that can be hidden, floor tiles of an extraction
// point on the map, and the route trail drawn by an iterator toward the round's current check.

using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>The player's map: only looked up by name (the plug-in lists its members in a verbose log).</summary>
public class Map : MonoBehaviour
{
}

/// <summary>A drawn piece of the map (its renderers are the map graphics).</summary>
public class MapObject : MonoBehaviour
{
}

/// <summary>A custom map dot (valuables, carts); Hide takes it off the map.</summary>
public class MapCustom : MonoBehaviour
{
    public bool hidden;

    public void Hide()
    {
        hidden = true;
    }
}

/// <summary>A floor tile of an extraction point as drawn on the map.</summary>
public class DirtFinderMapFloor : MonoBehaviour
{
    public MapObject MapObject;
}

/// <summary>One dot of the route trail.</summary>
public class MapBacktrackPoint : MonoBehaviour
{
    public SpriteRenderer spriteRenderer;

    private void Awake()
    {
        spriteRenderer = GetComponent<SpriteRenderer>();
    }
}

/// <summary>The route trail from the local player to the round's current check.</summary>
public class MapBacktrack : MonoBehaviour
{
    public List<MapBacktrackPoint> points = new List<MapBacktrackPoint>();
    /// <summary>The check the trail leads to (null when there is none).</summary>
    public ExtractionPoint routeTarget;

    private IEnumerator backtrack;

    private void Update()
    {
        if (backtrack == null)
        {
            backtrack = Backtrack();
        }
        backtrack.MoveNext();
    }

    // An iterator: the compiler's nested state machine (name containing "Backtrack") holds the
    // `RoundDirector.instance.extractionPointCurrent` load the plug-in's transpiler replaces.
    private IEnumerator Backtrack()
    {
        while (true)
        {
            ExtractionPoint target = null;
            if (RoundDirector.instance != null)
            {
                target = RoundDirector.instance.extractionPointCurrent;
            }
            if (target != null && target.currentState == ExtractionPoint.State.Complete)
            {
                target = null;
            }
            routeTarget = target;
            if (target != null && PlayerController.instance != null)
            {
                Vector3 from = PlayerController.instance.transform.position;
                Vector3 step = (target.transform.position - from) * (1f / (points.Count + 1));
                for (int i = 0; i < points.Count; i++)
                {
                    if (points[i] == null)
                    {
                        continue;
                    }
                    points[i].transform.position = from + step * (i + 1);
                    if (points[i].spriteRenderer != null)
                    {
                        Color color = points[i].spriteRenderer.color;
                        color.a = 1f;
                        points[i].spriteRenderer.color = color;
                    }
                }
            }
            yield return null;
        }
    }
}
