/*
 * Entity row for one NETOPIA payment attempt of a store order. It holds store, customer and order
 * links, the NETOPIA order and payment IDs and the payment URL. It also holds the amount with its
 * currency, rate and order total, the plugin status and raw NETOPIA status, card and RRN data, the
 * cart fingerprint, the language and currency, the attempt and refunded totals, and UTC
 * timestamps. Status and Mode are typed views over the stored integer columns StatusId and ModeId.
 */
using Nop.Core;

namespace MelveVo.Plugin.Payments.NETOPIAPayments.Domain
{
    public class NetopiaTransaction : BaseEntity 
    {
        public int StoreId { get; set; }
        public int CustomerId { get; set; }
        public System.Guid OrderGuid { get; set; }
        public int OrderId { get; set; }
        public int ModeId { get; set; }
        public string NetopiaOrderId { get; set; }
        public string NtpId { get; set; }
        public string PaymentUrl { get; set; }
        public decimal Amount { get; set; }
        public string CurrencyCode { get; set; }
        public decimal CurrencyRate { get; set; }
        public decimal OrderTotal { get; set; }
        public int StatusId { get; set; }
        public int NetopiaStatus { get; set; }
        public string NetopiaMethod { get; set; }
        public string PanMasked { get; set; }
        public string Rrn { get; set; }
        public string Message { get; set; }
        public string CartFingerprint { get; set; }
        public int LanguageId { get; set; }
        public int CurrencyId { get; set; }
        public int OrderAttempts { get; set; }
        public decimal RefundedAmount { get; set; }
        public string Note { get; set; }
        public System.DateTime CreatedOnUtc { get; set; }
        public System.DateTime UpdatedOnUtc { get; set; }
        public System.DateTime? PaidOnUtc { get; set; }

        /// <summary>
        /// Внутренний статус плагина
        /// </summary>
        public NetopiaTransactionStatus Status
        {
            // Plain cast both ways, with no validation. Writing Status rewrites StatusId, and an
            // undefined StatusId still reads back without an error.
            get => (NetopiaTransactionStatus)StatusId;
            set => StatusId = (int)value;
        }

        /// <see cref="CreateOrderMode"/>
        public CreateOrderMode Mode
        {
            // Same unchecked cast pattern as Status, kept in ModeId.
            get => (CreateOrderMode)ModeId;
            set => ModeId = (int)value;
        }
    }
}
