// Stand-in for NGUI's UIGrid (NGUI is not available here): orders its children by the sorting and lays them out in cells.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

[StandIn]
public class UIGrid : MonoBehaviour
{
    public enum Arrangement { Horizontal, Vertical }
    public enum Sorting { None, Alphabetic, Horizontal, Vertical }

    public Arrangement arrangement = Arrangement.Horizontal;
    public Sorting sorting = Sorting.None;
    public float cellWidth = 200f;
    public float cellHeight = 200f;

    void Start() { Reposition(); }

    /// <summary>
    /// The children in grid order: by name (Alphabetic), left to right (Horizontal), top to bottom (Vertical),
    /// else in sibling order. Inactive children are left out.
    /// </summary>
    public List<Transform> GetChildList()
    {
        List<Transform> list = new List<Transform>();
        Transform t = transform;
        for (int i = 0; i < t.childCount; i++)
        {
            Transform c = t.GetChild(i);
            if (c.gameObject.activeSelf) list.Add(c);
        }
        switch (sorting)
        {
            case Sorting.Alphabetic: return list.OrderBy(c => c.name, System.StringComparer.Ordinal).ToList();
            case Sorting.Horizontal: return list.OrderBy(c => c.localPosition.x).ToList();
            case Sorting.Vertical: return list.OrderByDescending(c => c.localPosition.y).ToList();
            default: return list;
        }
    }

    /// <summary>Puts the children in one line of cells (a row, or a column when Vertical), in the order of GetChildList.</summary>
    public void Reposition()
    {
        List<Transform> list = GetChildList();
        for (int i = 0; i < list.Count; i++)
        {
            Transform c = list[i];
            c.localPosition = arrangement == Arrangement.Horizontal
                ? new Vector3(i * cellWidth, 0f, c.localPosition.z)
                : new Vector3(0f, -i * cellHeight, c.localPosition.z);
        }
    }

    /// <summary>Takes the child out of the grid at once (it is detached) and lays out the rest.</summary>
    public bool RemoveChild(Transform t)
    {
        if (t == null || t.parent != transform) return false;
        t.parent = null;
        Reposition();
        return true;
    }
}
