using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using ClosedXML.Excel;
using ZalreBex.Database.Models;
using ZalreBex.Helpers;
using ZalreBex.Models;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json.Linq;
using NLog;
using SkiaSharp;
using File = ZalreBex.Models.ProjectModel.File;

namespace ZalreBex.Services {
    public partial class ProjectService: IProjectService {
        /// <summary>
        /// Unknown comes first, so it is the enum's default value of 0; a variable of this type
        /// that was never assigned reads as Unknown.
        /// </summary>
        private enum AIModelArchiveType {
            Unknown,
            LegacyFileBundle,
            ModelDirectoryBundle
        }
    }

    /// <summary>
    /// Data of annotations returning scene names.
    /// </summary>
    public struct SceneNamesResult {
        /// <summary>
        /// Array of found scene names.
        /// </summary>
        public string[] Data {
            // A default struct value leaves Data null rather than an empty array, so readers
            // should check for null.
            get; set;
        }
    }

    /// <summary>
    /// Data of annotations returning amount of found scenes.
    /// </summary>
    public struct CountScenesResult {
        /// <summary>
        /// Count of found scenes.
        /// </summary>
        public int Count {
            // A default struct value has Count 0, the same as a search that found no scenes.
            get; set;
        }
    }

    /// <summary>
    /// Json response object used to return correctly formatted response.
    /// </summary>
    public class JsonResponse {
        /// <summary>
        /// correct payload
        /// </summary>
        public string Payload { get; set; } = "";

        /// <summary>
        /// error message
        /// </summary>
        public string Error { get; set; } = "";
    }
}
