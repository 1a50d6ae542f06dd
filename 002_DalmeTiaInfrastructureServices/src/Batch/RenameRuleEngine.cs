/*
 * Turns a list of file items and an ordered list of rename rules into a plan of old and new names.
 * BuildPlan splits each name into a main part and an extension. It runs every rule in list order
 * over those parts, using a per-item context that holds the index label, the date and time stamps
 * and the original extension, and stages the resulting candidate name. A second pass resolves
 * collisions per directory against three things: names already assigned in this plan, paths other
 * items are vacating, and files already on disk when a file system service was supplied. Numbering
 * counters live only for the duration of one BuildPlan call, keyed by rule instance.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using DalmeTia.Core.Abstractions;
using DalmeTia.Core.Abstractions.Batch;
using DalmeTia.Core.Enums;
using DalmeTia.Core.Models;
using DalmeTia.Core.Models.Batch;

namespace DalmeTia.Infrastructure.Services.Batch;

/// <summary>
/// Builds a batch-rename plan: applies the rule chain to each item's name, resolves collisions
/// within the plan and against existing files, and emits a <see cref="RenamePlan"/>. The file
/// system is only queried for existing names, never modified.
/// </summary>
public sealed class RenameRuleEngine : IRenameRuleEngine
{
    /// <summary>
    /// Ordered from largest to smallest, with the subtractive pairs (900, 400, 90, 40, 9, 4)
    /// included, so ToRoman can build numerals greedily.
    /// </summary>
    private static readonly (int Value, string Numeral)[] RomanTable =
    {
        (1000, "M"), (900, "CM"), (500, "D"), (400, "CD"),
        (100, "C"), (90, "XC"), (50, "L"), (40, "XL"),
        (10, "X"), (9, "IX"), (5, "V"), (4, "IV"), (1, "I"),
    };

    /// <summary>
    /// Compiled regexes cached per rule instance; an entry is released together with its rule object.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<FindReplaceRule, Regex> RegexCache = new();

    /// <summary>A per-match timeout on every regex evaluation.</summary>
    private static readonly TimeSpan RegexTimeout = TimeSpan.FromMilliseconds(250);

    /// <summary>
    /// Optional; when null, ResolveConflict checks only names within the plan and paths being
    /// vacated, never the disk.
    /// </summary>
    private readonly IFileSystemService? _fileSystem;

    public RenameRuleEngine(IFileSystemService? fileSystemService = null)
    {
        _fileSystem = fileSystemService;
    }

    /// <summary>
    /// Works in two passes: the first computes every candidate name so the full set of vacated
    /// paths is known before the second assigns final names. Null lists throw
    /// ArgumentNullException; an empty item list gives an empty plan with no conflicts and
    /// NumberChanged of zero.
    /// </summary>
    public RenamePlan BuildPlan(IReadOnlyList<FileSystemItem> items, IReadOnlyList<RenameRule> rules)
    {
        ArgumentNullException.ThrowIfNull(items);
        ArgumentNullException.ThrowIfNull(rules);

        var staged = new List<(FileSystemItem Item, string DirectoryPath, string CandidateName)>(items.Count);
        // Final names already handed out, grouped by directory path; both the directory keys and
        // the names compare ignoring case.
        var usedNames = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        // Counters are keyed by rule object identity, so two numbering rules with equal settings
        // still count independently.
        var sequences = new Dictionary<NumberingRule, NumberingSequence>(ReferenceEqualityComparer.Instance);

        NumberingRule? primaryNumbering = null;
        // Only the first NumberingRule in the list becomes the primary one; its value also feeds
        // the {index} placeholder.
        foreach (var rule in rules)
        {
            if (rule is NumberingRule numbering)
            {
                primaryNumbering = numbering;
                break;
            }
        }

        // Captured once so every item in the plan gets the same date and time stamps.
        var clock = DateTime.Now;
        var dateStamp = clock.ToString("yyyyMMdd");
        var timeStamp = clock.ToString("HHmmss");

        for (var index = 0; index < items.Count; index++)
        {
            var item = items[index];
            SplitName(item.Name, out var main, out var extension);

            // The primary numbering rule is evaluated once per item, before the chain runs.
            var sequence = primaryNumbering is null
                ? (long?)null
                : AdvanceNumbering(primaryNumbering, item, sequences);
            // Without a numbering rule, {index} falls back to the 1-based position in the item
            // list, e.g. "3" for the third item.
            var sequenceLabel = primaryNumbering is not null && sequence.HasValue
                ? FormatSequence(sequence.Value, primaryNumbering.Digits, primaryNumbering.Style)
                : (index + 1).ToString();

            var context = new RuleContext
            {
                Item = item,
                Index = index + 1,
                SequenceLabel = sequenceLabel,
                Extension = extension,
                DateStamp = dateStamp,
                TimeStamp = timeStamp,
            };

            // Rules run in list order and each sees the output of the previous ones, so moving a
            // case rule before or after an insert rule changes the result.
            foreach (var rule in rules)
            {
                switch (rule)
                {
                    case FindReplaceRule findReplace:
                        main = ApplyFindReplace(main, findReplace, context);
                        break;
                    case InsertRule insert:
                        main = ApplyInsert(main, insert, context);
                        break;
                    case RemoveRule remove:
                        main = ApplyRemove(main, remove);
                        break;
                    case MoveRule move:
                        main = ApplyMove(main, move);
                        break;
                    case NumberingRule numbering:
                        // The primary rule reuses the value computed above instead of advancing
                        // its counter a second time for this item; every other numbering rule
                        // advances its own counter here.
                        var stepValue = ReferenceEquals(numbering, primaryNumbering) && sequence.HasValue
                            ? sequence.Value
                            : AdvanceNumbering(numbering, item, sequences);
                        main = ApplyNumbering(main, numbering, stepValue);
                        break;
                    case ChangeCaseRule changeCase:
                        main = ApplyCase(main, changeCase.Conversion);
                        // The extension keeps whatever SplitName or an earlier extension rule
                        // produced unless the case rule is told to touch it.
                        if (changeCase.ApplyToExtension)
                        {
                            extension = ApplyCaseToExtension(extension, changeCase.Conversion);
                        }
                        break;
                    case ExtensionRule extensionRule:
                        extension = ApplyExtension(extension, extensionRule);
                        break;
                }
            }

            // Falls back to the directory of the full path, then to an empty string, so usedNames
            // grouping and Path.Combine always get a non-null value.
            var directory = item.DirectoryPath ?? Path.GetDirectoryName(item.FullPath) ?? string.Empty;
            var candidateName = CombineName(main, extension);
            staged.Add((item, directory, candidateName));
        }

        // A name that some item is renamed *away from* is vacating, so it is free for the others.
        var vacating = new HashSet<string>(
            staged.Where(p => !string.Equals(p.CandidateName, p.Item.Name, StringComparison.Ordinal))
                  .Select(p => p.Item.FullPath),
            StringComparer.OrdinalIgnoreCase);

        var planItems = new List<RenamePlanItem>(staged.Count);
        foreach (var pending in staged)
        {
            // Items are resolved in input order, so when two items want the same name the earlier
            // one keeps it and the later one gets the numbered suffix.
            var (newName, hadConflict) = ResolveConflict(
                pending.DirectoryPath, pending.CandidateName, pending.Item.FullPath, usedNames, vacating);

            planItems.Add(new RenamePlanItem
            {
                Item = pending.Item,
                OriginalName = pending.Item.Name,
                OriginalFullPath = pending.Item.FullPath,
                NewName = newName,
                NewFullPath = Path.Combine(pending.DirectoryPath, newName),
                HadConflict = hadConflict,
            });
        }

        // Ordinal comparison, so a change of case only, such as "a.txt" to "A.txt", counts as a
        // changed name.
        var numberChanged = planItems.Count(p => !string.Equals(p.NewName, p.OriginalName, StringComparison.Ordinal));

        return new RenamePlan
        {
            Items = planItems,
            HasConflicts = planItems.Any(p => p.HadConflict),
            NumberChanged = numberChanged,
        };
    }

    // -------------------------------------------------------------------------------------------
    // Numbering advance (per-run/per-dir/per-format state).
    // -------------------------------------------------------------------------------------------

    private static long AdvanceNumbering(NumberingRule rule, FileSystemItem item, Dictionary<NumberingRule, NumberingSequence> state)
    {
        // Reset kinds other than PerFolder and PerExtension share one empty key, so their counter
        // never resets. The PerExtension key is compared ignoring case, so ".JPG" and ".jpg" share a
        // count.
        var groupKey = rule.Reset switch
        {
            NumberingResetKind.PerFolder => item.DirectoryPath ?? Path.GetDirectoryName(item.FullPath) ?? string.Empty,
            NumberingResetKind.PerExtension => item.Extension ?? string.Empty,
            _ => string.Empty,
        };

        // A sequence restarts at rule.Start on first use or whenever the group key differs from
        // the previous item's key; only the last key is remembered, so with Start 1 and Step 2
        // under PerFolder, items in folders A, A, B, A get 1, 3, 1, 1.
        if (!state.TryGetValue(rule, out var previous) || !string.Equals(previous.GroupKey, groupKey, StringComparison.OrdinalIgnoreCase))
        {
            state[rule] = new NumberingSequence(rule.Start, groupKey);
            return rule.Start;
        }

        // Step is added as given, so a negative step counts down: Start 10 with Step -1 yields 10,
        // 9, 8.
        var next = previous.Value + rule.Step;
        state[rule] = new NumberingSequence(next, groupKey);
        return next;
    }

    /// <summary>
    /// The label and separator are placed as one piece; at a middle position the index is clamped
    /// to the name, so Index 99 on "photo" gives "photo" followed by label and separator.
    /// </summary>
    private static string ApplyNumbering(string main, NumberingRule rule, long sequence)
    {
        var label = FormatSequence(sequence, rule.Digits, rule.Style);
        return rule.Position switch
        {
            RuleInsertPosition.Prefix => label + rule.Separator + main,
            RuleInsertPosition.Suffix => main + rule.Separator + label,
            _ => main.Insert(Clamp(rule.Index, 0, main.Length), label + rule.Separator),
        };
    }

    /// <summary>
    /// Decimal output is zero-padded to the requested width, e.g. 7 with 3 digits gives "007", and
    /// a negative width means no padding. Values below 1 use decimal in every style because the
    /// letter and Roman forms start at 1.
    /// </summary>
    private static string FormatSequence(long value, int digits, NumberingStyle style)
    {
        if (style == NumberingStyle.Decimal || value < 1)
        {
            return value.ToString().PadLeft(Math.Max(0, digits), '0');
        }

        // The value > 3999 arm comes after the alphabetic arm, so only the Roman styles fall back
        // to plain digits above 3999.
        return style switch
        {
            NumberingStyle.UpperAlpha or NumberingStyle.LowerAlpha
                => ToAlpha(value, upper: style == NumberingStyle.UpperAlpha),
            _ when value > 3999 => value.ToString(),
            NumberingStyle.UpperRoman => ToRoman((int)value),
            _ => ToRoman((int)value).ToLowerInvariant(),
        };
    }

    /// <summary>
    /// Bijective base 26: subtracting one before each digit makes 1 map to "A", 26 to "Z" and 27 to
    /// "AA" (26 gives 'A' with 1 left, which gives another 'A'); 28 gives "AB".
    /// </summary>
    private static string ToAlpha(long value, bool upper)
    {
        var buffer = new char[8];
        var pos = buffer.Length;
        var baseCharacter = upper ? 'A' : 'a';
        while (value > 0 && pos > 0)
        {
            value -= 1;
            buffer[--pos] = (char)(baseCharacter + value % 26);
            value /= 26;
        }

        return new string(buffer, pos, buffer.Length - pos);
    }

    /// <summary>
    /// Greedy walk over RomanTable: 1994 takes M (994 left), CM (94), XC (4) and IV, giving
    /// "MCMXCIV".
    /// </summary>
    private static string ToRoman(int value)
    {
        if (value < 1 || value > 3999)
        {
            return value.ToString();
        }

        var builder = new StringBuilder(8);
        foreach (var (number, numeral) in RomanTable)
        {
            while (value >= number)
            {
                builder.Append(numeral);
                value -= number;
            }
        }

        return builder.ToString();
    }

    /// <summary>Expands <c>$1</c>, <c>$2</c> (and <c>${1}</c>, <c>${name}</c> for named groups) from the actual regex match — a '$' not followed by a group reference survives intact.</summary>
    private static string ExpandRegexGroups(string template, Match match)
    {
        // No '$' means nothing to expand, so the template is returned without allocating.
        if (template.IndexOf('$') < 0)
        {
            return template;
        }

        var groups = match.Groups;
        var builder = new StringBuilder(template.Length);
        var i = 0;
        while (i < template.Length)
        {
            var dollar = template.IndexOf('$', i);
            if (dollar < 0)
            {
                builder.Append(template.AsSpan(i));
                break;
            }

            builder.Append(template.AsSpan(i, dollar - i));
            // A brace form names or numbers a group; an unclosed brace emits the '$' alone and
            // scanning resumes at the brace, which is then copied as plain text.
            if (dollar + 1 < template.Length && template[dollar + 1] == '{')
            {
                var close = template.IndexOf('}', dollar + 2);
                if (close < 0)
                {
                    builder.Append('$');
                    i = dollar + 1;
                    continue;
                }

                var name = template.Substring(dollar + 2, close - dollar - 2);
                // An empty, unknown or unmatched group leaves the whole "${...}" text in place.
                if (!string.IsNullOrEmpty(name) && groups[name].Success)
                {
                    builder.Append(groups[name].Value);
                    i = close + 1;
                }
                else
                {
                    builder.Append(template.AsSpan(dollar, close - dollar + 1));
                    i = close + 1;
                }
                continue;
            }

            // All consecutive digits are read as one number, so "$12" means group 12, not group 1
            // followed by "2"; a reference to a missing or unmatched group expands to nothing.
            var start = dollar + 1;
            var end = start;
            while (end < template.Length && char.IsAsciiDigit(template[end]))
            {
                end++;
            }

            if (end > start)
            {
                if (int.TryParse(template.AsSpan(start, end - start), NumberStyles.Integer, null, out var number) && number < groups.Count && groups[number].Success)
                {
                    builder.Append(groups[number].Value);
                }
                i = end;
            }
            else
            {
                // A '$' followed by anything other than a digit or '{', or at the very end, is
                // kept literally.
                builder.Append('$');
                i = dollar + 1;
            }
        }

        return builder.ToString();
    }

    // -------------------------------------------------------------------------------------------
    // Individual rule application.
    // -------------------------------------------------------------------------------------------

    private static string ApplyFindReplace(string main, FindReplaceRule rule, RuleContext context)
    {
        // An empty search text makes the rule a no-op.
        if (string.IsNullOrEmpty(rule.FindText))
        {
            return main;
        }

        try
        {
            if (rule.MatchKind == FindTextMatchKind.Regex)
            {
                // The regex is built once per rule instance and reused for every item;
                // RegexTimeout bounds each match.
                var regex = RegexCache.GetValue(
                    rule,
                    static r => new Regex(r.FindText, r.CaseSensitive ? RegexOptions.None : RegexOptions.IgnoreCase, RegexTimeout));
                // Without a '{' the template goes straight to Regex.Replace, which applies .NET
                // substitution syntax such as $1 and $$. With one, ExpandRegexGroups expands
                // groups per match and ExpandPlaceholders then fills {name}, {match} and the rest,
                // where {name} is the name before this replacement. A count of 1 limits it to the
                // first match.
                var template = rule.ReplaceText ?? string.Empty;

                // Only pay for per-match expansion when the template uses the rule-level
                // placeholders ({name}/{ext}/...).
                return template.IndexOf('{') >= 0
                    ? regex.Replace(main, match => ExpandPlaceholders(ExpandRegexGroups(template, match), main, context, match.Value), rule.AllOccurrences ? int.MaxValue : 1)
                    : rule.AllOccurrences ? regex.Replace(main, template) : regex.Replace(main, template, 1);
            }

            var comparison = rule.CaseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;

            // Full-width forms (U+FF01–U+FF5E, U+3000) fold down to half-width before matching;
            // the replacement is inserted verbatim into the original text.
            var haystack = rule.IgnoreWidth ? FoldWidth(main) : main;
            var needle = rule.IgnoreWidth ? FoldWidth(rule.FindText) : rule.FindText;
            var replacement = rule.ReplaceText ?? string.Empty;

            // Single-occurrence mode replaces only the first match; {match} receives the original,
            // unfolded text of that span.
            if (!rule.AllOccurrences)
            {
                // Width folding maps each character to exactly one character, so an index found in
                // the folded text applies unchanged to the original.
                var found = haystack.IndexOf(needle, comparison);
                if (found < 0)
                {
                    return main;
                }

                var expanded = ExpandPlaceholders(replacement, main, context, matchText: main.Substring(found, needle.Length));
                return main.Remove(found, needle.Length).Insert(found, expanded);
            }

            // Scanning resumes after each match, so inserted text is never rescanned and matches
            // do not overlap: finding "aa" in "aaa" replaces once.
            var builder = new StringBuilder(main.Length);
            var cursor = 0;
            while (true)
            {
                var found = haystack.IndexOf(needle, cursor, comparison);
                if (found < 0)
                {
                    builder.Append(main.AsSpan(cursor));
                    break;
                }

                builder.Append(main.AsSpan(cursor, found - cursor));
                builder.Append(ExpandPlaceholders(replacement, main, context, matchText: main.Substring(found, needle.Length)));
                cursor = found + needle.Length;
            }
            return builder.ToString();
        }
        catch (ArgumentException)
        {
            // An invalid pattern or other argument error leaves this item's name unchanged instead
            // of failing the whole plan.
            return main;
        }
        catch (RegexMatchTimeoutException)
        {
            // A match exceeding RegexTimeout also leaves this item's name unchanged; later items
            // and rules still run.
            return main;
        }
    }

    /// <summary>
    /// Folds every full-width code point in U+FF01–U+FF5E and U+3000 IDEOGRAPHIC SPACE to its
    /// half-width counterpart. All other characters, including ordinary CJK ideographs, pass
    /// through untouched.
    /// </summary>
    private static string FoldWidth(string text)
    {
        // The first pass avoids allocating a copy when nothing needs folding.
        var any = false;
        foreach (var ch in text)
        {
            if ((ch >= '！' && ch <= '～') || ch == '　')
            {
                any = true;
                break;
            }
        }

        if (!any)
        {
            return text;
        }

        var chars = text.ToCharArray();
        for (var i = 0; i < chars.Length; i++)
        {
            var ch = chars[i];
            if (ch >= '！' && ch <= '～')
            {
                // The full-width block sits at a constant offset from ASCII: U+FF21 (full-width A)
                // minus 0xFEE0 gives U+0041 'A'.
                chars[i] = (char)(ch - (0xFF01 - 0x21));
            }
            else if (ch == '　')
            {
                chars[i] = ' ';
            }
        }

        return new string(chars);
    }

    private static string ApplyInsert(string main, InsertRule rule, RuleContext context)
    {
        // A null text skips the rule, while an empty one still runs and inserts nothing;
        // placeholders see the name as it stands at this point in the chain.
        if (rule.Text is null)
        {
            return main;
        }

        var inserted = ExpandPlaceholders(rule.Text, main, context);
        return rule.Position switch
        {
            RuleInsertPosition.Prefix => inserted + main,
            RuleInsertPosition.Suffix => main + inserted,
            _ => main.Insert(Clamp(rule.Index, 0, main.Length), inserted),
        };
    }

    /// <summary>Expands <c>{name}</c>, <c>{ext}</c>, <c>{parent}</c>, <c>{index}</c>, <c>{date}</c>, <c>{time}</c> and <c>{match}</c> against the current per-item context.</summary>
    private static string ExpandPlaceholders(string text, string main, RuleContext context, string? matchText = null)
    {
        // Text without '{' is returned as is.
        if (text.IndexOf('{') < 0)
        {
            return text;
        }

        var builder = new StringBuilder(text.Length + 16);
        var cursor = 0;
        while (cursor < text.Length)
        {
            var open = text.IndexOf('{', cursor);
            if (open < 0)
            {
                builder.Append(text.AsSpan(cursor));
                break;
            }

            // An unclosed '{' ends parsing, and the rest of the text is copied literally.
            var close = text.IndexOf('}', open + 1);
            if (close < 0)
            {
                builder.Append(text.AsSpan(cursor));
                break;
            }

            builder.Append(text.AsSpan(cursor, open - cursor));

            // Tokens match ignoring case, so {NAME} works, but the text between the braces is not
            // trimmed, so "{ name }" stays literal. {ext} comes from the original name without its
            // dot ("photo.JPG" gives "JPG"), even after an extension rule has run.
            var token = text.Substring(open + 1, close - open - 1).ToLowerInvariant();
            string? replacement = token switch
            {
                "name" => main,
                "ext" => context.Extension.TrimStart('.'),
                "index" => context.SequenceLabel,
                "date" => context.DateStamp,
                "time" => context.TimeStamp,
                "parent" => context.ParentName,
                "match" => matchText ?? string.Empty,
                _ => null,
            };

            // Unknown tokens are kept with their braces, e.g. "{foo}" stays "{foo}".
            builder.Append(replacement ?? text.Substring(open, close - open + 1));
            cursor = close + 1;
        }

        return builder.ToString();
    }

    private static string ApplyRemove(string main, RemoveRule rule)
    {
        if (main.Length == 0)
        {
            return main;
        }

        if (rule.Scope != RemoveKeywordScope.Range)
        {
            return ApplyRemoveByKeyword(main, rule);
        }

        if (rule.Length <= 0)
        {
            return main;
        }

        // Counting from the end: with "abcdefgh", StartIndex 1 and Length 3, start is 8 - 1 - 3 =
        // 4, so "efg" is removed, giving "abcdh".
        var start = rule.FromEnd ? main.Length - rule.StartIndex - rule.Length : rule.StartIndex;
        start = Clamp(start, 0, main.Length);
        var length = Clamp(rule.Length, 0, main.Length - start);
        if (length == 0)
        {
            return main;
        }

        // KeepOnly inverts the range: the same example keeps just "efg".
        return rule.KeepOnly ? main.Substring(start, length) : main.Remove(start, length);
    }

    private static string ApplyRemoveByKeyword(string main, RemoveRule rule)
    {
        if (string.IsNullOrEmpty(rule.Keyword))
        {
            return main;
        }

        var comparison = rule.KeywordCaseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        switch (rule.Scope)
        {
            // Removes every non-overlapping occurrence: keyword "-" turns "a-b-c" into "abc".
            case RemoveKeywordScope.KeywordOnly:
                var builder = new StringBuilder(main.Length);
                var searchStart = 0;
                while (true)
                {
                    var found = main.IndexOf(rule.Keyword, searchStart, comparison);
                    if (found < 0)
                    {
                        builder.Append(main.AsSpan(searchStart));
                        break;
                    }

                    builder.Append(main.AsSpan(searchStart, found - searchStart));
                    searchStart = found + rule.Keyword.Length;
                }
                return builder.ToString();

            // Drops the text before the first match and keeps the keyword: "old_copy_v2" with
            // "copy" gives "copy_v2".
            case RemoveKeywordScope.BeforeKeyword:
            {
                var found = main.IndexOf(rule.Keyword, comparison);
                return found < 0 ? main : main.Substring(found);
            }

            // Drops the first match and everything after it: "old_copy_v2" with "copy" gives
            // "old_".
            case RemoveKeywordScope.AfterKeyword:
            {
                var found = main.IndexOf(rule.Keyword, comparison);
                return found < 0 ? main : main.Substring(0, found);
            }

            // Drops everything up to and including the first match: "old_copy_v2" with "copy"
            // gives "_v2".
            case RemoveKeywordScope.ThroughKeyword:
            {
                var found = main.IndexOf(rule.Keyword, comparison);
                return found < 0 ? main : main.Substring(found + rule.Keyword.Length);
            }

            default:
                return main;
        }
    }

    private static string ApplyMove(string main, MoveRule rule)
    {
        if (main.Length == 0 || rule.Length <= 0)
        {
            return main;
        }

        var start = Clamp(rule.StartIndex, 0, main.Length);
        var length = Clamp(rule.Length, 0, main.Length - start);
        if (length == 0)
        {
            return main;
        }

        // The destination is an index into the text after the block is cut out: "abcdef" with
        // start 1, length 2 and destination 3 gives "adef" and then "adebcf".
        var block = main.Substring(start, length);
        var remaining = main.Remove(start, length);
        var destination = Clamp(rule.DestinationIndex, 0, remaining.Length);
        return remaining.Insert(destination, block);
    }

    private static string ApplyCase(string text, CaseConversionKind conversion)
    {
        if (string.IsNullOrEmpty(text))
        {
            return text;
        }

        switch (conversion)
        {
            case CaseConversionKind.Upper:
                return text.ToUpperInvariant();
            case CaseConversionKind.Lower:
                return text.ToLowerInvariant();
            // Only whitespace starts a new word, so "hello-world foo" becomes "Hello-world Foo".
            case CaseConversionKind.Title:
            {
                var builder = new StringBuilder(text.Length);
                var capitalizeNext = true;
                foreach (var ch in text)
                {
                    if (char.IsWhiteSpace(ch))
                    {
                        builder.Append(ch);
                        capitalizeNext = true;
                        continue;
                    }

                    builder.Append(capitalizeNext ? char.ToUpperInvariant(ch) : char.ToLowerInvariant(ch));
                    capitalizeNext = false;
                }

                return builder.ToString();
            }
            case CaseConversionKind.Sentence:
                // Upper-cases the first character and lowers the rest: "hELLO World" becomes
                // "Hello world".
                return char.ToUpperInvariant(text[0]) + text.Substring(1).ToLowerInvariant();
            // Upper-case letters go lower and everything else is upper-cased, so "aBc1" becomes
            // "AbC1" and non-letters stay as they were.
            case CaseConversionKind.Toggle:
            {
                var chars = text.ToCharArray();
                for (var i = 0; i < chars.Length; i++)
                {
                    chars[i] = char.IsUpper(chars[i]) ? char.ToLowerInvariant(chars[i]) : char.ToUpperInvariant(chars[i]);
                }

                return new string(chars);
            }
            default:
                return text;
        }
    }

    /// <summary>
    /// Expects a leading dot, as SplitName and NormalizeExtension produce; the dot is kept and only
    /// the rest is converted.
    /// </summary>
    private static string ApplyCaseToExtension(string extension, CaseConversionKind conversion)
    {
        if (string.IsNullOrEmpty(extension))
        {
            return extension;
        }

        var withoutDot = extension[1..];
        return "." + ApplyCase(withoutDot, conversion);
    }

    private static string ApplyExtension(string extension, ExtensionRule rule)
    {
        // Removal wins over every other option of the rule, including Lowercase.
        if (rule.RemoveExtension)
        {
            return string.Empty;
        }

        var replacement = NormalizeExtension(rule.NewExtension);
        // Append adds the normalized extension after the current one, so ".tar" plus "gz" gives
        // ".tar.gz"; a blank NewExtension appends nothing.
        if (rule.Append)
        {
            extension = string.IsNullOrEmpty(extension) ? (replacement ?? string.Empty) : extension + (replacement ?? string.Empty);
        }
        else if (replacement is not null)
        {
            extension = replacement;
        }

        // Lowercase applies to the result of either mode.
        return rule.Lowercase ? extension.ToLowerInvariant() : extension;
    }

    /// <summary>
    /// Whitespace is trimmed and a missing dot is added, so " png " becomes ".png"; blank input
    /// yields null, meaning no extension was given.
    /// </summary>
    private static string? NormalizeExtension(string? extension)
    {
        if (string.IsNullOrWhiteSpace(extension))
        {
            return null;
        }

        var trimmed = extension.Trim();
        return trimmed.StartsWith('.') ? trimmed : "." + trimmed;
    }

    // -------------------------------------------------------------------------------------------
    // Collision resolution (in-plan duplicates + disk-existing collisions).
    // -------------------------------------------------------------------------------------------

    private (string Name, bool HadConflict) ResolveConflict(
        string directory,
        string candidateName,
        string originalFullPath,
        Dictionary<string, HashSet<string>> usedNames,
        HashSet<string> vacating)
    {
        // One set per directory, created on first use and shared across all items that land in
        // that directory.
        if (!usedNames.TryGetValue(directory, out var used))
        {
            used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            usedNames[directory] = used;
        }

        bool IsOccupied(string name)
        {
            var full = Path.Combine(directory, name);
            // A name already given to an earlier item in this plan stays taken, even if some file
            // currently holding it is being vacated.
            if (used.Contains(name))
            {
                return true;
            }

            // A name its owner is itself renaming away is free — batch renames are allowed to
            // swap/rotate file names, so "already taken" here means "taken by something staying put".
            if (vacating.Contains(full) && !string.Equals(full, originalFullPath, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // The item's own current path never counts as a collision, so keeping a name, or
            // changing only its case, is not a conflict.
            return _fileSystem is not null && _fileSystem.Exists(full) && !string.Equals(full, originalFullPath, StringComparison.OrdinalIgnoreCase);
        }

        if (!IsOccupied(candidateName))
        {
            used.Add(candidateName);
            return (candidateName, false);
        }

        // The counter goes before the extension: if "report.txt" is taken, "report (1).txt" is
        // tried, then "report (2).txt", and so on until a free name is found.
        SplitName(candidateName, out var main, out var extension);
        var counter = 1;
        while (true)
        {
            var collided = $"{main} ({counter}){extension}";
            if (!IsOccupied(collided))
            {
                used.Add(collided);
                return (collided, true);
            }

            counter++;
        }
    }

    private static void SplitName(string name, out string main, out string extension)
    {
        // A dot at position 0 or no dot means no extension, so ".gitignore" stays whole;
        // "archive.tar.gz" splits into "archive.tar" and ".gz", and "file." into "file" and ".".
        var dot = name.LastIndexOf('.');
        if (dot <= 0)
        {
            main = name;
            extension = string.Empty;
            return;
        }

        main = name.Substring(0, dot);
        extension = name.Substring(dot);
    }

    private static string CombineName(string main, string extension)
    {
        return string.IsNullOrEmpty(extension) ? main : main + extension;
    }

    private static int Clamp(int value, int minimum, int maximum) => Math.Min(Math.Max(value, minimum), maximum);

    /// <summary>
    /// One counter state per numbering rule: the last value handed out and the group key it
    /// belonged to.
    /// </summary>
    private sealed record NumberingSequence(long Value, string GroupKey);

    /// <summary>
    /// Per-item values shared by every rule in the chain for one item; the stamps are the same for
    /// all items in a plan.
    /// </summary>
    private readonly struct RuleContext
    {
        public required FileSystemItem Item { get; init; }
        public int Index { get; init; }
        public string SequenceLabel { get; init; }
        public string Extension { get; init; }
        public string DateStamp { get; init; }
        public string TimeStamp { get; init; }

        public string ParentName
        {
            get
            {
                var directory = Item.DirectoryPath;
                if (string.IsNullOrEmpty(directory))
                {
                    return string.Empty;
                }

                // Trailing separators are trimmed first so a directory path ending in a separator
                // still yields its last folder name instead of an empty string; only DirectoryPath
                // is used, so a null or empty one gives an empty string.
                return Path.GetFileName(directory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            }
        }
    }
}
