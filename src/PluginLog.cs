/*
 * Holds fixed values for the payment plugin: a release number, names produced by
 * StringDecryptor.Decrypt, and literal prefixes for reconciliation and licence messages.
 */
namespace MelveVo.Plugin.Payments.NETOPIAPayments {
    public static class PluginLog {
        public const int ReleaseVersion = 100;
        /// <summary>
        /// These name properties call StringDecryptor.Decrypt again on every read; nothing is
        /// cached.
        /// </summary>
        public static string SystemName { get { return StringDecryptor.Decrypt("", 60674); } }
        public static string SystemName2 { get { return StringDecryptor.Decrypt("", 62354); } }
        public static string SystemName2All { get { return StringDecryptor.Decrypt("", 61962); } }
        public static string SystemName3 { get { return StringDecryptor.Decrypt("", 62475); } }
        public static string Folder { get { return StringDecryptor.Decrypt("", 59063); } }
        /// <summary>
        /// Both prefixes end with a space, so message text can be appended directly.
        /// </summary>
        public static string Reconcile { get { return "NETOPIA reconciliation: "; } }
        public static string CorruptInstallationError { get { return "NETOPIA Payments licence: "; } }
        /// <summary>
        /// Builds a new DateTime on each read, with no time part and Kind Unspecified.
        /// </summary>
        public static DateTime NopCommerceReleaseDate { get { return new DateTime(2026, 10, 27); } }
    }
}
