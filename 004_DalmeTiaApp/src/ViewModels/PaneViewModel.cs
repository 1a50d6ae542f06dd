using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DalmeTia.App.Services;
using DalmeTia.Infrastructure.Services;
namespace DalmeTia.App.ViewModels;
/// <summary>
/// A single pane in the split panel: a tab strip plus the active tab's BrowserViewModel.
/// Supports N tabs per pane with lazy Browser materialization. Inactive tabs hold only
/// their path until they're first activated, at which point a Browser is created.
/// </summary>
public partial class PaneViewModel : ObservableObject
{
    /// <summary>
    /// Called once per materialized tab; the pane disposes each Browser it creates when that tab
    /// closes.
    /// </summary>
    private readonly Func<BrowserViewModel> _browserFactory;

    /// <summary>The tab whose Browser is currently displayed.</summary>
    [ObservableProperty]
    private PaneTabViewModel? _activeTabItem;

    /// <summary>The active tab's BrowserViewModel.</summary>
    public BrowserViewModel? ActiveTab => ActiveTabItem?.Browser;

    public bool IsInitialized { get; private set; }

    public ObservableCollection<PaneTabViewModel> Tabs { get; } = new();

    /// <summary>Every Browser that has been materialized for a tab in this pane.</summary>
    public ObservableCollection<BrowserViewModel> LoadedTabs { get; } = new();

    public PaneViewModel(Func<BrowserViewModel> browserFactory)
    {
        _browserFactory = browserFactory;
    }

    /// <summary>Seeds the pane with one tab that has no saved path. Used on first launch
    /// and when no session has been saved for a pane.</summary>
    public async Task InitializeAsync()
    {
        if (IsInitialized) return;

        var tab = new PaneTabViewModel(null);
        Tabs.Add(tab);
        // Set before the await so a repeated call during activation returns early instead of
        // adding a second tab.
        IsInitialized = true;
        await ActivateTabAsync(tab);
    }

    /// <summary>Restores the pane's last-saved tab set without materializing any Browsers —
    /// each tab is a placeholder until the user activates it; only the active tab is
    /// materialized here. Falls back to <see cref="InitializeAsync"/> when there's no
    /// usable saved session.</summary>
    public async Task RestoreAsync(PaneSession? session)
    {
        if (IsInitialized) return;

        if (session is null || session.TabPaths.Count == 0)
        {
            await InitializeAsync();
            return;
        }

        foreach (string path in session.TabPaths)
        {
            Tabs.Add(new PaneTabViewModel(path));
        }

        IsInitialized = true;
        // A stale index is clamped: 5 with three tabs becomes 2. Count is at least 1 here, so the
        // range is valid.
        int activeIndex = Math.Clamp(session.ActiveTabIndex, 0, Tabs.Count - 1);
        await ActivateTabAsync(Tabs[activeIndex]);
    }

    private async Task ActivateTabAsync(PaneTabViewModel tab)
    {
        if (!Tabs.Contains(tab)) return;

        // Set before materializing. The change handler marks the tab active, and MaterializeAsync
        // copies that flag to the new Browser.
        ActiveTabItem = tab;
        await MaterializeAsync(tab);
    }

    /// <summary>Materializes a Browser for the given placeholder tab if one isn't already
    /// attached. Reuses an existing Browser when the user re-activates a tab.</summary>
    private async Task MaterializeAsync(PaneTabViewModel tab)
    {
        var existing = tab.Browser;
        if (existing is not null)
        {
            // Tab already has a Browser attached — just make sure it's in LoadedTabs and
            // is told the right IsActive value.
            if (!LoadedTabs.Contains(existing))
            {
                LoadedTabs.Add(existing);
                existing.IsActive = tab.IsActive;
            }
            return;
        }

        // Attach and register before the awaited initialization, so re-activating the tab
        // meanwhile reuses this Browser rather than creating another.
        var browser = _browserFactory();
        tab.AttachBrowser(browser);
        LoadedTabs.Add(browser);

        browser.IsActive = tab.IsActive;
        // Honor the tab's path so the user's last-visited folder reopens; tabs without a
        // path use the Browser's default initialization.
        string? targetPath = tab.CurrentPath;
        if (String.IsNullOrWhiteSpace(targetPath))
        {
            await browser.InitializeAsync();
        }
        else
        {
            // If the saved path no longer exists (e.g. user deleted the folder outside
            // our app), fall back to the user profile folder so we don't dead-end.
            string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            // Directory.Exists is also false for paths that can't be accessed, and those likewise
            // open the profile folder.
            string resolved = System.IO.Directory.Exists(targetPath) ? targetPath : home;
            await browser.InitializeAtAsync(resolved);
        }

        // The active tab's Browser now exists.
        OnPropertyChanged(nameof(ActiveTab));
    }

