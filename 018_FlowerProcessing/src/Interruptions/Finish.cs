namespace Flower.Processing.Interruptions
{

    /// <summary>
    /// Represents finish of the process
    /// </summary>
    public sealed class Finish : Interruption
    {
        /// <summary>
        /// The only instance of this interruption
        /// </summary>
        public static readonly Finish Instance = new Finish();

        /// <summary>
        /// The private constructor keeps Instance as the only object of this type.
        /// </summary>
        private Finish()
        {
        }

        /// <summary>
        /// Returns string representation of this
        /// </summary>
        /// <returns>This type's name</returns>
        public override string ToString()
        {
            return "Finish";
        }
    }

}
