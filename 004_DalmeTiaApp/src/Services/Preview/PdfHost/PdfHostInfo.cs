namespace DalmeTia.App.Services.Preview.PdfHost;

/// <summary>已加载的 PDF：页数与每页的高宽比（宿主按 height / width 报告）。</summary>
internal sealed record PdfHostInfo(int PageCount, double[] Aspects);
