// Stand-in for nopCommerce's Nop.Services.Messages: admin notifications, queued for the shop's page to show.
using Nop.Core.Domain;

namespace Nop.Services.Messages;

public enum NotifyType
{
    Success,
    Error,
    Warning
}

public class NotifyData
{
    public NotifyType Type { get; set; }
    public string Message { get; set; }
    public bool Encode { get; set; }
}

public interface INotificationService
{
    void SuccessNotification(string message, bool encode = true);
    void WarningNotification(string message, bool encode = true);
    void ErrorNotification(string message, bool encode = true);
}

public class NotificationService(ShopData shopData) : INotificationService
{
    /// <summary>
    /// Queued in ShopData here; nopCommerce keeps notifications in the request's TempData.
    /// </summary>
    private void Notify(NotifyType type, string message, bool encode) =>
        shopData.Notifications.Enqueue(new NotifyData { Type = type, Message = message, Encode = encode });

    public void SuccessNotification(string message, bool encode = true) => Notify(NotifyType.Success, message, encode);
    public void WarningNotification(string message, bool encode = true) => Notify(NotifyType.Warning, message, encode);
    public void ErrorNotification(string message, bool encode = true) => Notify(NotifyType.Error, message, encode);
}
