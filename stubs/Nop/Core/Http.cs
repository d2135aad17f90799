// Stand-in for nopCommerce's Nop.Core.Http: the shop's named HTTP client and the session helpers.
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;

namespace Nop.Core.Http
{
    public static class NopHttpDefaults
    {
        public static string DefaultHttpClient => "default";
    }
}

namespace Nop.Core.Http.Extensions
{
    public static class SessionExtensions
    {
        public static async Task SetAsync<T>(this ISession session, string key, T value)
        {
            await session.LoadAsync();
            session.SetString(key, JsonConvert.SerializeObject(value));
        }

        public static async Task RemoveAsync(this ISession session, string key)
        {
            await session.LoadAsync();
            session.Remove(key);
        }
    }
}
