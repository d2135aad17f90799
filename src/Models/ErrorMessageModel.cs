/*
 * Carries the warnings for an error page, plus a link back and the link's text.
 */
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Payments.NETOPIAPayments.Models;

public record ErrorMessageModel : BaseNopModel
{
    public IList<string> Warnings { get; set; } = new List<string>();
    public string ReturnUrl { get; set; }
    public string ReturnText { get; set; }
}
