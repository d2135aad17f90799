using System;
using FluentMigrator.Builders.Create.Table;
using MelveVo.Plugin.Payments.NETOPIAPayments.Domain;
using Nop.Data;
using Nop.Data.Mapping.Builders;

namespace MelveVo.Plugin.Payments.NETOPIAPayments.Data
{
    public class NetopiaTransactionBuilder : NopEntityBuilder<NetopiaTransaction>
    {
        public override void MapEntity(CreateTableExpressionBuilder table)
        {
            table
                .WithColumn(nameof(NetopiaTransaction.OrderId)).AsInt32()
                .WithColumn(nameof(NetopiaTransaction.StoreId)).AsInt32()
                .WithColumn(nameof(NetopiaTransaction.OrderGuid)).AsGuid()
                .WithColumn(nameof(NetopiaTransaction.PaymentTransactionId)).AsInt32()
                .WithColumn(nameof(NetopiaTransaction.RecurringPaymentHistoryId)).AsInt32()
                .WithColumn(nameof(NetopiaTransaction.PosSignature)).AsString(64).NotNullable()
                .WithColumn(nameof(NetopiaTransaction.NetopiaOperationId)).AsString(64).Nullable()
                .WithColumn(nameof(NetopiaTransaction.PaymentUrl)).AsString(1000).Nullable()
                .WithColumn(nameof(NetopiaTransaction.GatewayAmount)).AsDecimal(18, 4)
                .WithColumn(nameof(NetopiaTransaction.GatewayCurrency)).AsString(3).Nullable()
                .WithColumn(nameof(NetopiaTransaction.ExchangeRate)).AsDecimal(18, 8)
                .WithColumn(nameof(NetopiaTransaction.GatewayAdditionalCharge)).AsDecimal(18, 4)
                .WithColumn(nameof(NetopiaTransaction.GatewayStatus)).AsInt32()
                .WithColumn(nameof(NetopiaTransaction.DecOrNrec)).AsInt32()
                .WithColumn(nameof(NetopiaTransaction.Tds2Method)).AsString(50).Nullable()
                .WithColumn(nameof(NetopiaTransaction.Tds2ThreeDsServerTransId)).AsString(32).Nullable()
                .WithColumn(nameof(NetopiaTransaction.Tds2AuthenticationToken)).AsString(64).Nullable()
                .WithColumn(nameof(NetopiaTransaction.Tds2ChallengeUrl)).AsString(500).Nullable()
                .WithColumn(nameof(NetopiaTransaction.Tds2Protocol)).AsString(32).Nullable()
                .WithColumn(nameof(NetopiaTransaction.AuthCode)).AsInt32()
                .WithColumn(nameof(NetopiaTransaction.IpnStatus)).AsInt32()
                .WithColumn(nameof(NetopiaTransaction.AdoptionLockedUntilUtcTicks)).AsInt32()
                .WithColumn(nameof(NetopiaTransaction.GatewayCapturedAmount)).AsDecimal(18, 4)
                .WithColumn(nameof(NetopiaTransaction.AdditionalDataJson)).AsString(1000).Nullable();
        }
    }
}
