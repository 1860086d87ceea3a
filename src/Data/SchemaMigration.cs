/*
 * Runs once as a platform migration. AutoReversingMigration derives the down step by undoing these
 * Create calls in reverse order.
 */
using FluentMigrator;
using MelveVo.Plugin.Payments.GoCardlessPayment.Domain;
using Nop.Data.Extensions;
using Nop.Data.Migrations;

namespace MelveVo.Plugin.Payments.GoCardlessPayment.Data;

/// <summary>
/// Creates the plug-in's tables for transactions, refunds and received webhook events
/// </summary>
[NopMigration("2025/01/01 00:00:00", "Payments.GoCardless base schema")]
public class SchemaMigration : AutoReversingMigration
{
    public override void Up()
    {
        Create.TableFor<GoCardlessTransaction>();
        Create.TableFor<GoCardlessRefund>();
        Create.TableFor<GoCardlessEvent>();
        // A second insert of the same webhook event id fails on this unique index, so the database
        // itself rejects duplicate events.
        Create.Index().OnTable(nameof(GoCardlessEvent)).OnColumn(nameof(GoCardlessEvent.EventId)).Ascending().WithOptions().Unique();
    }
}
