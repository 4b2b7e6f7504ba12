// Stand-in for NGUI's EventDelegate (NGUI is not available here): the callback lists of tweens.
using System.Collections.Generic;

/// <summary>One callback of an event list.</summary>
public class EventDelegate
{
    public delegate void Callback();

    readonly Callback mCallback;

    public EventDelegate(Callback call) { mCallback = call; }

    /// <summary>Runs every callback of the list, in order (a copy, so a callback may change the list).</summary>
    public static void Execute(List<EventDelegate> list)
    {
        if (list == null) return;
        foreach (EventDelegate d in list.ToArray())
            if (d != null && d.mCallback != null) d.mCallback();
    }

    public static EventDelegate Add(List<EventDelegate> list, Callback callback)
    {
        EventDelegate d = new EventDelegate(callback);
        list.Add(d);
        return d;
    }
}
