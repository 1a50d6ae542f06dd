namespace DalmeTia.Core.Models.Search;

/// <summary>Everything 查询的结果分类（传统 4007：EverythingSearch.pas）。
/// 查询侧统一用它，避免把合法空结果与"连接失败"套进同一个空集合。</summary>
public enum EverythingQueryStatus
{
    /// <summary>
    /// The members after Success take 1, 2, 3 and so on implicitly, so inserting one renumbers all
    /// that follow.
    /// </summary>
    Success = 0,
    /// <summary>无结果但查询本身成功（应视为合法空结果而非失败）。</summary>
    Empty,
    /// <summary>没有可用会话（Everything 未运行或不可用）。</summary>
    Unavailable,
    /// <summary>请求没能发出去。</summary>
    SendFailed,
    /// <summary>请求已发出但等结果时超时。</summary>
    Timeout,
    /// <summary>收到响应但解析失败。</summary>
    ParseFailed,
    /// <summary>调用方取消（CancellationToken 触发）。调用方应当视为
    /// 合法中止，不弹失败提示。</summary>
    Cancelled
}
