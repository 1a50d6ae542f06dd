/*
 * Runs the PDF host side when the executable is started with --pdf-preview-host as its first
 * argument. It reads the pipe name, file, and parent id from the arguments, starts a parent
 * watchdog, creates a single-instance pipe server, and waits up to 10 s for the client. It then
 * reads one command per line and writes one JSON line for each non-blank command: INFO returns
 * per-page aspect ratios, "RENDER n" returns page n as a Base64 image 1200 pixels wide, and
 * unknown commands get an error. QUIT or the end of the stream ends the loop. The document is
 * loaded with Windows.Data.Pdf on the first INFO or RENDER and reused after that. The exit code is
 * 2 for bad arguments, 3 when no client connects, and 0 otherwise.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using Windows.Data.Pdf;
using Windows.Storage;
using Windows.Storage.Streams;

namespace DalmeTia.App.Services.Preview.PdfHost;

/// <summary>
/// 隔离 PDF 预览宿主进程的命令模式入口。
/// 独立进程中完成文档加载、页面查询与位图渲染；通过命名管道与主进程通信。
/// </summary>
internal static class PdfPreviewHostRunner
{
    /// <summary>
    /// Pages are rendered at a fixed pixel width; the client scales them to its viewport.
    /// </summary>
    private const uint HostRenderWidth = 1200;
    private const int ConnectTimeoutSeconds = 10;
    private const int ParentWatchIntervalMs = 500;

    /// <summary>
    /// Only the first argument is checked, case-insensitively; PdfHostClient always passes the
    /// switch in that position.
    /// </summary>
    public static bool IsHostMode(string[] args) =>
        args.Length > 0 && string.Equals(args[0], "--pdf-preview-host", StringComparison.OrdinalIgnoreCase);

    /// <summary>同步入口，阻塞等待宿主命令循环结束。</summary>
    public static int Run(string[] args) => RunAsync(args).GetAwaiter().GetResult();

    private static async Task<int> RunAsync(string[] args)
    {
        // Exit code 2 covers a missing pipe name, a missing file name, or a file that does not
        // exist.
        if (!TryParseArgs(args, out var pipeName, out var filePath, out var parentPid))
            return 2;

        // 守护父进程：父进程（执简主窗口）退出后宿主自行退出，避免孤儿进程。
        if (parentPid > 0)
            _ = WatchParentAsync(parentPid);

        // This timeout applies only to waiting for the connection; nothing after the connection
        // observes it.
        using var connectTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(ConnectTimeoutSeconds));
        // At most one server instance and byte mode are used, because messages are delimited by
        // newlines rather than by pipe messages.
        using var server = new NamedPipeServerStream(
            pipeName,
            PipeDirection.InOut,
            1,
            PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous);
        try
        {
            await server.WaitForConnectionAsync(connectTimeout.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return 3;
        }

        // These encoding and buffer settings match the client's, so neither side sees a BOM.
        using var reader = new StreamReader(server, new UTF8Encoding(false), detectEncodingFromByteOrderMarks: false, 4096, leaveOpen: true);
        using var writer = new StreamWriter(server, new UTF8Encoding(false), 4096, leaveOpen: true)
        {
            AutoFlush = true,
            NewLine = "\n"
        };

        // Null until the first INFO or RENDER; after that, it is shared by all later commands.
        PdfDocument? document = null;
        try
        {
            while (true)
            {
                // Null means the client has closed its end, which ends the loop.
                var line = await reader.ReadLineAsync().ConfigureAwait(false);
                if (line is null)
                    break;

                var command = line.Trim();
                // Blank lines get no reply, so they do not disturb the client's
                // one-reply-per-request matching.
                if (command.Length == 0)
                    continue;

                if (command.Equals("QUIT", StringComparison.OrdinalIgnoreCase))
                    break;

                if (command.Equals("INFO", StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        // If loading throws, document stays null and the next command tries to
                        // load it again.
                        document ??= await LoadDocumentAsync(filePath).ConfigureAwait(false);
                        var aspects = ReadAspects(document);
                        var response = new PdfHostResponse
                        {
                            Ok = true,
                            PageCount = aspects.Length,
                            Aspects = aspects
                        };
                        await WriteJsonAsync(writer, response).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        // Failures go back as Ok=false with the exception message, and the loop
                        // keeps serving commands.
                        var error = new PdfHostResponse
                        {
                            Ok = false,
                            Error = ex.Message
                        };
                        await WriteJsonAsync(writer, error).ConfigureAwait(false);
                    }

                    continue;
                }

                if (command.StartsWith("RENDER ", StringComparison.OrdinalIgnoreCase))
                {
                    var index = -1;
                    try
                    {
                        document ??= await LoadDocumentAsync(filePath).ConfigureAwait(false);
                        // Example: "RENDER 3" yields "3" after the 7-character prefix, so index 3
                        // is accepted if it is below PageCount. "RENDER x" and "RENDER -1" raise
                        // the range error, which is sent back as a reply.
                        if (!int.TryParse(command["RENDER ".Length..].Trim(), out index) ||
                            index < 0 || index >= (int)document.PageCount)
                        {
                            throw new ArgumentOutOfRangeException("pageIndex", "页码超出范围。");
                        }

                        var png = await RenderPageAsync(document, index).ConfigureAwait(false);
                        var response = new PdfHostResponse
                        {
                            Ok = true,
                            Png = png
                        };
                        await WriteJsonAsync(writer, response).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        var error = new PdfHostResponse
                        {
                            Ok = false,
                            Error = ex.Message
                        };
                        await WriteJsonAsync(writer, error).ConfigureAwait(false);
                    }

                    continue;
                }

                // Unknown commands still get exactly one reply, which keeps the client's
                // order-based matching aligned.
                await WriteJsonAsync(writer, new PdfHostResponse
                {
                    Ok = false,
                    Error = "未知命令。"
                }).ConfigureAwait(false);
            }
        }
        catch (IOException)
        {
            // 管道关闭视为正常退出。
        }
        catch (ObjectDisposedException)
        {
            // 进程退出时忽略。
        }
        finally
        {
            document = null;
        }

        return 0;
    }

    /// <summary>
    /// Reads name/value pairs starting after the mode switch. A trailing unpaired argument or an
    /// unknown name is ignored, and a repeated name keeps its last value. A parent id that does not
    /// parse stays 0, so no watchdog starts.
    /// </summary>
    private static bool TryParseArgs(string[] args, out string pipeName, out string filePath, out int parentPid)
    {
        pipeName = string.Empty;
        filePath = string.Empty;
        parentPid = 0;
        for (var i = 1; i + 1 < args.Length; i += 2)
        {
            var name = args[i];
            var value = args[i + 1];
            if (name.Equals("--pipe", StringComparison.OrdinalIgnoreCase))
                pipeName = value;
            else if (name.Equals("--file", StringComparison.OrdinalIgnoreCase))
                filePath = value;
            else if (name.Equals("--parent", StringComparison.OrdinalIgnoreCase))
                int.TryParse(value, out parentPid);
        }

        return !string.IsNullOrWhiteSpace(pipeName) &&
               !string.IsNullOrWhiteSpace(filePath) &&
               File.Exists(filePath);
    }

    private static async Task<PdfDocument> LoadDocumentAsync(string filePath)
    {
        var file = await StorageFile.GetFileFromPathAsync(filePath).AsTask().ConfigureAwait(false);
        return await PdfDocument.LoadFromFileAsync(file).AsTask().ConfigureAwait(false);
    }

    private static double[] ReadAspects(PdfDocument document)
    {
        var count = (int)document.PageCount;
        var aspects = new double[count];
        for (var i = 0; i < count; i++)
        {
            using var page = document.GetPage((uint)i);
            // The aspect is height divided by width; for example, a 612×792 page gives about
            // 1.294. A zero width falls back to 1.
            aspects[i] = page.Size.Width > 0 ? page.Size.Height / page.Size.Width : 1;
        }

        return aspects;
    }

    private static async Task<string> RenderPageAsync(PdfDocument document, int pageIndex)
    {
        using var page = document.GetPage((uint)pageIndex);
        using var stream = new InMemoryRandomAccessStream();
        // Only the width is set, so the rendered height follows the page's own proportions.
        await page.RenderToStreamAsync(
            stream,
            new PdfPageRenderOptions
            {
                DestinationWidth = HostRenderWidth
            }).AsTask().ConfigureAwait(false);

        // Rendering leaves the stream position at the end, so it is rewound before copying;
        // otherwise the copy would read nothing.
        stream.Seek(0);
        using var netStream = stream.AsStreamForRead();
        using var memory = new MemoryStream();
        await netStream.CopyToAsync(memory).ConfigureAwait(false);
        // Base64 lets the binary image travel inside a JSON string on a single line.
        return Convert.ToBase64String(memory.ToArray());
    }

    private static async Task WriteJsonAsync(StreamWriter writer, PdfHostResponse response)
    {
        // System.Text.Json writes without indentation by default, so each response is exactly one
        // line.
        var json = JsonSerializer.Serialize(response);
        await writer.WriteLineAsync(json).ConfigureAwait(false);
        await writer.FlushAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Checks the parent every 500 ms. GetProcessById throws ArgumentException when no process has
    /// that id, and both that and an exited parent end the host immediately through
    /// Environment.Exit, even in the middle of a render.
    /// </summary>
    private static Task WatchParentAsync(int parentPid) =>
        Task.Run(async () =>
        {
            while (true)
            {
                try
                {
                    using var parent = Process.GetProcessById(parentPid);
                    if (parent.HasExited)
                        Environment.Exit(0);
                }
                catch (ArgumentException)
                {
                    Environment.Exit(0);
                }
                catch
                {
                    // 查询进程失败时继续等待。
                }

                await Task.Delay(ParentWatchIntervalMs).ConfigureAwait(false);
            }
        });
}
