/*
 * Result of confirming a NETOPIA payment against a store order. It holds a state, the order if
 * there is one, warning texts and a refunded flag. The static factories are the intended way to
 * build each state, so that the State, Order and Warnings combinations stay consistent. Warnings
 * is never null unless a caller assigns null directly.
 */
using Nop.Core.Domain.Orders;

namespace MelveVo.Plugin.Payments.NETOPIAPayments.Domain;

public class NetopiaConfirmResult
{
    public NetopiaConfirmState State { get; set; }

    public Order Order { get; set; }

    public IList<string> Warnings { get; set; } = new List<string>();

    public bool Refunded { get; set; }

    /// <summary>
    /// True only for the state that Busy produces when it is given no order.
    /// </summary>
    public bool InProgress => State == NetopiaConfirmState.InProgress;

    public static NetopiaConfirmResult Paid(Order order)
    {
        return new NetopiaConfirmResult { State = NetopiaConfirmState.Paid, Order = order };
    }

    public static NetopiaConfirmResult Authorized(Order order)
    {
        return new NetopiaConfirmResult { State = NetopiaConfirmState.Authorized, Order = order };
    }

    public static NetopiaConfirmResult Pending(Order order)
    {
        return new NetopiaConfirmResult { State = NetopiaConfirmState.Pending, Order = order };
    }

    /// <summary>
    /// A busy confirmation that already has an order is reported as Final with that order. Without
    /// an order it is reported as InProgress, so the caller can tell that no order exists yet.
    /// </summary>
    public static NetopiaConfirmResult Busy(Order order)
    {
        return new NetopiaConfirmResult
        {
            State = order != null ? NetopiaConfirmState.Final : NetopiaConfirmState.InProgress,
            Order = order
        };
    }

    /// <summary>
    /// A null warnings list is replaced with an empty one so callers can always enumerate Warnings.
    /// Order stays null in a failed result.
    /// </summary>
    public static NetopiaConfirmResult Failed(IList<string> warnings, bool refunded = false)
    {
        return new NetopiaConfirmResult
        {
            State = NetopiaConfirmState.Failed,
            Warnings = warnings ?? new List<string>(),
            Refunded = refunded
        };
    }

    public static NetopiaConfirmResult Final(string message, Order order = null, bool refunded = false)
    {
        var result = new NetopiaConfirmResult
        {
            State = NetopiaConfirmState.Final,
            Order = order,
            Refunded = refunded
        };

        // Blank or whitespace messages are dropped, so Final(null) gives a Final result with an
        // empty Warnings list.
        if (!string.IsNullOrWhiteSpace(message))
            result.Warnings.Add(message);

        return result;
    }
}
