/*
 * Contract for loading the available project types and a named viewer configuration.
 */
namespace ZalreBex.Services
{
    using ZalreBex.Models;

    public interface IModulesService
    {
        ProjectTypesLoadResult GetProjectTypes();
        ViewerConfiguration GetViewerConfig(string name);
    }
}
