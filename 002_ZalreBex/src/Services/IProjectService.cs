/*
 * Contract for the work done on projects. This covers listing, state and queue changes, renaming,
 * module changes, deletion, duplication, merging, creation and saving. It also covers import and
 * export of projects, configs, AI models, module types and annotations. Nearly every member takes
 * the acting User, so an implementation can scope the work to that user. ImportProjects and
 * MapOldToNewFiles produce a FileMappingResult, which FinalizeProjectImport and
 * FinalizeProjectUpdate then take as their input.
 */
namespace ZalreBex.Services
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using ZalreBex.Database.Models;
    using ProjectModel = ZalreBex.Models.ProjectModel;

    public interface IProjectService
    {
        /// <summary>
        /// lastProjectRefreshDate is nullable, so a caller can list without giving an earlier
        /// refresh time.
        /// </summary>
        object ListProjects(User user, DateTime? lastProjectRefreshDate);
        object GetMessage(Guid id, User user);
        void UpdateProjectState(Guid[] projectIds, User user, string state);
        void SetProjectsPendingBaseRoi(Guid[] projectIds, User user);
        void RenameProject(Guid projectId, string name, User user);
        void UpdateProjectComment(Guid projectId, string comment, User user);
        ValidateModuleChangeResult ValidateModuleChange(Guid projectId, string targetType, User user);
        ChangeProjectModuleResult ChangeProjectModule(ChangeProjectModuleRequest request, User user);
        ApplyStructureMappingResult ApplyStructureMapping(ApplyStructureMappingRequest request, User user);
        bool HasStoredAnnotations(Guid projectId, ProjectModel projectModel);
        void SetProjectChangeDateTime(Guid projectId, DateTime changeDateTime, User user);
        /// <summary>
        /// The ids are passed in the order in which the pending projects should run.
        /// </summary>
        void SetPendingQueueOrder(Guid[] projectIdsInRunOrder, User user);
        void DeleteProjects(Guid[] projectIds, User user);
        void DeleteGalleryExports(string[] projectNames, User user);
        List<Guid> DuplicateProjects(Guid[] projectIds, User user);
        /// <summary>
        /// Asynchronous merge preview that reports progress through a callback taking two ints and
        /// accepts a cancellation token. The result comes back untyped.
        /// </summary>
        Task<object> PreviewProjectMerge(Guid[] projectIds, User user, Func<int, int, Task> reportProgress, CancellationToken cancellationToken);
        /// <summary>
        /// The merge request is optional and defaults to null.
        /// </summary>
        Project MergeProjects(Guid[] projectIds, User user, ZalreBex.Models.ProjectMergeRequest request = null);
        /// <summary>
        /// Creation is asynchronous and returns the new project's Guid.
        /// </summary>
        Task<Guid> CreateProject(ZalreBex.Models.ProjectCreationModel model, User user);
        Task<Guid> UpdateProjectFiles(Guid projectId, ZalreBex.Models.ProjectCreationModel model, User user);
        /// <summary>
        /// Returns the project, a query over its image files and its model together in one tuple.
        /// </summary>
        Tuple<Project, IQueryable<ImageFile>, ProjectModel> GetProject(Guid id, User user);
        object GetAnnotationsObject(Guid id, Guid fileId);
        bool SaveProject(ProjectModel model, User user);
        int NewReadableId(User user);
        List<int> GetProjectReadableIds(Guid[] projectIds, User user);
        byte[] ExportProjects(Guid[] projectIds, User user);
        byte[] ExportProjectConfig(Guid projectId, User user);
        ProjectResultsExport ExportProjectResults(Guid[] projectIds, User user);
        byte[] ExportAIModel(ZalreBex.Models.AIModel aiModel);
        byte[] ExportProjectModuleTypes(string[] names);
        /// <summary>
        /// Reads a zip of projects and returns the file mapping that FinalizeProjectImport later
        /// applies.
        /// </summary>
        ZalreBex.Models.FileMappingResult ImportProjects(byte[] zipBytes, User user);
        ProjectConfigImportResult ImportProjectConfig(byte[] configBytes, Guid[] projectIds, User user);
        ZalreBex.Models.FileMappingResult MapOldToNewFiles(List<Project> projectsToImport, List<ZalreBex.Models.FileMapping> proposedMappings);
        bool ImportAIModels(byte[] zipBytes);
        void ImportProjectTypes(byte[] zipBytes);
        void CreateProjectModuleTypeImage(string name, byte[] imgBytes);
        string SaveScreenshotImage(string fileName, string folderPath, byte[] imgBytes);
        void CreateProjectModuleTypeJsonFile(string name, string projectJson);
        void DeleteProjectModuleType(string name);
        /// <summary>
        /// importFoundFilesOnly defaults to false.
        /// </summary>
        void FinalizeProjectImport(ZalreBex.Models.FileMappingResult mappedFiles, User user, bool importFoundFilesOnly = false);
        void FinalizeProjectUpdate(ZalreBex.Models.FileMappingResult mappedFiles, User user);
        bool SaveAnnotations(Guid projectId, Guid fileId, List<ProjectModel.File> files, User user);
        object TryReadSceneCounts(Guid projectId);
        object SaveSceneCountsFromAnnotationCounts(Guid projectId, object pythonPayload);
        /// <summary>
        /// Replaces the annotations of the listed layer ids in one file of the project, using the
        /// given updates.
        /// </summary>
        bool ReplaceAnnotationLayers(Guid projectId, Guid fileId, List<int> layerIds, List<ProjectModel.File.Annotation> updates, User user);
        object MergeProjectResults(Guid[] projectIds, User user);
        Task<object> GetTrainingStatus(Guid projectId);
        bool DeleteAllAnnotations(Guid projectId, User user);
        bool DeleteAnnotationsByStructure(Guid projectId, int structureId, User user);
        Stream ExportAnnotationsByStructure(Guid projectId, int structureId, User user);
        AnnotationImportResult ImportAnnotationsByStructure(Guid projectId, int structureId, string jsonPayload, User user);
        Stream ExportAllAnnotationsRaw(Guid projectId, User user);
        AnnotationImportResult ImportAllAnnotationsRaw(Guid projectId, string jsonPayload, User user);
        /// <summary>
        /// Imports GeoJSON annotations from several per-file payloads into one project.
        /// </summary>
        ProjectGeoJsonImportResult ImportAllProjectAnnotationsGeoJson(Guid projectId, List<GeoJsonImportFilePayload> geoJsonFiles, User user);
        string[] ListDataset(Guid projectId, string split);
        /// <summary>
        /// Takes the path of a NumPy .npy file and returns PNG image bytes.
        /// </summary>
        byte[] ConvertNpyToPng(string npyPath);
    }
}
