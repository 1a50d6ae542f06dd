namespace DalmeTia.App.Services;

/// <summary>设置页中的一条诗句及其状态。</summary>
public sealed class QuoteEntry
{
    public required string Text { get; init; }

    /// <summary>是否为用户自定义诗句。</summary>
    public bool IsCustom { get; init; }

    /// <summary>是否参与轮换。</summary>
    public bool Enabled { get; init; }
}

/// <summary>标题区轮换的内置诗句。</summary>
public static class QuoteLibrary
{
    /// <summary>默认诗句池，不为空。</summary>
    public static IReadOnlyList<string> DefaultQuotes { get; } =
    [
        "行到水穷处，坐看云起时。",
        "海内存知己，天涯若比邻。",
        "长风破浪会有时，直挂云帆济沧海。",
        "会当凌绝顶，一览众山小。",
        "山重水复疑无路，柳暗花明又一村。",
        "不积跬步，无以至千里。",
        "路漫漫其修远兮，吾将上下而求索。",
        "问渠那得清如许，为有源头活水来。",
    ];
}
