/*
 * WCF front for a state service: every call is handed to the IStateService given to the
 * constructor, and this class adds only the hosting and transaction settings.
 */
using System;
using System.ServiceModel;
using System.Transactions;
using Flower.Services.Data;

namespace Flower.Services.Host
{
    /// <summary>
    /// One instance serves concurrent calls, so the wrapped service must tolerate parallel use, and
    /// the instance is kept when a transaction completes.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple, ReleaseServiceInstanceOnTransactionComplete = false, TransactionIsolationLevel = IsolationLevel.ReadCommitted)]
    internal class StateService: IStateService
    {
        private readonly IStateService _stateService;

        public StateService(IStateService stateService)
        {
            _stateService = stateService;
        }

        /// <summary>
        /// Only Save runs inside a transaction scope, which completes automatically when the method
        /// returns without an exception.
        /// </summary>
        [OperationBehavior(TransactionScopeRequired = true, TransactionAutoComplete = true)]
        public Guid Save(string pid, Blob state, bool isKeyState)
        {
            return _stateService.Save(pid, state, isKeyState);
        }

        public ProcessState GetLatestState(string pid)
        {
            return _stateService.GetLatestState(pid);
        }

        public void MarkLatestStateAsKeyState(string pid)
        {
            _stateService.MarkLatestStateAsKeyState(pid);
        }

        public void MarkLatestStateAsFinalState(string pid)
        {
            _stateService.MarkLatestStateAsFinalState(pid);
        }
    }
}
