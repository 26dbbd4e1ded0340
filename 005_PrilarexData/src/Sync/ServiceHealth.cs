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
    /// Forget the last attempted start.
    /// </summary>
    public static void ResetBackoff()
    {
        // MinValue means no start attempt yet, so the next start is not held back.
        lock (Gate) _lastStart = DateTime.MinValue;
    }
}
