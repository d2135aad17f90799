// Stand-in for the nopCommerce shop's admin area: orders and their payment buttons, plug-ins, system warnings, schedule tasks, log.
using Microsoft.AspNetCore.Mvc;
using Nop.Core.Domain;
using Nop.Core.Domain.Logging;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.ScheduleTasks;
using Nop.Services.Events;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;
using Nop.Web.Areas.Admin.Models.Common;
using Nop.Web.Framework;

namespace NopHost.Controllers;

[Area(AreaNames.ADMIN)]
public class AdminController(ShopData shop, IPluginService pluginService, IPaymentPluginManager paymentPluginManager,
    IOrderProcessingService orderProcessingService, INotificationService notificationService) : Controller
{
    [HttpGet("/Admin")]
    public IActionResult Index() =>
        View(shop.Plugins.Select(d => (d, d.Installed ? pluginService.GetPluginInstance(d).GetConfigurationPageUrl() : null)).ToList());

    /// <summary>
    /// The plug-in is installed or uninstalled at once, whereas nopCommerce's admin only marks it
    /// and applies the change when the application restarts.
    /// </summary>
    [HttpPost("/Admin/Plugins/{install:bool}")]
    public async Task<IActionResult> Install(bool install, string systemName)
    {
        var descriptor = shop.Plugins.First(d => (d.SystemName ?? "") == (systemName ?? ""));
        if (install && !descriptor.Installed)
            await pluginService.InstallPluginAsync(descriptor);
        else if (!install && descriptor.Installed)
            await pluginService.UninstallPluginAsync(descriptor);
        notificationService.SuccessNotification($"The plug-in has been {(install ? "installed" : "uninstalled")}.");
        return RedirectToAction(nameof(Index));
    }

    [HttpGet("/Admin/Orders")]
    public IActionResult Orders() => View(shop.All<Order>().Where(o => !o.Deleted).OrderByDescending(o => o.Id).ToList());

    [HttpGet("/Admin/Orders/{id:int}")]
    public async Task<IActionResult> Order(int id)
    {
        var order = shop.GetById<Order>(id);
        if (order == null)
            return NotFound();
        var method = await paymentPluginManager.LoadPluginBySystemNameAsync(order.PaymentMethodSystemName);
        return View(new OrderPage(order, shop.All<OrderNote>().Where(n => n.OrderId == id).ToList(),
            method != null && await method.CanRePostProcessPaymentAsync(order),
            method?.SupportCapture == true && order.PaymentStatus == PaymentStatus.Authorized && order.OrderStatus != OrderStatus.Cancelled,
            method?.SupportRefund == true && orderProcessingService.CanRefundOffline(order),
            method?.SupportPartiallyRefund == true && orderProcessingService.CanPartiallyRefundOffline(order, order.OrderTotal - order.RefundedAmount),
            method?.SupportVoid == true && orderProcessingService.CanVoidOffline(order)));
    }

    [HttpPost("/Admin/Orders/{id:int}/{operation}")]
    public async Task<IActionResult> OrderOperation(int id, string operation, decimal amountToRefund)
    {
        var order = shop.GetById<Order>(id);
        var errors = operation switch
        {
            "capture" => await orderProcessingService.CaptureAsync(order),
            "refund" => await orderProcessingService.RefundAsync(order),
            "partialrefund" => await orderProcessingService.PartiallyRefundAsync(order, amountToRefund),
            "void" => await orderProcessingService.VoidAsync(order),
            _ => ["Unknown operation."]
        };
        foreach (var error in errors)
            notificationService.ErrorNotification(error);
        if (!errors.Any())
            notificationService.SuccessNotification($"Order #{id}: {operation} done.");
        return RedirectToAction(nameof(Order), new { id });
    }

    [HttpGet("/Admin/Warnings")]
    public async Task<IActionResult> Warnings([FromServices] IEventPublisher eventPublisher)
    {
        // Only the warnings that the event's consumers add are listed, whereas nopCommerce's
        // system-warnings page runs its own built-in checks before it publishes this event.
        var warningEvent = new SystemWarningCreatedEvent();
        await eventPublisher.PublishAsync(warningEvent);
        return View(warningEvent.SystemWarnings);
    }

    [HttpGet("/Admin/Tasks")]
    public async Task<IActionResult> Tasks([FromServices] IScheduleTaskService taskService) => View(await taskService.GetAllTasksAsync(true));

    [HttpPost("/Admin/Tasks/{id:int}/run")]
    public async Task<IActionResult> RunTask(int id, [FromServices] IScheduleTaskRunner taskRunner)
    {
        var task = shop.GetById<ScheduleTask>(id);
        await taskRunner.ExecuteAsync(task);
        notificationService.SuccessNotification($"Task '{task.Name}' has run ({(task.LastSuccessUtc >= task.LastStartUtc ? "succeeded" : "failed, see the log")}).");
        return RedirectToAction(nameof(Tasks));
    }
}

[Area(AreaNames.ADMIN)]
public class LogController(ShopData shop) : Controller
{
    [HttpGet("/Admin/Log/List")]
    public IActionResult List() => View(shop.All<Log>().OrderByDescending(l => l.Id).ToList());
}
