/*
 * Holds the settings bound from the AppSettings section of appsettings.json, with environment
 * variables overriding the license key and IIS port. Path setters pass values through CleanPath,
 * so stored paths are absolute and resolved against the current directory when they are bound. The
 * Python paths for the LLM, Mask DINO and SAM sidecars fall back through checks on disk when the
 * configured path is blank or missing. Sidecar ports set to 0 fall back to fixed defaults. Load
 * builds a fresh instance from the file on every call.
 */
using Microsoft.Extensions.Configuration;
using NLog;
using System;
using static System.Environment;
using IO = System.IO;

namespace ZalreBex.Helpers
{
    public class AppSettings
    {
        private static readonly Logger Logger = NLog.LogManager.GetCurrentClassLogger();
        private string _appPath; // private set; doesn't work with json deserializer, needs public setter
        private string _galleryOutputPath;
        private string _javaPath;
        private string _pythonPath;
        private string _llmPythonPath;
        private string _llmModelsPath;
        private string _maskDinoPythonPath;
        private string _samPythonPath;
        private string _storagePath;
        private string _tempPath;

        /// <summary>
        /// Load replaces this with the BELTADOR_IIS_PORT environment variable when it holds a valid
        /// port.
        /// </summary>
        public ushort IISPort { get; set; } = 8184; // default value for BELTADOR-Production

        /// <summary>
        /// Returns "" for null or empty input. Otherwise it resolves the path against the current
        /// directory and returns the LocalPath of a file Uri, so "../python_llm/python.exe" with
        /// current directory C:\App\bin gives C:\App\python_llm\python.exe.
        /// </summary>
        private string CleanPath(string path)
        {
            if (string.IsNullOrEmpty(path))
                return "";

            var fullPath = IO.Path.GetFullPath(path);
            return new Uri(fullPath).LocalPath;
        }

        /// <summary>
        /// Slashes become backslashes, and the first marker found (case-insensitively) is replaced
        /// by \python_maskdino\. So C:\X\Installer\files\python_maskdino\python.exe becomes
        /// C:\X\python_maskdino\python.exe. With no marker the method returns "".
        /// </summary>
        private static string RewriteStaleMaskDinoPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return "";

            var normalized = path.Replace('/', '\\');
            var staleMarkers = new[]
            {
                "\\Installer\\files\\python_maskdino\\",
                "\\installerFiles\\python_maskdino\\"
            };

            foreach (var marker in staleMarkers)
            {
                var idx = normalized.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
                if (idx >= 0)
                    return normalized.Substring(0, idx) + "\\python_maskdino\\" + normalized.Substring(idx + marker.Length);
            }

            return "";
        }

        /// <summary>
        /// Goes two directory levels above PythonPath, so C:\App\python\python.exe gives
        /// C:\App\python_maskdino\python.exe. A blank result at any step returns "".
        /// </summary>
        private string MaskDinoBesideAnalysisPython()
        {
            if (string.IsNullOrWhiteSpace(_pythonPath))
                return "";

            var appDir = IO.Path.GetDirectoryName(_pythonPath);
            if (string.IsNullOrWhiteSpace(appDir))
                return "";

            var installRoot = IO.Path.GetDirectoryName(appDir);
            if (string.IsNullOrWhiteSpace(installRoot))
                return "";

            return IO.Path.Combine(installRoot, "python_maskdino", "python.exe");
        }

        /// <summary>
        /// Returns the first cleaned candidate that exists. If none exists it still returns the
        /// cleaned first candidate, so callers always get a path unless that candidate is empty.
        /// </summary>
        private string ResolveFirstExistingPath(params string[] candidates)
        {
            if (candidates == null || candidates.Length == 0)
                return "";

            foreach (var candidate in candidates)
            {
                var cleaned = CleanPath(candidate);
                if (!string.IsNullOrEmpty(cleaned) && IO.File.Exists(cleaned))
                    return cleaned;
            }

            return CleanPath(candidates[0]);
        }

