/*
 * Defines the state service WCF contract: Save stores a Blob for a pid, with a key-state flag, and
 * returns a Guid. Save may join the caller's transaction, GetLatestState returns a ProcessState,
 * and the two Mark operations are one-way, so callers neither wait nor see failures.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using Flower.Services.Data;

namespace Flower.Services
{
    [ServiceContract(Namespace = XmlNamespace.StateService)]
    public interface IStateService
    {
        [OperationContract]
        [TransactionFlow(TransactionFlowOption.Allowed)]
        Guid Save(String pid, Blob state, Boolean isKeyState);

        [OperationContract]
        ProcessState GetLatestState(String pid);

        [OperationContract(IsOneWay = true)]
        void MarkLatestStateAsKeyState(String pid);

        [OperationContract(IsOneWay = true)]
        void MarkLatestStateAsFinalState(String pid);
    }
}
