namespace DalmeTia.Core.Enums;

/// <summary>
/// NotStarted is the zero value, so a new task reads as not started until its state is set.
/// </summary>
public enum DownloadState
{
    /// <summary>尚未开始（对应传统 2001-7：NetworkDownload.pas 初始状态）。</summary>
    NotStarted,
    /// <summary>正在下载（对应传统 2001-7：NetworkDownload.pas IDA_Status_Stating）。</summary>
    Downloading,
    /// <summary>校验文件大小（对应传统 2001-7：NetworkDownload.pas IDA_Status_Check）。</summary>
    Verifying,
    /// <summary>下载完成（对应传统 2001-7：NetworkDownload.pas IDA_Status_OK）。</summary>
    Completed,
    /// <summary>下载失败（对应传统 2001-7：NetworkDownload.pas IDA_Status_Error）。</summary>
    Failed,
    /// <summary>用户取消（对应传统 2001-7：NetworkDownload.pas IDA_Status_Cancel）。</summary>
    Canceled
}
