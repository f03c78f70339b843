using System;
using System.Collections.Generic;
using System.Linq;

namespace Solbevan;

/// <summary>
/// Matches the search box of the shortcuts page against a shortcut's name and key combination.
/// </summary>
internal static class ShortcutSearch
{
    /// <summary>
    /// Drops whitespace, folds typographic quotes and dashes to plain ones, and lowercases.
    /// </summary>
    public static string Normalize(string? text) =>
        string.Concat((text ?? "").Where(c => !char.IsWhiteSpace(c)).Select(Plain)).ToLowerInvariant();

    /// <summary>
    /// Curly quotes, full-width quotes and dash variants become their plain ASCII forms, so a
    /// search typed with either form matches.
    /// </summary>
    private static char Plain(char c) => c switch
    {
        'ʼ' or '‘' or '’' or '‚' or '‛' or '′' or '‹' or '›' or '＇' => '\'',
        '«' or '»' or '“' or '”' or '„' or '‟' or '＂' => '"',
        '‐' or '‑' or '‒' or '–' or '—' or '−' => '-',
        _ => c,
    };

    public static bool Matches(string? name, string? keys, string? search)
    {
        var query = Normalize(search);
        // A search that is empty or only whitespace matches every shortcut.
        if (query.Length == 0)
            return true;
        if (StringCompat.Contains(Normalize(name), query, StringComparison.Ordinal))
            return true;
        var combo = Normalize(keys);
        if (combo.Length == 0)
            return false;
        // A query equal to one whole key matches. For example, "s" matches "Ctrl + Shift + S",
        // which normalizes to "ctrl+shift+s".
        if (combo.Split('+').Contains(query))
            return true;
        // A prefix match needs at least three characters or a '+'. So "ctr" matches "ctrl+c", but
        // "c" matches only by whole key or by name.
        return (query.Length >= 3 || StringCompat.Contains(query, '+'))
            && combo.StartsWith(query, StringComparison.Ordinal);
    }

    /// <summary>
    /// A group with no rows, or with every row hidden, is hidden.
    /// </summary>
    public static bool GroupVisible(IEnumerable<bool> rowsShown) => rowsShown.Any(shown => shown);
}
