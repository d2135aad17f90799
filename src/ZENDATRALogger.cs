using Nop.Core.Infrastructure;

namespace MelveVo.Plugin.Payments.NETOPIAPayments;

/// <summary>
/// The plug-in's debug log: a text file in the shop's App_Data folder
/// </summary>
public class ZENDATRALogger
{
    private static readonly SemaphoreSlim _lock = new(1, 1);
    private readonly INopFileProvider _fileProvider;

    public ZENDATRALogger(INopFileProvider fileProvider)
    {
        _fileProvider = fileProvider;
    }

    public string GetLogFilePath() => _fileProvider.MapPath("~/App_Data/MelveVoNETOPIAPayments.log");

    public async Task LogMessageAsync(string message)
    {
        var path = GetLogFilePath();
        await _lock.WaitAsync();
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            await File.AppendAllTextAsync(path, $"{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss.fff} {message}{Environment.NewLine}");
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task<byte[]> ReadAllBytesAsync()
    {
        var path = GetLogFilePath();
        await _lock.WaitAsync();
        try
        {
            return File.Exists(path) ? await File.ReadAllBytesAsync(path) : null;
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
            File.Delete(GetLogFilePath());
        }
        finally
        {
            _lock.Release();
        }
    }
}
