/*
 * Reads at most maxBytes from the start of the stream and picks an encoding from a byte order
 * mark, else from a UTF-8 check of that sample. The stream is then placed just past any mark.
 */
using System.Text;
using System.Text.Unicode;

namespace DalmeTia.App.Services.Preview;

/// <summary>
/// 猜测文本文件的编码：先认 BOM（UTF-8、UTF-16 LE/BE、UTF-32 LE），再看样本是否为合法 UTF-8，
/// 都不是则按 GB18030。返回时流停在正文开头（BOM 之后），调用方从当前位置读取。
/// </summary>
public static class EncodingDetector
{
    public static Encoding Detect(Stream stream, int maxBytes)
    {
        // An empty stream gives an empty sample, which matches no mark and counts as valid UTF-8.
        var sample = new byte[(int)Math.Min(maxBytes, Math.Max(0, stream.Length))];
        stream.Position = 0;
        var length = stream.ReadAtLeast(sample, sample.Length, throwOnEndOfStream: false);
        var bytes = sample.AsSpan(0, length);

        // The UTF-32 LE pattern must come before UTF-16 LE because both start with FF FE.
        var (encoding, bomLength) = bytes switch
        {
            [0xEF, 0xBB, 0xBF, ..] => (Encoding.UTF8, 3),
            [0xFF, 0xFE, 0x00, 0x00, ..] => (Encoding.UTF32, 4),
            [0xFF, 0xFE, ..] => (Encoding.Unicode, 2),
            [0xFE, 0xFF, ..] => (Encoding.BigEndianUnicode, 2),
            _ => (IsUtf8(bytes, truncated: length < stream.Length) ? new UTF8Encoding(false) : Encoding.GetEncoding("GB18030"), 0),
        };

        stream.Position = bomLength;
        return encoding;
    }

    /// <summary>样本在文件中间截断时，末尾最多 3 个字节可能是被切开的多字节字符，不算非法。</summary>
    private static bool IsUtf8(ReadOnlySpan<byte> bytes, bool truncated)
    {
        // A cut sample ending in E4 B8, two bytes of a three-byte character, fails with cut 0 and
        // 1 and passes with cut 2. A whole file is checked only once, uncut.
        for (var cut = 0; cut <= (truncated ? Math.Min(3, bytes.Length) : 0); cut++)
        {
            if (Utf8.IsValid(bytes[..^cut]))
            {
                return true;
            }
        }

        return false;
    }
}
