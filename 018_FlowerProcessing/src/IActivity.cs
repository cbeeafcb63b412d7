namespace Flower.Processing
{
    /// <summary>
    /// The basic unit a workflow process consists of.
    /// </summary>
    public interface IActivity
    {
        /// <summary>
        /// Gets the name of the activity.
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Gets fhe location of an activity.
        /// </summary>
        ActivityLocation Location { get; }

        /// <summary>
        /// Gets whether the activity in question is a blocking activity or not.
        /// </summary>
        bool IsBlocking { get; }

        /// <summary>
        /// Is called by a processor when the next activity is encountered.
        /// </summary>
        /// <param name="processor">The processor instance.</param>
        /// <returns>Returns an interruption instance or null.</returns>
        Interruption Do(Processor processor);
    }
}
