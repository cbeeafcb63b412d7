namespace Flower.Directory.Host
{
    /// <summary>
    /// Implemented by a directory that owns a processes dispatcher.
    /// </summary>
    public interface IProcessesDispatcherHolder
    {
        IProcessesDispatcher ProcessesDispatcher { get; }
    }
}
