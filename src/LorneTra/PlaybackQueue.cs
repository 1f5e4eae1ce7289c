namespace LorneTra;

public static class PlaybackQueue
{
    /// <summary>
    /// The index that plays after index, or -1 when there is none. Shuffle picks at random, and
    /// another item than the current one unless allowCurrent is set; otherwise the list wraps
    /// round its ends only with repeat.
    /// </summary>
    public static int NextIndex(IReadOnlyList<MediaEntry> items, int index, int direction, bool shuffle, bool repeat, bool allowCurrent = false)
    {
        if (items.Count == 0) return -1;
        if (shuffle)
        {
            if (items.Count == 1) return 0;
            int pick;
            do pick = Random.Shared.Next(items.Count); while (!allowCurrent && pick == index);
            return pick;
        }
        int next = index + direction;
        if (next >= 0 && next < items.Count) return next;
        return repeat ? (next % items.Count + items.Count) % items.Count : -1;
    }
}
