/*
 * Debounces memory reclamation. Each Request bumps a shared generation counter and starts a
 * background task that waits 800 ms, and only a task whose generation is still the latest runs the
 * forced compacting collections. A burst of requests therefore ends in one collection, and
 * failures are only logged at Debug level.
 */
using System.Runtime;
using System.Threading;

namespace DalmeTia.App.Services;

public static class TransientWindowMemoryReclaimer
{
    private const int QuietDelayMs = 800;
    private static int _generation;

    public static void Request()
    {
        // Interlocked gives concurrent callers distinct generation numbers.
        int generation = Interlocked.Increment(ref _generation);
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(QuietDelayMs).ConfigureAwait(false);
                // Requests at 0 ms and 300 ms get generations 1 and 2; at 800 ms the first task
                // sees 2 and exits, and the second runs at 1100 ms.
                if (Volatile.Read(ref _generation) != generation)
                    return;

                // 二级窗口关闭后的一次性回收：两轮强制压缩回收，中间等待终结器执行，
                // 在后台线程进行，不改变业务状态。
                GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced, blocking: true, compacting: true);
                // Waiting for finalizers lets the second collection reclaim objects that only
                // became unreachable once their finalizers ran.
                GC.WaitForPendingFinalizers();
                GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced, blocking: true, compacting: true);
                Serilog.Log.Debug("[内存] 二级窗口关闭后完成一次收尾回收");
            }
            catch (Exception ex)
            {
                Serilog.Log.Debug(ex, "[内存] 二级窗口关闭后的收尾回收失败");
            }
        });
    }
}
