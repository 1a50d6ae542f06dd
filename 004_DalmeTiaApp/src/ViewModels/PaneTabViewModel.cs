using System;
using System.ComponentModel;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
namespace DalmeTia.App.ViewModels;
/// <summary>
/// One tab inside a pane. The tab owns a slot that may or may not hold a BrowserViewModel
/// at any given moment. The Browser is attached when the tab is first activated (lazy
/// materialization) and detached when the tab is closed via PaneViewModel.CloseTabCommand.
/// </summary>
public partial class PaneTabViewModel : ObservableObject
{
    private BrowserViewModel? _browser;

    /// <summary>The path the tab was created with. <see cref="CurrentPath"/> falls back to
    /// this value once the Browser has been detached.</summary>
    public string SavedPath { get; }

    [ObservableProperty]
    private string? _currentPath;

    [ObservableProperty]
    private bool _isActive;

    public PaneTabViewModel(string? path)
    {
        // A null path is stored as an empty SavedPath while CurrentPath stays null; both produce
        // the "…" title.
        SavedPath = path ?? string.Empty;
        CurrentPath = path;
    }

    /// <summary>The materialized Browser, or null if the tab hasn't been activated yet.</summary>
    public BrowserViewModel? Browser
    {
        get => _browser;
        private set
        {
            // Assigning the same Browser again would otherwise subscribe the handler a second
            // time.
            if (_browser == value) return;

            if (_browser is not null)
            {
                // Unhook the previous Browser so its navigation no longer rewrites this tab's
                // path.
                _browser.PropertyChanged -= OnBrowserPropertyChanged;
            }

            _browser = value;

            if (_browser is not null)
            {
                // Track Browser-driven CurrentPath changes so the tab header stays in sync
                // as the user navigates.
                _browser.PropertyChanged += OnBrowserPropertyChanged;

                // The Browser may already be looking at a different folder than the tab's
                // saved path.
                if (!String.IsNullOrEmpty(_browser.CurrentPath))
                {
                    CurrentPath = _browser.CurrentPath;
                }
            }

            // Browser has no generated notification, so it and the derived IsLoaded and TabTitle
            // are raised here.
            OnPropertyChanged(nameof(Browser));
            OnPropertyChanged(nameof(IsLoaded));
            OnPropertyChanged(nameof(TabTitle));
        }
    }

    /// <summary>True once a Browser has been materialized for this tab.</summary>
    public bool IsLoaded => _browser is not null;

    /// <summary>Title shown on the tab header — the last segment of
    /// <see cref="CurrentPath"/>.</summary>
    public string TabTitle => GetTitle(CurrentPath);

    partial void OnCurrentPathChanged(string? value) => OnPropertyChanged(nameof(TabTitle));

    /// <summary>Attaches a freshly-created Browser to this tab.</summary>
    public void AttachBrowser(BrowserViewModel browser)
    {
        if (browser is null) throw new ArgumentNullException(nameof(browser));
        Browser = browser;
    }

    /// <summary>Detaches the materialized Browser, returning the tab to its un-loaded
    /// state. Caller is responsible for disposing the Browser when closing a tab.</summary>
    public void DetachBrowser()
    {
        // Clearing Browser first unhooks the handler, so the reset below is final. A tab created
        // with a null path ends with an empty CurrentPath, not null.
        Browser = null;

        // Once the Browser is gone, fall back to the path the tab was created with.
        CurrentPath = SavedPath;
    }

    private void OnBrowserPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(BrowserViewModel.CurrentPath) && _browser is not null)
        {
            CurrentPath = _browser.CurrentPath;
        }
    }

    /// <summary>Title-from-path: use the last path segment, falling back to the path
    /// itself, or a placeholder when there is no path.</summary>
    private static string GetTitle(string? path)
    {
        if (String.IsNullOrEmpty(path))
        {
            return "…";
        }

        // Trim a trailing backslash so "C:\foo\" maps to "foo", not "".
        string normalized = path.TrimEnd('\\');
        // A path made only of backslashes, such as "\\", trims to nothing, so the original path is
        // shown.
        if (normalized.Length == 0)
        {
            return path;
        }

        // "C:\" trims to "C:", whose file name is empty, so the title falls back to "C:".
        string name = Path.GetFileName(normalized);
        return String.IsNullOrEmpty(name) ? normalized : name;
    }
}
