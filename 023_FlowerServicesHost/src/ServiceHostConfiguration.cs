/*
 * Plain settable containers describing a service host and its endpoints: which service object and
 * type to host, base addresses, endpoints and behaviours, with the collections held as untyped
 * lists.
 */
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Collections;
using System.ServiceModel.Description;
using System.ServiceModel.Configuration;
using System.ServiceModel.Dispatcher;

namespace Flower.Services.Host
{
  public class ServiceHostConfiguration
  {
    public object Service { get; set; }
    public string ServiceType { get; set; }
    public IList BaseAddresses { get; set; }
    public IList Endpoints { get; set; }
    public IList Behaviors { get; set; }

    public ServiceHostConfiguration()
    {
    }
  }

  /// <summary>
  /// Describes one endpoint by contract name, binding, address and listen URI, plus its own list of
  /// behaviours.
  /// </summary>
  public class ServiceEndpointConfiguration 
  {
    public string Contract { get; set; }
    public Binding Binding { get; set; }
    public string Address { get; set; }
    public string ListenUri { get; set; }
    public IList Behaviors { get; set; }

    public ServiceEndpointConfiguration()
    {
    }
  }
}
