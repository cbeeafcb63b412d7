using System;
using System.Collections.Generic;
using System.Linq;
using Flower.Services;
using Flower.Services.Data;
using Flower.Workflow;
using Flower.Logging;
using SortOrder = Flower.Services.Data.SortOrder;

namespace Flower.Client
{
    using Message = Flower.Services.Data.Message;

    /// <summary>
    /// Сообщение с идентификатором, именем и данными.
    /// </summary>
    public class Message<T>
    {
        /// <summary>
        /// Holds the message identifier.
        /// </summary>
        public String Id
        {
            get;
            set;
        }

        public String Name
        {
            get;
            set;
        }

        public T Data
        {
            get;
            set;
        }
    }

    /// <summary>
    /// Обёртка над скриптом.
    /// </summary>
    public sealed class Script
    {
        private readonly IDirectory _directory;
        private readonly IList<ScriptParameter> _params;
        /// <summary>
        /// Set by SetText. Execute refuses to run while this is null or whitespace.
        /// </summary>
        private string _text;

        internal Script(IDirectory directory)
        {
            _directory = directory;
            _params = new List<ScriptParameter>();
        }

        /// <summary>
        /// Задать текст скрипта.
        /// </summary>
        public Script SetText(String text)
        {
            // Null, empty and whitespace-only text are all rejected with ArgumentNullException,
            // not only null.
            if (String.IsNullOrWhiteSpace(text))
                throw new ArgumentNullException("text");
            _text = text;
            return this;
        }

        private void CheckParameterExists(String name)
        {
            // Linear scan that uses ordinal, case-sensitive comparison. Parameter names must be
            // unique within one script.
            foreach (var param in _params)
            {
                if (param.Name == name)
                {
                    throw new InvalidOperationException(String.Format("Parameter {0} already exists.", name));
                }
            }
        }

        public Script AddParameter(string name, bool value)
        {
            CheckParameterExists(name);
            // Each overload maps a CLR type to its ScriptParameter subtype. The argument's static
            // type at the call site picks the overload, which is why ScriptHelper casts its
            // arguments.
            _params.Add(new BoolScriptParameter
            {
                Name = name, 
                Value = value
            });
            return this;
        }

        public Script AddParameter(string name, int value)
        {
            CheckParameterExists(name);
            _params.Add(new IntScriptParameter
            {
                Name = name,
                Value = value
            });
            return this;
        }

        public Script AddParameter(string name, double value)
        {
            CheckParameterExists(name);
            _params.Add(new DoubleScriptParameter
            {
                Name = name,
                Value = value
            });
            return this;
        }

        public Script AddParameter(string name, string value)
        {
            CheckParameterExists(name);
            _params.Add(new StringScriptParameter
            {
                Name = name,
                Value = value
            });
            return this;
        }

        public Script AddParameter(string name, DirectoryEntry value)
        {
            CheckParameterExists(name);
            _params.Add(new DirectoryEntryScriptParameter
            {
                Name = name,
                Value = value
            });
            return this;
        }

        public Script AddParameter(string name, IEnumerable<bool> value)
        {
            CheckParameterExists(name);
            _params.Add(new BoolArrayScriptParameter
            {
                Name = name,
                Value = value.ToList()
            });
            return this;
        }

        public Script AddParameter(string name, IEnumerable<int> value)
        {
            CheckParameterExists(name);
            _params.Add(new IntArrayScriptParameter
            {
                Name = name,
                Value = value.ToList()
            });
            return this;
        }

        public Script AddParameter(string name, IEnumerable<double> value)
        {
            CheckParameterExists(name);
            _params.Add(new DoubleArrayScriptParameter
            {
                Name = name,
                Value = value.ToList()
            });
            return this;
        }

        public Script AddParameter(string name, IEnumerable<string> value)
        {
            CheckParameterExists(name);
            _params.Add(new StringArrayScriptParameter
            {
                Name = name,
                Value = value.ToList()
            });
            return this;
        }

