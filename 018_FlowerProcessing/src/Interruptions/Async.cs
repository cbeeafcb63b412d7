using System.Threading.Tasks;

namespace Flower.Processing.Interruptions
{

    /// <summary>
    /// Interruption for async tasks
    /// </summary>
    public class Async : Interruption
    {
        /// <summary>
        /// Task that processor will have to wait for to awake
        /// </summary>
        public Task Task { get; set; }

        /// <summary>
        /// The constructor is internal, so only this assembly creates instances.
        /// </summary>
        internal Async()
        {
        }

        /// <summary>
        /// Returns string representation of this object
        /// </summary>
        /// <returns>This types's name</returns>
        public override string ToString()
        {
            return "Async";
        }
    }

}
