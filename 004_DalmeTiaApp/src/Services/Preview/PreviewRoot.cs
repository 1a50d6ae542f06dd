using System.Windows.Controls;

namespace DalmeTia.App.Services.Preview;

/// <summary>
/// 需要在离开预览窗口时释放资源的预览根元素（Quick Look 窗口只释放 IDisposable 的内容）；
/// Dispose 调用构造时给出的回调。
/// </summary>
public sealed class PreviewRoot : Grid, IDisposable
{
    private readonly Action _onDispose;

    public PreviewRoot(Action onDispose)
    {
        _onDispose = onDispose;
    }

    public void Dispose() => _onDispose();
}
