// Stand-in for nopCommerce's Nop.Web.Framework: request contexts, MVC base classes, attributes, models and routing helpers.
using System.ComponentModel;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.ActionConstraints;
using Microsoft.AspNetCore.Routing;
using Nop.Core;
using Nop.Core.Domain;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Stores;
using Nop.Core.Infrastructure;
using Nop.Services.Directory;
using Nop.Services.Localization;

namespace Nop.Web.Framework
{
    public static class AreaNames
    {
        public const string ADMIN = "Admin";
    }

    /// <summary>
    /// The current customer is the one whose CustomerGuid is in the ".Nop.Customer" cookie, else the first customer
    /// of the shop; SetCurrentCustomerAsync changes it for the current request only. Working language and currency are the
    /// customer's (Customer.LanguageId / CurrencyId), else the first published language and the primary store currency.
    /// </summary>
    public class WebWorkContext(ShopData shopData, IHttpContextAccessor httpContextAccessor, CurrencySettings currencySettings) : IWorkContext
    {
        public const string CustomerCookieName = ".Nop.Customer";
        private Customer _customer;

        public Task<Customer> GetCurrentCustomerAsync()
        {
            if (_customer == null)
            {
                var customers = shopData.All<Customer>().Where(c => !c.Deleted).ToList();
                var cookie = httpContextAccessor.HttpContext?.Request.Cookies[CustomerCookieName];
                _customer = (Guid.TryParse(cookie, out var guid) ? customers.FirstOrDefault(c => c.CustomerGuid == guid) : null) ?? customers.FirstOrDefault();
            }
            return Task.FromResult(_customer);
        }

        public Task SetCurrentCustomerAsync(Customer customer)
        {
            _customer = customer;
            return Task.CompletedTask;
        }

        public async Task<Language> GetWorkingLanguageAsync()
        {
            var customer = await GetCurrentCustomerAsync();
            var languages = shopData.All<Language>().Where(l => l.Published).ToList();
            return languages.FirstOrDefault(l => l.Id == customer?.LanguageId) ?? languages.FirstOrDefault();
        }

        public async Task SetWorkingLanguageAsync(Language language)
        {
            if (await GetCurrentCustomerAsync() is { } customer)
                customer.LanguageId = language?.Id;
        }

        public async Task<Currency> GetWorkingCurrencyAsync() =>
            CurrencyService.GetCustomerCurrency(shopData, currencySettings, await GetCurrentCustomerAsync());

        public async Task SetWorkingCurrencyAsync(Currency currency)
        {
            if (await GetCurrentCustomerAsync() is { } customer)
                customer.CurrencyId = currency?.Id;
        }
    }

    /// <summary>The current store is the first store; the admin store scope is ShopData.ActiveStoreScopeConfiguration when there are several stores.</summary>
    public class WebStoreContext(ShopData shopData) : IStoreContext
    {
        public Task<Store> GetCurrentStoreAsync() => Task.FromResult(shopData.All<Store>().FirstOrDefault());

        public Task<int> GetActiveStoreScopeConfigurationAsync() =>
            Task.FromResult(shopData.All<Store>().Count < 2 ? 0 : shopData.ActiveStoreScopeConfiguration);
    }
}

namespace Nop.Web.Framework.Components
{
    public abstract class NopViewComponent : ViewComponent
    {
        public Task<IViewComponentResult> ViewAsync<TModel>(string viewName, TModel model) =>
            Task.FromResult<IViewComponentResult>(View(viewName, model));
    }
}

namespace Nop.Web.Framework.Controllers
{
    public abstract class BasePaymentController : Controller
    {
        protected virtual IActionResult ErrorJson(string error) => Json(new { error });
    }

    /// <summary>The action is chosen only when the posted form has one of the keys.</summary>
    public class FormValueRequiredAttribute(params string[] formKeyNames) : ActionMethodSelectorAttribute
    {
        public override bool IsValidForRequest(RouteContext routeContext, ActionDescriptor action)
        {
            var request = routeContext.HttpContext.Request;
            return request.HasFormContentType && formKeyNames.Any(key => request.Form.ContainsKey(key));
        }
    }
}

namespace Nop.Web.Framework.Mvc.Filters
{
    /// <summary>Permission check: this shop grants every permission.</summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = true)]
    public class CheckPermissionAttribute(string permission) : Attribute
    {
        public string Permission { get; } = permission;
    }
}

namespace Nop.Web.Framework.Models
{
    public record BaseNopModel;

    public interface ILocalizedModel<TLocalizedModel>
    {
        IList<TLocalizedModel> Locales { get; set; }
    }

    public interface ILocalizedLocaleModel
    {
        int LanguageId { get; set; }
    }
}

namespace Nop.Web.Framework.Mvc.ModelBinding
{
    /// <summary>Display name read from the locale resource.</summary>
    public class NopResourceDisplayNameAttribute(string resourceKey) : DisplayNameAttribute(resourceKey)
    {
        public string ResourceKey { get; } = resourceKey;

        public override string DisplayName =>
            EngineContext.Current.Resolve<ILocalizationService>()?.GetResourceAsync(ResourceKey).GetAwaiter().GetResult() ?? ResourceKey;
    }
}

namespace Nop.Web.Framework.Mvc.Routing
{
    public interface IRouteProvider
    {
        void RegisterRoutes(IEndpointRouteBuilder endpointRouteBuilder);
        int Priority { get; }
    }

    public abstract class BaseRouteProvider
    {
        /// <summary>No language segment in this shop's URLs.</summary>
        protected string GetLanguageRoutePattern() => "";
    }

    public interface INopUrlHelper
    {
        /// <summary>URL of the topic popup route ("TopicPopup", SystemName); absolute when a protocol is given.</summary>
        Task<string> RouteTopicUrlAsync(string systemName, string protocol = null, string host = null, string fragment = null);
    }

    public class NopUrlHelper(IHttpContextAccessor httpContextAccessor, LinkGenerator linkGenerator) : INopUrlHelper
    {
        public Task<string> RouteTopicUrlAsync(string systemName, string protocol = null, string host = null, string fragment = null)
        {
            var httpContext = httpContextAccessor.HttpContext;
            var values = new { SystemName = systemName };
            var hash = fragment == null ? default : new FragmentString("#" + fragment);
            return Task.FromResult(protocol == null
                ? linkGenerator.GetPathByRouteValues(httpContext, "TopicPopup", values, fragment: hash)
                : linkGenerator.GetUriByRouteValues(httpContext, "TopicPopup", values, protocol, host == null ? null : new HostString(host), fragment: hash));
        }
    }
}
