/*
 * Stores and looks up NETOPIA payment transactions and their refunds through two repositories.
 * Before each insert or update it stamps UTC times and cuts long text fields to fixed lengths.
 * Lookups return null or an empty list without querying when given an id of zero or less, an empty
 * Guid or a blank string. Per-order and per-transaction lists come back newest first. The
 * reconciliation, expiry and refund batch queries cap how many rows they return, so a background
 * pass handles a bounded batch on each call.
 */
using MelveVo.Plugin.Payments.NETOPIAPayments.Domain;
using Nop.Data;

namespace MelveVo.Plugin.Payments.NETOPIAPayments.Services;

/// <summary>
/// Provides access to NETOPIA transaction snapshots.
/// </summary>
public class NetopiaTransactionService : INetopiaTransactionService
{
    #region Fields

    private readonly IRepository<NetopiaTransaction> _transactionRepository;
    private readonly IRepository<NetopiaRefund> _refundRepository;

    #endregion

    #region Ctor

    public NetopiaTransactionService(IRepository<NetopiaTransaction> transactionRepository,
        IRepository<NetopiaRefund> refundRepository)
    {
        _transactionRepository = transactionRepository;
        _refundRepository = refundRepository;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Null or empty strings, and strings already within the limit, come back unchanged; a
    /// 1200-character value with a limit of 1000 keeps only its first 1000 characters.
    /// </summary>
    private static string Truncate(string value, int maxLength)
    {
        return string.IsNullOrEmpty(value) || value.Length <= maxLength
            ? value
            : value[..maxLength];
    }

    /// <summary>
    /// Only these seven string fields are shortened, each to its own limit; every other field is
    /// written as given.
    /// </summary>
    private static void TruncateTransaction(NetopiaTransaction transaction)
    {
        transaction.Note = Truncate(transaction.Note, 1000);
        transaction.Message = Truncate(transaction.Message, 500);
        transaction.PaymentUrl = Truncate(transaction.PaymentUrl, 1000);
        transaction.NtpId = Truncate(transaction.NtpId, 64);
        transaction.NetopiaMethod = Truncate(transaction.NetopiaMethod, 50);
        transaction.PanMasked = Truncate(transaction.PanMasked, 32);
        transaction.Rrn = Truncate(transaction.Rrn, 64);
    }

    public virtual async Task InsertTransactionAsync(NetopiaTransaction transaction)
    {
        ArgumentNullException.ThrowIfNull(transaction);

        var utcNow = DateTime.UtcNow;
        // A creation time set by the caller is kept, and only the unset default value is replaced,
        // so imported or back-dated rows keep their original time.
        if (transaction.CreatedOnUtc == default)
            transaction.CreatedOnUtc = utcNow;

        // On a fresh insert both timestamps come from the same reading of the clock, so
        // CreatedOnUtc and UpdatedOnUtc are equal.
        transaction.UpdatedOnUtc = utcNow;
        TruncateTransaction(transaction);

        await _transactionRepository.InsertAsync(transaction, false);
    }

    public virtual async Task UpdateTransactionAsync(NetopiaTransaction transaction)
    {
        ArgumentNullException.ThrowIfNull(transaction);

        // CreatedOnUtc is left untouched here; only the modification time moves forward.
        transaction.UpdatedOnUtc = DateTime.UtcNow;
        TruncateTransaction(transaction);

        await _transactionRepository.UpdateAsync(transaction, false);
    }
    public virtual async Task<NetopiaTransaction> GetTransactionByIdAsync(int id)
    {
        if (id <= 0)
            return null;

        return await _transactionRepository.Table
            .FirstOrDefaultAsync(transaction => transaction.Id == id);
    }
    public virtual async Task<NetopiaTransaction> GetTransactionByNetopiaOrderIdAsync(string netopiaOrderId)
    {
        if (string.IsNullOrWhiteSpace(netopiaOrderId))
            return null;

        // The argument is trimmed but the stored column is compared exactly, so " ABC " finds a
        // row holding "ABC" but not one stored with spaces.
        netopiaOrderId = netopiaOrderId.Trim();
        return await _transactionRepository.Table
            .FirstOrDefaultAsync(transaction => transaction.NetopiaOrderId == netopiaOrderId);
    }

    public virtual async Task<NetopiaTransaction> GetTransactionByNtpIdAsync(string ntpId)
    {
        if (string.IsNullOrWhiteSpace(ntpId))
            return null;

        ntpId = ntpId.Trim();
        // Several rows can share one NtpId; the newest by CreatedOnUtc wins, and a tie on time
        // goes to the higher Id.
        return await _transactionRepository.Table
            .Where(transaction => transaction.NtpId == ntpId)
            .OrderByDescending(transaction => transaction.CreatedOnUtc)
            .ThenByDescending(transaction => transaction.Id)
            .FirstOrDefaultAsync();
    }
    public virtual async Task<IList<NetopiaTransaction>> GetTransactionsByOrderGuidAsync(Guid orderGuid)
    {
        if (orderGuid == Guid.Empty)
            return new List<NetopiaTransaction>();

        return await _transactionRepository.Table
            .Where(transaction => transaction.OrderGuid == orderGuid)
            .OrderByDescending(transaction => transaction.CreatedOnUtc)
            .ThenByDescending(transaction => transaction.Id)
            .ToListAsync();
    }

    public virtual async Task<IList<NetopiaTransaction>> GetTransactionsByOrderIdAsync(int orderId)
    {
        if (orderId <= 0)
            return new List<NetopiaTransaction>();

        return await _transactionRepository.Table
            .Where(transaction => transaction.OrderId == orderId)
            .OrderByDescending(transaction => transaction.CreatedOnUtc)
            .ThenByDescending(transaction => transaction.Id)
            .ToListAsync();
    }

    /// <summary>
    /// Finds a recent after-payment attempt for the same cart that is still Started and has no
    /// order yet (OrderId 0), so it can be reused instead of starting a new one. storeId is not
    /// checked and is matched as given, including 0. Only rows created at or after sinceUtc
    /// qualify.
    /// </summary>
    public virtual async Task<NetopiaTransaction> GetReusableAfterPaymentTransactionAsync(int customerId,
        int storeId, string fingerprint, DateTime sinceUtc)
    {
        if (customerId <= 0 || string.IsNullOrWhiteSpace(fingerprint))
            return null;

        var modeId = (int)CreateOrderMode.AfterPayment;
        var statusId = (int)NetopiaTransactionStatus.Started;

        return await _transactionRepository.Table
            .Where(transaction => transaction.CustomerId == customerId
                && transaction.StoreId == storeId
                && transaction.ModeId == modeId
                && transaction.OrderId == 0
                && transaction.StatusId == statusId
                && transaction.CartFingerprint == fingerprint
                && transaction.CreatedOnUtc >= sinceUtc)
            .OrderByDescending(transaction => transaction.CreatedOnUtc)
            .ThenByDescending(transaction => transaction.Id)
            .FirstOrDefaultAsync();
    }

    /// <summary>
    /// Both ends of the creation window are inclusive. OrderFailed rows are retried only while
    /// OrderAttempts stays below NetopiaDefaults.MaxOrderAttempts; with a limit of 3, a row at 2
    /// attempts is returned and one at 3 is not. The rows updated longest ago come first, so rows
    /// that were not reached in one batch move to the front of the next. A maxCount of zero or less
    /// falls back to 50.
    /// </summary>
    public virtual async Task<IList<NetopiaTransaction>> GetTransactionsToReconcileAsync(DateTime fromUtc,
        DateTime toUtc, int maxCount)
    {
        var created = (int)NetopiaTransactionStatus.Created;
        var started = (int)NetopiaTransactionStatus.Started;
        var authorized = (int)NetopiaTransactionStatus.Authorized;
        var orderFailed = (int)NetopiaTransactionStatus.OrderFailed;
        var maxAttempts = NetopiaDefaults.MaxOrderAttempts;

        return await _transactionRepository.Table
            .Where(transaction => transaction.CreatedOnUtc >= fromUtc
                && transaction.CreatedOnUtc <= toUtc
                && (transaction.StatusId == created
                    || transaction.StatusId == started
                    || transaction.StatusId == authorized
                    || (transaction.StatusId == orderFailed && transaction.OrderAttempts < maxAttempts)))
            .OrderBy(transaction => transaction.UpdatedOnUtc)
            .ThenBy(transaction => transaction.Id)
            .Take(maxCount > 0 ? maxCount : 50)
            .ToListAsync();
    }

    /// <summary>
    /// Marks Created or Started rows created strictly before the cutoff as Expired, at most 500 per
    /// call. It returns how many rows changed, so a caller can call it again until it returns 0.
    /// </summary>
    public virtual async Task<int> ExpireTransactionsAsync(DateTime createdBeforeUtc)
    {
        var created = (int)NetopiaTransactionStatus.Created;
        var started = (int)NetopiaTransactionStatus.Started;

        var transactions = await _transactionRepository.Table
            .Where(transaction => (transaction.StatusId == created || transaction.StatusId == started) &&
                transaction.CreatedOnUtc < createdBeforeUtc)
            .Take(500)
            .ToListAsync();

        foreach (var transaction in transactions)
        {
            transaction.Status = NetopiaTransactionStatus.Expired;
            // Each row takes its own clock reading inside the loop, so times in one batch can
            // differ slightly.
            transaction.UpdatedOnUtc = DateTime.UtcNow;
        }

        // An empty batch skips the repository call entirely.
        if (transactions.Any())
            await _transactionRepository.UpdateAsync(transactions, false);

        return transactions.Count;
    }

    /// <summary>
    /// Refunds follow the same timestamp rules as transactions, but only Message is shortened.
    /// </summary>
    public virtual async Task InsertRefundAsync(NetopiaRefund refund)
    {
        ArgumentNullException.ThrowIfNull(refund);

        var utcNow = DateTime.UtcNow;
        if (refund.CreatedOnUtc == default)
            refund.CreatedOnUtc = utcNow;

        refund.UpdatedOnUtc = utcNow;
        refund.Message = Truncate(refund.Message, 500);

        await _refundRepository.InsertAsync(refund, false);
    }

    public virtual async Task UpdateRefundAsync(NetopiaRefund refund)
    {
        ArgumentNullException.ThrowIfNull(refund);

        refund.UpdatedOnUtc = DateTime.UtcNow;
        refund.Message = Truncate(refund.Message, 500);

        await _refundRepository.UpdateAsync(refund, false);
    }

    public virtual async Task<IList<NetopiaRefund>> GetRefundsByOrderIdAsync(int orderId)
    {
        if (orderId <= 0)
            return new List<NetopiaRefund>();

        return await _refundRepository.Table
            .Where(refund => refund.OrderId == orderId)
            .OrderByDescending(refund => refund.CreatedOnUtc)
            .ThenByDescending(refund => refund.Id)
            .ToListAsync();
    }

    public virtual async Task<IList<NetopiaRefund>> GetRefundsByTransactionIdAsync(int transactionId)
    {
        if (transactionId <= 0)
            return new List<NetopiaRefund>();

        return await _refundRepository.Table
            .Where(refund => refund.TransactionId == transactionId)
            .OrderByDescending(refund => refund.CreatedOnUtc)
            .ThenByDescending(refund => refund.Id)
            .ToListAsync();
    }

    /// <summary>
    /// olderThanUtc is the upper bound and newerThanUtc the lower bound, both inclusive. For
    /// example, 10:00 and 08:00 return Requested refunds created from 08:00 to 10:00, oldest first.
    /// A maxCount of zero or less falls back to 50.
    /// </summary>
    public virtual async Task<IList<NetopiaRefund>> GetRequestedRefundsAsync(DateTime olderThanUtc,
        DateTime newerThanUtc, int maxCount)
    {
        var requested = (int)NetopiaRefundStatus.Requested;
        return await _refundRepository.Table
            .Where(refund => refund.StatusId == requested
                && refund.CreatedOnUtc <= olderThanUtc
                && refund.CreatedOnUtc >= newerThanUtc)
            .OrderBy(refund => refund.CreatedOnUtc)
            .ThenBy(refund => refund.Id)
            .Take(maxCount > 0 ? maxCount : 50)
            .ToListAsync();
    }

    #endregion
}
