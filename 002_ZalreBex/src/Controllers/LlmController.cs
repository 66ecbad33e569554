/*
 * Forwards AI Assistant requests from signed-in users to ILlmService and returns its results as
 * 200 responses. Every action checks the license again on each request: Status answers an
 * unlicensed caller with a fixed all-off payload, and the other actions return Forbid. Catalog,
 * download, cancel and model selection need the Admin role, while status and chat are open to any
 * signed-in user. Bodies are loose JSON objects, so each field is read under either its camelCase
 * or its snake_case name.
 */
using System;
using System.Threading.Tasks;
using BELTADOR.Licensing;
using ZalreBex.Database.Models;
using ZalreBex.Helpers;
using ZalreBex.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json.Linq;

namespace ZalreBex.Controllers
{
    // The AI Assistant's model controls act as a thin proxy in front of the
    // local LLM service.
    [Authorize]
    [ApiController]
    [Route("api/[controller]")]
    public class LlmController : ControllerBase
    {
        private readonly ILlmService _llmService;

        public LlmController(ILlmService llmService)
        {
            _llmService = llmService;
        }

        [HttpGet("status")]
        public async Task<IActionResult> Status()
        {
            // An unlicensed user gets the status shape with everything off.
            if (!IsAiAssistantLicensed())
            {
                return Ok(UnlicensedStatus());
            }
            var result = await _llmService.GetStatus();
            return Ok(result);
        }

        [Authorize(Roles = Role.Admin)]
        [HttpGet("catalog")]
        public async Task<IActionResult> Catalog()
        {
            if (!IsAiAssistantLicensed())
            {
                return Forbid();
            }
            var result = await _llmService.GetCatalog();
            return Ok(result);
        }

        [Authorize(Roles = Role.Admin)]
        [HttpPost("download")]
        public async Task<IActionResult> Download([FromBody] JObject body)
        {
            if (!IsAiAssistantLicensed())
            {
                return Forbid();
            }
            // The camelCase key wins when both are present. A missing body or key gives an empty
            // model id, which goes to the service unchanged.
            string modelId = body?["modelId"]?.ToString() ?? body?["model_id"]?.ToString() ?? "";
            var result = await _llmService.StartDownload(modelId);
            return Ok(result);
        }

        [Authorize(Roles = Role.Admin)]
        [HttpPost("download_cancel")]
        public async Task<IActionResult> DownloadCancel()
        {
            if (!IsAiAssistantLicensed())
            {
                return Forbid();
            }
            var result = await _llmService.CancelDownload();
            return Ok(result);
        }

        [Authorize(Roles = Role.Admin)]
        [HttpPost("select")]
        public async Task<IActionResult> Select([FromBody] JObject body)
        {
            if (!IsAiAssistantLicensed())
            {
                return Forbid();
            }
            string modelId = body?["modelId"]?.ToString() ?? body?["model_id"]?.ToString() ?? "";
            var result = await _llmService.SelectModel(modelId);
            return Ok(result);
        }

        [HttpPost("chat")]
        public async Task<IActionResult> Chat([FromBody] JObject body)
        {
            if (!IsAiAssistantLicensed())
            {
                return Forbid();
            }
            string agentId = body?["agentId"]?.ToString() ?? body?["agent_id"]?.ToString() ?? "";
            // messages and extraContext are passed on as raw JSON tokens and are null when absent.
            var messages = body?["messages"];
            var extraContext = body?["extraContext"] ?? body?["extra_context"];
            var result = await _llmService.Chat(agentId, messages, extraContext);
            return Ok(result);
        }

        private const string AiAssistantFeatureName = "AiAssistant";

        private bool IsAiAssistantLicensed()
        {
            // Reloads appsettings.json on every call, so a changed license key takes effect
            // without a restart. A null result or a blank key means unlicensed.
            var settings = AppSettings.Load("appsettings.json");
            if (settings == null || string.IsNullOrWhiteSpace(settings.LicenseKey))
            {
                return false;
            }
            // Status and expiry date are required out arguments but are never read. Only a
            // non-null license with the AiAssistant feature enabled counts.
            LicenseStatus status = default;
            string expiryDate = null;
            ServerLicense license;
            // On Windows the license is parsed without a host, and elsewhere the overload that
            // takes a host label is used.
            if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
            {
                license = (ServerLicense)LicenseHandler.ParseLicenseFromString(typeof(ServerLicense), settings.LicenseKey, out status, out expiryDate);
            }
            else
            {
                // The request host is the label verified against node-locked licenses.
                var requestHostLabel = HttpContext?.Request?.Host.Host ?? string.Empty;
                license = (ServerLicense)LicenseHandler.ParseLicenseFromString(typeof(ServerLicense), settings.LicenseKey, requestHostLabel, out status, out expiryDate);
            }
            return license != null && LicenseFeatureResolver.IsFeatureEnabled(license, AiAssistantFeatureName);
        }

        /// <summary>
        /// Builds a new object on each call, because JObject instances are mutable.
        /// </summary>
        private static JObject UnlicensedStatus()
        {
            return new JObject
            {
                ["reachable"] = false,
                ["pythonInstalled"] = false,
                ["error"] = "The AI Assistant is not included in your license.",
                ["loadedModelId"] = "",
                ["selectedModelId"] = "",
                ["loading"] = false,
                ["device"] = new JObject
                {
                    ["kind"] = "cpu",
                    ["name"] = "Unavailable"
                }
            };
        }
    }
}
