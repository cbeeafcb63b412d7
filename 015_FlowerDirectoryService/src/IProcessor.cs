/*
 * Declares two one-way operations: callers send the message and get no reply and no fault back.
 */
using System;
using System.ServiceModel;

namespace Flower.Directory.Service
{
    [ServiceContract(Namespace = XmlNamespace.Value)]
    public interface IProcessor
    {
        [OperationContract(IsOneWay = true)]
        void CheckPendingProcesses();

        [OperationContract(IsOneWay = true)]
        void Suspend(string pid, DateTime until);
    }
}
