/*
 * Reconciles the refunds GoCardless reports with the stored refund rows of one transaction.
 * Unknown refunds become external rows, statuses are advanced, unbooked refunds are booked against
 * the order, and the transaction's RefundedMinor is recomputed from the rows. Both callers in
 * these files run it through ProcessTransactionAsync, so it works under the order lock, and it
 * re-reads the transaction and order by id.
 */
using MelveVo.Plugin.Payments.GoCardlessPayment.Domain;
using MelveVo.Plugin.Payments.GoCardlessPayment.Domain.Api;
using MelveVo.Plugin.Payments.GoCardlessPayment.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Payments.GoCardlessPayment.Services
{
    public partial class GoCardlessPaymentManager : IGoCardlessPaymentManager
    {
        public async Task<GoCardlessProcessOutcome> ProcessWebhookRefundsAsync( int transactionId, IList<GoCardlessApiRefund> refunds,
            bool complete, string source)
        {
            var transaction = await _transactionService.GetTransactionByIdAsync(transactionId);
            var outcome = new GoCardlessProcessOutcome { Transaction = transaction };

            if (transaction == null)
                return outcome;

            var order = await _orderService.GetOrderByIdAsync(transaction.OrderId);
            outcome.Order = order;

            // Rows are loaded once and kept in this list, with new rows appended, so totals
            // computed later in the loop include refunds inserted earlier in the same call.
            var rows = (await _transactionService.GetRefundsByTransactionIdAsync(transaction.Id)).ToList();

            var now = DateTime.UtcNow;

            var refundDescription = $"Payment: {transaction.PaymentId}, Reference: {transaction.Reference}.";

            refunds ??= new List<GoCardlessApiRefund>();
            foreach (var refund in refunds.Where(r => r != null && !string.IsNullOrWhiteSpace(r.Id)))
            {
                // A refund linked to another payment is skipped; one with no payment link is still
                // processed.
                if (!string.IsNullOrWhiteSpace(refund.Links?.Payment) && !string.Equals(refund.Links.Payment, transaction.PaymentId, StringComparison.Ordinal))
                    continue;

                // Rows are matched by refund id first, then by the "refund_row_id" metadata parsed
                // as an integer, which finds a row whose RefundId is not stored yet.
                var row = rows.FirstOrDefault(r => string.Equals(r.RefundId, refund.Id, StringComparison.Ordinal));

                if (row == null && refund.Metadata != null && refund.Metadata.TryGetValue("refund_row_id", out var rowIdStr) && int.TryParse(rowIdStr, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var rowId))
                    row = rows.FirstOrDefault(r => r.Id == rowId);

                var status = GoCardlessStateMapper.MapRefundStatus(refund.Status);

                var currency = string.IsNullOrWhiteSpace(refund.Currency) ? transaction.CurrencyCode : GoCardlessCurrencyHelper.Normalize(refund.Currency);
                var formatted = FormatMinor(refund.Amount, currency);

                if (row == null)
                {
                    // An unmatched refund is recorded only when its status maps, is not Failed and
                    // its amount is positive. It is stored as external and unbooked.
                    if (!status.HasValue || status == GoCardlessRefundStatus.Failed || refund.Amount <= 0)
                        continue;

                    row = new GoCardlessRefund
                    {
                        TransactionId = transaction.Id,
                        OrderId = transaction.OrderId,
                        RefundId = Cut(refund.Id, 40),
                        AmountMinor = refund.Amount,
                        CurrencyCode = currency,
                        IsPartial = refund.Amount < transaction.AmountMinor,
                        IsExternal = true,
                        Booked = false,
                        Status = status.Value,
                        GcStatus = Cut(refund.Status, 30),
                        CreatedOnUtc = now,
                        UpdatedOnUtc = now
                    };

                    await _transactionService.InsertRefundAsync(row);
                    rows.Add(row);

                    await SaveOrderNoteAsync(order, $"GoCardless Webhook refund {refund.Id} of {formatted} detected! {refundDescription}", false, false);
                }

                // A row matched through metadata receives the GoCardless refund id here.
                if (string.IsNullOrWhiteSpace(row.RefundId))
                    row.RefundId = Cut(refund.Id, 40);

                row.GcStatus = Cut(refund.Status, 30);

                // The failed status and its order note are applied only on the first transition,
                // so repeated events do not add the note again.
                if (status == GoCardlessRefundStatus.Failed)
                {
                    if (row.Status != GoCardlessRefundStatus.Failed)
                    {
                        row.Status = GoCardlessRefundStatus.Failed;
                        row.Message = Cut($"GoCardless refund status: {refund.Status}.", 500);

                        await AddOrderNoteAsync(order, $"GoCardless Webhook refund {refund.Id} of {formatted} detected! {refundDescription} is {refund.Status}.{(row.Booked ? "" : "")}");
                    }
                }
                else if (status != null)
                {
                    // Paid always wins, Requested moves to Accepted, and any other stored status
                    // is kept as it is.
                    if (status == GoCardlessRefundStatus.Paid)
                        row.Status = GoCardlessRefundStatus.Paid;
                    else if (row.Status == GoCardlessRefundStatus.Requested)
                        row.Status = GoCardlessRefundStatus.Accepted;

                    if (!row.Booked && row.Status != GoCardlessRefundStatus.Failed && order != null)
                    {
                        // Booking is full when this row plus the other counted rows reach the
                        // transaction amount. For example, with a transaction of 10000, counted
                        // others of 4000 and this row at 6000, 10000 >= 10000 books it as full.
                        var otherRefundsTotal = rows.Where(r => r.IsCounted && r.Id != row.Id).Sum(r => r.AmountMinor);
                        await BookRefundAsync(order, row, transaction, row.AmountMinor + otherRefundsTotal >= transaction.AmountMinor);
                        // The order is re-read after booking so later refunds in the loop see its
                        // updated state.
                        order = await _orderService.GetOrderByIdAsync(order.Id);
                    }
                }

                row.UpdatedOnUtc = now;
                await _transactionService.UpdateRefundAsync(row);
            }

            if (complete)
            {
                // With a complete list, counted rows still Idle or CreateRequested whose refund id
                // is absent from it are marked failed as "Missing", with an order note.
                foreach (var row in rows.Where(r => (r.ProcessStatus == GoCardlessProcessStatus.Idle || r.ProcessStatus == GoCardlessProcessStatus.CreateRequested) && r.IsCounted && !refunds.Any(x => string.Equals(x?.Id, r.RefundId, StringComparison.Ordinal))))
                {
                    row.Status = GoCardlessRefundStatus.Failed;
                    row.Message = "Missing";
                    row.UpdatedOnUtc = now;
                    await _transactionService.UpdateRefundAsync(row);
                    await AddOrderNoteAsync(order, $"GoCardless Webhook refund {FormatMinor(row.AmountMinor, row.CurrencyCode)} of {refundDescription} Missing in the webhook.");
                }
            }

            // Recomputed from the rows whose IsCounted holds after the updates above, then saved
            // with the transaction.
            transaction.RefundedMinor = rows.Where(r => r.IsCounted).Sum(r => r.AmountMinor);

            await UpdateTransactionAsync(transaction, DateTime.UtcNow);

            if (_showDebugInfo)
            {
                await LogDebugAsync($"GoCardlessPaymentProcessor.ProcessWebhookRefundsAsync: WebhookProcessor: source={source} reference={transaction.Reference} apiRefundCount={refunds?.Count ?? 0} existingRefundRows={rows.Count} refundedMinor={FormatMinor(transaction.RefundedMinor, transaction.CurrencyCode)}");
            }

            return outcome;
        }
    }
}