        public string AppPath
        {
            get { return _appPath; }
            set { _appPath = CleanPath(value); }
        }
        public string GalleryOutputPath
        {
            get { return _galleryOutputPath; }
            set { _galleryOutputPath = CleanPath(value); }
        }
        public string ImporterExtensions { get; set; }
        public string ImporterEnd { get; set; }
        public string ImporterFolders { get; set; }
        public string ImporterNewerThan { get; set; }
        public string ImporterStart { get; set; }
        public string JavaPath
        {
            get { return _javaPath; }
            set { _javaPath = CleanPath(value); }
        }
        public string LicenseKey { get; set; }
        public bool Localhost { get; set; }
        public bool DebugMode { get; set; }
        public string PythonPath
        {
            get { return _pythonPath; }
            set { _pythonPath = CleanPath(value); }
        }
        public string LlmPythonPath
        {
            get
            {
                // An explicit value is returned without checking that the file exists, unlike
                // MaskDinoPythonPath.
                if (!string.IsNullOrWhiteSpace(_llmPythonPath))
                    return _llmPythonPath;

                // The relative candidates are resolved against the current directory on every
                // read, and the installer location is tried first.
                return ResolveFirstExistingPath(
                    "../Installer/files/python_llm/python.exe",
                    "../python_llm/python.exe");
            }
            set { _llmPythonPath = CleanPath(value); }
        }
        public bool LlmEnabled { get; set; } = true;
        private ushort _llmPort = 8052;
        public ushort LlmPort
        {
            // A stored 0 reads back as 8052. The Mask DINO and SAM ports follow the same rule with
            // 8053 and 8054.
            get { return _llmPort != 0 ? _llmPort : (ushort)8052; }
            set { _llmPort = value; }
        }
        public string LlmModelsPath
        {
            get { return _llmModelsPath; }
            set { _llmModelsPath = CleanPath(value); }
        }
        public string MaskDinoPythonPath
        {
            get
            {
                // Lookup order is the configured file, then that path rewritten by
                // RewriteStaleMaskDinoPath, then python_maskdino beside the analysis Python's
                // install root, then the two relative candidates. Every step but the last requires
                // the file to exist.
                if (!string.IsNullOrWhiteSpace(_maskDinoPythonPath) && IO.File.Exists(_maskDinoPythonPath))
                    return _maskDinoPythonPath;

                var rewritten = RewriteStaleMaskDinoPath(_maskDinoPythonPath);
                if (!string.IsNullOrWhiteSpace(rewritten) && IO.File.Exists(rewritten))
                    return rewritten;

                var beside = MaskDinoBesideAnalysisPython();
                if (!string.IsNullOrWhiteSpace(beside) && IO.File.Exists(beside))
                    return beside;

                return ResolveFirstExistingPath(
                    "../python_maskdino/python.exe",
                    "../Installer/files/python_maskdino/python.exe");
            }
            set { _maskDinoPythonPath = CleanPath(value); }
        }
        public bool MaskDinoEnabled { get; set; } = true;
        private ushort _maskDinoPort = 8053;
        public ushort MaskDinoPort
        {
            get { return _maskDinoPort != 0 ? _maskDinoPort : (ushort)8053; }
            set { _maskDinoPort = value; }
        }
        public string SamPythonPath
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(_samPythonPath) && IO.File.Exists(_samPythonPath))
                    return _samPythonPath;

                // A blank or missing SAM path falls back to the whole Mask DINO lookup, so both
                // sidecars can share one interpreter.
                return MaskDinoPythonPath;
            }
            set { _samPythonPath = CleanPath(value); }
        }
        public bool SamEnabled { get; set; } = true;
        private ushort _samPort = 8054;
        public ushort SamPort
        {
            get { return _samPort != 0 ? _samPort : (ushort)8054; }
            set { _samPort = value; }
        }
        public string SchedulerEnd { get; set; }
        public string SchedulerStart { get; set; }
        public string Secret { get; set; }
        public string StoragePath
        {
            get { return _storagePath; }
            set { _storagePath = CleanPath(value); }
        }
        public string TempPath
        {
            get { return _tempPath; }
            set { _tempPath = CleanPath(value); }
        }
        public static AppSettings Load(string path = "appsettings.json")
        {
            // generate a copy of the defaults if non existing
            if (!IO.File.Exists(path))
            {
                Logger.Info("Did not find appsettings path \"" + path + "\" using default appsettings from \"appsettings-default.json\"");
                // Needs appsettings-default.json in the current directory. If it is missing,
                // File.Copy throws and the exception leaves Load.
                IO.File.Copy("appsettings-default.json", path);
            }
            path = IO.Path.GetFullPath(path);

            IConfigurationBuilder builder;

            try
            {
                builder = new ConfigurationBuilder()
                    .SetBasePath(Environment.CurrentDirectory)
                    .AddJsonFile(path);
            }
            catch (Exception e)
            {
                // Only errors raised while setting up the builder are caught here. They return
                // null, which callers have to handle.
                Logger.Error("Error loading appsettings from \"" + path + "\": " + e.Message);
                return null;
            }


            IConfigurationRoot configurationRoot = builder.Build();
            IConfigurationSection section = configurationRoot.GetSection("AppSettings");
            // Binding goes through the public setters, so the path properties are cleaned as they
            // are bound.
            AppSettings appSettings = section.Get<AppSettings>();

            var licenseEnv = GetEnvironmentVariable("BELTADOR_LICENSE_KEY");
            // A non-blank BELTADOR_LICENSE_KEY always wins over the file's value.
            if (!string.IsNullOrWhiteSpace(licenseEnv) && licenseEnv != appSettings.LicenseKey)
                appSettings.LicenseKey = licenseEnv;

            var iisPortEnv = GetEnvironmentVariable("BELTADOR_IIS_PORT");
            // A value that is not an integer from 0 to 65535 is ignored and the existing port is
            // kept. A real change is logged.
            if (!string.IsNullOrWhiteSpace(iisPortEnv) && UInt16.TryParse(iisPortEnv, out var port))
                if (port != appSettings.IISPort)
                {
                    appSettings.IISPort = port;
                    Logger.Info("IIS port overridden by environment variable, set to: " + appSettings.IISPort);
                }

            return appSettings;
        }

    }
}
