namespace Flower.Processing.Interruptions
{

    /// <summary>
    /// Represents waiting of the process
    /// </summary>
    public sealed class Waiting : Interruption
    {
        /// <summary>
        /// The only instance of this interruption
        /// </summary>
        public static readonly Waiting Instance = new Waiting();

        /// <summary>
        /// The private constructor keeps Instance as the only object of this type.
        /// </summary>
        private Waiting()
        {
        }

        /// <summary>
        /// Returns string representation of this
        /// </summary>
        /// <returns>This type's name</returns>
        public override string ToString()
        {
            return "Waiting";
        }
    }

}
