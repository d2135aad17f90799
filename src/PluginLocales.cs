namespace MelveVo.Plugin.Payments.NETOPIAPayments;

/// <summary>
/// Locale resource keys used by the plug-in's code
/// </summary>
public static class PluginLocales
{
    public const string CustomerEmailEmpty = "Plugins.MelveVo.NetopiaPayments.Notifications.CustomerEmailEmpty";
}
