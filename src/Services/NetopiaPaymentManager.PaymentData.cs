/*
 * Two transaction helpers. One applies gateway payment data to the stored transaction while
 * holding the per-order lock. The other fetches payment data from a known transaction or by
 * gateway ids, and turns any failure into a logged warning and a null result.
 */
using MelveVo.Plugin.Payments.NETOPIAPayments.Domain;
using MelveVo.Plugin.Payments.NETOPIAPayments.Helpers;

namespace MelveVo.Plugin.Payments.NETOPIAPayments.Services
{
    public partial class NetopiaPaymentManager : INetopiaPaymentManager
    {
        public async Task<NetopiaTransaction> UpdateTransactionDataAsync(NetopiaTransaction transaction, NetopiaPaymentData data)
        {
            if (transaction is null)
                return null;

            using var h = await NetopiaOrderLock.LockAsync(transaction.OrderGuid, NetopiaDefaults.OrderLockWaitMs);
            
            // Reloading under the lock means the update starts from the latest stored row and not
            // from the caller's possibly stale copy. If the row is gone, the caller's object is
            // returned unchanged.
            var current = await _transactionService.GetTransactionByIdAsync(transaction.Id);
            if (current is null)
            {
                return transaction;
            }
            
            ApplyDataToTransaction(current, data);
            
            await _transactionService.UpdateTransactionAsync(current);
            
            return current;
        }
        
        public async Task<NetopiaPaymentData> GetPaymentDataAsync(NetopiaTransaction transaction, NetopiaPaymentSettings settings, string ntpId, string netopiaOrderId)
        {
            // Callers must handle null, because any failure in either lookup path is logged and
            // returned as null.
            try
            {
                if (transaction != null)
                {
                    return await GetPaymentDataAsync(transaction);
                }
                
                return await GetPaymentStatusAsync(settings, ntpId, netopiaOrderId);
            }
            catch (Exception ex)
            {
                await _logger.WarningAsync($"GetPaymentDataAsync: Failed to retrieve cache {ntpId}. Error: {ex.Message}");
                return null;
            }
        }
    }
}
