/*
 * Carries one process's state to and from the state service as a data contract that pairs a Guid
 * identifier with a data blob.
 */
using System;
using System.Runtime.Serialization;

// ReSharper disable CheckNamespace
namespace Flower.Services
{
    /// <summary>
    /// Process state.
    /// </summary>
    [DataContract(Namespace = "http://schemas.example/services/state-service")]
    public class ProcessState
    {
        [DataMember]
        public Guid Id { get; set; }

        [DataMember]
        public Data.Blob Data { get; set; }
    }
}
