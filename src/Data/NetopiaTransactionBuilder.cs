/*
 * Defines the database table layout for payment transaction records, with one column per
 * NetopiaTransaction property. Amount, OrderTotal and RefundedAmount use decimal(18,4), while
 * CurrencyRate uses decimal(18,8) to keep eight fractional digits for conversion factors. Gateway
 * identifiers, the payment URL, masked card number, RRN, message, cart fingerprint and note are
 * nullable strings, each capped at its own length.
 */
using FluentMigrator.Builders.Create.Table;
using MelveVo.Plugin.Payments.NETOPIAPayments.Domain;
using Nop.Data.Mapping.Builders;

namespace MelveVo.Plugin.Payments.NETOPIAPayments.Data
{
    public class NetopiaTransactionBuilder : NopEntityBuilder<NetopiaTransaction>
    {
        /// <summary>
        /// Each string length set here is the most a stored value can hold, for example 64
        /// characters for NtpId and 1000 for PaymentUrl.
        /// </summary>
        public override void MapEntity(CreateTableExpressionBuilder table)
        {
            // PaidOnUtc is the only non-string column marked Nullable, so it alone may stay empty.
            // Every integer, Guid, decimal and other datetime column, including RefundedAmount and
            // OrderAttempts, needs a value on insert.
            table
                .WithColumn(nameof(NetopiaTransaction.OrderId)).AsInt32()
                .WithColumn(nameof(NetopiaTransaction.StoreId)).AsInt32()
                .WithColumn(nameof(NetopiaTransaction.CustomerId)).AsInt32()
                .WithColumn(nameof(NetopiaTransaction.OrderGuid)).AsGuid()
                .WithColumn(nameof(NetopiaTransaction.ModeId)).AsInt32()
                .WithColumn(nameof(NetopiaTransaction.NetopiaOrderId)).AsString(64).Nullable()
                .WithColumn(nameof(NetopiaTransaction.NtpId)).AsString(64).Nullable()
                .WithColumn(nameof(NetopiaTransaction.PaymentUrl)).AsString(1000).Nullable()
                .WithColumn(nameof(NetopiaTransaction.Amount)).AsDecimal(18, 4)
                .WithColumn(nameof(NetopiaTransaction.CurrencyCode)).AsString(3).Nullable()
                .WithColumn(nameof(NetopiaTransaction.CurrencyRate)).AsDecimal(18, 8)
                .WithColumn(nameof(NetopiaTransaction.OrderTotal)).AsDecimal(18, 4)
                .WithColumn(nameof(NetopiaTransaction.StatusId)).AsInt32()
                .WithColumn(nameof(NetopiaTransaction.NetopiaStatus)).AsInt32()
                .WithColumn(nameof(NetopiaTransaction.NetopiaMethod)).AsString(50).Nullable()
                .WithColumn(nameof(NetopiaTransaction.PanMasked)).AsString(32).Nullable()
                .WithColumn(nameof(NetopiaTransaction.Rrn)).AsString(64).Nullable()
                .WithColumn(nameof(NetopiaTransaction.Message)).AsString(500).Nullable()
                .WithColumn(nameof(NetopiaTransaction.CartFingerprint)).AsString(128).Nullable()
                .WithColumn(nameof(NetopiaTransaction.LanguageId)).AsInt32()
                .WithColumn(nameof(NetopiaTransaction.CurrencyId)).AsInt32()
                .WithColumn(nameof(NetopiaTransaction.OrderAttempts)).AsInt32()
                .WithColumn(nameof(NetopiaTransaction.RefundedAmount)).AsDecimal(18, 4)
                .WithColumn(nameof(NetopiaTransaction.Note)).AsString(1000).Nullable()
                .WithColumn(nameof(NetopiaTransaction.CreatedOnUtc)).AsDateTime2()
                .WithColumn(nameof(NetopiaTransaction.UpdatedOnUtc)).AsDateTime2()
                .WithColumn(nameof(NetopiaTransaction.PaidOnUtc)).AsDateTime2().Nullable();
        }
    }
}
