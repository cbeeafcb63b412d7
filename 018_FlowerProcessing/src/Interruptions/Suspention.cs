using System;

namespace Flower.Processing.Interruptions
{

    /// <summary>
    /// Represents suspension
    /// Processor will suspend until given time (if such time will be given)
    /// Or until directory sets it to re-run
    /// </summary>
    public class Suspention : Interruption
    {
        /// <summary>
        /// Time when suspension delay ends
        /// If it's not set, processor would wait until directory sets
        /// it to re-run
        /// </summary>
        public DateTime Until { get; set; }

        /// <summary>
        /// If true suspension will stop client.
        /// That's true by default. @Suspend should be stopping.
        /// </summary>
        public bool Stop { get; set; }

        /// <summary>
        /// Link Id of the script that made this suspension.
        /// Related to the script, but should be in documentation.
        /// That's why setting this is processor API.
        /// </summary>
        public string LinkId { get; set; }

        /// <summary>
        /// Internal, so other assemblies only get suspensions from this one, such as the one
        /// Retrying returns.
        /// </summary>
        internal Suspention()
        {
        }

        /// <summary>
        /// Returns string representation of this
        /// </summary>
        /// <returns>This type's name with additional info</returns>
        public override string ToString()
        {
            // LinkId is left out of the string, so two suspensions can print the same.
            return $"Suspention[Until = {Until}, Stop = {Stop}]";
        }
    }

}
