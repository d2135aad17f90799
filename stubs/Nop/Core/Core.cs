// Stand-in for nopCommerce's Nop.Core: base entity, shop exception, helpers and the request-side contexts.
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Http;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Stores;

namespace Nop.Core;

public abstract class BaseEntity
{
    public int Id { get; set; }
}

public class NopException : Exception
{
    public NopException(string message) : base(message) { }
}

public static class CommonHelper
{
    public static bool IsValidEmail(string email) =>
        !string.IsNullOrWhiteSpace(email) && Regex.IsMatch(email.Trim(), @"^[^@\s]+@[^@\s]+\.[^@\s]+$");
}

public static class MimeTypes
{
    public const string TextPlain = "text/plain";
}

public interface IWorkContext
{
    Task<Customer> GetCurrentCustomerAsync();
    Task SetCurrentCustomerAsync(Customer customer);
    Task<Language> GetWorkingLanguageAsync();
    Task SetWorkingLanguageAsync(Language language);
    Task<Currency> GetWorkingCurrencyAsync();
    Task SetWorkingCurrencyAsync(Currency currency);
}

public interface IStoreContext
{
    Task<Store> GetCurrentStoreAsync();
    Task<int> GetActiveStoreScopeConfigurationAsync();
}

public interface IWebHelper
{
    string GetCurrentIpAddress();
    string GetCurrentRequestProtocol();
    string GetStoreLocation();
}

/// <summary>Reads the current request.</summary>
public class WebHelper(IHttpContextAccessor httpContextAccessor) : IWebHelper
{
    private HttpRequest Request => httpContextAccessor.HttpContext?.Request;

    public string GetCurrentIpAddress() => httpContextAccessor.HttpContext?.Connection.RemoteIpAddress?.ToString() ?? "";

    public string GetCurrentRequestProtocol() => Request?.Scheme ?? "http";

    public string GetStoreLocation() => Request == null ? "/" : $"{Request.Scheme}://{Request.Host}{Request.PathBase}/";
}
