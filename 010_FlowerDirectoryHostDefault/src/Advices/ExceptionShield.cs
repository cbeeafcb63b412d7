/*
 * Turns any exception other than a FaultException<DirectoryFault> thrown by an advised method into
 * a ServerError directory fault and logs the original exception; directory faults pass through
 * unchanged.
 */
using System;
using AopAlliance.Aop;
using Flower.Logging;
using Flower.Services;
using Spring.Aop;
using System.ServiceModel;

namespace Flower.Directory.Host.Default.Advices
{
    class ExceptionShield : IThrowsAdvice
    {
        private static readonly Log Log = LogManager.CreateLog(typeof (ExceptionShield).Name);

        public void AfterThrowing(Exception ex)
        {
            if (!(ex is FaultException<DirectoryFault>))
            {
                Log.Error("Exception wrapped.", ex);

                throw new FaultException<DirectoryFault>(
                    new DirectoryFault {Code = DirectoryFaultCode.ServerError},
                    "Unexpected server error occured");
            }
        }
    }
}
