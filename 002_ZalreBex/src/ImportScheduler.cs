/*
 * Imports image files from configured storage folders into the database and hands each one to
 * PythonService, but only while the time of day is inside the ImporterStart–ImporterEnd window.
 * Run reads settings through GetAppSettings and walks each folder in ImporterFolders recursively.
 * It keeps files with a listed extension created after the cutoff and skips any file
 * CheckFileIsFullyCopied cannot open. Each scene of a file maps to one ImageFile record keyed by
 * full source path and scene number; a missing record is created and saved first. A scene is
 * imported unless an IMPORTED marker exists under TempPath/files/{id}, and one database context
 * serves the whole run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using ZalreBex.Database;
using ZalreBex.Database.Models;
using ZalreBex.Helpers;
using ZalreBex.Services;
using Microsoft.Extensions.Configuration;
using NLog;

namespace ZalreBex
{
    public class ImportScheduler
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        public static Guid runningProcessJobId;
        public static Process runningProcess = null;

        /// <summary>
        /// Builds configuration from appsettings.json in the current directory only, without
        /// environment variables, and binds its AppSettings section; a missing section yields null.
        /// </summary>
        public static AppSettings GetAppSettings()
        {
            var builder = new ConfigurationBuilder()
            .SetBasePath(Environment.CurrentDirectory)
            .AddJsonFile("appsettings.json");

            var Configuration = builder.Build();

            var appSettingsSection = Configuration.GetSection("AppSettings");

            return appSettingsSection.Get<AppSettings>();
        }

        /// <summary>
        /// Treats a file as ready when it exists and can be opened for reading. A file still locked
        /// by a copying process throws on open, which, like any other exception or a missing file,
        /// gives false.
        /// </summary>
        private static bool CheckFileIsFullyCopied(String FilePath)
        {
            try
            {
                if (File.Exists(FilePath))
                {
                    //The file is unlocked because it is just a closed normal file
                    using (File.OpenRead(FilePath))
                    {
                        return true;
                    }
                }
                else
                {
                    return false;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        // job that runs at selected hour to import files
        public static async System.Threading.Tasks.Task Run()
        {
            var appSettings = GetAppSettings();
            var pythonService = new PythonService(appSettings);

            var STORAGE_PATH = appSettings.StoragePath;
            // The trailing slash matters because the marker path below is built by plain
            // formatting. With TempPath "/data/tmp" and record id X it becomes
            // "/data/tmp/files/X/IMPORTED".
            var FILES_PATH = Path.Combine(appSettings.TempPath, "files/");

            // A missing start, end or folder setting disables the importer, and the run returns
            // before touching the disk or the database.
            if (string.IsNullOrEmpty(appSettings.ImporterStart) || string.IsNullOrEmpty(appSettings.ImporterEnd) || string.IsNullOrEmpty(appSettings.ImporterFolders)) return;

            // Only the time of day is kept, so the settings can hold a bare time such as "22:00".
            TimeSpan importStartTime = DateTime.Parse(appSettings.ImporterStart).TimeOfDay;
            TimeSpan importEndTime = DateTime.Parse(appSettings.ImporterEnd).TimeOfDay;
            TimeSpan timeNow = DateTime.Now.TimeOfDay;
            // The window is half-open, start included and end excluded: with 08:00 to 18:00, 17:59
            // runs and 18:00 does not. When start is later than end the window wraps past
            // midnight. With 22:00 to 06:00, 23:30 and 05:00 run while 12:00 does not. Equal start
            // and end match no time, so nothing runs.
            if (!((timeNow >= importStartTime && timeNow < importEndTime) || (importStartTime > importEndTime && (timeNow >= importStartTime || timeNow < importEndTime))))
            {
                return;
            }

            // Without ImporterNewerThan the cutoff is the moment of this check, so only files
            // whose creation time is later than now pass the filter below.
            DateTime newerThan = DateTime.Now;
            if (!String.IsNullOrEmpty(appSettings.ImporterNewerThan))
            {
                newerThan = DateTime.Parse(appSettings.ImporterNewerThan);
            }

            // An empty entry, such as one left by a trailing semicolon, combines to STORAGE_PATH
            // itself, so the whole storage root is searched.
            string[] folderlist = appSettings.ImporterFolders.Split(";");

            using (var dbContext = DatabaseContext.Create())
            {
                foreach (string folder in folderlist)
                {
                    // A folder that does not exist is passed over without a log entry.
                    if (Directory.Exists(Path.Combine(STORAGE_PATH, folder)))
                    {
                        // The extension test uses the lower-cased extension with its leading dot,
                        // as FileInfo.Extension returns it. The date test uses the file's creation
                        // time, not its last write time.
                        List<string> files = Directory.GetFiles(Path.Combine(STORAGE_PATH, folder), "*.*", SearchOption.AllDirectories)
                            .Where(file => appSettings.ImporterExtensions.Contains(new FileInfo(file).Extension.ToLower()))
                            .Where(file => File.GetCreationTime(file) > newerThan)
                            .ToList();

                        // With both flags false, every scene goes through the final else branches
                        // and is imported with ImportImage, each call awaited before the next.
                        bool useMulticoreProcessing = false;
                        bool useMultiFileImport = false;

                        // Worked values: 8 cores give 3 slots, and 5 cores or fewer give 1.
                        int numberMultiprocesses = Math.Max(1, Environment.ProcessorCount / 2 - 1); // Every Process assumes two cores. Use half the cores available, while leaving one core for the python/db service
                        string[] filePathCollection = new string[numberMultiprocesses];
                        Guid[] fileIdCollection = new Guid[numberMultiprocesses];
                        int[] sceneCollection = new int[numberMultiprocesses];

                        int idx = 0;

                        foreach (var file in files.Select((Value, Index) => new { Value, Index }))
                        {
                            string fileCorrectPath;
                            int scene;
                            // A file that cannot be opened yet gets neither a record nor an import
                            // in this run.
                            if (CheckFileIsFullyCopied(file.Value))
                            {
                                fileCorrectPath = file.Value;

                                int scenes = 1;

                                // Only .czi and .lif files are asked for their scene count; every
                                // other file is handled as the single scene 0.
                                if (fileCorrectPath.EndsWith(".czi") || fileCorrectPath.EndsWith(".lif"))
                                {
                                    try {
                                        // .Result blocks until the scene count arrives. Any
                                        // failure writes to the console and returns from Run, so
                                        // later files and folders in this run are not processed.
                                        scenes = pythonService.GetNumberOfScenes(fileCorrectPath).Result;
                                    } catch (Exception ex) {
                                        Console.WriteLine("Error: " + ex);
                                        return;
                                    } 
                                }

                                for (scene = 0; scene < scenes; scene++)
                                {
                                    // Records are matched on absolute source path plus scene
                                    // number, so each scene of a multi-scene file has its own row
                                    // and its own Guid.
                                    var image = dbContext.Files.FirstOrDefault(c => c.SourcePath == Path.GetFullPath(fileCorrectPath) && c.Scene == scene);
                                    if (image != null)
                                    {
                                        // The IMPORTED marker decides whether an existing record
                                        // still needs work; while it is absent, a record found
                                        // here is sent to import again on each run.
                                        string fileCheck = string.Format("{0}{1}/IMPORTED", FILES_PATH, image.Id);
                                        if (!File.Exists(fileCheck))
                                        {
                                            if (useMulticoreProcessing && useMultiFileImport)
                                            {
                                                filePathCollection[idx] = fileCorrectPath;
                                                fileIdCollection[idx] = image.Id;
                                                sceneCollection[idx++] = scene;
                                            }
                                            else if (useMulticoreProcessing)
                                            {
                                                await pythonService.ImportImageMultiThread(image.Id, fileCorrectPath, scene);
                                            }
                                            else
                                            {
                                                await pythonService.ImportImage(image.Id, fileCorrectPath, scene);
                                            }
                                        }
                                    }
                                    else
                                    {
                                        var tmpImage = new ImageFile()
                                        {
                                            Id = Guid.NewGuid(),
                                            FileName = Path.GetFileName(fileCorrectPath),
                                            SourcePath = Path.GetFullPath(fileCorrectPath),
                                            ProjectFiles = new List<ProjectFile>(),
                                            Scene = scene
                                        };

                                        // The record is saved before the import call, so it
                                        // already exists in the database when its Id is passed to
                                        // PythonService.
                                        dbContext.Files.Add(tmpImage);
                                        await dbContext.SaveChangesAsync();

                                        if (useMulticoreProcessing && useMultiFileImport)
                                        {
                                            filePathCollection[idx] = fileCorrectPath;
                                            fileIdCollection[idx] = tmpImage.Id;
                                            sceneCollection[idx++] = scene;
                                        }
                                        else if (useMulticoreProcessing)
                                        {
                                            await pythonService.ImportImageMultiThread(tmpImage.Id, fileCorrectPath, scene);
                                        }
                                        else
                                        {
                                            await pythonService.ImportImage(tmpImage.Id, fileCorrectPath, scene);
                                        }
                                    }
                                    if (useMulticoreProcessing && useMultiFileImport)
                                    {
                                        if (idx >= numberMultiprocesses)
                                        {
                                            await pythonService.ImportMultiImage(fileIdCollection, filePathCollection, sceneCollection);
                                            idx = 0;
                                        }
                                        else if (file.Index == files.Count - 1 && idx > 0)
                                        {
                                            // last image and do not have enough images for a maximum of parallel processing
                                            // so use the existing images
                                            string[] filePathCollectionNew = new string[idx];
                                            Guid[] fileIdCollectionNew = new Guid[idx];
                                            int[] sceneCollectionNew = new int[idx];
                                            int tmpIdx = 0;
                                            foreach (string tmpFilePath in filePathCollection)
                                            {
                                                if (tmpFilePath != null)
                                                {
                                                    filePathCollectionNew[tmpIdx++] = tmpFilePath;
                                                }
                                            }

                                            tmpIdx = 0;

                                            foreach (Guid tmpFileId in fileIdCollection)
                                            {
                                                if (tmpFileId != default(Guid))
                                                {
                                                    fileIdCollectionNew[tmpIdx++] = tmpFileId;
                                                }
                                            }

                                            tmpIdx = 0;

                                            foreach (int tmpScene in sceneCollection)
                                            {
                                                if (tmpScene != -1)
                                                {
                                                    sceneCollectionNew[tmpIdx++] = tmpScene;
                                                }
                                            }

                                            await pythonService.ImportMultiImage(fileIdCollectionNew, filePathCollectionNew, sceneCollectionNew);
                                            idx = 0;
                                        }
                                    }
                                }

                            }
                        }
                    }
                }
            }
        }
    }
}
