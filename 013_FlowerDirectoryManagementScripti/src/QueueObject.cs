/*
 * Script wrapper around an IQueueService that lets scripts list recipients, fetch messages by id
 * or by recipient and time range, and remove messages or recipients. Script arrays are turned into
 * CLR lists, with ids parsed as Guids and recipients converted with ToString. The service is
 * called, and its results are copied into new script arrays, with each message mapped by
 * MapQueueServiceMessage. Every public method turns any exception into a script Error that keeps
 * the original message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Flower.Directory.Scripting;
using Flower.Services;
using Flower.Services.Data;
using Jurassic;
using Jurassic.Library;

namespace Flower.Directory.Management.Scripting
{
    public class QueueObject: ObjectInstance
    {
        private readonly IQueueService _queueService;

        public QueueObject(ObjectInstance prototype, IQueueService queueService) : base(prototype)
        {
            _queueService = queueService;

            // This line is required to be able to access any methods, properties or fields from JS.
            PopulateFunctions();
        }

        [JSFunction(Name = "getRecipients")]
        public ArrayInstance GetRecipients(int start, int limit)
        {
            try {
                var result = Engine.Array.New();

                var recipients = _queueService.GetRecipients(start, limit);

                foreach(var recipient in recipients) {
                    result.Push(recipient);
                }

                return result;
            }
            catch(Exception ex) {
                throw new JavaScriptException(ErrorType.Error, ex.Message);
            }
        }

        /// <summary>
        /// Builds { id, recipient, putOn, data }, with id as the Guid's string form and data
        /// wrapped in an XmlObject so scripts can print it as XML. throwOnError makes a failed
        /// assignment throw instead of being skipped silently.
        /// </summary>
        private ObjectInstance MapQueueServiceMessage(QueueServiceMessage message)
        {
            var result = Engine.Object.Construct();
            result.SetPropertyValue("id", message.Id.ToString(), throwOnError: true);
            result.SetPropertyValue("recipient", message.Recipient, throwOnError: true);
            result.SetPropertyValue("putOn", message.PutOn, throwOnError: true);
            result.SetPropertyValue("data", new XmlObject(Engine.Object.InstancePrototype, message.Data), throwOnError: true);
            return result;
        }

        [JSFunction(Name = "getMessagesById")]
        public ArrayInstance GetMessagesById(ArrayInstance ids)
        {
            try {
                var guidIds = new List<Guid>();
                foreach(var id in ids.ElementValues) {
                    // Every id must parse as a Guid; one bad entry throws before the service is
                    // called, and the script sees the parse error message.
                    guidIds.Add(Guid.Parse(id.ToString()));
                }
                var messages = _queueService.GetMessagesById(guidIds);

                var result = Engine.Array.New();

                foreach(var message in messages) {
                    result.Push(MapQueueServiceMessage(message));
                }
                return result;
            }
            catch(Exception ex) {
                throw new JavaScriptException(ErrorType.Error, ex.Message);
            }
        }

        [JSFunction(Name = "getMessagesByRecipient")]
        public ArrayInstance GetMessagesByRecipient(ArrayInstance recipients, object start, object end)
        {
            try {
                DateTime? pStart = null;
                if(start != null) {
                    if(start is DateTime) {
                        pStart = (DateTime)start;
                    }
                    else {
                        var dstart = start as DateInstance;
                        if(dstart != null) {
                            // A script Date is unwrapped to its CLR DateTime through Value.
                            pStart = dstart.Value;
                        }
                    }
                }
                DateTime? pEnd = null;
                if(end != null) {
                    if(end is DateTime) {
                        pEnd = (DateTime)end;
                    }
                    else {
                        var dend = end as DateInstance;
                        if(dend != null) {
                            pEnd = dend.Value;
                        }
                    }
                }
               
                var list = new List<string>();
                foreach(var id in recipients.ElementValues) {
                    // Recipients are converted with ToString, so a number 5 becomes "5".
                    list.Add(id.ToString());
                }
                var messages = _queueService.GetMessagesByRecipient(list, pStart, pEnd);

                var result = Engine.Array.New();

                foreach(var message in messages) {
                    result.Push(MapQueueServiceMessage(message));
                }
                return result;
            }
            catch(Exception ex) {
                throw new JavaScriptException(ErrorType.Error, ex.Message);
            }
        }

        [JSFunction(Name = "removeMessages")]
        public void RemoveMessages(ArrayInstance ids)
        {
            try {
                var guidIds = new List<Guid>();
                foreach(var id in ids.ElementValues) {
                    // All ids are parsed before RemoveMessages is called, so one invalid id aborts
                    // the whole removal.
                    guidIds.Add(Guid.Parse(id.ToString()));
                }

                _queueService.RemoveMessages(guidIds);
            }
            catch(Exception ex) {
                throw new JavaScriptException(ErrorType.Error, ex.Message);
            }
        }

        [JSFunction(Name = "removeRecipients")]
        public void RemoveRecipients(ArrayInstance recipients)
        {
            try {
                var list = new List<string>();
                foreach(var id in recipients.ElementValues) {
                    // Each recipient is converted with ToString before the list is passed to the
                    // service.
                    list.Add(id.ToString());
                }

                _queueService.RemoveRecipients(list);
            }
            catch(Exception ex) {
                throw new JavaScriptException(ErrorType.Error, ex.Message);
            }
        }
    }
}
