using LfExport.Ops;
using LfExport.Util;

namespace LfExport.Ui;

public static partial class Dashboard
{
    // Asking Task Scheduler is slow, so /api/state answers from the cached value and refreshes
    // it in the background at most this often.
    static readonly TimeSpan ScheduleTtl = TimeSpan.FromMinutes(1);

    /// <summary>The scheduled task for /api/state: the Describe() text and error of the cached Query() result.</summary>
    static object ScheduleView()
    {
        ScheduleInfo? info;
        int gen;
        bool refresh;
        lock (Gate)
        {
            info = _schedule;
            gen = _scheduleGen;
            refresh = !_scheduleRefreshing && (info == null || DateTime.UtcNow - _scheduleUtc >= ScheduleTtl);
            if (refresh) _scheduleRefreshing = true;
        }
        if (refresh)
            _ = Task.Run(() =>
            {
                ScheduleInfo read;
                try { read = ScheduledTask.Query(); }
                catch (Exception ex) { read = new ScheduleInfo { Available = ScheduledTask.Available, Error = ex.Message }; }
                lock (Gate)
                {
                    // An install or remove from the page while this query ran already set the
                    // newer state; this older answer is dropped.
                    if (_scheduleGen == gen) { _schedule = read; _scheduleUtc = DateTime.UtcNow; }
                    _scheduleRefreshing = false;
                }
            });
        if (info == null) return new { loading = true, text = "Reading the scheduled task..." };
        return new { text = info.Describe(), error = info.Error };
    }
}
