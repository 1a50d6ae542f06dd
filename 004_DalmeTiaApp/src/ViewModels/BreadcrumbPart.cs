namespace DalmeTia.App.ViewModels;

/// <summary>地址栏的一段：显示名与点击后导航到的路径（第一段是计算机名，路径为空，不导航）。</summary>
public sealed record BreadcrumbPart(string Name, string Path);
