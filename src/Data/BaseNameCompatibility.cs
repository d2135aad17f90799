using MelveVo.Plugin.Payments.NETOPIAPayments.Domain;
using Nop.Data.Mapping;

namespace MelveVo.Plugin.Payments.NETOPIAPayments.Data
{
    public class BaseNameCompatibility : INameCompatibility
    {
        public Dictionary<Type, string> TableNames => new Dictionary<Type, string>
        {
            { typeof(NetopiaTransaction), "ZENDATRA_NetopiaTransaction" },
            { typeof(NetopiaRefund), "ZENDATRA_NetopiaRefund" },
        };

        /// <summary>
        /// Gets name compatibility (key = model type and class member name, value = column name)
        /// </summary>
        public Dictionary<(Type, string), string> ColumnName => new Dictionary<(Type, string), string>();
    }
}
