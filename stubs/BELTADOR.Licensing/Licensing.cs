// STAND-IN for the maker's licensing library BELTADOR.Licensing, which is not on any package
// registry. It holds only the members the server calls. It accepts no key at all: every parse
// answers a non-OK status and a message, every module guard throws InvalidOperationException.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace BELTADOR.Licensing
{
    public enum LicenseStatus
    {
        LicenseOk,
        LicenseFormatInvalid
    }

    public class ProjectModuleData
    {
        public string Name { get; set; }
        public DateTime ExpirationDate { get; set; }
        public bool IsExpired { get; set; }
        public int ExpiresInDays { get; set; }
    }

    public class ServerLicense
    {
        public DateTime ExpirationDate { get; set; }
        public List<ProjectModuleData> ActiveModules { get; set; } = new List<ProjectModuleData>();
        public List<string> ModelNames { get; set; } = new List<string>();
    }

    public class LicenseFeatureStatus
    {
        public string Name { get; set; }
        public bool Enabled { get; set; }
    }

    public static class LicenseHandler
    {
        /// <summary>An id of this machine for the product (and host), as the activation page shows it.</summary>
        public static string GenerateUID(string product, string host = null)
        {
            var source = string.Join("|", Environment.MachineName, Environment.ProcessorCount, Environment.OSVersion.Platform, product, host ?? "");
            var hash = SHA256.HashData(Encoding.UTF8.GetBytes(source));
            return string.Join("-", Enumerable.Range(0, 4).Select(i => Convert.ToHexString(hash, i * 2, 2)));
        }

        public static object ParseLicenseFromString(Type licenseType, string key, out LicenseStatus status, out string message)
        {
            return ParseLicenseFromString(licenseType, key, null, out status, out message);
        }

        /// <summary>The stand-in can verify no key: it always answers LicenseFormatInvalid and no licence.</summary>
        public static object ParseLicenseFromString(Type licenseType, string key, string host, out LicenseStatus status, out string message)
        {
            status = LicenseStatus.LicenseFormatInvalid;
            message = string.IsNullOrWhiteSpace(key) ? "No license key is set." : "The license key could not be verified.";
            return null;
        }
    }

    public static class LicenseFeatureResolver
    {
        public static readonly string[] TrainingFeatureNames = { "AiTraining" };

        public static List<LicenseFeatureStatus> Resolve(ServerLicense license)
        {
            return new[] { "AiAssistant", "GeoJsonExport", "Metrics" }.Concat(TrainingFeatureNames)
                .Select(name => new LicenseFeatureStatus { Name = name, Enabled = IsFeatureEnabled(license, name) }).ToList();
        }

        public static bool IsFeatureEnabled(ServerLicense license, string featureName)
        {
            return false;
        }
    }

    public static class ProjectModuleLicenseGuard
    {
        public static void EnsureProjectModuleWritable(string licenseKey, string projectType, string host)
        {
            throw new InvalidOperationException(FormatExpiredOrUnlicensedMessage(projectType));
        }

        public static string FormatExpiredOrUnlicensedMessage(string projectType)
        {
            return $"The module '{projectType}' is expired or not licensed.";
        }
    }
}
