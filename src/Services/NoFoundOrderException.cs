/*
 * Declares a dedicated exception type, so a missing order can be caught apart from other
 * exceptions.
 */
namespace MelveVo.Plugin.Payments.NETOPIAPayments.Services
{
    public class NoFoundOrderException : Exception
    {
        // Constructors  
        public NoFoundOrderException() { }
        public NoFoundOrderException(string message) : base(message) { }
        /// <summary>
        /// Hands the inner exception to the base, keeping the underlying failure reachable through
        /// InnerException.
        /// </summary>
        public NoFoundOrderException(string message, Exception err) : base(message, err) { }
    }
}
