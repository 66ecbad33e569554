/*
 * Contract for creating a project's directories and saving its gallery.
 */
namespace ZalreBex.Services
{
    using System;
    using ZalreBex.Models;

    public interface IGalleryService
    {
        void CreateProjectDirectories(Guid projectId);
        void SaveGallery(ProjectModel model);
    }
}
