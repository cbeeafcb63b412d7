namespace Sample.Workflows
{
    using Flower.Workflow;
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    /// Throws exception - hangs.
    /// </summary>
    [DataContract]
    [Path("Tests")]
    public class Broken : Process, IWorkflow<object, object>
    {
        /// <summary>
        /// Initialize the process.
        /// </summary>
        /// <param name="context">Initialization context.</param>
        /// <param name="arg">Workflow argument.</param>
        /// <returns>Wrokflow result.</returns>
        public object Initialize(IInitializationContext context, object arg)
        {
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
        /// <param name="process">Process builder.</param>
        public void DefineProcess(IProcessBuilder process)
        {
            // Every run of this process throws from the invoked action, so the process never
            // reaches a normal end. The invoke target is null, and the lambda ignores the service
            // argument it is given.
            process.Invoke<object>((object)null, (_, svc) => { throw new Exception("Test exception."); });
        }
    }
}
