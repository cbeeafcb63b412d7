/*
 * Recursively starts copies of itself under the path "Tests/ForkBomb". An instance whose request
 * Depth is positive starts Factor children with Depth one lower, records their process ids, then
 * joins each of them. For example, Factor 2 and Depth 3 give 2 + 4 + 8 = 14 descendants, and only
 * the 8 at Depth 0 call the echo service.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

using Sample.ServiceContracts;
using Sample.DataContracts;

using Flower.Workflow;

namespace Sample.Workflows {
    [Path("Tests")]
    [DataContract]
    public class ForkBomb : Process, IWorkflow<ForkBombRequest, object>, IProcessDefinition {
        [Service("Samples/Clients/Echo")]
        public IEchoAsync _echoService;

        [DataMember]
        private ForkBombRequest _request;

        [DataMember]
        private int _i;

        /// <summary>
        /// Ids of started children. The StartProcess callback appends them and the join loop reads
        /// them by index, so Initialize must create the list before any fork runs.
        /// </summary>
        [DataMember]
        private List<string> _pids;

        [DataMember]
        private string _echoResult;

        public object Initialize(IInitializationContext context, ForkBombRequest arg) {
            _request = arg;
            _pids = new List<string>();
            return null;
        }

        public void DefineLocalSets(ISetsBuilder bld) {
        }

        /// <summary>
        /// Only leaf instances (Depth 0 or less) run the echo payload; inner instances just fork
        /// and join. An Action other than Invoke or ExecAsync does nothing.
        /// </summary>
        public void DefineProcess(IProcessBuilder process) {
            // Both loops reuse _i, which each For resets to 0. The join loop is bounded by
            // _pids.Count rather than Factor, so it waits only for children whose ids were
            // recorded.
            process.If(_ => _request.Depth > 0).
                Begin("Fork").
                For(c => _i = 0, _ => _i < _request.Factor, c => _i++).
                StartProcess<ForkBombRequest, object>(_ => "Tests/ForkBomb", _ => new ForkBombRequest { Factor=_request.Factor, Depth=_request.Depth - 1, Action=_request.Action }, (c,pid, res) => _pids.Add(pid)).
                End().
                End().
                Begin("Join").
                For(c => _i = 0, _ => _i < _pids.Count, c => _i++).
                JoinProcess(_=>_pids[_i], null).
                End().
                End().
            Else().
                Begin("Payload").
                    If(_ => _request.Action == PayloadAction.Invoke).
                        Invoke<IEchoAsync>(_echoService, (c, svc) => _echoResult = svc.Echo("Echo")).
                    ElseIf(_ => _request.Action == PayloadAction.ExecAsync).
                        ExecAsync(async c => _echoResult = await _echoService.EchoAsync("Echo")).
                    End().
                End().
            End();
        }
    }
}
