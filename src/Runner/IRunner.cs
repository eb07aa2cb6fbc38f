/*
 * Contract for a runner that is started synchronously, stopped asynchronously and reports
 * progress, raising an event as it moves through RunnerState.
 */
using System.Threading.Tasks;

namespace Sitecore.Xdb.Collection.SqlProvider.Data.UpdateTool.Runner
{
    enum RunnerState { New, Starting, Running,  Stopping, Stopped, Finished, Crashed }
    internal delegate void StatusChanged(RunnerStatusChangedEventArgs args);

    internal interface IRunner
    {
        event StatusChanged OnStatusChanged;
        void Start();
        Task Stop();
        ProgressInfo GetProgress();
    }
}