        public Script AddParameter(string name, IEnumerable<DirectoryEntry> value)
        {
            CheckParameterExists(name);
            _params.Add(new DirectoryEntryArrayScriptParameter
            {
                Name = name,
                Value = value.ToList()
            });
            return this;
        }

        /// <summary>
        /// Выполнить скрипт.
        /// </summary>
        public Result Execute()
        {
            if (String.IsNullOrWhiteSpace(_text))
                throw new InvalidOperationException("The text of the script is not set.");
            // The parameter list is passed as it stands, so the same Script can be executed again
            // with the same parameters.
            return new Result(_directory.ExecuteScript(_text, _params));
        }

        /// <summary>
        /// Name-keyed view of the parameters the script returns. If two parameters share a name,
        /// the later one replaces the earlier one.
        /// </summary>
        public class Result
        {
            private readonly Dictionary<String, Object> _data = new Dictionary<string, object>();

            public Result(ICollection<ScriptParameter> result)
            {
                var mapper = new ParamsMapper(_data);
                foreach (var param in result)
                {
                    param.AcceptVisitor(mapper);
                }
            }

            /// <summary>
            /// Returns default(T) when the name is missing or the value is null. A value of the
            /// wrong type throws InvalidCastException. A boxed int cannot be read as a long or a
            /// double this way.
            /// </summary>
            public T Get<T>(String paramName)
            {
                object res;
                if (_data.TryGetValue(paramName, out res))
                {
                    if (res == null)
                        return default(T);
                    return (T) res;
                }
                return default(T);
            }

            /// <summary>
            /// Stores each returned parameter's value under its name in the dictionary owned by
            /// Result.
            /// </summary>
            private class ParamsMapper : IScriptParameterVisitor
            {

                private readonly Dictionary<String, Object> _params;

                public ParamsMapper(Dictionary<String, Object> paramsDict)
                {
                    _params = paramsDict;
                }

                public void Visit(BoolScriptParameter param)
                {
                    _params[param.Name] = param.Value;
                }

                public void Visit(IntScriptParameter param)
                {
                    _params[param.Name] = param.Value;
                }

                public void Visit(DoubleScriptParameter param)
                {
                    _params[param.Name] = param.Value;
                }

                public void Visit(StringScriptParameter param)
                {
                    _params[param.Name] = param.Value;
                }

                public void Visit(DirectoryEntryScriptParameter param)
                {
                    _params[param.Name] = param.Value;
                }

                public void Visit(BoolArrayScriptParameter param)
                {
                    _params[param.Name] = param.Value;
                }

                public void Visit(IntArrayScriptParameter param)
                {
                    _params[param.Name] = param.Value;
                }

                public void Visit(DoubleArrayScriptParameter param)
                {
                    _params[param.Name] = param.Value;
                }

                public void Visit(StringArrayScriptParameter param)
                {
                    _params[param.Name] = param.Value;
                }

                public void Visit(DirectoryEntryArrayScriptParameter param)
                {
                    _params[param.Name] = param.Value;
                }
            }
        }
    }

    /// <summary>
    /// Клиент, позволяющий работать с сервисами Flower или процессами из рабочих потоков.
    /// </summary>
    public interface IFlowerClient : IServicesProvider, ILockManager, IDisposable
    {
        /// <summary>
        /// Получить клиент датаграммной службы.
        /// </summary>
        IDirectory Directory
        {
            get;
        }

        /// <summary>
        /// Запустить процесс.
        /// </summary>
        /// <typeparam name="TIn">Тип аргументов процесса.</typeparam>
        /// <typeparam name="TOut">Тип результата процесса.</typeparam>
        /// <param name="workflow">Имя процесса.</param>
        /// <param name="args">Аргументы процесса.</param>
        /// <param name="log">Ссылка на внешний дескриптор логгирования.</param>
        ProcessStartResult<TOut> StartProcess<TIn, TOut>(String workflow, TIn args, Log log);

