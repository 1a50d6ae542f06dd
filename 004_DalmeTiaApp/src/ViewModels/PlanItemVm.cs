using CommunityToolkit.Mvvm.ComponentModel;
using DalmeTia.Core.Enums;
using DalmeTia.Core.Models;
using DalmeTia.Core.Models.Batch;
namespace DalmeTia.App.ViewModels;
/// <summary>
/// A row in the rename / conflict preview list. Carries both the original name and the
/// new name plus a conflict flag. After execution, the per-row State and Message get
/// overwritten from the item's result via <see cref="ApplyResult"/>.
/// </summary>
public partial class PlanItemVm : ObservableObject
{
    /// <summary>
    /// Values are read from the plan item once. Afterwards only ApplyResult updates the row.
    /// </summary>
    public PlanItemVm(RenamePlanItem item)
    {
        Source = item.Item;
        OriginalName = item.OriginalName;
        OriginalFullPath = item.OriginalFullPath;
        NewName = item.NewName;
        NewFullPath = item.NewFullPath;
        HadConflict = item.HadConflict;
        State = item.State;
        Message = item.Message;
    }

    public FileSystemItem Source { get; }

    [ObservableProperty]
    private string _originalName = String.Empty;

    [ObservableProperty]
    private string _originalFullPath = String.Empty;

    [ObservableProperty]
    private string _newName = String.Empty;

    [ObservableProperty]
    private string _newFullPath = String.Empty;

    [ObservableProperty]
    private bool _hadConflict;

    [ObservableProperty]
    private BatchItemState _state;

    [ObservableProperty]
    private string? _message;

    /// <summary>
    /// The comparison is ordinal, so a case-only rename such as "a.txt" to "A.txt" counts as a
    /// change.
    /// </summary>
    public bool IsChanged => !String.Equals(OriginalName, NewName, StringComparison.Ordinal);

    /// <summary>
    /// Only State and Message change; the names and conflict flag keep their plan values.
    /// </summary>
    public void ApplyResult(BatchItemResult result)
    {
        State = result.State;
        Message = result.Message;
    }
}
