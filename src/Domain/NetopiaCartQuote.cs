/*
 * Plain holder for a priced cart: the order GUID and whether it was reused, the store total and
 * the payment amount with its currency, rate and fingerprint, and the chosen language and currency
 * IDs.
 */
using Nop.Core.Domain.Directory;

namespace MelveVo.Plugin.Payments.NETOPIAPayments.Domain;

public class NetopiaCartQuote
{
    public Guid OrderGuid { get; set; }

    public bool Reused { get; set; }

    public decimal OrderTotal { get; set; }

    public decimal Amount { get; set; }

    public Currency Currency { get; set; }

    public string CurrencyCode { get; set; }

    public decimal Rate { get; set; }

    public string Fingerprint { get; set; }

    public int LanguageId { get; set; }

    public int CurrencyId { get; set; }

    public string Language { get; set; }
}
