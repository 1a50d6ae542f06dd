/*
 * Event data that carries a read-only list of path strings through one get-only property.
 */
using System.Collections.Generic;

namespace DalmeTia.App.ViewModels;

public sealed class WatcherRefreshCompletedEventArgs : EventArgs
{
    public WatcherRefreshCompletedEventArgs(IReadOnlyList<string> selectedPaths)
    {
        // Stores the caller's list reference as is, so later changes to that list show through.
        SelectedPaths = selectedPaths;
    }

    public IReadOnlyList<string> SelectedPaths { get; }
}
