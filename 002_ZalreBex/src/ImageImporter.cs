/*
 * Runs a Python script as a child process for one imported image and blocks until the script
 * exits. Stdout lines tagged [MESSAGE] are parsed as JSON progress records, and every other stdout
 * line is logged as info. Stderr is logged as an error only when the exit code is neither 0 nor
 * -1. Nothing is returned, so callers cannot see whether the script failed.
 */
using System;
using System.Diagnostics;
using System.IO;
using ZalreBex.Models;
using Newtonsoft.Json;
using NLog;

namespace ZalreBex
{
    public class ImageImporter
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public static void ImportImage(Guid fileId, string filename, string pythonPath)
        {
            string std_out = "";
            using (var process = new Process())
            {
                
                // ArgumentList passes the file id and the file name as separate arguments, so
                // names with spaces need no quoting. A null name becomes an empty argument. The
                // interpreter path is made absolute against this process's current directory.
                var info = new ProcessStartInfo
                {
                
                    FileName = Path.GetFullPath(pythonPath),
                    ArgumentList = { "main_pyramid_generator.py", fileId.ToString(), filename ?? "" },
                    WorkingDirectory = Path.Combine("modules", "beltador"),
                    RedirectStandardError = true,
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                };

                process.OutputDataReceived += (sender, e) =>
                {
                    if (!String.IsNullOrEmpty(e.Data))
                    {
                        if (e.Data.Contains("[MESSAGE]"))
                        {
                            var progress = JsonConvert.DeserializeObject<ProgressVo>(e.Data.Replace("[MESSAGE]", ""));
                        }
                        else
                        {
                            std_out = std_out + e.Data + "\n";
                            Logger.Info(e.Data);
                        }
                    }
                };


                process.StartInfo = info;

                process.Start();
                // Stdout is read line by line and stderr as a whole, both while the script runs, so
                // neither pipe can fill up and block it. Stderr is logged only on a non-zero exit
                // code.
                process.BeginOutputReadLine();
                var errorOutput = process.StandardError.ReadToEndAsync();
                // The parameterless WaitForExit also waits for the asynchronous stdout handler to
                // reach the end of the stream.
                process.WaitForExit();
                

                if (process.ExitCode != 0)
                {
                    // Exit code -1 ends the method without reading or logging stderr.
                    if (process.ExitCode == -1)
                    {
                        return;
                    }


                    string error = errorOutput.Result;
                    Logger.Error(error);
                    return;
                }






            }

        }
    }
}
