/*
 * Defines the processor WCF contract: CheckPendingProcesses is one-way, so callers get no reply or
 * error back, while IsRunning is request-reply.
 */
using System;
using System.ServiceModel;

namespace Flower.Services
{
    [ServiceContract(Namespace = XmlNamespace.Processor)]
    public interface IProcessor
    {
        [OperationContract(IsOneWay = true)]
        void CheckPendingProcesses();

        [OperationContract]
        void IsRunning(Boolean state);
    }
}
