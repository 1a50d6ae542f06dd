/*
 * Previews PDF files, first through PdfHostPreviewSession and, if that throws anything other than
 * cancellation, through an in-process session built on the Windows.Data.Pdf API. The in-process
 * session reads every page's size up front to create empty Image placeholders in a vertical stack.
 * LayoutPages turns the viewport width into page heights and offsets, and EnsureRendered starts a
 * loop that rasterizes unrendered pages near the visible area one at a time under a single-slot
 * semaphore. When the root leaves the tree, cancellation and ReleaseAfterUnloadAsync drop the
 * document and bitmaps once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Windows.Data.Pdf;
using Windows.Storage;
using Windows.Storage.Streams;
using DalmeTia.App.Services.Preview.PdfHost;
using DalmeTia.Core.Enums;

namespace DalmeTia.App.Services.Preview.Handlers;

/// <summary>
/// PDF 预览处理器：优先通过独立的 PDF 宿主进程预览；宿主启动失败时回退为基于 Windows 运行时
/// <see cref="PdfDocument"/> API 的进程内渲染，支持任意数量的页内滚动，并采用按需渲染
/// （仅当页面即将进入可见区域时才进行栅格化）以限制内存占用。
/// </summary>
public sealed class PdfPreviewHandler : IPreviewHandler
{
    /// <summary>渲染分辨率（DestinationWidth，像素）。1200 已能满足 4K 显示器观察需求，且内存较友好。</summary>
    private const uint RenderWidth = 1200;

    /// <summary>
    /// Gap between pages and the extra band above and below the viewport, both in
    /// device-independent pixels, used by LayoutPages and RenderLoopAsync.
    /// </summary>
    private const double PageGap = 12;
    private const double BufferPixels = 400;

    private static readonly string[] Extensions =
    [
        ".pdf"
    ];

    public IReadOnlyCollection<string> SupportedExtensions => Extensions;

    public int Priority => 10;

    public bool CanHandle(string path, FileSystemItemKind kind)
    {
        if (kind != FileSystemItemKind.File)
        {
            return false;
        }

        string ext = System.IO.Path.GetExtension(path).ToLowerInvariant();
        return Extensions.Contains(ext);
    }

    public async Task<FrameworkElement> CreatePreviewAsync(string path, CancellationToken cancellationToken)
    {
        try
        {
            var hostSession = new PdfHostPreviewSession();
            return await hostSession.BuildAsync(path, cancellationToken).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so a cancelled preview does not fall through to the
            // in-process renderer.
            throw;
        }
        catch (Exception ex)
        {
            // Any other failure is logged and the in-process session is built instead; an
            // exception from that one propagates to the caller.
            Serilog.Log.Warning(ex, "[预览] PDF 宿主启动失败，回退进程内预览");
            var session = new PdfPreviewSession();
            return await session.BuildAsync(path, cancellationToken).ConfigureAwait(true);
        }
    }

    // ============================================================
    //  会话：管理单个 PDF 的加载、布局与按需渲染
    // ============================================================

    private sealed class PdfPreviewSession
    {
        private readonly Grid _root;
        private readonly ScrollViewer _scroll;
        private readonly StackPanel _stack;
        private readonly TextBlock _loading;
        private readonly System.Threading.CancellationTokenSource _cts;
        /// <summary>
        /// One-slot semaphore held by RenderLoopAsync for a whole pass and by the cleanup while it
        /// clears state, so the two never run together.
        /// </summary>
        private readonly SemaphoreSlim _renderLock;

        /// <summary>
        /// Per-page arrays, all sized to the page count and indexed by page: height-to-width ratio,
        /// top and bottom offsets in the stack, the Image placeholder, and whether it has a bitmap.
        /// </summary>
        private double[] _aspects = Array.Empty<double>();
        private double[] _pageTops = Array.Empty<double>();
        private double[] _pageBottoms = Array.Empty<double>();
        private System.Windows.Controls.Image[] _images = Array.Empty<System.Windows.Controls.Image>();
        private bool[] _rendered = Array.Empty<bool>();
        private int _pageCount;
        /// <summary>
        /// Set only after all placeholders exist; cleared on unload, which makes a later render
        /// pass return at once.
        /// </summary>
        private PdfDocument? _docForRender;
        /// <summary>
        /// Holds 0 or 1 and is switched with Interlocked so the cleanup body runs once.
        /// </summary>
        private int _releaseStarted;

        public PdfPreviewSession()
        {
            _loading = new TextBlock
            {
                Text = "正在加载 PDF…",
                FontSize = 14,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            _scroll = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Visibility = Visibility.Collapsed
            };
            _stack = new StackPanel();
            _cts = new System.Threading.CancellationTokenSource();
            _renderLock = new SemaphoreSlim(1, 1);

            // DisposeRoot is passed to PreviewRoot and is also called from the Unloaded handler,
            // so it may run more than once.
            _root = new PreviewRoot(DisposeRoot);
        }

        private void DisposeRoot()
        {
            try
            {
                // Cancel is wrapped because cleanup disposes _cts after its first run that takes
                // the lock, and a later call would then hit a disposed source.
                _cts.Cancel();
            }
            catch (ObjectDisposedException)
            {
            }

            _ = ReleaseAfterUnloadAsync();
        }

        public async Task<FrameworkElement> BuildAsync(string path, CancellationToken cancellationToken)
        {
            _loading.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, "TextFillColorSecondaryBrush");

            _scroll.Content = _stack;
            // The loading text is added after the scroll viewer, so it is drawn over it in the
            // same grid cell.
            _root.Children.Add(_scroll);
            _root.Children.Add(_loading);

            // Cancellation during the file open or document load propagates out of BuildAsync.
            StorageFile file = await StorageFile.GetFileFromPathAsync(path).AsTask(cancellationToken).ConfigureAwait(true);
            PdfDocument doc = await PdfDocument.LoadFromFileAsync(file).AsTask(cancellationToken).ConfigureAwait(true);

            _pageCount = (int)doc.PageCount;
            _aspects = new double[_pageCount];
            _pageTops = new double[_pageCount];
            _pageBottoms = new double[_pageCount];
            _images = new System.Windows.Controls.Image[_pageCount];
            _rendered = new bool[_pageCount];

            // 一次性构建页面占位（Image + 容器）。真正的栅格化延迟到 Loaded / ScrollChanged 阶段，
            // 以保证按需渲染的内存占用与页数无关。
            for (int index = 0; index < _pageCount; index++)
            {
                using PdfPage page = doc.GetPage((uint)index);
                // Example: a 595 by 842 page gives about 1.415, so at a viewport 800 wide it is
                // laid out about 1132 tall.
                _aspects[index] = (double)page.Size.Height / page.Size.Width;

                var image = new System.Windows.Controls.Image
                {
                    Stretch = Stretch.Uniform,
                    HorizontalAlignment = HorizontalAlignment.Stretch
                };

                // Each Image sits in its own Grid, and LayoutPages sets that container's Height by
                // index, so the stack's children must stay in page order.
                var shadow = new Grid();
                shadow.Children.Add(image);
                _stack.Children.Add(shadow);
                _images[index] = image;
            }

            _loading.Visibility = Visibility.Collapsed;
            _scroll.Visibility = Visibility.Visible;

            // Layout depends on ViewportWidth, which is zero before the viewer is measured, so it
            // is recomputed on Loaded and on every resize.
            _scroll.Loaded += (_, _) => LayoutPages();
            _scroll.SizeChanged += (_, _) => LayoutPages();
            _scroll.ScrollChanged += (_, _) => EnsureRendered();
            _root.Unloaded += (_, _) =>
            {
                Serilog.Log.Debug("[预览] PDF 根元素 Unloaded，开始取消与清理");
                DisposeRoot();
            };

            _docForRender = doc;
            // LayoutPages returns at once when the viewport has no width yet.
            LayoutPages();
            EnsureRendered();

            return _root;
        }

        /// <summary>
        /// 根元素已从视觉树移除时调用：不再访问 Dispatcher 与控件，
        /// 先等待进行中的渲染退出，再释放锁与令牌，确保主窗口关闭后仍能回收 PDF 文档与位图。
        /// </summary>
        private async Task ReleaseAfterUnloadAsync()
        {
            if (Interlocked.Exchange(ref _releaseStarted, 1) != 0)
            {
                return;
            }

            bool entered = false;
            try
            {
                // Waits at most two seconds for a running render pass to finish.
                entered = await _renderLock.WaitAsync(TimeSpan.FromSeconds(2)).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                Serilog.Log.Debug(ex, "[预览] PDF 卸载清理等待渲染锁失败");
            }

            try
            {
                if (!entered)
                {
                    // Without the lock the page state may still be in use, so only the document
                    // reference is dropped; the lock and token source are not disposed on this
                    // path.
                    _docForRender = null;
                    Serilog.Log.Debug("[预览] PDF 清理未取得渲染锁，仅断开文档引用");
                    return;
                }

                _docForRender = null;
                Serilog.Log.Debug("[预览] PDF 清理取得渲染锁，清空页面与容器");

                // 断开位图与树引用
                foreach (System.Windows.Controls.Image image in _images)
                {
                    if (image is not null)
                    {
                        // Clearing Source detaches each page's bitmap from its Image.
                        image.Source = null!;
                    }
                }

                _stack.Children.Clear();
                _scroll.Content = null!;
                _root.Children.Clear();

                _images = Array.Empty<System.Windows.Controls.Image>();
                _rendered = Array.Empty<bool>();
                _aspects = Array.Empty<double>();
                _pageTops = Array.Empty<double>();
                _pageBottoms = Array.Empty<double>();
                _pageCount = 0;
                TransientWindowMemoryReclaimer.Request();
            }
            catch (Exception ex)
            {
                Serilog.Log.Debug(ex, "[预览] PDF 卸载清理异常");
            }
            finally
            {
                if (entered)
                {
                    // The lock is released before it is disposed, and _cts is disposed only here,
                    // after the render lock was taken.
                    _renderLock.Release();
                    _renderLock.Dispose();
                    _cts.Dispose();
                }
            }
        }

        /// <summary>
        /// 按照视口宽度计算每页的高度（保留 PDF 原始宽高比），并分配垂直起止位置；
        /// 任一页的 Image 占位都会随布局变化而同步更新，但实际栅格化延迟到 ScrollChanged。
        /// </summary>
        private void LayoutPages()
        {
            // Example with the 12-pixel gap: pages 1132 tall get tops 0, 1144 and 2288.
            double viewportWidth = _scroll.ViewportWidth;
            // Zero width means the viewer has not been measured yet; zero pages means there is
            // nothing to lay out.
            if (viewportWidth <= 0 || _pageCount == 0)
            {
                return;
            }

            double top = 0;
            for (int index = 0; index < _pageCount; index++)
            {
                double height = viewportWidth * _aspects[index];
                _pageTops[index] = top;
                _pageBottoms[index] = top + height;

                var element = (FrameworkElement)_stack.Children[index];
                element.Height = height;

                top = _pageBottoms[index] + PageGap;
            }
        }

        /// <summary>触发渲染检查：仅在锁空闲时启动，避免多个 scroll 事件同时启动多轮枚举。</summary>
        private void EnsureRendered()
        {
            // A pass is already running; it rereads the scroll offset on each iteration, so while
            // it keeps looping it uses the new position.
            if (_renderLock.CurrentCount == 0)
            {
                return;
            }

            _ = RenderLoopAsync();
        }

        /// <summary>反复枚举可视区域内的页面并逐页栅格化，直到当前可见范围内所有页面都已渲染。</summary>
        private async Task RenderLoopAsync()
        {
            await _renderLock.WaitAsync(_cts.Token).ConfigureAwait(true);

            try
            {
                if (_docForRender is null)
                {
                    return;
                }

                while (!_cts.IsCancellationRequested)
                {
                    // Example: offset 2000 and viewport height 600 give a band from 1600 to 3000;
                    // any unrendered page overlapping it is a candidate.
                    double verticalOffset = _scroll.VerticalOffset;
                    double windowHeight = _scroll.ViewportHeight;
                    double visibleTop = verticalOffset - BufferPixels;
                    double visibleBottom = verticalOffset + windowHeight + BufferPixels;

                    int target = -1;
                    for (int index = 0; index < _pageCount; index++)
                    {
                        if (_rendered[index])
                        {
                            continue;
                        }

                        if (_pageBottoms[index] < visibleTop || _pageTops[index] > visibleBottom)
                        {
                            continue;
                        }

                        // Only the first match is rendered per iteration, then the band is
                        // recomputed, so scrolling during a render changes the next pick.
                        target = index;
                        break;
                    }

                    if (target < 0)
                    {
                        break;
                    }

                    // Each successful render marks its page, so the loop ends once every page
                    // overlapping the band has a bitmap; no page is ever marked unrendered again.
                    await RenderPageAsync(target, _docForRender).ConfigureAwait(true);
                }
            }
            catch (OperationCanceledException)
            {
            }
            finally
            {
                // Released even on cancellation so the cleanup can take the lock.
                _renderLock.Release();
            }
        }

        /// <summary>将单个页面栅格化为像素流，并转换为已冻结的 <see cref="System.Windows.Media.Imaging.BitmapImage"/>。</summary>
        private async Task RenderPageAsync(int index, PdfDocument doc)
        {
            // GetPage opens a fresh page object for each render, and finally disposes it whether
            // or not rendering succeeds.
            PdfPage page = doc.GetPage((uint)index);

            try
            {
                using var stream = new InMemoryRandomAccessStream();
                var options = new PdfPageRenderOptions
                {
                    DestinationWidth = RenderWidth
                };

                // Setting only DestinationWidth fixes the bitmap at 1200 pixels wide, with the
                // height following the page ratio.
                await page.RenderToStreamAsync(stream, options).AsTask(_cts.Token).ConfigureAwait(true);

                // The bitmap is built and assigned on the UI thread because the Image controls
                // belong to it.
                await _root.Dispatcher.InvokeAsync(() =>
                {
                    using Stream managed = stream.AsStream();
                    var bitmap = new System.Windows.Media.Imaging.BitmapImage();
                    bitmap.BeginInit();
                    // OnLoad reads the whole stream during EndInit, so disposing the stream
                    // afterwards does not affect the frozen bitmap.
                    bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                    bitmap.StreamSource = managed;
                    bitmap.EndInit();
                    bitmap.Freeze();

                    _images[index].Source = bitmap;
                    _rendered[index] = true;
                });
            }
            finally
            {
                page?.Dispose();
            }
        }
    }
}