    public PaneSession CaptureSession()
    {
        // A tab whose CurrentPath is blank saves SavedPath, which can be empty; an empty entry
        // restores to the Browser's default folder.
        List<string> paths = Tabs
            .Select(tab => String.IsNullOrEmpty(tab.CurrentPath) ? tab.SavedPath : tab.CurrentPath)
            .ToList();
        int activeIndex = ActiveTabItem is null ? 0 : Tabs.IndexOf(ActiveTabItem);
        return new PaneSession
        {
            TabPaths = paths,
            ActiveTabIndex = Math.Max(0, activeIndex),
        };
    }

    /// <summary>Opens a new tab next to the active one, looking at the active tab's folder
    /// (or the user profile folder when there is none).</summary>
    [RelayCommand]
    private async Task NewTab()
    {
        var tab = new PaneTabViewModel(ActiveTab?.CurrentPath ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
        // Insert right after the active tab, or append when none is active.
        int index = ActiveTabItem is null ? Tabs.Count : Tabs.IndexOf(ActiveTabItem) + 1;
        Tabs.Insert(index, tab);
        await ActivateTabAsync(tab);
    }

    [RelayCommand]
    private async Task SelectTab(PaneTabViewModel? tab)
    {
        if (tab is not null && Tabs.Contains(tab))
        {
            await ActivateTabAsync(tab);
        }
    }

    [RelayCommand]
    private Task NextTab() => CycleTabAsync(1);

    [RelayCommand]
    private Task PreviousTab() => CycleTabAsync(-1);

    private async Task CycleTabAsync(int delta)
    {
        if (Tabs.Count <= 1 || ActiveTabItem is null) return;

        int current = Tabs.IndexOf(ActiveTabItem);
        if (current < 0) return;

        // Adding Count keeps the value non-negative before %: going back from 0 of three gives (0
        // - 1 + 3) % 3 = 2.
        int next = (current + delta + Tabs.Count) % Tabs.Count;
        await ActivateTabAsync(Tabs[next]);
    }

    /// <summary>Opens the given folder in a new tab placed right after the active one.</summary>
    public async Task OpenInNewTabAsync(string path)
    {
        var tab = new PaneTabViewModel(path);
        int index = ActiveTabItem is null ? Tabs.Count : Tabs.IndexOf(ActiveTabItem) + 1;
        Tabs.Insert(index, tab);
        await ActivateTabAsync(tab);
    }

    /// <summary>Moves a tab to the slot the user dropped it at during a drag.</summary>
    public void MoveTab(PaneTabViewModel tab, int insertionIndex)
    {
        int current = Tabs.IndexOf(tab);
        if (current < 0) return;

        // Slots run from 0 to Count, including the gap after the last tab.
        int slot = Math.Clamp(insertionIndex, 0, Tabs.Count);
        int target = TabReorderMath.ToTargetIndex(current, slot, Tabs.Count);
        if (target != current)
        {
            Tabs.Move(current, target);
        }
    }

    /// <summary>Closes a tab and disposes its Browser. The last tab of a pane can't be
    /// closed.</summary>
    [RelayCommand]
    private async Task CloseTab(PaneTabViewModel? tab)
    {
        if (tab is null || Tabs.Count <= 1) return;

        int index = Tabs.IndexOf(tab);
        if (index < 0) return;

        bool wasActive = ActiveTabItem == tab;
        Tabs.Remove(tab);

        // The Browser is removed from LoadedTabs and detached before disposal, so the active-flag
        // loop skips it and its handler is unhooked.
        var browser = tab.Browser;
        if (browser is not null)
        {
            LoadedTabs.Remove(browser);
            tab.DetachBrowser();
            browser.Dispose();
        }

        if (wasActive)
        {
            ActiveTabItem = null;
            // This picks the neighbour that slid into the closed slot, or the new last tab.
            // Closing index 2 of three leaves Min(2, 1) = 1.
            int nextIndex = Math.Min(index, Tabs.Count - 1);
            await ActivateTabAsync(Tabs[nextIndex]);
        }
    }

    /// <summary>
    /// Keeps at most one tab and one Browser active. A null value, or a tab without a Browser yet,
    /// leaves every loaded Browser inactive.
    /// </summary>
    partial void OnActiveTabItemChanged(PaneTabViewModel? value)
    {
        foreach (var tab in Tabs)
        {
            tab.IsActive = tab == value;
        }

        foreach (var browser in LoadedTabs)
        {
            browser.IsActive = browser == value?.Browser;
        }

        OnPropertyChanged(nameof(ActiveTab));
    }
}
