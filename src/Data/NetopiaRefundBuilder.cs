/*
 * Defines the database table layout for refund records, with one column per NetopiaRefund
 * property. Ids and the status are integers, both money amounts are decimal(18,4) and the
 * timestamps are datetime2, while gateway identifiers, currency, source and message are nullable
 * strings with fixed maximum lengths.
 */
using FluentMigrator.Builders.Create.Table;
using MelveVo.Plugin.Payments.NETOPIAPayments.Domain;
using Nop.Data.Mapping.Builders;

namespace MelveVo.Plugin.Payments.NETOPIAPayments.Data
{
    public class NetopiaRefundBuilder : NopEntityBuilder<NetopiaRefund>
    {
        public override void MapEntity(CreateTableExpressionBuilder table)
        {
            // Amount, AmountPrimary, StatusId and both timestamps have no Nullable call, so every
            // refund row must supply them. CurrencyCode holds at most three characters.
            table
                .WithColumn(nameof(NetopiaRefund.TransactionId)).AsInt32()
                .WithColumn(nameof(NetopiaRefund.OrderId)).AsInt32()
                .WithColumn(nameof(NetopiaRefund.StoreId)).AsInt32()
                .WithColumn(nameof(NetopiaRefund.NtpId)).AsString(64).Nullable()
                .WithColumn(nameof(NetopiaRefund.NetopiaOrderId)).AsString(64).Nullable()
                .WithColumn(nameof(NetopiaRefund.Amount)).AsDecimal(18, 4)
                .WithColumn(nameof(NetopiaRefund.CurrencyCode)).AsString(3).Nullable()
                .WithColumn(nameof(NetopiaRefund.AmountPrimary)).AsDecimal(18, 4)
                .WithColumn(nameof(NetopiaRefund.StatusId)).AsInt32()
                .WithColumn(nameof(NetopiaRefund.Source)).AsString(50).Nullable()
                .WithColumn(nameof(NetopiaRefund.Message)).AsString(500).Nullable()
                .WithColumn(nameof(NetopiaRefund.CreatedOnUtc)).AsDateTime2()
                .WithColumn(nameof(NetopiaRefund.UpdatedOnUtc)).AsDateTime2();
        }
    }
}
