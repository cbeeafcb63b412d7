using Flower.Services;

namespace Flower.Directory.Host
{
    /// <summary>
    /// Chooses the processor for new processes of a workflow, from the load it is told about.
    /// </summary>
    public interface IProcessesDispatcher
    {
        IDirectory Directory { set; }

        /// <summary>
        /// Gives the name of the processor to run a new process of the workflow, or null.
        /// </summary>
        string SelectProcessor(string workflow);

        void RefreshProcessor(string processorName);
        void RefreshWorkflow(string workflow);
        void ProcessStatusChanged(ProcessStatus newStatus, string processorName);
    }
}
