using System;
using FluentMigrator.Builders.Create.Table;
using MelveVo.Plugin.Payments.NETOPIAPayments.Domain;
using Nop.Data;
using Nop.Data.Mapping.Builders;

namespace MelveVo.Plugin.Payments.NETOPIAPayments.Data
{
    public class NetopiaRefundBuilder : NopEntityBuilder<NetopiaRefund>
    {
        public override void MapEntity(CreateTableExpressionBuilder table)
        {
            table
                .WithColumn(nameof(NetopiaRefund.OrderId)).AsInt32()
                .WithColumn(nameof(NetopiaRefund.NetopiaTransactionId)).AsInt32()
                .WithColumn(nameof(NetopiaRefund.CustomerId)).AsInt32()
                .WithColumn(nameof(NetopiaRefund.RefundReference)).AsString(64).Nullable()
                .WithColumn(nameof(NetopiaRefund.GatewayOperationId)).AsString(64).Nullable()
                .WithColumn(nameof(NetopiaRefund.Amount)).AsDecimal(18, 4)
                .WithColumn(nameof(NetopiaRefund.GatewayCurrency)).AsString(3).Nullable()
                .WithColumn(nameof(NetopiaRefund.RefundedAmount)).AsDecimal(18, 4)
                .WithColumn(nameof(NetopiaRefund.GatewayStatus)).AsInt32()
                .WithColumn(nameof(NetopiaRefund.GatewayRrn)).AsString(20).Nullable()
                .WithColumn(nameof(NetopiaRefund.ErrorMessage)).AsString(500).Nullable();
        }
    }
}
