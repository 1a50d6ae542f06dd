/*
 * Converts a drop slot into a Move target index.
 */
namespace DalmeTia.Infrastructure.Services;

/// <summary>标签拖放重排的下标换算。</summary>
public static class TabReorderMath
{
    /// <summary>
    /// 把插入槽位（0..count，按拖动中的标签仍在列表里计）换算成 Move 的目标下标：槽位在原位置之后时，
    /// 先移除该标签会让其后的槽位前移一格。
    /// </summary>
    public static int ToTargetIndex(int current, int slot, int count)
    {
        // Dragging the tab at index 1 to slot 4 gives target 3.
        var target = slot > current ? slot - 1 : slot;
        return Math.Clamp(target, 0, Math.Max(0, count - 1));
    }
}
