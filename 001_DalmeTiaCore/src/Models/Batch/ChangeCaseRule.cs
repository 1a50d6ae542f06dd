/*
 * Rename rule choosing one case conversion; defaults to Lower, extension not included.
 */
using DalmeTia.Core.Enums;

namespace DalmeTia.Core.Models.Batch;

public sealed record ChangeCaseRule(
    CaseConversionKind Conversion = CaseConversionKind.Lower,
    bool ApplyToExtension = false) : RenameRule;
