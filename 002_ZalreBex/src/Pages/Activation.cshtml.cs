/*
 * A Razor page model. On GET it asks the licensing library for a hardware id built from a fixed
 * product string and exposes it for display. Caching is turned off for the response.
 */
using BELTADOR.Licensing;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace ZalreBex.Pages
{
    [ResponseCache(Duration = 0, Location = ResponseCacheLocation.None, NoStore = true)]
    public class ActivationModel : PageModel
    {
        public string HardwareId { get; set; }
        public bool ShowHardwareId => !string.IsNullOrEmpty(HardwareId);

        public void OnGet()
        {
            HardwareId = LicenseHandler.GenerateUID("ZalreBexServer");
        }
    }
}
