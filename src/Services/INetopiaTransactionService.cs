using MelveVo.Plugin.Payments.NETOPIAPayments.Domain;

namespace MelveVo.Plugin.Payments.NETOPIAPayments.Services;

/// <summary>
/// Service interface for managing NETOPIA transaction and refund records
/// </summary>
public interface INetopiaTransactionService
{
    #region Transactions

    /// <summary>
    /// Inserts a NETOPIA transaction record
    /// </summary>
    Task InsertTransactionAsync(NetopiaTransaction transaction);

    /// <summary>
    /// Updates an existing NETOPIA transaction record
    /// </summary>
    Task UpdateTransactionAsync(NetopiaTransaction transaction);

    /// <summary>
    /// Gets a transaction by identifier
    /// </summary>
    Task<NetopiaTransaction> GetTransactionByIdAsync(int id);

    /// <summary>
    /// Gets a transaction by merchant-generated Netopia order id
    /// </summary>
    Task<NetopiaTransaction> GetTransactionByNetopiaOrderIdAsync(string netopiaOrderId);

    /// <summary>
    /// Gets a transaction by Netopia ntpID
    /// </summary>
    Task<NetopiaTransaction> GetTransactionByNtpIdAsync(string ntpId);

    /// <summary>
    /// Gets transactions by Nop order GUID
    /// </summary>
    Task<IList<NetopiaTransaction>> GetTransactionsByOrderGuidAsync(Guid orderGuid);

    /// <summary>
    /// Gets transactions by Nop order identifier
    /// </summary>
    Task<IList<NetopiaTransaction>> GetTransactionsByOrderIdAsync(int orderId);

    /// <summary>
    /// Gets an unexpired after-payment transaction that can be reused for the same customer/store/cart context
    /// </summary>
    Task<NetopiaTransaction> GetReusableAfterPaymentTransactionAsync(int customerId, int storeId, string fingerprint, DateTime sinceUtc);

    /// <summary>
    /// Gets NETOPIA transactions requiring IPN reconciliation
    /// </summary>
    Task<IList<NetopiaTransaction>> GetTransactionsToReconcileAsync(DateTime fromUtc, DateTime toUtc, int maxCount);

    /// <summary>
    /// Marks old initiated transactions as expired and returns affected count
    /// </summary>
    Task<int> ExpireTransactionsAsync(DateTime createdBeforeUtc);

    #endregion

    #region Refunds

    /// <summary>
    /// Inserts a NETOPIA refund record
    /// </summary>
    Task InsertRefundAsync(NetopiaRefund refund);

    /// <summary>
    /// Updates a NETOPIA refund record
    /// </summary>
    Task UpdateRefundAsync(NetopiaRefund refund);

    /// <summary>
    /// Gets refunds by Nop order identifier
    /// </summary>
    Task<IList<NetopiaRefund>> GetRefundsByOrderIdAsync(int orderId);

    /// <summary>
    /// Gets refunds for one payment transaction
    /// </summary>
    Task<IList<NetopiaRefund>> GetRefundsByTransactionIdAsync(int transactionId);

    /// <summary>
    /// Gets refund requests that are still awaiting IPN
    /// </summary>
    Task<IList<NetopiaRefund>> GetRequestedRefundsAsync(DateTime olderThanUtc, DateTime newerThanUtc, int maxCount);

    #endregion
}
