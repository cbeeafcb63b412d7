namespace Sample.Workflows
{
    using Flower.Workflow;
    using Sample.DataContracts;
    using System.Runtime.Serialization;

    /// <summary>
    /// Test callback mechanism.
    /// </summary>
    [DataContract]
    [Path("Tests")]
    public class Callback : Process, IWorkflow<CallbackRequest, object>
    {
        /// <summary>
        /// Request.
        /// </summary>
        [DataMember]
        private CallbackRequest _request;

        /// <summary>
        /// Perform initialization.
        /// </summary>
        /// <param name="context">Initialization context.</param>
        /// <param name="arg">Arguments for the process.</param>
        /// <returns>The result of the process.</returns>
        public object Initialize(IInitializationContext context, CallbackRequest arg)
        {
            // The request is stored as a data member so that DefineProcess can read Recipient when
            // the step runs.
            this._request = arg;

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
            // The queue path ends with Recipient as given. If Recipient is null, the path ends at
            // "Queue/". The message is always the integer 1, written as Json.
            process.Enqueue<int>(_ => "/Services/Tests/Callback/Queue/" + this._request.Recipient, _ => 1, _ => MessageFormat.Json);
        }
    }
}
