/*
 * Appends UTC-timestamped lines to a debug log file and can delete it or read it back. One
 * semaphore guards all three operations, so a read or delete never overlaps a write.
 */
namespace MelveVo.Plugin.Payments.GoCardlessPayment;

/// <summary>
/// The plug-in's debug log file (App_Data/GoCardless/debug.log under the host's base directory).
/// Callers write to it only when the showDebugInfo setting is on.
/// </summary>
public class ZENDATRALogger
{
    private readonly bool _enabled;
    private readonly string _logFilePath = Path.Combine(AppContext.BaseDirectory, "App_Data", "GoCardless", "debug.log");
    private readonly SemaphoreSlim _lock = new(1, 1);

    public ZENDATRALogger(bool enabled)
    {
        _enabled = enabled;
    }

    public string GetLogFilePath() => _logFilePath;

    public async Task LogMessageAsync(string message)
    {
        // Only writing checks the flag. ClearLogFile and ReadAllBytesAsync still work when logging
        // is off.
        if (!_enabled)
            return;

        await _lock.WaitAsync();
        try
        {
            // Creating the folder before each write lets the first message succeed when
            // App_Data/GoCardless does not exist yet.
            Directory.CreateDirectory(Path.GetDirectoryName(_logFilePath)!);
            await File.AppendAllTextAsync(_logFilePath, $"{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss.fff} UTC | {message}{Environment.NewLine}");
        }
        finally
        {
            _lock.Release();
        }
    }

    public void ClearLogFile()
    {
        _lock.Wait();
        try
        {
            if (File.Exists(_logFilePath))
                File.Delete(_logFilePath);
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task<byte[]?> ReadAllBytesAsync()
    {
        await _lock.WaitAsync();
        try
        {
            // Null, rather than an empty array, means no log file exists.
            return File.Exists(_logFilePath) ? await File.ReadAllBytesAsync(_logFilePath) : null;
        }
        finally
        {
            _lock.Release();
        }
    }
}
