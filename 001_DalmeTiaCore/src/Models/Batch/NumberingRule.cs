/*
 * Sequence-number rename rule; by default it starts at 1, steps by 1, zero-pads decimals to two
 * digits and sits as a suffix.
 */
using DalmeTia.Core.Enums;

namespace DalmeTia.Core.Models.Batch;

public sealed record NumberingRule(
    long Start = 1,
    long Step = 1,
    int Digits = 2,
    RuleInsertPosition Position = RuleInsertPosition.Suffix,
    int Index = 0,
    string Separator = " ",
    NumberingResetKind Reset = NumberingResetKind.None,
    NumberingStyle Style = NumberingStyle.Decimal) : RenameRule;
