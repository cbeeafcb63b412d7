using System.ServiceModel;
using System.Threading.Tasks;

namespace Sample.ServiceContracts
{
    /// <summary>
    /// The sample Echo service, as the ForkBomb workflow calls it through "Samples/Clients/Echo":
    /// Echo and EchoAsync are the synchronous and the task-based forms of the one operation.
    /// </summary>
    [ServiceContract(Namespace = "http://samples.example/schemas/services/echo")]
    public interface IEchoAsync
    {
        [OperationContract]
        string Echo(string message);

        [OperationContract]
        Task<string> EchoAsync(string message);
    }
}
