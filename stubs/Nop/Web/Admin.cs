// Stand-in for nopCommerce's admin area (Nop.Web.Areas.Admin): the admin controller base and the system warning models.
using Microsoft.AspNetCore.Mvc;
using Nop.Services.Localization;
using Nop.Web.Framework;
using Nop.Web.Framework.Models;

namespace Nop.Web.Areas.Admin.Controllers
{
    [Area(AreaNames.ADMIN)]
    public abstract class BaseAdminController : Controller
    {
        /// <summary>Adds one locale model per language (hidden ones too), each filled by the configure callback.</summary>
        protected virtual async Task AddLocalesAsync<TLocalizedModelLocal>(ILanguageService languageService, IList<TLocalizedModelLocal> locales,
            Func<TLocalizedModelLocal, int, Task> configure) where TLocalizedModelLocal : ILocalizedLocaleModel
        {
            foreach (var language in await languageService.GetAllLanguagesAsync(true))
            {
                var locale = Activator.CreateInstance<TLocalizedModelLocal>();
                locale.LanguageId = language.Id;
                if (configure != null)
                    await configure(locale, language.Id);
                locales.Add(locale);
            }
        }
    }
}

namespace Nop.Web.Areas.Admin.Models.Common
{
    public enum SystemWarningLevel
    {
        Pass,
        Recommendation,
        CopyrightRemovalKey,
        Warning,
        Fail
    }

    public class SystemWarningModel
    {
        public SystemWarningLevel Level { get; set; }
        public string Text { get; set; }
        public bool DontEncode { get; set; }
    }

    /// <summary>Published by the system warnings page; consumers add their warnings.</summary>
    public class SystemWarningCreatedEvent
    {
        public IList<SystemWarningModel> SystemWarnings { get; } = new List<SystemWarningModel>();
    }
}
