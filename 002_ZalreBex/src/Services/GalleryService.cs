/*
 * Creates project folders and saves a project's JSON under the projects directory of the temp
 * path. Before each public call it reloads AppSettings from appsettings.json in the current
 * working directory, so the paths follow that file rather than the options given to the
 * constructor.
 */
using System;
using System.IO;
using Microsoft.Extensions.Options;
using ZalreBex.Database;
using ZalreBex.Database.Models;
using ZalreBex.Helpers;
using Microsoft.EntityFrameworkCore;
using ZalreBex.Models;
using Newtonsoft.Json;
using Microsoft.Extensions.Configuration;

namespace ZalreBex.Services
{
  public class GalleryService : IGalleryService
  {

    private AppSettings _appSettings;

    private string PROJECTS_PATH;
    private string GALLERY_PATH;

    public GalleryService(IOptions<AppSettings> configuration)
    {
      _appSettings = configuration.Value;

      // Ends with a slash, so the interpolated paths below append the project id directly.
      PROJECTS_PATH = Path.Combine(_appSettings.TempPath, "projects/");
      GALLERY_PATH = _appSettings.GalleryOutputPath;
    }

    private static AppSettings GetAppSettings()
    {
      var builder = new ConfigurationBuilder().SetBasePath(Environment.CurrentDirectory).AddJsonFile("appsettings.json");
      var root = builder.Build();
      var section = root.GetSection("AppSettings");
      return section.Get<AppSettings>();
    }

    /// <summary>
    /// Replaces the injected settings with those read from disk. A missing file or section makes
    /// the path combination throw.
    /// </summary>
    private void UpdatePaths()
    {
      _appSettings = GetAppSettings();
      PROJECTS_PATH = Path.Combine(_appSettings.TempPath, "projects/");
      GALLERY_PATH = _appSettings.GalleryOutputPath;
    }

    public void CreateProjectDirectories(Guid projectId)
    {
      UpdatePaths();

      Directory.CreateDirectory($"{PROJECTS_PATH}{projectId}/gallery");
    }

    public void SaveGallery(ProjectModel model)
    {
      UpdatePaths();

      if (!Directory.Exists($"{PROJECTS_PATH}{model.Id}"))
      {
        Directory.CreateDirectory($"{PROJECTS_PATH}{model.Id}");
      }

      // Overwrites project.json on every save with the whole serialized model.
      File.WriteAllText($"{PROJECTS_PATH}{model.Id}/project.json", JsonConvert.SerializeObject(model));
    }
  }
}
