// Stand-in for NGUI's NGUITools helpers (NGUI is not available here): the ones the project calls.
using UnityEngine;

public static class NGUITools
{
    /// <summary>Clones the prefab and puts the copy under the parent at its origin, unrotated, at scale 1.</summary>
    public static GameObject AddChild(GameObject parent, GameObject prefab)
    {
        GameObject go = UnityEngine.Object.Instantiate(prefab);
        if (go != null && parent != null)
        {
            Transform t = go.transform;
            t.parent = parent.transform;
            t.localPosition = Vector3.zero;
            t.localScale = Vector3.one;
        }
        return go;
    }

    /// <summary>Detaches every child at once and destroys it (at the end of the frame, like any Destroy).</summary>
    public static void DestroyChildren(Transform t)
    {
        if (t == null) return;
        while (t.childCount > 0)
        {
            Transform child = t.GetChild(0);
            child.parent = null;
            UnityEngine.Object.Destroy(child.gameObject);
        }
    }

    /// <summary>A random integer from min to max, both included.</summary>
    public static int RandomRange(int min, int max)
    {
        if (min >= max) return min;
        return Random.Range(min, max + 1);
    }
}
