/*
 * Entity row for one refund against a NETOPIA transaction. It links the transaction, order and
 * store, the NETOPIA IDs, the amount in the refund currency and in the primary currency, a status,
 * a source, a message and UTC timestamps.
 */
using Nop.Core;

namespace MelveVo.Plugin.Payments.NETOPIAPayments.Domain
{
    public class NetopiaRefund : BaseEntity 
    {
        public int TransactionId { get; set; }
        public int OrderId { get; set; }
        public int StoreId { get; set; }
        public string NtpId { get; set; }
        public string NetopiaOrderId { get; set; }
        public decimal Amount { get; set; }
        public string CurrencyCode { get; set; }
        public decimal AmountPrimary { get; set; }
        public int StatusId { get; set; }
        public string Source { get; set; }
        public string Message { get; set; }
        public System.DateTime CreatedOnUtc { get; set; }
        public System.DateTime UpdatedOnUtc { get; set; }

        /// <summary>
        /// Typed view over StatusId. The cast does no range check, so any stored integer reads back
        /// as an enum value even when no member is defined for it.
        /// </summary>
        public NetopiaRefundStatus Status
        {
            get => (NetopiaRefundStatus)StatusId;
            set => StatusId = (int)value;
        }
    }
}
