/*
 * Represents one bounty notice, converts it to and from a single pipe-separated line, and builds
 * the translated texts shown for it. Write puts the fields in the order Read expects: kind,
 * target, count, tier, reward, ID and pin, with every number in invariant culture. The reward is a
 * comma-separated list of name:amount pairs, which RewardItems parses and RewardText turns into
 * display text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Melvorio.Shared;

namespace Wanted;

/// One notice: what to bring (kind and target), how much, for which tier,
/// the reward, its ID and its pin.
internal sealed class Contract
{
    public Kind Kind;
    public string Target;
    public int Count;
    public int Tier;
    public string Reward;
    public string Id;
    public Pin Pin;

    public string Write() => string.Join("|", ((int)Kind).ToString(CultureInfo.InvariantCulture), Target,
        Count.ToString(CultureInfo.InvariantCulture), Tier.ToString(CultureInfo.InvariantCulture), Reward, Id,
        ((int)Pin).ToString(CultureInfo.InvariantCulture));

    public static Contract? Read(string? text)
    {
        // Null or empty text, fewer than six fields, or a kind, count or tier that isn't an
        // integer all give null. A missing or unreadable seventh field gives Pin.None, so a line
        // written without a pin still reads.
        if (string.IsNullOrEmpty(text)) return null;
        string[] parts = text.Split('|');
        return parts.Length >= 6 && int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int kind)
            && int.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out int count)
            && int.TryParse(parts[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out int tier)
            ? new Contract { Kind = (Kind)kind, Target = parts[1], Count = count, Tier = tier, Reward = parts[4], Id = parts[5],
                Pin = parts.Length > 6 && int.TryParse(parts[6], NumberStyles.Integer, CultureInfo.InvariantCulture, out int p) ? (Pin)p : Pin.None }
            : null;
    }

    /// The reward's items and amounts.
    public IEnumerable<KeyValuePair<string, int>> RewardItems()
    {
        // A null reward yields nothing. A pair that isn't exactly name:amount, or whose amount is
        // zero or less, is skipped, so "Copper:5,Tin:x,Resin:0" yields only Copper 5.
        foreach (string part in (Reward ?? "").Split(','))
        {
            string[] nameAmount = part.Split(':');
            if (nameAmount.Length == 2 && int.TryParse(nameAmount[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int amount) && amount > 0)
                yield return new KeyValuePair<string, int>(nameAmount[0], amount);
        }
    }

    public string TargetName() => Contracts.DisplayName(Target);

    /// The request for the notice: the target's name and the count.
    public string Line() => Kind switch
    {
        Kind.Kill => Translations.T("wanted_line_kill", TargetName(), Count),
        Kind.Gather => Translations.T("wanted_line_gather", TargetName(), Count),
        Kind.Trophy => Translations.T("wanted_line_trophy", TargetName(), Count),
        _ => Translations.T("wanted_line_provisions", TargetName(), Count)
    };

    public string KindName() => Kind switch { Kind.Kill => Translations.T("wanted_kind_kill"), Kind.Gather => Translations.T("wanted_kind_gather"), Kind.Trophy => Translations.T("wanted_kind_trophy"), _ => Translations.T("wanted_kind_provisions") };

    /// <summary>
    /// With no readable pairs this returns an empty string; "Copper:5" becomes 5 followed by the
    /// display name of Copper.
    /// </summary>
    public string RewardText() => string.Join(", ", RewardItems().Select(r => r.Value + " " + Contracts.DisplayName(r.Key)));
}
