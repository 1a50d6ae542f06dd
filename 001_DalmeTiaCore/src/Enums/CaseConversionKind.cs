/*
 * Conversions a ChangeCaseRule can choose; that record defaults to Lower, not Upper.
 */
namespace DalmeTia.Core.Enums;

public enum CaseConversionKind
{
    Upper,
    Lower,
    Title,
    Sentence,
    Toggle
}
