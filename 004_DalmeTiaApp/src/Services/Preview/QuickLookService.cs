/*
 * Shows previews in one reusable window. ShowAsync builds the element through the preview service
 * and presents it, Hide cancels and closes, and EnsureWindow creates a window when none exists.
 * _pending holds the token source of the newest request; each request cancels and replaces it, and
 * only the request still stored there presents its result or clears the field. _window is reset
 * only by the Closed handler, so IsOpen stays true until the window really closes.
 */
using System.Windows;
using DalmeTia.App.Views;
using Serilog;

namespace DalmeTia.App.Services.Preview;

/// <summary>
/// 空格预览：按需创建由主窗口拥有的 <see cref="QuickLookWindow"/>（关闭过的窗口不能再显示，
/// 于是下次新建），转发它的左右切换请求。新的预览请求会取消仍在生成的上一个，迟到的结果随即释放。
/// 从不向 async void 的调用方抛出异常。
/// </summary>
public sealed class QuickLookService : IQuickLookService
{
    private readonly IPreviewService _previews;
    private QuickLookWindow? _window;
    private CancellationTokenSource? _pending;

    public QuickLookService(IPreviewService previews)
    {
        _previews = previews;
    }

    public event Action<int>? StepRequested;

    public bool IsOpen => _window is not null;

    public async Task ShowAsync(string path)
    {
        _pending?.Cancel();
        var pending = new CancellationTokenSource();
        _pending = pending;
        try
        {
            var preview = await _previews.BuildPreviewAsync(path, pending.Token);
            if (!ReferenceEquals(_pending, pending))
            {
                // A newer request took over while this one was built.
                (preview as IDisposable)?.Dispose();
                return;
            }

            var window = EnsureWindow();
            // Trimming the separator lets a folder show its own name, so "D:\Photos\" gives
            // "Photos"; "C:\" gives an empty name, so the full path is shown instead.
            var title = Path.GetFileName(Path.TrimEndingDirectorySeparator(path));
            window.Present(string.IsNullOrEmpty(title) ? path : title, preview);
            if (!window.IsVisible)
            {
                window.Show();
            }

            window.Activate();
            window.Focus();
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            Log.Error(ex, "[预览] 打开预览失败：{Path}", path);
        }
        finally
        {
            // A newer request may already own _pending, so only the request that set the field
            // clears it; its own source is always disposed.
            if (ReferenceEquals(_pending, pending))
            {
                _pending = null;
            }

            pending.Dispose();
        }
    }

    public void Hide()
    {
        _pending?.Cancel();
        _pending = null;
        try
        {
            _window?.ClearPreview();
            _window?.Close();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[预览] 关闭预览窗口失败");
        }
    }

    private QuickLookWindow EnsureWindow()
    {
        if (_window is not null)
        {
            return _window;
        }

        var window = new QuickLookWindow();
        var owner = Application.Current?.MainWindow;
        // WPF makes the first window created the MainWindow when none is set, and a window cannot
        // own itself or be owned by a window never shown, hence both checks.
        if (owner is not null && !ReferenceEquals(owner, window) && owner.IsVisible)
        {
            window.Owner = owner;
        }

        // Forwarding through the service's own event keeps subscribers attached when a closed
        // window is replaced by a new one.
        window.StepRequested += step => StepRequested?.Invoke(step);
        window.Closed += (_, _) =>
        {
            window.ClearPreview();
            if (ReferenceEquals(_window, window))
            {
                _window = null;
            }
        };
        _window = window;
        return window;
    }
}
