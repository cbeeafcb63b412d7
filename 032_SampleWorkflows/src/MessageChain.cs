/*
 * Builds a tree of MessageChain processes but waits on children through messages rather than
 * joins. Each parent with positive Depth starts Factor children, then dequeues one int from each
 * child's local Retval set. Every instance, leaf or not, finally enqueues 0 into its own Retval,
 * which is the value its parent's Dequeue receives.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

using Sample.ServiceContracts;
using Sample.DataContracts;

using Flower.Workflow;

namespace Sample.Workflows {
    [DataContract]
    [Path("Tests")]
    public class MessageChain : Process, IWorkflow<MessageChainRequest, object>, IProcessDefinition {

        [DataMember]
        private MessageChainRequest _request;

        [DataMember]
        private int _i;

        [DataMember]
        private List<string> _pids;

        public object Initialize(IInitializationContext context, MessageChainRequest arg) {
            _request = arg;
            _pids = new List<string>();
            return null;
        }

        public void DefineLocalSets(ISetsBuilder bld) {
            // Declares the local Retval set that the final Enqueue writes and that a parent reads
            // through the path /Sets/Local/{pid}/Retval.
            bld.Set("Retval", typeof(int), 0, null);
        }

        public void DefineProcess(IProcessBuilder process) {
            process.If(_ => _request.Depth > 0).
                For(c => _i = 0, _ => _i < _request.Factor, c => _i++).
                StartProcess<MessageChainRequest, object>(_ => "Tests/MessageChain", _ => new MessageChainRequest { Factor=_request.Factor, Depth=_request.Depth - 1 }, (c,pid, res) => _pids.Add(pid)).
                End().
                For(c => _i = 0, _ => _i < _pids.Count, c => _i++).
                    Dequeue<int>(_ => String.Format("/Sets/Local/{0}/Retval", _pids[_i]), (c,msg) => { ; }).
                End().
            End().
            Enqueue<int>(_ => "Retval", _ => 0, _ => MessageFormat.Json);
        }
    }
}
