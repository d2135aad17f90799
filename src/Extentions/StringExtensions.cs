using Microsoft.AspNetCore.Html;

namespace MelveVo.Plugin.Payments.NETOPIAPayments.Extentions;

public static class StringExtensions
{
    /// <summary>
    /// Преобразует строку для отображения в HTML.
    /// Заменяет переносы строк на HTML-теги <br />
    /// </summary>
    /// <returns>HTML-строку с переносами</returns>
    public static IHtmlContent ConvertToHtmlString(this string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return new HtmlString(string.Empty);

        text = text.Replace("\r\n", "<br />");

        return new HtmlString(text);
    }

    /// <summary>
    /// Обработка спец. симвлов
    /// </summary>
    public static string FixIllegalJavaScriptChars(this string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return text;

        //replace script tag end marker
        text = text.Replace("</script", "<\\/script");

        return text;
    }
}
