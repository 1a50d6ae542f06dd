/*
 * Builds a WPF scroll view that shows every page of a PDF stacked vertically, with the bitmaps
 * rendered by a PdfHostClient in a separate process. BuildAsync starts the host, adds one
 * placeholder Grid per page, and hooks layout and scroll events. LayoutPages gives each
 * placeholder a height from the viewport width and the page aspect ratio. When the view moves,
 * pages that overlap the viewport plus a 400-pixel buffer are rendered one at a time by
 * RenderLoopAsync while it holds _renderLock, and bitmaps of off-screen pages are dropped to stay
 * within a live-page budget. Unloading the root cancels the work and, after briefly waiting for
 * the render lock, clears the tree and disposes the host client.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Serilog;

namespace DalmeTia.App.Services.Preview.PdfHost;

/// <summary>预览 PDF 宿主会话：独立进程渲染、内容区直接呈现位图、懒渲染窗口与关闭统一回收。</summary>
internal sealed class PdfHostPreviewSession
{
    /// <summary>
    /// Vertical gap, in device-independent units, between pages. It must match both the host Grid
    /// bottom margin and the step added in LayoutPages, or the computed page tops drift away from
    /// the real ones.
    /// </summary>
    private const double PageGap = 12;
    /// <summary>
    /// Extra distance above and below the viewport within which a page counts as near. Near pages
    /// are rendered ahead of scrolling and are never trimmed.
    /// </summary>
    private const double BufferPixels = 400;
    private const int MaxLivePages = 6;
    /// <summary>
    /// Together these cap the number of live bitmaps at the smaller of 6 and 128 MiB divided by the
    /// largest decoded page size.
    /// </summary>
    private const long MaxLiveBytes = 128L * 1024 * 1024;

    private readonly Grid _root;
    private readonly ScrollViewer _scroll;
    private readonly StackPanel _stack;
    private readonly TextBlock _loading;
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Holds a single permit, which RenderLoopAsync keeps for its whole run. This keeps requests to
    /// the host strictly one at a time, which PdfHostClient needs because it matches replies to
    /// requests only by order.
    /// </summary>
    private readonly SemaphoreSlim _renderLock = new(1, 1);

    private PdfHostClient? _hostClient;

    /// <summary>
    /// These parallel arrays are all sized to the page count in BuildAsync and indexed by page.
    /// _pageTops and _pageBottoms hold each page's vertical extent in scroll-content coordinates
    /// and are filled in by LayoutPages.
    /// </summary>
    private double[] _aspects = Array.Empty<double>();
    private double[] _pageTops = Array.Empty<double>();
    private double[] _pageBottoms = Array.Empty<double>();
    /// <summary>
    /// _images[i] becomes null once page i is trimmed, and _rendered[i] is true only while a bitmap
    /// is attached to page i.
    /// </summary>
    private Image?[] _images = Array.Empty<Image?>();
    private bool[] _rendered = Array.Empty<bool>();
    /// <summary>
    /// For each page, the largest decoded size seen so far, computed as width × height × 4 bytes.
    /// </summary>
    private long[] _pagePixelBytes = Array.Empty<long>();
    private int _pageCount;
    /// <summary>
    /// Set once when release begins. The dispatcher callback in RenderPageAsync also checks it, so
    /// bitmaps that arrive late are dropped.
    /// </summary>
    private int _releaseStarted;

    public PdfHostPreviewSession()
    {
        // Horizontal scrolling is disabled so the viewport width is the page width, and page
        // heights can be derived from it. The viewer stays collapsed until the pages are built.
        _scroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Visibility = Visibility.Collapsed
        };
        _stack = new StackPanel();
        _loading = new TextBlock
        {
            Text = "正在加载 PDF…",
            FontSize = 14,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        };
        // DisposeRoot is handed to the root element and is also run from the Unloaded handler;
        // ReleaseAfterUnloadAsync makes a second call harmless.
        _root = new PreviewRoot(DisposeRoot);
    }

    /// <summary>
    /// Uniform stretch scales the fixed-width bitmap to fit the host Grid, whose height LayoutPages
    /// sets to width × aspect, so the image fills the page slot at any viewport width.
    /// </summary>
    private static Image CreatePageImage() =>
        new()
        {
            Stretch = System.Windows.Media.Stretch.Uniform,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch
        };

    public async Task<FrameworkElement> BuildAsync(string path, CancellationToken cancellationToken)
    {
        // A resource reference keeps the text brush in step with later theme resource changes.
        _loading.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
        _scroll.Content = _stack;
        _root.Children.Add(_scroll);
        _root.Children.Add(_loading);

        PdfHostClient? client = null;
        try
        {
            // 独立进程引擎打开文档并取得页面信息。
            client = await PdfHostClient.StartAsync(path, cancellationToken).ConfigureAwait(true);
            _hostClient = client;
            _pageCount = client.Info.PageCount;
            _aspects = client.Info.Aspects;
            _pageTops = new double[_pageCount];
            _pageBottoms = new double[_pageCount];
            _images = new Image?[_pageCount];
            _rendered = new bool[_pageCount];
            _pagePixelBytes = new long[_pageCount];

            // Every page gets its host Grid up front, so the scroll extent covers the whole
            // document before any bitmap arrives.
            for (var i = 0; i < _pageCount; i++)
            {
                var image = CreatePageImage();
                // The bottom margin is the gap that LayoutPages adds below each page.
                var host = new Grid { Margin = new Thickness(0, 0, 0, PageGap) };
                host.Children.Add(image);
                _stack.Children.Add(host);
                _images[i] = image;
            }

            _loading.Visibility = Visibility.Collapsed;
            _scroll.Visibility = Visibility.Visible;

            // 必须等到视区已有真实布局尺寸后再重排：在 ScrollViewer 仍未 Loaded、ViewportWidth 非正时
            // LayoutPages 会直接返回。
            // 视区尺寸每次变化重排：标签页切换会改动布局，
            // 只在 Loaded 排版易使页面位图停留在错位或过宽区域。
            _scroll.Loaded += (_, _) => LayoutPages();
            _scroll.SizeChanged += (_, _) => LayoutPages();
            // Trimming runs before rendering, so bitmaps that were scrolled away are freed before
            // new ones are added.
            _scroll.ScrollChanged += (_, _) =>
            {
                TrimRenderedPages();
                EnsureRendered();
            };
            _root.Unloaded += (_, _) =>
            {
                Log.Debug("[预览] PDF 宿主预览根元素 Unloaded，开始取消与清理");
                DisposeRoot();
            };
            // If the viewer has no layout size yet, this returns at once and the Loaded handler
            // repeats it later.
            LayoutPages();
            EnsureRendered();
            return _root;
        }
        catch
        {
            // Disposing the client on failure stops the host process from outliving a preview that
            // was never built.
            client?.Dispose();
            _hostClient = null;
            throw;
        }
    }

    /// <summary>预览根元素从可视树卸载：取消与停止宿主进程。</summary>
    private void DisposeRoot()
    {
        try
        {
            // Cancelling stops the render loop and any RENDER call in flight.
            // ObjectDisposedException is ignored because an earlier release may already have
            // disposed the source.
            _cts.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }

        // 渲染循环可能恰在卸载瞬间取得渲染锁；等待其释放后再释放会话资源。
        _ = ReleaseAfterUnloadAsync();
    }

    private async Task ReleaseAfterUnloadAsync()
    {
        // Runs at most once, although DisposeRoot can be reached both from the root callback and
        // from Unloaded.
        if (Interlocked.Exchange(ref _releaseStarted, 1) != 0)
            return;
        bool entered = false;
        try
        {
            // Waits up to 2 s for the render loop to finish its current page. If the lock is not
            // obtained, cleanup still goes ahead.
            entered = await _renderLock.WaitAsync(TimeSpan.FromSeconds(2)).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "[预览] PDF 宿主预览卸载清理等待渲染锁失败");
        }

        try
        {
            foreach (var image in _images)
            {
                // Detaching the sources releases the frozen bitmaps from the visual tree.
                if (image is not null)
                    image.Source = null;
            }

            _stack.Children.Clear();
            _scroll.Content = null;
            _root.Children.Clear();
            _images = Array.Empty<Image?>();
            _rendered = Array.Empty<bool>();
            _pagePixelBytes = Array.Empty<long>();
            _aspects = Array.Empty<double>();
            _pageTops = Array.Empty<double>();
            _pageBottoms = Array.Empty<double>();
            _pageCount = 0;
            if (!entered)
                Log.Debug("[预览] PDF 宿主预览清理未取得渲染锁，仍断开位图并终止宿主");
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "[预览] PDF 宿主预览卸载清理异常");
        }
        finally
        {
            // The host client is disposed in the finally, so the host process is stopped even if
            // clearing the tree threw or the lock was never obtained.
            var client = _hostClient;
            _hostClient = null;
            client?.Dispose();

            // The lock and the cancellation source are disposed only when this method holds the
            // lock; otherwise a render loop still running could not call Release on it.
            if (entered)
            {
                _renderLock.Release();
                _renderLock.Dispose();
                _cts.Dispose();
            }

            TransientWindowMemoryReclaimer.Request();
        }
    }

    private void LayoutPages()
    {
        // Example: with an 800-wide viewport and aspect 1.5, each page is 1200 high, so the tops
        // are 0, 1212, 2424 and so on.
        var viewportWidth = _scroll.ViewportWidth;
        if (viewportWidth <= 0 || _pageCount == 0)
            return;

        double top = 0;
        for (var i = 0; i < _pageCount; i++)
        {
            var height = viewportWidth * _aspects[i];
            _pageTops[i] = top;
            _pageBottoms[i] = top + height;
            ((FrameworkElement)_stack.Children[i]).Height = height;
            top += height + PageGap;
        }

        // New heights change which pages fall inside the buffered view, so rendering is checked
        // again.
        EnsureRendered();
    }

    private void EnsureRendered()
    {
        // A count of 0 means a loop already holds the lock. That loop re-reads the scroll offset
        // on each pass, so it picks up newly visible pages by itself.
        if (_renderLock.CurrentCount == 0)
            return;
        if (_scroll.ViewportWidth <= 0 || _scroll.ViewportHeight <= 0 || _pageCount == 0)
            return;
        _ = RenderLoopAsync();
    }

    /// <summary>
    /// Example: a 1200×1553 bitmap needs 7,454,400 bytes, and 134,217,728 / 7,454,400 = 18, which
    /// is clamped to 6. A 4000×6000 page needs 96,000,000 bytes, giving 1, which is clamped to 2.
    /// Before any page has been rendered, the limit is 6.
    /// </summary>
    private int GetEffectiveMaxLivePages()
    {
        long maxPageBytes = 0;
        foreach (var bytes in _pagePixelBytes)
        {
            if (bytes > maxPageBytes)
                maxPageBytes = bytes;
        }

        if (maxPageBytes <= 0)
            return MaxLivePages;
        var byBudget = MaxLiveBytes / maxPageBytes;
        return (int)Math.Clamp(byBudget, 2L, MaxLivePages);
    }

    /// <summary>按内存预算（约 128MB / 最多 6 页）预留待插入名额后裁剪离屏页的位图。</summary>
    private void TrimRenderedPages(int reserve = 0)
    {
        // The arrays no longer match the page count after release has emptied them, so trimming
        // stops here.
        if (_pageCount == 0 || _rendered.Length != _pageCount || _images.Length != _pageCount)
            return;

        var live = 0;
        for (var i = 0; i < _pageCount; i++)
        {
            if (_rendered[i])
                live++;
        }

        var maxLive = GetEffectiveMaxLivePages();
        // reserve makes room for a page about to be rendered; for example, a limit of 6 with
        // reserve 1 trims down to 5. The target is never below 1.
        var target = Math.Max(1, maxLive - reserve);
        if (live <= target)
            return;

        var viewTop = _scroll.VerticalOffset - BufferPixels;
        var viewBottom = _scroll.VerticalOffset + _scroll.ViewportHeight + BufferPixels;
        var viewCenter = _scroll.VerticalOffset + (_scroll.ViewportHeight / 2);

        // Pages within the buffered view are never released, so live can stay above target; when
        // no off-view page is left, the loop below breaks.
        var released = 0;
        while (live > target)
        {
            var farthest = -1;
            double farthestDistance = -1;
            for (var i = 0; i < _pageCount; i++)
            {
                // Pages that are not rendered, or whose extent overlaps the buffered view, are
                // skipped.
                if (!_rendered[i] ||
                    _pageBottoms[i] >= viewTop && _pageTops[i] <= viewBottom)
                    continue;
                // A page's distance is measured from its midpoint to the viewport center, so the
                // page farthest away in either direction is released first.
                var distance = Math.Abs(((_pageTops[i] + _pageBottoms[i]) / 2) - viewCenter);
                if (distance > farthestDistance)
                {
                    farthestDistance = distance;
                    farthest = i;
                }
            }

            if (farthest < 0)
                break;

            var image = _images[farthest];
            if (image is not null)
            {
                // The Image is also taken out of its host Grid; RenderPageAsync creates a new one
                // if that page is needed again.
                image.Source = null;
                ((Grid)_stack.Children[farthest]).Children.Remove(image);
                _images[farthest] = null;
            }

            _rendered[farthest] = false;
            live--;
            released++;
        }

        if (released > 0)
            Log.Debug("[预览] PDF 页缓存裁剪 released={Released} live={Live} max={Max}", released, live, maxLive);
    }

    private async Task RenderLoopAsync()
    {
        // The wait sits outside the try, so the finally releases only a permit that was actually
        // taken.
        await _renderLock.WaitAsync(_cts.Token).ConfigureAwait(true);
        try
        {
            // Each pass recomputes the buffered view and takes the topmost unrendered page inside
            // it, so scrolling during a render changes the next pick. The loop ends when no such
            // page remains, on cancellation, or on any error, which is logged.
            while (!_cts.IsCancellationRequested)
            {
                var viewTop = _scroll.VerticalOffset - BufferPixels;
                var viewBottom = _scroll.VerticalOffset + _scroll.ViewportHeight + BufferPixels;

                var next = -1;
                for (var i = 0; i < _pageCount; i++)
                {
                    if (!_rendered[i] && _pageBottoms[i] >= viewTop && _pageTops[i] <= viewBottom)
                    {
                        next = i;
                        break;
                    }
                }

                if (next < 0)
                    break;

                // reserve 1 frees a slot before the new bitmap arrives, and the second call
                // enforces the normal limit afterwards.
                TrimRenderedPages(reserve: 1);
                await RenderPageAsync(next).ConfigureAwait(true);
                TrimRenderedPages();
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[预览] PDF 宿主渲染循环中断");
        }
        finally
        {
            _renderLock.Release();
        }
    }

    private async Task RenderPageAsync(int index)
    {
        var client = _hostClient;
        // Returns without rendering once release has cleared the client.
        if (client is null)
            return;

        // Host failures surface here as exceptions and end the render loop.
        var png = await client.RenderPageAsync(index, _cts.Token).ConfigureAwait(true);

        Log.Debug("[预览] PDF 宿主渲染页 index={Index} pageCount={PageCount} bytes={Bytes}", index, _pageCount, png.Length);

        await _root.Dispatcher.InvokeAsync(() =>
        {
            // Release has already cleared the tree, so a bitmap that arrives late is discarded
            // instead of being attached.
            if (Volatile.Read(ref _releaseStarted) != 0)
                return;

            using var stream = new MemoryStream(png);
            var bitmap = new System.Windows.Media.Imaging.BitmapImage();
            bitmap.BeginInit();
            // OnLoad decodes the whole stream during EndInit, so the MemoryStream can be disposed
            // when the lambda ends. Freeze makes the bitmap immutable.
            bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            bitmap.StreamSource = stream;
            bitmap.EndInit();
            bitmap.Freeze();

            if (index < _pagePixelBytes.Length)
            {
                // Example: a 1200×1553 page gives 7,454,400 bytes. Only the largest size seen for
                // a page is kept, and that figure drives GetEffectiveMaxLivePages.
                var pageBytes = (long)bitmap.PixelWidth * bitmap.PixelHeight * 4L;
                if (pageBytes > _pagePixelBytes[index])
                    _pagePixelBytes[index] = pageBytes;
            }

            if (index < _images.Length)
            {
                // An Image released by trimming is recreated and put back into its host Grid.
                var page = _images[index] ?? (_images[index] = CreatePageImage());
                var host = (Grid)_stack.Children[index];
                if (!host.Children.Contains(page))
                    host.Children.Add(page);
                page.Visibility = Visibility.Visible;
                page.Source = bitmap;
                _rendered[index] = true;
            }
        });
    }
}
