namespace Sample.Workflows
{
    using Flower.Workflow;
    using Sample.DataContracts;
    using System;
    using System.Linq.Expressions;
    using System.Runtime.Serialization;

    /// <summary>
    /// Sort an array using bubblesort algorithm.
    /// https://www.khanacademy.org/computing/computer-programming/programming/arrays/p/sorting-algorithms.
    /// </summary>
    [AllowStartTo("Application")]
    [AllowStartTo("Processor")]
    [DataContract]
    [Path("FlowerSamples")]
    public class BubbleSort : Process, IWorkflow<BubbleSortRequest, object>
    {
        /// <summary>
        /// Current index.
        /// </summary>
        [DataMember]
        private int i;

        /// <summary>
        /// Temporarly value.
        /// </summary>
        [DataMember]
        private int tmp;

        /// <summary>
        /// True if swapped.
        /// </summary>
        [DataMember]
        private bool swapped;

        /// <summary>
        /// Array to sort.
        /// </summary>
        [DataMember]
        private int[] array;

        #region Workflow

        /// <summary>
        /// Initialise the array with random values.
        /// </summary>
        /// <param name="context">Initialization context.</param>
        /// <param name="arg">Workflow argument.</param>
        /// <returns>Result of the process.</returns>
        public object Initialize(IInitializationContext context, BubbleSortRequest arg)
        {
            // ArraySize sets the array length. A size of 0 or 1 still works, because the loop
            // bound Length - 1 leaves the inner loop with no passes.
            this.array = new int[arg.ArraySize];

            Random r = new Random();
            for (int l = 0; l < this.array.Length; l++)
            {
                // Each value is in the range 0 to 99.
                this.array[l] = r.Next(100);
            }

            // The workflow has no result. The sorted array is held only in the serialized array
            // field.
            return null;
        }

        /// <summary>
        /// Definition of local sets.
        /// </summary>
        /// <param name="bld">Sets builder.</param>
        public void DefineLocalSets(ISetsBuilder bld)
        {
        }

        /// <summary>
        /// Definition of the process.
        /// </summary>
        /// <param name="bld">Process builder.</param>
        public void DefineProcess(IProcessBuilder bld)
        {
            // The fields i, tmp, swapped and array are data members, so the loop state survives
            // between steps. The outer loop stops only after a full pass with no swap. For
            // example, 3,1,2 becomes 1,2,3 on the first pass, and the second pass makes no swaps
            // and breaks.
            bld
            .While(_ => true).Exec(_ => this.swapped = false)
                .For(_ => this.i = 0, _ => this.i < this.array.Length - 1, _ => this.i++)
                    .If(_ => this.array[this.i] > this.array[this.i + 1])
                        .Exec(_ => this.tmp = this.array[this.i])
                        .Exec(_ => this.array[this.i] = this.array[this.i + 1])
                        .Exec(_ => this.array[this.i + 1] = this.tmp)
                        .Exec(_ => this.swapped = true)
                    .End()
                .End()
                .If(_ => !this.swapped).Break().End()
            .End();
        }

        #endregion
    }
}
