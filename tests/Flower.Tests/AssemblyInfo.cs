// The parts share process-wide state (configuration, the logging manager, the demand locks, the
// ambient transaction of pooled threads), so test classes run one after another.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
