/*
 * Builds the same process tree as MessageChain, started under "Tests/QueueMessageChain", but
 * messages are addressed by the child's process id instead of a named local set, so
 * DefineLocalSets declares nothing. Each parent dequeues one int per id in _pids, and every
 * instance ends by enqueueing 0 with no explicit destination.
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
    public class QueueMessageChain : Process, IWorkflow<MessageChainRequest, object>, IProcessDefinition {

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
        }

        public void DefineProcess(IProcessBuilder process) {
            // The empty handler discards each dequeued value, so the second loop only consumes one
            // message per recorded child.
            process.If(_ => _request.Depth > 0).
                For(c => _i = 0, _ => _i < _request.Factor, c => _i++).
                StartProcess<MessageChainRequest, object>(_ => "Tests/QueueMessageChain", _ => new MessageChainRequest { Factor=_request.Factor, Depth=_request.Depth - 1 }, (c,pid, res) => _pids.Add(pid)).
                End().
                For(c => _i = 0, _ => _i < _pids.Count, c => _i++).
                    Dequeue<int>(_ => _pids[_i], (c, msg) => { ; }).
                End().
            End().
            Enqueue<int>(_ => 0, _ => MessageFormat.Json);
        }
    }
}
