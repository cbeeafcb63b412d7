using System.Transactions;

namespace Flower.Processing.Activities
{
    /// <summary>
    /// An activity that executes within a transaction, saves afterwards and is retried on failure.
    /// </summary>
    [Transactional]
    [SaveAfter]
    [Retry]
    public class Transaction : ExecuteAndSave
    {
        /// <summary>
        /// Gets or sets the transaction isolation level.
        /// </summary>
        /// <value>The transaction isolation level.</value>
        internal IsolationLevel IsolationLevel { get; set; }

        /// <summary>
        /// Internal constructor: only code in this assembly can create this activity, so the
        /// attributes and isolation level stay under the engine's control.
        /// </summary>
        internal Transaction()
        {
        }
    }
}
