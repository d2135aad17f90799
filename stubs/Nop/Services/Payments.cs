// Stand-in for nopCommerce's Nop.Services.Payments: the payment method contract, its requests and results, the payment plug-in manager.
using Microsoft.AspNetCore.Http;
using Nop.Core.Domain;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Services.Plugins;

namespace Nop.Services.Payments;

public interface IPaymentMethod : IPlugin
{
    Task<ProcessPaymentResult> ProcessPaymentAsync(ProcessPaymentRequest processPaymentRequest);
    Task PostProcessPaymentAsync(PostProcessPaymentRequest postProcessPaymentRequest);
    Task<bool> HidePaymentMethodAsync(IList<ShoppingCartItem> cart);
    Task<decimal> GetAdditionalHandlingFeeAsync(IList<ShoppingCartItem> cart);
    Task<CapturePaymentResult> CaptureAsync(CapturePaymentRequest capturePaymentRequest);
    Task<RefundPaymentResult> RefundAsync(RefundPaymentRequest refundPaymentRequest);
    Task<VoidPaymentResult> VoidAsync(VoidPaymentRequest voidPaymentRequest);
    Task<bool> CanRePostProcessPaymentAsync(Order order);
    Task<IList<string>> ValidatePaymentFormAsync(IFormCollection form);
    Task<ProcessPaymentRequest> GetPaymentInfoAsync(IFormCollection form);
    Type GetPublicViewComponent();
    Task<string> GetPaymentMethodDescriptionAsync();
    bool SupportCapture { get; }
    bool SupportPartiallyRefund { get; }
    bool SupportRefund { get; }
    bool SupportVoid { get; }
    bool SkipPaymentInfo { get; }
}

public class ProcessPaymentRequest
{
    public int StoreId { get; set; }
    public int CustomerId { get; set; }
    public Guid OrderGuid { get; set; }
    public bool OrderGuidGenerationEnabled { get; set; } = true;
    public decimal OrderTotal { get; set; }
    public string PaymentMethodSystemName { get; set; }
    public string CurrencyCode { get; set; }
    public int CustomerLanguageId { get; set; }
    public int CustomerTaxDisplayTypeId { get; set; }
}

public class PostProcessPaymentRequest
{
    public Order Order { get; set; }
}

public class CapturePaymentRequest
{
    public Order Order { get; set; }
}

public class RefundPaymentRequest
{
    public Order Order { get; set; }
    public decimal AmountToRefund { get; set; }
    public bool IsPartialRefund { get; set; }
}

public class VoidPaymentRequest
{
    public Order Order { get; set; }
}

public abstract class PaymentResultBase
{
    public IList<string> Errors { get; set; } = new List<string>();
    public bool Success => !Errors.Any();
    public void AddError(string error) => Errors.Add(error);
    public PaymentStatus NewPaymentStatus { get; set; } = PaymentStatus.Pending;
}

public class ProcessPaymentResult : PaymentResultBase
{
    public string AuthorizationTransactionId { get; set; }
    public string AuthorizationTransactionCode { get; set; }
    public string AuthorizationTransactionResult { get; set; }
    public string CaptureTransactionId { get; set; }
    public string CaptureTransactionResult { get; set; }
}

public class CapturePaymentResult : PaymentResultBase
{
    public string CaptureTransactionId { get; set; }
    public string CaptureTransactionResult { get; set; }
}

public class RefundPaymentResult : PaymentResultBase
{
}

public class VoidPaymentResult : PaymentResultBase
{
}

public interface IPaymentPluginManager
{
    /// <summary>The installed payment plug-in with this system name (the empty name included), or null.</summary>
    Task<IPaymentMethod> LoadPluginBySystemNameAsync(string systemName);
    bool IsPluginActive(IPaymentMethod paymentMethod);
}

public class PaymentPluginManager(ShopData shopData, IPluginService pluginService) : IPaymentPluginManager
{
    public Task<IPaymentMethod> LoadPluginBySystemNameAsync(string systemName)
    {
        // A null or empty name matches a descriptor whose SystemName is null or empty, unlike
        // nopCommerce's payment plug-in manager, which returns null for an empty name.
        var descriptor = shopData.Plugins.FirstOrDefault(d => d.Installed && (d.SystemName ?? "") == (systemName ?? "")
            && typeof(IPaymentMethod).IsAssignableFrom(d.PluginType));
        return Task.FromResult(descriptor == null ? null : (IPaymentMethod)pluginService.GetPluginInstance(descriptor));
    }

    /// <summary>
    /// Active here means only installed, unlike nopCommerce, which also requires the system name to
    /// be among the active payment methods in the payment settings.
    /// </summary>
    public bool IsPluginActive(IPaymentMethod paymentMethod) => paymentMethod?.PluginDescriptor?.Installed == true;
}
