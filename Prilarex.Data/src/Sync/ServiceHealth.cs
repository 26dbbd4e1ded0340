using System.ServiceProcess;

namespace Prilarex.Data.Sync;

/// <summary>
/// Whether the background sync service is actually running.
/// </summary>
public static class ServiceHealth
{
    public const string Name = "PrilarexSync";

    /// <summary>
    /// The moment the last start was asked for.
    /// </summary>
    static DateTime _lastStart = DateTime.MinValue;
    /// <summary>
    /// Every read and write of _lastStart goes through this lock.
    /// </summary>
    static readonly object Gate = new();

    public static ServiceCondition Query()
    {
        // ServiceController works only on Windows, so other systems get their own result without
        // calling it.
        if (!OperatingSystem.IsWindows()) return ServiceCondition.NotWindows;

        try
        {
            // Disposing the controller releases its handle to the service after each query.
            using var controller = new ServiceController(Name);
            // Paused, stopping and other pending states all fall under Other.
            return controller.Status switch
            {
                ServiceControllerStatus.Running => ServiceCondition.Running,
                ServiceControllerStatus.Stopped => ServiceCondition.Stopped,
                ServiceControllerStatus.StartPending => ServiceCondition.Starting,
                _ => ServiceCondition.Other,
            };
        }
        catch (InvalidOperationException) // OpenService: no such service
        {
            return ServiceCondition.NotInstalled;
        }
    }

    /// <summary>
    /// How long after one start another may be asked for, so a service that stops again at once
    /// is not started over and over by every screen that looks at it.
    /// </summary>
    public static readonly TimeSpan StartEvery = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Starts the stopped service and waits up to <paramref name="wait"/> for it to run. False off
    /// Windows, when it is not installed, when Windows refuses, when it does not come up in time,
    /// or when a start was already asked for within <see cref="StartEvery"/>.
    /// </summary>
    public static bool TryStart(TimeSpan wait)
    {
        // Other systems have no service to start; the caller carries on without it.
        if (!OperatingSystem.IsWindows()) return false;

        lock (Gate)
        {
            var now = DateTime.UtcNow;
            // A clock set backwards (now before the last start) does not hold starts back forever.
            if (_lastStart != DateTime.MinValue && now >= _lastStart && now - _lastStart < StartEvery) return false;
            _lastStart = now;
        }

        try
        {
            using var controller = new ServiceController(Name);
            if (controller.Status != ServiceControllerStatus.Running)
            {
                // A start already under way is only waited for, not asked for twice.
                if (controller.Status == ServiceControllerStatus.Stopped) controller.Start();
                controller.WaitForStatus(ServiceControllerStatus.Running, wait);
            }
            return true;
        }
        // No such service, or Windows refused the start (this account may not start services).
        catch (InvalidOperationException) { return false; }
        // Still not running when the wait ran out.
        catch (System.ServiceProcess.TimeoutException) { return false; }
    }

    /// <summary>
    /// Forget the last attempted start.
    /// </summary>
    public static void ResetBackoff()
    {
        // MinValue means no start attempt yet, so the next start is not held back.
        lock (Gate) _lastStart = DateTime.MinValue;
    }
}
