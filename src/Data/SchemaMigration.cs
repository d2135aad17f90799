/*
 * Defines a FluentMigrator migration that creates the plugin's transaction and refund tables and
 * their indexes, and undoes it by dropping both tables. Up creates both tables from their entity
 * mappings first, then adds indexes that need those tables to exist. Every creation and drop is
 * guarded by an existence check, so running Up or Down again skips what is already in place.
 */
using FluentMigrator;
using Nop.Data.Extensions;
using Nop.Data.Migrations;
using MelveVo.Plugin.Payments.NETOPIAPayments.Domain;

namespace MelveVo.Plugin.Payments.NETOPIAPayments.Data;

/// <summary>
/// Schema migration for the NETOPIA plugin.
/// </summary>
[NopMigration("2026/10/22 12:07:19:5813026", "MelveVo.NETOPIAPayments base schema", MigrationProcessType.NoMatter)]
public class SchemaMigration : Migration
{
    /// <summary>
    /// The same table names also appear as string literals in Up and Down, so a rename has to be
    /// made in every place.
    /// </summary>
    private const string TransactionTableName = "ZENDATRA_NetopiaTransaction";
    private const string RefundTableName = "ZENDATRA_NetopiaRefund";

    /// <summary>Creates the plugin tables and their indexes.</summary>
    public override void Up()
    {
        // CreateTableIfNotExists builds each table from its entity's mapping and leaves an
        // existing table untouched.
        this.CreateTableIfNotExists<NetopiaTransaction>();
        this.CreateTableIfNotExists<NetopiaRefund>();

        // Unique index, so the database rejects a second transaction row with an NtpId that is
        // already stored.
        if (!Schema.Table("ZENDATRA_NetopiaTransaction").Index("UQ_NetopiaTransaction_ntpID").Exists())
            Create.Index("UQ_NetopiaTransaction_ntpID")
                .OnTable("ZENDATRA_NetopiaTransaction").OnColumn(nameof(NetopiaTransaction.NtpId)).Ascending()
                .WithOptions().Unique();

        if (!Schema.Table("ZENDATRA_NetopiaTransaction").Index("IX_NetopiaTransaction_OrderId").Exists())
            Create.Index("IX_NetopiaTransaction_OrderId")
                .OnTable("ZENDATRA_NetopiaTransaction").OnColumn(nameof(NetopiaTransaction.OrderId)).Ascending().WithOptions().NonClustered();

        if (!Schema.Table("ZENDATRA_NetopiaTransaction").Index("IX_NetopiaTransaction_Status").Exists())
            Create.Index("IX_NetopiaTransaction_Status")
                .OnTable("ZENDATRA_NetopiaTransaction").OnColumn(nameof(NetopiaTransaction.StatusId)).Ascending().WithOptions().NonClustered();

        if (!Schema.Table("ZENDATRA_NetopiaTransaction").Index("IX_NetopiaTransaction_Origin").Exists())
            Create.Index("IX_NetopiaTransaction_Origin")
                .OnTable("ZENDATRA_NetopiaTransaction").OnColumn(nameof(NetopiaTransaction.ModeId)).Ascending().WithOptions().NonClustered();

        if (!Schema.Table("ZENDATRA_NetopiaTransaction").Index("IX_NetopiaTransaction_CreatedOnUtc").Exists())
            Create.Index("IX_NetopiaTransaction_CreatedOnUtc")
                .OnTable("ZENDATRA_NetopiaTransaction").OnColumn(nameof(NetopiaTransaction.CreatedOnUtc)).Ascending().WithOptions().NonClustered();

        // Composite key with StatusId first, so it serves filters on status, optionally narrowed
        // by CreatedOnUtc, but not filters on CreatedOnUtc alone, which the single-column index
        // above handles.
        if (!Schema.Table("ZENDATRA_NetopiaTransaction").Index("IX_NetopiaTransaction_Dashboard").Exists())
            Create.Index("IX_NetopiaTransaction_Dashboard")
                .OnTable("ZENDATRA_NetopiaTransaction").OnColumn(nameof(NetopiaTransaction.StatusId)).Ascending()
                .OnColumn(nameof(NetopiaTransaction.CreatedOnUtc)).Ascending().WithOptions().NonClustered();

        // NetopiaMethod leads this key, with StatusId second.
        if (!Schema.Table("ZENDATRA_NetopiaTransaction").Index("IX_NetopiaTransaction_Analytics").Exists())
            Create.Index("IX_NetopiaTransaction_Analytics")
                .OnTable("ZENDATRA_NetopiaTransaction").OnColumn(nameof(NetopiaTransaction.NetopiaMethod)).Ascending()
                .OnColumn(nameof(NetopiaTransaction.StatusId)).Ascending().WithOptions().NonClustered();

        // The refund table gets its own OrderId and StatusId indexes, mirroring those on the
        // transaction table.
        if (!Schema.Table("ZENDATRA_NetopiaRefund").Index("IX_NetopiaRefund_OrderId").Exists())
            Create.Index("IX_NetopiaRefund_OrderId")
                .OnTable("ZENDATRA_NetopiaRefund").OnColumn(nameof(NetopiaRefund.OrderId)).Ascending().WithOptions().NonClustered();

        if (!Schema.Table("ZENDATRA_NetopiaRefund").Index("IX_NetopiaRefund_Status").Exists())
            Create.Index("IX_NetopiaRefund_Status")
                .OnTable("ZENDATRA_NetopiaRefund").OnColumn(nameof(NetopiaRefund.StatusId)).Ascending().WithOptions().NonClustered();
    }

    /// <summary>Drops the plugin tables.</summary>
    public override void Down()
    {
        // Tables are dropped in reverse creation order, and dropping a table also removes its
        // indexes, so Down needs no separate index deletes.
        if (Schema.Table("ZENDATRA_NetopiaRefund").Exists())
            Delete.Table("ZENDATRA_NetopiaRefund");

        if (Schema.Table("ZENDATRA_NetopiaTransaction").Exists())
            Delete.Table("ZENDATRA_NetopiaTransaction");
    }
}
