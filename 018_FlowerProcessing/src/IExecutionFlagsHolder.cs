namespace Flower.Processing
{
    using Flower.Workflow;

    /// <summary>
    /// Represents the entity holding execution flags for the activity.
    /// </summary>
    internal interface IExecutionFlagsHolder
    {
        /// <summary>
        /// Gets the execution flags of the holder.
        /// </summary>
        ExecutionFlags ExecutionFlags { get; }
    }
}
