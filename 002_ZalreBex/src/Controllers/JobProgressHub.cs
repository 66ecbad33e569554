/*
 * SignalR hub through which clients subscribe to messages. AssociateJob joins a connection to the
 * group named by a job id, and that group is where AnalysisController sends progress and results.
 */
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using ZalreBex.Models;
using Microsoft.AspNetCore.SignalR;

namespace ZalreBex.Controllers
{
    public class JobProgressHub : Hub
    {
        public async Task AssociateJob(string jobId)
        {
            await Groups.AddToGroupAsync(Context.ConnectionId, jobId);
        }

        // Joins the client to the per-user group used by ProjectListNotifier, only for the user
        // its token names.
        public async Task AssociateProjectList(string userId)
        {
            // Guid.Parse throws when the caller's name is a Guid but userId is not.
            if (string.IsNullOrWhiteSpace(userId) || !Guid.TryParse(Context.User?.Identity?.Name, out var caller) || caller != Guid.Parse(userId))
            {
                return;
            }
            await Groups.AddToGroupAsync(Context.ConnectionId,
                ZalreBex.Helpers.ProjectListNotifier.UserGroup(Guid.Parse(userId)));
        }
    }
}
