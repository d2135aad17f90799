/*
 * State of a pending payment page: where and how often to refresh, whether waiting has ended, and
 * a link back.
 */
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Payments.NETOPIAPayments.Models;

public record PendingModel : BaseNopModel
{
    public string RefreshUrl { get; set; }
    public int RefreshSeconds { get; set; }
    public bool Finished { get; set; }
    public string BackUrl { get; set; }
    public string BackText { get; set; }
}
