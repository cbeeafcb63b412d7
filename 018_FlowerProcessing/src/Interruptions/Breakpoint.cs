namespace Flower.Processing.Interruptions
{

    /// <summary>
    /// Represents breakpoint which is kind of 'pause'
    /// </summary>
    public sealed class Breakpoint : Interruption
    {
        /// <summary>
        /// Name of the breakpoint
        /// For debugging and logging purposes
        /// </summary>
        public string Name { get; internal set; }

        /// <summary>
        /// Internal, so only this assembly can create breakpoints.
        /// </summary>
        internal Breakpoint()
        {
        }

        /// <summary>
        /// Returns string representation of this
        /// </summary>
        /// <returns>This type's name</returns>
        public override string ToString()
        {
            return "Breakpoint";
        }
    }

}
