namespace Wanted;

/// <summary>A catalogue entry: what to bring and what it's worth.</summary>
internal sealed class Entry
{
    public Kind Kind;
    public int Tier;
    public string Prefab;
    public int Count;
    public float Value;

    public Entry(Kind kind, int tier, string prefab, int count, float value)
    {
        Kind = kind;
        Tier = tier;
        Prefab = prefab;
        Count = count;
        Value = value;
    }
}

/// <summary>A line in a thematic list: <c>Group</c> is which group the line belongs to.</summary>
internal sealed class BonusEntry
{
    public string Group;
    public int Tier;
    public string Prefab;
    public float Value;

    public BonusEntry(string group, int tier, string prefab, float value)
    {
        Group = group;
        Tier = tier;
        Prefab = prefab;
        Value = value;
    }
}

/// <summary>A per-item reward entry, such as discovery's found rewards, arrows and valuables.</summary>
internal sealed class PayEntry
{
    public int Tier;
    public string Prefab;
    public float Value;

    public PayEntry(int tier, string prefab, float value)
    {
        Tier = tier;
        Prefab = prefab;
        Value = value;
    }
}