        /// <summary>
        /// Вернуть сообщения из сабсета.
        /// </summary>
        /// <typeparam name="TMsg">Тип сообщения.</typeparam>
        /// <param name="subset">Сабсет.</param>
        /// <param name="property">Свойство, по которому упорядочивать элементы.</param>
        /// <param name="order">Порядок.</param>
        /// <param name="offset">Позиция.</param>
        /// <param name="limit">Сколько феличить.</param>
        IList<Message<TMsg>> GetMessages<TMsg>(String subset, SortProperty property, SortOrder order, long offset,
                                               long limit);

        /// <summary>
        /// Вернуть сообщение из датаграммы.
        /// </summary>
        /// <typeparam name="TMsg">Тип сообщения.</typeparam>
        /// <param name="which">WDP на сообщение.</param>
        Message<TMsg> GetMessage<TMsg>(String which);

        /// <summary>
        /// Положить сообщение в сабсет.
        /// </summary>
        /// <typeparam name="TMsg">Тип сообщения.</typeparam>
        /// <param name="subset">Сабсет.</param>
        /// <param name="name">Имя сообщения, null для авто.</param>
        /// <param name="message">Сообщение.</param>
        /// <param name="format">Формат сериализации.</param>
        bool PutMessage<TMsg>(String subset, String name, TMsg message, BlobFormat format);

        /// <summary>
        /// Положить несколько сообщений в сабсет.
        /// </summary>
        /// <typeparam name="TMsg">Тип сообщения.</typeparam>
        /// <param name="subset">Сабсет</param>
        /// <param name="names">Имена сообщений, null для авто.</param>
        /// <param name="messages">Сообщения.</param>
        /// <param name="format">Формат сериализации.</param>
        int PutMessages<TMsg>(String subset, IList<String> names, IList<TMsg> messages, BlobFormat format);

        void RemoveMessage(String message);

        Script CreateScript();

        void InjectServices(object target);

        void AddRecipient<TMsg>(String recipient, Action<TMsg> handler);

        void RemoveRecipient(String recipient);

        IQueueService GetProcessQueue(String pid);
    }

    /// <summary>
    /// Passes each Workflow.ILog call on to the wrapped Log. The Func&lt;string&gt; overloads hand
    /// the delegate over without calling it, so building the message is left to Log.
    /// </summary>
    public class WorkflowLogAdapter : Workflow.ILog
    {
        private readonly Log _log;

        /// <summary>
        /// Exposes the wrapped Log so callers can reach members that Workflow.ILog lacks.
        /// </summary>
        public Log Log
        {
            get { return _log; }
        }

        public WorkflowLogAdapter(Log log)
        {
            // A null log is not rejected here; it only fails on the first logging call.
            _log = log;
        }

        public void Trace(string message)
        {
            _log.Trace(message);
        }

        public void Info(string message)
        {
            _log.Info(message);
        }

        public void Warning(string message)
        {
            _log.Warning(message);
        }

        public void Error(string message)
        {
            _log.Error(message);
        }

        public void Fatal(string message)
        {
            _log.Fatal(message);
        }

        public void Trace(Func<string> message)
        {
            _log.Trace(message);
        }

        public void Info(Func<string> message)
        {
            _log.Info(message);
        }

        public void Warning(Func<string> message)
        {
            _log.Warning(message);
        }

        public void Error(Func<string> message)
        {
            _log.Error(message);
        }

        public void Fatal(Func<string> message)
        {
            _log.Fatal(message);
        }

        public void Warning(string message, Exception ex)
        {
            _log.Warning(message, ex);
        }

        public void Error(string message, Exception ex)
        {
            _log.Error(message, ex);
        }

        public void Fatal(string message, Exception ex)
        {
            _log.Fatal(message, ex);
        }

        public void Warning(Func<string> message, Exception ex)
        {
            _log.Warning(message, ex);
        }

        public void Error(Func<string> message, Exception ex)
        {
            _log.Error(message, ex);
        }

        public void Fatal(Func<string> message, Exception ex)
        {
            _log.Fatal(message, ex);
        }
    }
}
