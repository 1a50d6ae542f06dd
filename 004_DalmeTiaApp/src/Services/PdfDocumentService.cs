/*
 * Builds a one-page PDF as ASCII text: three numbered objects, a cross-reference table of their
 * byte offsets, and a trailer that points at the catalog.
 */
using System.Text;

namespace DalmeTia.App.Services;

/// <summary>新建一页空白 A4 的 PDF（目录、页树、页面三个对象与正确的交叉引用表）。</summary>
public static class PdfDocumentService
{
    /// <summary>目标已存在时抛出 <see cref="IOException"/>；返回完整路径。</summary>
    public static string Create(string folder, string fileName)
    {
        string[] objects =
        [
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << >> >>",
        ];

        var pdf = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (var i = 0; i < objects.Length; i++)
        {
            // Every character is ASCII, so the builder length is the byte offset; the first object
            // starts at 9, after "%PDF-1.4\n".
            offsets.Add(pdf.Length);
            pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }

        var xref = pdf.Length;
        // Entry 0 heads the free list, so the count is objects plus one, here 4; each entry is
        // exactly 20 bytes.
        pdf.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");
        foreach (var offset in offsets)
        {
            pdf.Append($"{offset:D10} 00000 n \n");
        }

        // startxref holds the byte position of the "xref" keyword.
        pdf.Append($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");

        var path = Path.Combine(folder, fileName);
        using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write);
        var bytes = Encoding.ASCII.GetBytes(pdf.ToString());
        stream.Write(bytes);
        return path;
    }
}
