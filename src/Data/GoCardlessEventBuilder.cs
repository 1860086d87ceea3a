using FluentMigrator.Builders.Create.Table;
using MelveVo.Plugin.Payments.GoCardlessPayment.Domain;
using Nop.Data.Mapping.Builders;

namespace MelveVo.Plugin.Payments.GoCardlessPayment.Data;

/// <summary>
/// Maps the webhook events table's EventId to the length the events are stored with, so the unique index can hold it
/// </summary>
public class GoCardlessEventBuilder : NopEntityBuilder<GoCardlessEvent>
{
    public override void MapEntity(CreateTableExpressionBuilder table)
    {
        table.WithColumn(nameof(GoCardlessEvent.EventId)).AsString(40).NotNullable();
    }
}
