// Stand-in for the NGUI example classes (item database, equipment, HUD text, follow target, chat manager; NGUI is not available here).
using System.Collections.Generic;
using UnityEngine;

/// <summary>An item template of a database.</summary>
[System.Serializable]
public class InvBaseItem
{
    public enum Slot { Weapon, Shield, Body, Boots, Trinket }

    public string name;
    public Slot slot;
    public int minItemLevel = 1;
    public int maxItemLevel = 50;
}

/// <summary>An item made from a template, with its own quality and level.</summary>
public class InvGameItem
{
    public enum Quality { Broken, Cursed, Damaged, Worn, Sturdy, Polished, Improved, Crafted, Superior, Enchanted, Epic, Legendary }

    readonly int mId;
    readonly InvBaseItem mBaseItem;
    public Quality quality = Quality.Sturdy;
    public int itemLevel = 1;

    public InvGameItem(int id, InvBaseItem baseItem)
    {
        mId = id;
        mBaseItem = baseItem;
    }

    public int id { get { return mId; } }
    public InvBaseItem baseItem { get { return mBaseItem; } }
}

/// <summary>
/// An item database in the scene. Item ids run over the databases in the order they woke: the first database's
/// items are 0..n-1 (their index), the next one's follow on.
/// </summary>
public class InvDatabase : MonoBehaviour
{
    static readonly List<InvDatabase> mList = new List<InvDatabase>();

    public List<InvBaseItem> items = new List<InvBaseItem>();

    public static List<InvDatabase> list { get { return mList; } }

    void Awake() { mList.Add(this); }

    void OnDestroy() { mList.Remove(this); }

    public static InvBaseItem FindByID(int id)
    {
        if (id < 0) return null;
        foreach (InvDatabase db in mList)
        {
            if (id < db.items.Count) return db.items[id];
            id -= db.items.Count;
        }
        return null;
    }
}

/// <summary>What a character wears: one item per slot; equipping replaces the item in that slot.</summary>
public class InvEquipment : MonoBehaviour
{
    readonly Dictionary<InvBaseItem.Slot, InvGameItem> mItems = new Dictionary<InvBaseItem.Slot, InvGameItem>();

    public List<InvGameItem> equippedItems { get { return new List<InvGameItem>(mItems.Values); } }

    /// <summary>Wears the item and returns the one it replaced (null if the slot was free).</summary>
    public InvGameItem Equip(InvGameItem item)
    {
        if (item == null || item.baseItem == null) return null;
        mItems.TryGetValue(item.baseItem.slot, out InvGameItem prev);
        mItems[item.baseItem.slot] = item;
        return prev;
    }
}

/// <summary>The floating text label a chat participant spawns (its prefab carries this).</summary>
public class HUDText : MonoBehaviour { }

/// <summary>Keeps this object at the target's position, each frame.</summary>
public class UIFollowTarget : MonoBehaviour
{
    public Transform target;

    void Update()
    {
        if (target != null) transform.position = target.position;
    }
}

/// <summary>The scene's chat manager (the last one to wake) and the participants that joined it.</summary>
public class ChatManager : MonoBehaviour
{
    public static ChatManager instance;
    public List<ChatParticipant> participants = new List<ChatParticipant>();

    void Awake() { instance = this; }

    void OnDestroy() { if (instance == this) instance = null; }

    public void AddParticipant(ChatParticipant p)
    {
        if (p != null && !participants.Contains(p)) participants.Add(p);
    }
}
