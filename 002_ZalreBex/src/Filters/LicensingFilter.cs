/*
 * MVC action filter that checks the configured license after each action on non-Windows hosts and
 * turns a failed check into a 409 Conflict response. On Windows it changes nothing.
 */
using BELTADOR.Licensing;
using ZalreBex.Helpers;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using System.Runtime.InteropServices;

namespace ZalreBex.Filters
{
    public class LicensingFilter : ActionFilterAttribute
    {
        public override void OnActionExecuted(ActionExecutedContext context)
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows) == false)
            {
                var domain = context.HttpContext.Request.Host.Host;

                // Settings are re-read from appsettings.json on every action, and the key is
                // checked against the request's host name.
                var appSettings = AppSettings.Load();
                var status = LicenseStatus.LicenseFormatInvalid;
                string message = null;
                var serverLicense = (ServerLicense)LicenseHandler.ParseLicenseFromString(typeof(ServerLicense), appSettings.LicenseKey, domain, out status, out message);

                // Any status other than LicenseOk replaces the result with a ConflictObjectResult
                // that carries the original result as its value.
                if (status != LicenseStatus.LicenseOk)
                    context.Result = new ConflictObjectResult(context.Result);
            }
        }

        public override void OnActionExecuting(ActionExecutingContext context)
        {
        }
    }
}
