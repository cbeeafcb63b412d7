/*
 * Defines the data that workflow processes carry and report. It covers class attributes naming
 * roles, a lock-failure record, a generic start result, a service-path attribute and the abstract
 * Process base. Process keeps its engine state in internal data members: an activity pointer, a
 * retry count, a list of wait links and a list of ForEachData records, each holding a batch of
 * MessageInfo entries. Both the constructors and the OnDeserialized hooks create these lists.
 * Data-contract deserialization does not run constructors, so the hooks are what keep a restored
 * object from holding null lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.Serialization;

namespace Flower.Workflow
{
    /// <summary>
    /// AllowMultiple lets one class carry several of these attributes, one role each.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class AllowExecuteToAttribute: Attribute
    {
        private readonly string _role;
        public string Role { get { return _role; } }

        public AllowExecuteToAttribute(string role)
        {
            _role = role;
        }
    }


    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class AllowStartToAttribute : Attribute
    {
        private readonly string _role;
        public string Role { get { return _role; } }

        public AllowStartToAttribute(string role)
        {
            _role = role;
        }
    }

    /// <summary>
    /// Every data contract here uses the same namespace constant, so their contract names line up
    /// when serialized together.
    /// </summary>
    [DataContract(Namespace = XmlNamespace.Value)]
    public class LockFailure
    {
        [DataMember]
        public string Resource { get; set; }
        [DataMember]
        public string Owner { get; set; }
    }

    /// <summary>
    /// Being a struct, a default instance has null Pid and ProcessorName and a default Result
    /// rather than being null itself.
    /// </summary>
    public struct ProcessStartResult<T>
    {
        public string Pid { get; set; }
        public string ProcessorName { get; set; }
        public T Result { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter)]
    public sealed class ServiceAttribute: Attribute
    {
        private readonly string _servicePath;
        public string ServicePath { get { return _servicePath; } }

        public ServiceAttribute(string servicePath)
        {
            _servicePath = servicePath;
        }
    }

    [DataContract(Namespace = XmlNamespace.Value)]
    public abstract class Process
    {
        protected Process()
        {
            __WaitLinks = new List<string>();
            __ForEachData = new List<ForEachData>();
        }

        /// <summary>
        /// A payload that omits these members leaves the properties null after deserialization, so
        /// they are replaced with empty lists here.
        /// </summary>
        [OnDeserialized]
        protected void OnDeserialized(StreamingContext context)
        {
            if (__WaitLinks == null)
                __WaitLinks = new List<string>();
            if (__ForEachData == null)
                __ForEachData = new List<ForEachData>();
        }

        /// <summary>
        /// The data contract serializer includes non-public members marked DataMember, so this
        /// state is saved with a derived process while staying out of its public surface.
        /// </summary>
        [DataMember]
        internal int __ActivityPointer { get; set; }
        [DataMember]
        internal int __RetriesCount { get; set; }
        [DataMember]
        internal List<string> __WaitLinks { get; private set; }
        [DataMember]
        internal List<ForEachData> __ForEachData { get; private set; }

        [DataContract(Namespace = XmlNamespace.Value)]
        internal class ForEachData
        {
            internal ForEachData()
            {
                Batch = new List<MessageInfo>();
            }

            /// <summary>
            /// This is the same null guard as the outer class uses, applied to Batch for records
            /// restored from storage.
            /// </summary>
            [OnDeserialized]
            protected void OnDeserialized(StreamingContext context)
            {
                if (Batch == null)
                    Batch = new List<MessageInfo>();
            }

            [DataMember]
            internal int RemovalsCount { get; set; }
            [DataMember]
            internal long Offset { get; set; }
            [DataMember]
            internal int Index { get; set; }
            [DataMember]
            internal List<MessageInfo> Batch { get; set; }
            [DataMember]
            internal string MessageId { get; set; }

            [DataContract(Namespace = XmlNamespace.Value)]
            internal class MessageInfo
            {
                [DataMember]
                internal string Id { get; set; }
                [DataMember]
                internal string Name { get; set; }
                /// <summary>
                /// The payload is kept as raw bytes with an int format code, so this record
                /// serializes without knowing the message type.
                /// </summary>
                [DataMember]
                internal byte[] Data { get; set; }
                [DataMember]
                internal int DataFormat { get; set; }
            }
        }
    }

    public class ServicesProviderException : Exception
    {
        public ServicesProviderException(string message) : base(message)
        {
        }

        /// <summary>
        /// Wraps any failure from the container under a fixed message and keeps the original as
        /// InnerException.
        /// </summary>
        public ServicesProviderException(Exception innerException) :
            base("Failed to obtain a service from container.", innerException)
        {
        }
    }
}
