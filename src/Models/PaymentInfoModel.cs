/*
 * Carries what the payment info view needs: warnings, the order creation mode, the redirection
 * tip, the URL that starts the payment, and the terms of service options and links.
 */
using MelveVo.Plugin.Payments.NETOPIAPayments.Domain;
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Payments.NETOPIAPayments.Models;

public record PaymentInfoModel : BaseNopModel
{
    public IList<string> Warnings { get; set; } = new List<string>();
    public CreateOrderMode CreateOrderMode { get; set; }
    public string RedirectionTip { get; set; }
    public string StartPaymentUrl { get; set; }
    public bool TermsOfServiceRequired { get; set; }
    public bool TermsOfServicePopup { get; set; }
    public string TermsOfServiceUrl { get; set; }
    public string TermsOfServicePopupUrl { get; set; }
    public bool ExternalCheckoutPlugin { get; set; }
}
