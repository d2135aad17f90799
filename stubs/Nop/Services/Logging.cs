// Stand-in for nopCommerce's Nop.Services.Logging: the shop log, kept as Log entities the admin log page lists.
using Nop.Core.Domain;
using Nop.Core.Domain.Logging;

namespace Nop.Services.Logging;

public interface ILogger
{
    Task InformationAsync(string message, Exception exception = null);
    Task WarningAsync(string message, Exception exception = null);
    Task ErrorAsync(string message, Exception exception = null);
}

public class DefaultLogger(ShopData shopData) : ILogger
{
    /// <summary>
    /// Unlike nopCommerce, no customer, IP address, page URL or referrer is recorded and no
    /// ignore-word filtering is done.
    /// </summary>
    private Task InsertLogAsync(LogLevel level, string message, Exception exception)
    {
        shopData.Insert(new Log { LogLevel = level, ShortMessage = message, FullMessage = exception?.ToString(), CreatedOnUtc = DateTime.UtcNow });
        return Task.CompletedTask;
    }

    public Task InformationAsync(string message, Exception exception = null) => InsertLogAsync(LogLevel.Information, message, exception);
    public Task WarningAsync(string message, Exception exception = null) => InsertLogAsync(LogLevel.Warning, message, exception);
    public Task ErrorAsync(string message, Exception exception = null) => InsertLogAsync(LogLevel.Error, message, exception);
}
