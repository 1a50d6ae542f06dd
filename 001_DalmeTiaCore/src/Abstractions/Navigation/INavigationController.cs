namespace DalmeTia.Core.Abstractions.Navigation;

/// <summary>
/// 目录导航控制器（传统 2001-7：MainUnit.pas ShortcutPath / NewDirBTMenuPopup / NewDirBTClick / BackBTClick）。
/// </summary>
public interface INavigationController
{
    /// <summary>当前目录路径。</summary>
    string CurrentPath { get; }

    /// <summary>导航到指定路径（传统 2001-7：MainUnit.pas ShortcutPath）。</summary>
    Task NavigateAsync(string path, CancellationToken cancellationToken = default);
}
