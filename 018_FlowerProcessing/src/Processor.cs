namespace Flower.Processing
{
    using AopAlliance.Intercept;
    using Flower.Client;
    using Flower.Directory.Util;
    using Flower.Logging;
    using Flower.Services;
    using Flower.Services.Clients;
    using Flower.Services.Data;
    using Flower.Workflow;
    using Spring.Aop;
    using Spring.Aop.Framework;
    using Spring.Aop.Support;
    using System;
    using System.Collections.Generic;
    using System.Transactions;
    using Flower.Processing.Advices;
    using Flower.Processing.Interruptions;
    using Process = Flower.Workflow.Process;
    using ILog = Flower.Workflow.ILog;

    /// <summary>
    /// Represents a process executor.
    /// </summary>
    public sealed class Processor : IContext
    {
        private static readonly Settings DefaultSettings;

        static Processor()
        {
            // These defaults are used by the two-argument constructor: a one-minute transaction
            // timeout, at least 30 seconds of waiting on error, and up to 3 retries.
            DefaultSettings = new Settings
            {
                ProcessorTransactionTimeout = TimeSpan.FromMinutes(1),
                MinWaitOnErrorSeconds = 30,
                MaxRetries = 3,
            };

            // Every advisor is limited to the Do method so the other IActivity members run without
            // advice.
            DoMethodPointcut = new NameMatchMethodPointcut { MappedName = "Do" };

            // Retrying and transactions apply only to activity classes carrying the matching
            // attribute; the attributes target classes, not methods.
            RetryPointcut = new ComposablePointcut().Intersection(new AttributeMatchingPointcut(typeof(RetryAttribute))).Intersection(DoMethodPointcut);

            // Exception handling is added to every proxy whatever the StandardAdvisors flags are,
            // so it cannot be turned off through settings.
            ExceptionHandlingAdvisor = new DefaultPointcutAdvisor
            {
                Pointcut = DoMethodPointcut,
                Advice = new ExceptionHandling(),
                Order = 30
            };

            TransactionPointcut =
                new ComposablePointcut().Intersection(new AttributeMatchingPointcut(typeof(TransactionalAttribute)))
                .Intersection(DoMethodPointcut);

            StateSavingAdvisor = new DefaultPointcutAdvisor
            {
                Pointcut = new ComposablePointcut().Intersection(new AttributeMatchingPointcut(typeof(SaveAfterAttribute))).Intersection(DoMethodPointcut),
                Advice = new StateSaving(),
                Order = 50
            };
        }

        private readonly List<IActivity> _activities;
        private readonly IFlowerClient _client;
        private readonly IStateService _stateService;
        private readonly PassThroughStateService _passThroughStateService;
        private readonly string _name;
        private readonly Settings _settings;
        private string _pid;
        private Process _state;
        private WorkflowLogAdapter _log;

        /// <summary>
        /// Initializes a new instance of the <see cref="Processor"/> type.
        /// </summary>
        /// <param name="name">Name of the processor.</param>
        /// <param name="flowerClient">The flower client instance.</param>
        public Processor(string name, IFlowerClient flowerClient)
            : this(name, flowerClient, null, DefaultSettings)
        { }

        /// <summary>
        /// Initializes a new instance of the <see cref="Processor"/> type.
        /// </summary>
        /// <param name="name">Name the processor.</param>
        /// <param name="flowerClient">The flower client instance.</param>
        /// <param name="stateService">The state service instance.</param>
        /// <param name="settings">Processor settings.</param>
        public Processor(string name, IFlowerClient flowerClient, IStateService stateService, Settings settings)
        {
            if (name == null)
            {
                throw new ArgumentNullException("name");
            }

            if (flowerClient == null)
            {
                throw new ArgumentNullException("flowerClient");
            }

            _name = name;
            // A null settings object is not rejected here, but the advisor setup and Compile read
            // it without any null check.
            _settings = settings;
            _client = flowerClient;
            // The pass-through service is always built because it is the fallback for reads and
            // saves even when a separate state service is supplied.
            _passThroughStateService = new PassThroughStateService(flowerClient);
            _stateService = stateService ?? _passThroughStateService;

            _activities = new List<IActivity>();
        }

        /// <summary>
        /// Gets the flower client instance.
        /// </summary>
        public IFlowerClient Client
        {
            get
            {
                return _client;
            }
        }

        /// <summary>
        /// Gets the name of the processor.
        /// </summary>
        public string ProcessorName
        {
            get
            {
                return _name;
            }
        }

        internal Settings CurrentSettings
        {
            get
            {
                return _settings;
            }
        }

        /// <summary>
        /// Gets the current state of the process being executed.
        /// </summary>
        public Process State
        {
            get
            {
                return _state;
            }
        }

        /// <summary>
        /// Gets the list of activities the workflow consists of.
        /// </summary>
        public IList<IActivity> Activities
        {
            get
            {
                return _activities.AsReadOnly();
            }
        }

        /// <summary>
        /// Gets the identifier of process being executed.
        /// </summary>
        public string Pid
        {
            get
            {
                return _pid;
            }
        }

        /// <summary>
        /// Gets the services providers instance.
        /// </summary>
        public IServicesProvider ServicesProvider
        {
            get
            {
                return _client;
            }
        }

        /// <summary>
        /// Gets the logger instance.
        /// </summary>
        public ILog Log
        {
            get
            {
                return _log;
            }
        }

        /// <summary>
        /// Gets whether the processor has finished it's work or not.
        /// </summary>
        public bool IsFinished
        {
            get 
            {
                // The process is finished once the activity pointer has advanced past the last
                // compiled activity; an empty activity list makes a freshly initialised process
                // finished at once.
                return _state.__ActivityPointer == _activities.Count;
            }
        }

        /// <summary>
        /// Gets the next activity to execute.
        /// </summary>
        public IActivity NextActivity
        {
            get
            {
                return _activities[_state.__ActivityPointer];
            }
        }

        /// <summary>
        /// This replaces each compiled activity in place with an AOP proxy, so it must run only
        /// once for each compile; running it again on the same list would wrap proxies inside
        /// proxies.
        /// </summary>
        private void SetupAdvisors(IEnumerable<IAdvisor> customAdvisors)
        {
            // Order sets the nesting from outermost to innermost: logging 10, retrying 20,
            // exception handling 30, transaction 40, state saving 50. Each retry therefore passes
            // through exception handling, and state saving runs inside the transaction.
            var loggingAdvisor = new DefaultPointcutAdvisor
            {
                Pointcut = DoMethodPointcut,
                Advice = new Logging(_log),
                Order = 10
            };

            var retryAdvisor = new DefaultPointcutAdvisor
            {
                Pointcut = RetryPointcut,
                Advice = new Retrying(_settings.MinWaitOnErrorSeconds, _settings.MaxRetries),
                Order = 20
            };

            var transactionAdvisor = new DefaultPointcutAdvisor
            {
                Pointcut = TransactionPointcut,
                Advice = new Advices.Transaction(_settings.ProcessorTransactionTimeout),
                Order = 40
            };

            for (var i = 0; i < _activities.Count; i++)
            {
                var proxyFactory = new ProxyFactory(_activities[i]);

                if (_settings.StandardAdvisors.HasFlag(StandardAdvisors.Logging))
                {
                    proxyFactory.AddAdvisor(loggingAdvisor);
                }

                if (_settings.StandardAdvisors.HasFlag(StandardAdvisors.Retrying))
                {
                    proxyFactory.AddAdvisor(retryAdvisor);
                }

                proxyFactory.AddAdvisor(ExceptionHandlingAdvisor);

                if (_settings.StandardAdvisors.HasFlag(StandardAdvisors.Transactions))
                {
                    proxyFactory.AddAdvisor(transactionAdvisor);
                }

                if (_settings.StandardAdvisors.HasFlag(StandardAdvisors.StateSaving))
                {
                    proxyFactory.AddAdvisor(StateSavingAdvisor);
                }

                // Custom advisors are added after the standard ones and are ordered by their own
                // Order values.
                if (customAdvisors != null)
                {
                    foreach (var advisor in customAdvisors)
                    {
                        proxyFactory.AddAdvisor(advisor);
                    }
                }

                _activities[i] = (IActivity)proxyFactory.GetProxy();
            }
        }

        /// <summary>
        /// DefineProcess fills the builder with activities; CheckEndState validates the definition
        /// before the activities are returned.
        /// </summary>
        private IEnumerable<IActivity> Compile(Process process)
        {
            var builder = new ProcessBuilder(process, _settings.EmitBreakpoints);
            ((IProcessDefinition)process).DefineProcess(builder);
            builder.CheckEndState();
            return builder.Activities;
        }

        /// <summary>
        /// Initializes the processor with the given process identifier and process definition.
        /// </summary>
        /// <param name="pid">The process identifier.</param>
        /// <param name="process">The process definition.</param>
        /// <param name="customAdvisors">Additional AOP advisors.</param>
        public void Init(string pid, Process process, IEnumerable<IAdvisor> customAdvisors = null)
        {
            if (pid == null)
            {
                throw new ArgumentNullException("pid");
            }

            if (process == null)
            {
                throw new ArgumentNullException("process");
            }

            _pid = pid;
            _state = process;
            // The log is created before the advisors are set up because the logging advice
            // captures this instance.
            _log = new WorkflowLogAdapter(LogManager.CreateLog("Process" + pid));
            _client.InjectServices(process);

            // Compile runs after services are injected, so DefineProcess can use the injected
            // services.
            var activities = Compile(process);
            // Clearing lets Init be called again on the same processor to load a different
            // process.
            _activities.Clear();
            _activities.AddRange(activities);
            SetupAdvisors(customAdvisors);
        }

        /// <summary>
        /// Initializes the processor with the given process identifier.
        /// </summary>
        /// <param name="pid">The process identifier.</param>
        /// <param name="customAdvisors">Additional AOP advisors.</param>
        public void LoadProcess(string pid, IEnumerable<IAdvisor> customAdvisors = null)
        {
            if (pid == null)
            {
                throw new ArgumentNullException("pid");
            }

            Services.Data.Process processEntry = null;
            ProcessState state = null;

            // The directory entry and the latest state are read in one read-committed scope with a
            // 30-second limit, so both come from the same committed view.
            TransactionHelper.Scope(
                IsolationLevel.ReadCommitted,
                TimeSpan.FromSeconds(30),
                () =>
                {
                    processEntry = _client.Directory.Get(pid) as Services.Data.Process;
                    // When the configured state service has no state for this process, the
                    // directory-backed service is asked instead.
                    state = _stateService.GetLatestState(pid) ?? _passThroughStateService.GetLatestState(pid);
                });

            if (processEntry == null)
            {
                throw new ArgumentException(string.Format("Process {0} doesn't exist.", pid));
            }

            if (state == null)
            {
                throw new ArgumentException(string.Format("Process {0} has no any state.", pid));
            }

            // The Workflow field holds a type name that must resolve through Type.GetType; a name
            // that is not assembly-qualified is looked up only in the calling assembly and
            // mscorlib.
            var type = Type.GetType(processEntry.Workflow);
            if (type == null)
            {
                throw new TypeLoadException(string.Format("Cannot load process definition type {0}.", processEntry.Workflow));
            }

            // The stored state is deserialised as the workflow type, and the result becomes both
            // the definition and the live state.
            var processDefinition = (Process)state.Data.To(type);
            Init(pid, processDefinition, customAdvisors);
        }

        /// <summary>
        /// Saves current state of the workflow to the state service.
        /// </summary>
        /// <param name="isKeyState">Sets whether the workflow state is key state or not.</param>
        public void SaveState(bool isKeyState)
        {
            Guid stateId;

            // If the state service fails at the WCF client level, the same blob is saved through
            // the directory instead. Any other exception type is passed on to the caller.
            try
            {
                stateId = _stateService.Save(_pid, _state.ToBlob(BlobFormat.BinXml, true), isKeyState);
            }
            catch(WcfClientException ex)
            {
                Log.Warning(string.Format("Failed to save the state via the state service '{0}'. Saving to the directory.", ex.InnerException.Message));
                stateId = _passThroughStateService.Save(_pid, _state.ToBlob(BlobFormat.BinXml, true), isKeyState);
            }
            
            Log.Trace(() => string.Format("State {0} saved.", stateId));
        }

        /// <summary>
        /// Executes the process until the end or until unblocking activity will not be encountered
        /// and returns the interruption type which has caused the execution finish.
        /// </summary>
        /// <returns>The interruption type which caused the process to stop.</returns>
        public Interruption Execute()
        {
            while (!IsFinished)
            {
                try
                {
                    var interruption = NextActivity.Do(this);

                    // An unhandled exception ends the process, so its latest state is marked final
                    // before the interruption is returned; other interruptions leave the state
                    // open so the process can be resumed later.
                    if (interruption is UnhandledException)
                    {
                        _stateService.MarkLatestStateAsFinalState(_pid);
                    }

                    if (interruption is Finish)
                    {
                        break;
                    }

                    if (interruption != null)
                    {
                        return interruption;
                    }
                }
                catch(Exception ex)
                {
                    _stateService.MarkLatestStateAsFinalState(_pid);
                    return new UnhandledException { Exception = ex };
                }
            }

            // Reached when the loop ends or on Finish, so the last state is saved and marked final
            // before reporting Finish.
            SaveState(false);
            _stateService.MarkLatestStateAsFinalState(_pid);
            return Finish.Instance;
        }

        /// <summary>
        /// Executes one activity and returns the interruption types which has happened during that execution.
        /// </summary>
        /// <returns>The interruption type which caused the process to stop.</returns>
        public Interruption ExecuteActivity()
        {
            if (!IsFinished)
            {
                try
                {
                    var interruption = NextActivity.Do(this);

                    // The finish check runs before the interruption check, so an interruption
                    // returned by the last activity is replaced by Finish. The last state is saved
                    // and marked final.
                    if (IsFinished || interruption is Finish)
                    {
                        SaveState(false);
                        _stateService.MarkLatestStateAsFinalState(_pid);
                        return Finish.Instance;
                    }

                    if (interruption is UnhandledException)
                    {
                        _stateService.MarkLatestStateAsFinalState(_pid);
                    }

                    return interruption;
                }
                catch (Exception ex)
                {
                    _stateService.MarkLatestStateAsFinalState(_pid);
                    return new UnhandledException { Exception = ex };
                }
            }
            else
            {
                // Calling this method on a finished process has no side effects and does not mark
                // the state again.
                return Finish.Instance;
            }
        }

        #region Advisors and pointcuts

        private static readonly NameMatchMethodPointcut DoMethodPointcut;
        private static readonly ComposablePointcut RetryPointcut;
        private static readonly DefaultPointcutAdvisor ExceptionHandlingAdvisor;
        private static readonly ComposablePointcut TransactionPointcut;
        private static readonly DefaultPointcutAdvisor StateSavingAdvisor;

        /// <summary>
        /// Processor settings.
        /// </summary>
        public class Settings
        {
            /// <summary>
            /// Initializes a new instance of the <see cref="Settings"/> type.
            /// </summary>
            public Settings()
            {
                // All standard advisors are on by default. The other settings keep the type's
                // default values: zero, false and TimeSpan.Zero.
                StandardAdvisors = StandardAdvisors.All;
            }

            /// <summary>
            /// Gets or sets the timeout of a transaction opened by the processor.
            /// </summary>
            public TimeSpan ProcessorTransactionTimeout { get; set; }

            /// <summary>
            /// Gets or sets the minimum wait time in the waiting loop when an error occurs.
            /// </summary>
            public double MinWaitOnErrorSeconds { get; set; }

            /// <summary>
            /// Gets or sets the maximum number of times to retry if an error occurs.
            /// </summary>
            public int MaxRetries { get; set; }

            /// <summary>
            /// Gets or sets whether to emit breakpoint labels or not.
            /// </summary>
            public bool EmitBreakpoints { get; set; }

            /// <summary>
            /// Gets or sets the included standard advisors.
            /// </summary>
            public StandardAdvisors StandardAdvisors { get; set; }          
        }

        /// <summary>
        /// Predefined standard advisors.
        /// </summary>
        [Flags]
        public enum StandardAdvisors
        {
            /// <summary>
            /// No extra advisors are included.
            /// </summary>
            None = 0,

            /// <summary>
            /// Logging advisor is included.
            /// </summary>
            Logging = 0x0001,

            /// <summary>
            /// State saving advisor is included.
            /// </summary>
            StateSaving = 0x0002,

            /// <summary>
            /// Transactions advisor is included.
            /// </summary>
            Transactions = 0x0004,

            /// <summary>
            /// Retrying advisor is included.
            /// </summary>
            Retrying = 0x0010,

            /// <summary>
            /// All possible advisors included.
            /// </summary>
            All = (Logging | Retrying | Transactions | StateSaving)
        }

        #endregion
    }
}
