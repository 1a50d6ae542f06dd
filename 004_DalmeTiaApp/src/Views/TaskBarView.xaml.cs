/*
 * Handles the task bar buttons that open the settings, search and batch windows. A click while
 * that button's window is still visible activates it instead of resolving another from
 * App.Services. Each new window gets a Closed handler that detaches its DataContext, clears the
 * matching field only if it still points to that window, and calls
 * TransientWindowMemoryReclaimer.Request. Settings is owned by the host window, while search and
 * batch are centered on it and kept inside the work area. Batch is first loaded with the active
 * browser tab's selection, or all its items when nothing is selected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using Wpf.Ui.Appearance;
using DalmeTia.App.ViewModels;

namespace DalmeTia.App.Views
{
    public partial class TaskBarView : UserControl
    {
        /// <summary>
        /// Each field holds the last window its button opened, or null once that window has closed;
        /// a non-null but hidden window is replaced on the next click.
        /// </summary>
        private SettingsWindow? _openSettings;
        private SearchWindow? _openSearch;
        private BatchWindow? _openBatch;

        public TaskBarView()
        {
            InitializeComponent();
        }

        private async void TaskBarView_Loaded(object sender, RoutedEventArgs e)
        {
            // Nothing is initialized when the DataContext isn't a TaskBarViewModel.
            if (DataContext is TaskBarViewModel vm)
            {
                await vm.InitializeAsync();
            }
        }

        private void SettingsButton_Click(object sender, RoutedEventArgs e)
        {
            if (_openSettings is not null && _openSettings.IsVisible)
            {
                _openSettings.Activate();
                return;
            }

            var settings = App.Services.GetRequiredService<SettingsWindow>();
            _openSettings = settings;
            // As an owned window, settings stays above the host window and closes and minimizes
            // with it.
            settings.Owner = Window.GetWindow(this);
            ReleaseWindowOnClosed(settings, () =>
            {
                // ReferenceEquals stops a late Closed event from an older window from clearing a
                // field that already holds a newer window.
                if (ReferenceEquals(_openSettings, settings))
                {
                    _openSettings = null;
                }
            });
            settings.Show();
        }

        private void SearchButton_Click(object sender, RoutedEventArgs e)
        {
            if (_openSearch is not null && _openSearch.IsVisible)
            {
                _openSearch.Activate();
                return;
            }

            _openSearch = App.Services.GetRequiredService<SearchWindow>();
            var search = _openSearch;
            PlaceIndependentWindow(search, Window.GetWindow(this));
            ReleaseWindowOnClosed(search, () =>
            {
                if (ReferenceEquals(_openSearch, search))
                {
                    _openSearch = null;
                }
            });
            search.Show();
        }

        private static void PlaceIndependentWindow(Window window, Window? reference)
        {
            // With no loaded host window to measure, the window is centered on the screen instead.
            if (reference is null || !reference.IsLoaded)
            {
                window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                return;
            }

            window.WindowStartupLocation = WindowStartupLocation.Manual;
            // Example: host Left 100, Width 1200 and window Width 800 give left = 100 + 400 / 2 =
            // 300.
            var left = reference.Left + (reference.Width - window.Width) / 2;
            var top = reference.Top + (reference.Height - window.Height) / 2;
            var work = SystemParameters.WorkArea;
            // Math.Max keeps the upper bound at or above the lower one when the window is wider
            // than the work area, where Math.Clamp would throw; the window then sits at the work
            // area's left edge.
            left = Math.Clamp(left, work.Left, Math.Max(work.Left, work.Right - window.Width));
            top = Math.Clamp(top, work.Top, Math.Max(work.Top, work.Bottom - window.Height));
            window.Left = left;
            window.Top = top;
        }

        private void BatchButton_Click(object sender, RoutedEventArgs e)
        {
            if (_openBatch is not null && _openBatch.IsVisible)
            {
                _openBatch.Activate();
                return;
            }

            _openBatch = App.Services.GetRequiredService<BatchWindow>();
            var batch = _openBatch;
            batch.LoadTargets(ExtractTargets());
            PlaceIndependentWindow(batch, Window.GetWindow(this));
            ReleaseWindowOnClosed(batch, () =>
            {
                if (ReferenceEquals(_openBatch, batch))
                {
                    _openBatch = null;
                }
            });
            batch.Show();
        }

        private static void ReleaseWindowOnClosed(Window window, Action clearReference)
        {
            window.Closed += (_, _) =>
            {
                // Clearing DataContext drops the closed window's bindings to its view model.
                window.DataContext = null;
                clearReference();
                Services.TransientWindowMemoryReclaimer.Request();
            };
        }

        private IEnumerable<DalmeTia.Core.Models.FileSystemItem> ExtractTargets()
        {
            try
            {
                // 找主窗口里的浏览器 VM
                if (Window.GetWindow(this)?.DataContext is WorkspaceViewModel workspace)
                {
                    // The active pane is used only in dual-pane mode, otherwise the left pane.
                    var pane = workspace.IsDualPane ? workspace.ActivePane : workspace.LeftPane;
                    if (pane?.ActiveTab is not BrowserViewModel browser) return Enumerable.Empty<DalmeTia.Core.Models.FileSystemItem>();

                    // ToList hands the batch window a copied list rather than the live collection.
                    return browser.SelectedItems.Count > 0
                        ? browser.SelectedItems.ToList()
                        : browser.Items.ToList();
                }
            }
            catch (Exception)
            {
            }
            // Reached when the host DataContext isn't a WorkspaceViewModel or an exception was
            // swallowed, so the batch window gets no targets.
            return Enumerable.Empty<DalmeTia.Core.Models.FileSystemItem>();
        }
    }
}
