namespace Sample.Workflows
{
    using Flower.Workflow;
    using Sample.DataContracts;
    using System;
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    /// <summary>
    /// Test locking mechanism.
    /// </summary>
    [DataContract]
    [Path("Tests")]
    public class Competition : Process, IWorkflow<CompetitionRequest, object>
    {
        /// <summary>
        /// Initial request.
        /// </summary>
        [DataMember]
        private CompetitionRequest _request;

        /// <summary>
        /// Iterator.
        /// </summary>
        [DataMember]
        private int _i;

        /// <summary>
        /// High score value.
        /// </summary>
        [DataMember]
        private int _c;

        /// <summary>
        /// List of competitor worflows.
        /// </summary>
        [DataMember]
        private List<string> _pids;

        /// <summary>
        /// Perform initialization.
        /// </summary>
        /// <param name="context">Initialization context.</param>
        /// <param name="arg">Arguments for the process.</param>
        /// <returns>Reuslt of the process.</returns>
        public object Initialize(IInitializationContext context, CompetitionRequest arg)
        {
            // A null ParentId marks the parent run. A run with ParentId set is a competitor
            // started by that parent.
            this._request = arg;
            // This list collects the pids of the children. The parent later joins each pid in this
            // list.
            this._pids = new List<string>();
            return null;
        }

        /// <summary>
        /// Definition of local sets.
        /// </summary>
        /// <param name="bld">Sets builder.</param>
        public void DefineLocalSets(ISetsBuilder bld)
        {
            // Both sets are local to the process, so competitors reach them through their parent's
            // id at /Sets/Local/{ParentId}/.
            bld.Set("Counter", typeof(int))
            .Set("Lock", typeof(int));
        }

        /// <summary>
        /// Definition of the process.
        /// </summary>
        /// <param name="process">Process builder.</param>
        public void DefineProcess(IProcessBuilder process)
        {
            // The parent seeds Counter with 0, starts CompetitorsCount children and then joins
            // every child. Each child runs IterationsCount times. Each time, it takes the lock,
            // reads the one Counter message, writes back that value plus 1, and unlocks.
            // Because the lock is held around the read and the write, they do not interleave
            // between children. If the lock keeps them serialized, 3 children with 5 iterations
            // each leave Counter at 15. The same field _i drives each loop in turn, and each loop
            // resets it to 0 before it starts.
            process
            .If(_ => this._request.ParentId == null)
                .Enqueue<int>(ctx => "Counter", _ => 0, _ => MessageFormat.Json)
                .For(_ => this._i = 0, _ => this._i < this._request.CompetitorsCount, c => this._i++)
                    .StartProcess<CompetitionRequest, object>(
                                    _ => "Tests/Competition",
                                    ctx => new CompetitionRequest
                                    {
                                        ParentId = ctx.Pid,        
                                        IterationsCount = this._request.IterationsCount
                                    },
                                    (c, pid, res) => this._pids.Add(pid))
                .End()
                .For(c => this._i = 0, _ => this._i < this._pids.Count, c => this._i++)
                    .JoinProcess(_ => this._pids[this._i])
                .End()
            .Else()
                .For(c => this._i = 0, _ => this._i < this._request.IterationsCount, c => this._i++)
                    .Lock(_ => new[] { $"/Sets/Local/{this._request.ParentId}/Lock" }, ctx => ctx.Pid, _ => true)
                        .ForEach<int>(_ => $"/Sets/Local/{this._request.ParentId}/Counter", _ => MessageProperty.Default, _ => SortOrder.Asc, _ => 1, _ => false, (i, c) => this._c = c)
                            .UpdateCurrent<int>(_ => null, _ => this._c + 1, _ => MessageFormat.Json)
                        .End()
                        .Unlock(_ => new[] { $"/Sets/Local/{this._request.ParentId}/Lock" }, ctx => ctx.Pid)
                    .End()
                .End();
        }
    }
}
