namespace DalmeTia.Core.Models;

/// <summary>一次文件操作的结果。</summary>
public sealed record FileOperationResult
{
    /// <summary>是否成功。</summary>
    public bool Success { get; init; }

    /// <summary>提示或错误信息。</summary>
    public string? Message { get; init; }

    /// <summary>受影响的项目数。</summary>
    public int ItemsAffected { get; init; }

    /// <summary>操作的目标路径（新建或改名后的路径，或复制、移动的目标文件夹）。</summary>
    public string? TargetPath { get; init; }

    /// <summary>已完成的路径；只有逐项处理的操作会填写。</summary>
    public IReadOnlyList<string>? CompletedPaths { get; init; }

    /// <summary>创建成功结果。</summary>
    public static FileOperationResult Ok(string path, int count) =>
        new() { Success = true, TargetPath = path, ItemsAffected = count };

    /// <summary>创建失败结果。</summary>
    public static FileOperationResult Fail(string message) =>
        new() { Success = false, Message = message };
}
