/*
 * Sends a summary of one project to a per-owner SignalR group so connected browsers can update
 * their Recent Projects list. HubContext is assigned from outside, and until then calls send
 * nothing. The payload carries the project's list fields. When output files are loaded, it also
 * carries up to five of them by file name and the names shared by more than one file. Any
 * exception is swallowed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZalreBex.Controllers;
using ZalreBex.Database.Models;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.DependencyInjection;

namespace ZalreBex.Helpers
{
    /// <summary>Pushes Recent Projects list updates to the browser via SignalR.</summary>
    public static class ProjectListNotifier
    {
        public static IHubContext<JobProgressHub> HubContext { get; set; }

        /// <summary>
        /// Sends target this group name, so only connections added under the same string receive an
        /// owner's updates.
        /// </summary>
        public static string UserGroup(Guid userId) => "project-list:" + userId.ToString();

        public static void NotifyUpdated(Guid ownerId, Project project)
        {
            // A missing hub, a null project or an empty owner id sends nothing.
            if (HubContext == null || project == null || ownerId == Guid.Empty)
            {
                return;
            }

            try
            {
                List<object> outputFiles = null;
                List<string> multiSceneFileNames = null;
                if (project.ProjectFiles != null)
                {
                    List<ImageFile> allOutputFiles = project.ProjectFiles
                        .Where(pf => pf.File != null)
                        .Select(pf => pf.File)
                        .ToList();

                    // Names used by more than one file, e.g. two files named "a.tif" give
                    // ["a.tif"].
                    multiSceneFileNames = allOutputFiles
                        .GroupBy(file => file.FileName)
                        .Where(group => group.Count() > 1)
                        .Select(group => group.Key)
                        .ToList();

                    List<object> firstOutputFiles = allOutputFiles
                        .OrderBy(file => file.FileName)
                        .Take(5)
                        .Select(file => (object)new
                        {
                            id = file.Id,
                            fileName = file.FileName,
                            scene = file.Scene
                        })
                        .ToList();

                    // When ProjectFiles has entries but none have File loaded, outputFiles stays
                    // null and the shorter payload without file fields is sent; an empty
                    // ProjectFiles sends an empty list.
                    if (firstOutputFiles.Count > 0 || project.ProjectFiles.Count == 0)
                    {
                        outputFiles = firstOutputFiles;
                    }
                }

                object data = outputFiles == null
                    ? new
                    {
                        id = project.Id,
                        readableID = project.ReadableId,
                        name = project.Name,
                        comment = project.Comment,
                        type = project.Type,
                        creationDateTime = project.CreationDateTime,
                        changeDateTime = project.ChangeDateTime,
                        state = project.State,
                        progress = project.Progress
                    }
                    : new
                    {
                        id = project.Id,
                        readableID = project.ReadableId,
                        name = project.Name,
                        comment = project.Comment,
                        type = project.Type,
                        creationDateTime = project.CreationDateTime,
                        changeDateTime = project.ChangeDateTime,
                        state = project.State,
                        progress = project.Progress,
                        outputFiles = outputFiles,
                        multiSceneFileNames = multiSceneFileNames ?? new List<string>()
                    };

                // SendAsync is not awaited; the catch only covers exceptions thrown before it
                // returns a task.
                HubContext.Clients.Group(UserGroup(ownerId)).SendAsync("ProjectListUpdated", data);
            }
            catch (Exception)
            {
                // Notifications are best-effort.
            }
        }
    }
}
