// Stand-in for the plug-in's string decryptor: it decodes nothing and hands back the text it is given.
namespace MelveVo.Plugin.Payments.NETOPIAPayments;

internal static class StringDecryptor
{
    public static string Decrypt(string text, int key) => text;
}
