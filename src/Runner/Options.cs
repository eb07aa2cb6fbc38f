/*
 * Bundles runner and job settings so one object can be passed to a registry factory.
 */
namespace Sitecore.Xdb.Collection.SqlProvider.Data.UpdateTool.Runner
{
    internal class Options
    {
        public RunnerSettings RunnerSettings { get; set; }
        public JobOptions JobOptions { get; set; }
    }
}
