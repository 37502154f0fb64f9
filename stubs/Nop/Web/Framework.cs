// Stand-in for nopCommerce's Nop.Web.Framework (MVC base types, filters, model base records, routing, themes)
// and the Admin area base controller.
using System.ComponentModel;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.ActionConstraints;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Routing;
using Nop.Core.Infrastructure;
using Nop.Services.Localization;

namespace Nop.Web.Framework.Controllers
{
    public abstract class BasePluginController : Controller { }

    /// <summary>The action applies only to a POST whose form holds one of the given keys (e.g. the name of the pressed button).</summary>
    public class FormValueRequiredAttribute : ActionMethodSelectorAttribute
    {
        private readonly string[] _keys;
        public FormValueRequiredAttribute(params string[] submitButtonNames) => _keys = submitButtonNames;

        public override bool IsValidForRequest(RouteContext routeContext, ActionDescriptor action)
        {
            var request = routeContext.HttpContext.Request;
            if (!HttpMethods.IsPost(request.Method) || !request.HasFormContentType)
                return false;
            var formKeys = request.Form.Keys;
            return _keys.Any(k => formKeys.Any(f => string.Equals(f, k, StringComparison.OrdinalIgnoreCase)));
        }
    }
}

namespace Nop.Web.Areas.Admin.Controllers
{
    [Area("Admin")]
    public abstract class BaseAdminController : Controller { }
}

namespace Nop.Web.Framework.Mvc.Filters
{
    /// <summary>The stand-in knows a single customer, who is the admin: every permission is granted, the request goes through.</summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = true)]
    public class CheckPermissionAttribute : Attribute, IAuthorizationFilter
    {
        public CheckPermissionAttribute(string permissionSystemName) => PermissionSystemName = permissionSystemName;
        public string PermissionSystemName { get; }
        public void OnAuthorization(AuthorizationFilterContext context) { }
    }
}

namespace Nop.Web.Framework.Components
{
    public abstract class NopViewComponent : ViewComponent { }
}

namespace Nop.Web.Framework.Models
{
    public record BaseNopModel;

    public record BaseNopEntityModel : BaseNopModel
    {
        public virtual int Id { get; set; }
    }

    public interface ISettingsModel
    {
        int ActiveStoreScopeConfiguration { get; set; }
    }
}

namespace Nop.Web.Framework.Mvc.ModelBinding
{
    /// <summary>Display name = the locale resource of the key (through ILocalizationService when it can be resolved), else the key.</summary>
    public class NopResourceDisplayNameAttribute : DisplayNameAttribute
    {
        public NopResourceDisplayNameAttribute(string resourceKey) : base(resourceKey) => ResourceKey = resourceKey;
        public string ResourceKey { get; }

        public override string DisplayName
        {
            get
            {
                try
                {
                    var text = EngineContext.Current.Resolve<ILocalizationService>()?.GetResourceAsync(ResourceKey).GetAwaiter().GetResult();
                    if (!string.IsNullOrEmpty(text))
                        return text;
                }
                catch (Exception) { }
                return ResourceKey;
            }
        }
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
        // No SEO-friendly language URLs in the stand-in: no prefix. Callers append "/", and a leading "/" is accepted by ASP.NET route templates.
        protected string GetLanguageRoutePattern() => string.Empty;
    }
}

namespace Nop.Web.Framework.Themes
{
    public interface IThemeContext
    {
        Task<string> GetWorkingThemeNameAsync();
    }

    public class ThemeContext : IThemeContext
    {
        public string WorkingThemeName { get; set; } = "Plain";
        public Task<string> GetWorkingThemeNameAsync() => Task.FromResult(WorkingThemeName);
    }
}
