/*
 * Starts a second, hidden copy of the running executable as a PDF host, connects to it over a
 * uniquely named pipe, and exchanges newline-terminated text commands for single-line JSON
 * replies. StartAsync launches the process, connects, and sends INFO before the private
 * constructor runs, so every client it returns holds page info with at least one aspect.
 * RenderPageAsync then reuses the same writer and reader for each RENDER request, so calls must
 * not overlap. Dispose sends QUIT, closes the streams, and then waits for the host, killing its
 * process tree if it lingers. If any startup step fails, whatever was created is torn down and the
 * exception is rethrown.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;

namespace DalmeTia.App.Services.Preview.PdfHost;

/// <summary>
/// 宿主进程客户端：负责托管宿主进程的生命周期（启动 / 守护 / 关闭）
/// 与命名管道行模式 JSON 通信。
/// </summary>
internal sealed class PdfHostClient : IDisposable
{
    /// <summary>
    /// How long ConnectAsync waits for the host to create its pipe server before the start attempt
    /// fails.
    /// </summary>
    private const int ConnectTimeoutMs = 5000;
    /// <summary>
    /// Grace period in Dispose between sending QUIT and forcibly killing the host.
    /// </summary>
    private const int ExitWaitMs = 3000;

    private readonly Process _process;
    private readonly NamedPipeClientStream _pipe;
    private readonly StreamReader _reader;
    private readonly StreamWriter _writer;
    /// <summary>
    /// 0 until Dispose runs; it is swapped to 1 atomically so the cleanup body runs at most once,
    /// even when Dispose calls race.
    /// </summary>
    private int _disposed;

    private PdfHostClient(
        Process process,
        NamedPipeClientStream pipe,
        StreamReader reader,
        StreamWriter writer,
        PdfHostInfo info)
    {
        _process = process;
        _pipe = pipe;
        _reader = reader;
        _writer = writer;
        Info = info;
    }

    /// <summary>文档页面信息（页数 / 宽高比）。</summary>
    public PdfHostInfo Info { get; }

    /// <summary>
    /// 启动宿主进程并完成命名管道连接，随后发送 <c>INFO</c> 命令拉取页面信息。
    /// </summary>
    public static async Task<PdfHostClient> StartAsync(string filePath, CancellationToken cancellationToken)
    {
        // The host is this same executable started in another mode, so its own path is needed to
        // launch it.
        var exePath = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(exePath) || !File.Exists(exePath))
            throw new InvalidOperationException("无法定位当前执简可执行文件。");

        // The "N" format gives 32 hex digits with no dashes, so each session gets a pipe name of
        // its own and concurrent previews cannot connect to each other's host.
        var pipeName = "DalmeTiaPdfPreview_" + Guid.NewGuid().ToString("N");

        var startInfo = new ProcessStartInfo
        {
            FileName = exePath,
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
            WorkingDirectory = AppContext.BaseDirectory
        };

        // The mode switch must be the first argument, because the host only checks args[0]; the
        // remaining arguments are read as name/value pairs.
        startInfo.ArgumentList.Add("--pdf-preview-host");
        startInfo.ArgumentList.Add("--pipe");
        startInfo.ArgumentList.Add(pipeName);
        startInfo.ArgumentList.Add("--file");
        startInfo.ArgumentList.Add(filePath);
        startInfo.ArgumentList.Add("--parent");
        // Passing this process id lets the host exit on its own once this process is gone.
        startInfo.ArgumentList.Add(Environment.ProcessId.ToString());

        // These are declared outside the try so the catch can release whichever of them were
        // created before a failure.
        Process? process = null;
        NamedPipeClientStream? pipe = null;
        StreamReader? reader = null;
        StreamWriter? writer = null;

        try
        {
            process = Process.Start(startInfo)
                      ?? throw new InvalidOperationException("PDF 宿主进程未能启动。");

            // This is the client end of the pipe; the host creates the server end under the same
            // name.
            pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            await pipe.ConnectAsync(ConnectTimeoutMs, cancellationToken).ConfigureAwait(false);
            // UTF-8 without a BOM matches the host's reader and writer. leaveOpen keeps the pipe
            // alive so it can be disposed on its own after the reader and writer.
            reader = new StreamReader(pipe, new UTF8Encoding(false), detectEncodingFromByteOrderMarks: false, 4096, leaveOpen: true);
            // With AutoFlush on and a "\n" newline, each command reaches the host at once as one
            // complete line, which is the unit the host reads.
            writer = new StreamWriter(pipe, new UTF8Encoding(false), 4096, leaveOpen: true)
            {
                AutoFlush = true,
                NewLine = "\n"
            };

            // 获取页面信息
            var info = await SendAsync(writer, reader, "INFO", cancellationToken).ConfigureAwait(false);
            // A zero-page document or an Ok=false reply fails the whole start here, so a client is
            // never built without pages to show.
            if (!info.Ok || info.Aspects is null || info.Aspects.Length == 0)
                throw new InvalidOperationException("PDF 宿主未返回有效页面信息：" + (info.Error ?? "空响应"));

            // The page count is taken from the length of the aspect array, not from the reply's
            // PageCount field.
            var hostInfo = new PdfHostInfo(info.Aspects.Length, info.Aspects);
            return new PdfHostClient(process, pipe, reader, writer, hostInfo);
        }
        catch
        {
            // The host is killed first, so it is not left running against a pipe that is about to
            // close.
            TryKill(process);
            writer?.Dispose();
            reader?.Dispose();
            pipe?.Dispose();
            throw;
        }
    }

    /// <summary>
    /// 请求渲染指定页码的位图数据（PNG，经 Base64 传输）。
    /// </summary>
    public async Task<byte[]> RenderPageAsync(int pageIndex, CancellationToken cancellationToken)
    {
        ThrowIfDisposed();
        var response = await SendAsync(_writer, _reader, "RENDER " + pageIndex, cancellationToken).ConfigureAwait(false);
        if (!response.Ok || string.IsNullOrEmpty(response.Png))
            throw new InvalidOperationException("PDF 页渲染失败：" + (response.Error ?? "空响应"));
        // The host puts the image into the JSON Png field as Base64; decoding it restores the raw
        // image bytes.
        return Convert.FromBase64String(response.Png);
    }

    /// <summary>
    /// Replies are matched to requests only by order: one line out, then one line in. Callers must
    /// not overlap calls (the session serialises them with its render lock). Once the command is
    /// sent its reply is always read, so a cancel can't leave it in the pipe for the next request.
    /// </summary>
    private static async Task<PdfHostResponse> SendAsync(StreamWriter writer, StreamReader reader, string command, CancellationToken cancellationToken)
    {
        await writer.WriteLineAsync(command).ConfigureAwait(false);
        await writer.FlushAsync(cancellationToken).ConfigureAwait(false);
        var line = await reader.ReadLineAsync(CancellationToken.None).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        // ReadLineAsync returns null when the host has closed its end; a blank line is treated the
        // same way, as a broken pipe.
        if (string.IsNullOrWhiteSpace(line))
            throw new IOException("PDF 宿主管道已断开。");
        // Each reply is one JSON object on one line. A literal "null" deserializes to null and is
        // reported as unparseable.
        var response = JsonSerializer.Deserialize<PdfHostResponse>(line);
        return response ?? throw new IOException("PDF 宿主返回了无法解析的响应。");
    }

    public void Dispose()
    {
        // Exchange returns the previous value, so only the first caller goes on to the cleanup.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;

        // 先发送退出指令，让宿主自行清理。
        try
        {
            // QUIT makes the host leave its command loop and exit normally, which usually happens
            // within the ExitWaitMs wait below.
            _writer.WriteLine("QUIT");
            _writer.Flush();
        }
        catch
        {
            // 管道关闭时忽略。
        }

        // The writer and reader are disposed before the pipe because they were opened with
        // leaveOpen.
        _writer.Dispose();
        _reader.Dispose();
        _pipe.Dispose();

        if (_process is not null)
        {
            try
            {
                // The host gets up to 3000 ms to exit after QUIT. If it is still running, its
                // whole process tree is killed and given another 1000 ms.
                if (!_process.HasExited)
                    _process.WaitForExit(ExitWaitMs);
                if (!_process.HasExited)
                {
                    _process.Kill(entireProcessTree: true);
                    _process.WaitForExit(1000);
                }
            }
            catch
            {
                // 静默处理进程清理异常。
            }
            finally
            {
                _process.Dispose();
            }
        }
    }

    private void ThrowIfDisposed()
    {
        // Volatile.Read sees a Dispose that ran on another thread.
        if (Volatile.Read(ref _disposed) != 0)
            throw new ObjectDisposedException(nameof(PdfHostClient));
    }

    /// <summary>
    /// Used only when startup fails. Unlike Dispose, it sends no QUIT and allows no grace period: a
    /// live host is killed straight away.
    /// </summary>
    private static void TryKill(Process? process)
    {
        if (process is null)
            return;
        try
        {
            if (!process.HasExited)
            {
                process.Kill(entireProcessTree: true);
                process.WaitForExit(1000);
            }
        }
        catch
        {
            // 静默处理。
        }
        finally
        {
            process.Dispose();
        }
    }
}
