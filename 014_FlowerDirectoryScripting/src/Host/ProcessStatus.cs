namespace Flower.Directory.Host
{
    /// <summary>
    /// Status of a process; each one is the name of a folder under /Processors/{processor}.
    /// </summary>
    public enum ProcessStatus
    {
        Pending,
        Running,
        Waiting,
        Finished,
        Broken,
        Migrated
    }
}
