/*
 * Holds a signature threshold, renders it back as threshold keyword text and provides a comparer
 * that treats two thresholds as equal when their keyword text would match. Both ToString and the
 * comparer branch on whether Type is the backoff type, so a backoff threshold never looks at
 * Seconds and any other type never looks at Multiplier.
 */
using System.Collections;
using System.Text.Json;
using CsvHelper;

namespace BrameRix.Models;

public class SignatureThreshold
{
    public string? Type { get; set; }
    public string? Track { get; set; }
    public long? Count { get; set; }
    public long? Seconds { get; set; }
    public long? Multiplier { get; set; }

    public override string ToString()
    {
        // The match is ordinal and case-sensitive. Backoff output drops seconds and adds the
        // multiplier only when it is set, so count 10 with multiplier 2 gives "type backoff track
        // by_src count 10 multiplier 2".
        if (Type == BackoffType)
        {
            var ret = $"type {Type} track {Track} count {Count}";
            if (Multiplier.HasValue)
            {
                ret += $" multiplier {Multiplier}";
            }
            return ret;
        }
        return $"type {Type} track {Track} count {Count} seconds {Seconds}";
    }

    public const string? BackoffType = "backoff";

    /// <summary>
    /// Picks the one window-like value that the threshold's type actually uses, so a leftover
    /// Seconds on a backoff threshold cannot affect equality.
    /// </summary>
    private long? KeywordWindowOrMultiplier()
    {
        if (Type == BackoffType)
        {
            return Multiplier;
        }
        else
        {
            return Seconds;
        }
    }

    public static IEqualityComparer<SignatureThreshold> KeywordComparer { get; } =
        new KeywordEqualityComparer();

    private sealed class KeywordEqualityComparer : IEqualityComparer<SignatureThreshold>
    {
        public bool Equals(SignatureThreshold? x, SignatureThreshold? y)
        {
            if (ReferenceEquals(x, y))
                return true;
            if (x is null || y is null)
                return false;

            return
                string.Equals(x.Type, y.Type, StringComparison.Ordinal) &&
                string.Equals(x.Track, y.Track, StringComparison.Ordinal) &&
                x.Count == y.Count &&
                x.KeywordWindowOrMultiplier() == y.KeywordWindowOrMultiplier();
        }

        /// <summary>
        /// Hashes the same four values that Equals compares, so equal thresholds always land in the
        /// same bucket.
        /// </summary>
        public int GetHashCode(SignatureThreshold obj)
        {
            return HashCode.Combine(obj.Type, obj.Track, obj.Count, obj.KeywordWindowOrMultiplier());
        }
    }
}
