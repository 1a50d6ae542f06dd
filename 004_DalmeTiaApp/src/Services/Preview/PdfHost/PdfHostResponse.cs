namespace DalmeTia.App.Services.Preview.PdfHost;

/// <summary>
/// Host 返回给主进程的宿主响应体。
/// </summary>
/// <param name="Ok">Native PDF 是否成功加载并完成当前请求。</param>
/// <param name="PageCount">PDF 总页数；失败或未加载时为 0。</param>
/// <param name="Aspects">每页高宽比（height / width），主进程以视区宽度乘以它得到虚拟页高。</param>
/// <param name="Png">当前页 PNG 的 base64 文本；不带 data URL 前缀。</param>
/// <param name="Error">失败原因；成功响应为 null。</param>
internal sealed record PdfHostResponse
{
	/// <summary>
	/// Ok reports whether the native PDF loaded and this request completed.
	/// </summary>
	public bool Ok { get; init; }

	public int PageCount { get; init; }

	/// <summary>
	/// One width-to-height ratio per page, e.g. about 0.707 for an A4 portrait page.
	/// </summary>
	public double[]? Aspects { get; init; }

	public string? Png { get; init; }

	public string? Error { get; init; }
}
