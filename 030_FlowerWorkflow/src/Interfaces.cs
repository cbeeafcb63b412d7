/*
 * Declares the contracts between a workflow definition and the engine that runs it. A workflow
 * implements IWorkflow, which adds Initialize to IProcessDefinition. Initialize receives an
 * IInitializationContext offering services, locks, process starting and logging, and returns the
 * output. DefineLocalSets and DefineProcess describe sets and steps through ISetsBuilder and
 * IProcessBuilder. Steps get an IContext at run time, and most builder arguments are expression
 * trees over that context, so their values are computed per run rather than fixed at definition.
 * Every builder method returns the builder, so steps are written as one chain of calls in order.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace Flower.Workflow
{
    public interface IContext
    {
        string Pid { get; }
        string ProcessorName { get; }
        IServicesProvider ServicesProvider { get; }
        ILog Log { get; }
    }

    public interface IInitializationContext
    {
        IServicesProvider ServicesProvider { get; }
        ILockManager LockManager { get; }
        IProcessesManager ProcessesManager { get; }
        ILog Log { get; }
    }

    public interface ILockManager
    {
        /// <summary>
        /// Returns an array of LockFailure, each naming a resource and its owner.
        /// </summary>
        LockFailure[] Lock(IEnumerable<string> resources, string owner);
        void Unlock(IEnumerable<string> resources, string owner);
    }

    public interface ILog
    {
        void Trace(string message);
        void Info(string message);
        void Warning(string message);
        void Error(string message);
        void Fatal(string message);

        /// <summary>
        /// Each level has a string form and a Func&lt;string&gt; form; the function form lets a
        /// message be built lazily, depending on the implementation.
        /// </summary>
        void Trace(Func<string> message);
        void Info(Func <string> message);
        void Warning(Func<string> message);
        void Error(Func <string> message);
        void Fatal(Func <string> message);

        void Warning(string message, Exception ex);
        void Error(string message, Exception ex);
        void Fatal(string message, Exception ex);

        void Warning(Func<string> message, Exception ex);
        void Error(Func <string> message, Exception ex);
        void Fatal(Func <string> message, Exception ex);
    }

    public interface IProcessBuilder
    {
        IProcessBuilder Begin(string name);
        /// <summary>
        /// Conditions are Expression trees rather than delegates, so the builder receives code it
        /// can inspect or store, not just run.
        /// </summary>
        IProcessBuilder If(Expression<Func<IContext, bool>> condition);
        IProcessBuilder Else();
        IProcessBuilder ElseIf(Expression<Func<IContext, bool>> condition);
        IProcessBuilder While(Expression<Func<IContext, bool>> condition);
        /// <summary>
        /// Unlike the other loop openers, For takes plain Actions for its init and step parts and
        /// an expression only for the condition.
        /// </summary>
        IProcessBuilder For(Action<IContext> init, Expression<Func<IContext, bool>> condition, Action<IContext> loop);
        /// <summary>
        /// The item action receives the message name and the message.
        /// The wait expression decides whether to wait when the subset is empty.
        /// </summary>
        IProcessBuilder ForEach<T>(
            Expression<Func<IContext, string>> subset, 
            Expression<Func<IContext, MessageProperty>> orderBy, 
            Expression<Func<IContext, SortOrder>> order, 
            Expression<Func<IContext, int>> batchSize, 
            Expression<Func<IContext, bool>> wait, 
            Action<string, T> item);
        IProcessBuilder RemoveCurrent();
        IProcessBuilder UpdateCurrent<T>(
            Expression<Func<IContext, string>> name,
            Expression<Func<IContext, T>> message,
            Expression<Func<IContext, MessageFormat>> format);
        IProcessBuilder Break();
        IProcessBuilder Continue();
        /// <summary>
        /// One overload names the service by a path expression evaluated against the context; the
        /// other takes the service instance directly. Flags default to None and, being a bit set,
        /// can be combined, for example NoTransaction | DontRetry gives 5.
        /// </summary>
        IProcessBuilder Invoke<TSvc>(
            Expression<Func<IContext, string>> servicePath,
            Action<IContext, TSvc> call,
            ExecutionFlags flags = ExecutionFlags.None);
        IProcessBuilder Invoke<TSvc>(
            TSvc service,
            Action<IContext, TSvc> call,
            ExecutionFlags flags = ExecutionFlags.None);
        IProcessBuilder Exec(Action<IContext> action);
        IProcessBuilder ExecAsync(Func<IContext, Task> action);
        IProcessBuilder ExecAndSave(Action<IContext> action);
        IProcessBuilder StartProcess<TIn, TOut>(
            Expression<Func<IContext, string>> workflowPath,
            Expression<Func<IContext, TIn>> arg,
            Action<IContext, string, TOut> result);
        /// <summary>
        /// The callback defaults to null, so a join can be declared without reacting when waiting
        /// ends.
        /// </summary>
        IProcessBuilder JoinProcess(
            Expression<Func<IContext, string>> pid,
            Action<IContext> waitingFinished = null);
        IProcessBuilder Enqueue<TMsg>(
            Expression<Func<IContext, TMsg>> message,
            Expression<Func<IContext, MessageFormat>> format);
        /// <summary>
        /// The Enqueue overloads differ by adding a target subset, then an explicit message name;
        /// only the subset forms accept a waitingFinished callback.
        /// </summary>
        IProcessBuilder Enqueue<TMsg>(
            Expression<Func<IContext, string>> subset,
            Expression<Func<IContext, TMsg>> message,
            Expression<Func<IContext, MessageFormat>> format,
            Action<IContext> waitingFinished = null);
        IProcessBuilder Enqueue<TMsg>(
            Expression<Func<IContext, string>> subset,
            Expression<Func<IContext, string>> messageName,
            Expression<Func<IContext, TMsg>> message,
            Expression<Func<IContext, MessageFormat>> format,
            Action<IContext> waitingFinished = null);
        /// <summary>
        /// The Dequeue overloads differ only in whether a subset expression is given.
        /// </summary>
        IProcessBuilder Dequeue<TMsg>(Expression<Func<IContext, string>> subset, Action<IContext, TMsg> message);
        IProcessBuilder Dequeue<TMsg>(Action<IContext, TMsg> message);
        IProcessBuilder Lock(
            Expression<Func<IContext, IEnumerable<string>>> resources,
            Expression<Func<IContext, string>> owner,
            Expression<Func<IContext, bool>> wait,
            Action<IContext, LockFailure[]> result = null);
        IProcessBuilder Unlock(
            Expression<Func<IContext, IEnumerable<string>>> resources,
            Expression<Func<IContext, string>> owner);
        /// <summary>
        /// BeginLock takes exactly the same parameters as Lock, including the optional result
        /// callback.
        /// </summary>
        IProcessBuilder BeginLock(
            Expression<Func<IContext, IEnumerable<string>>> resources,
            Expression<Func<IContext, string>> owner,
            Expression<Func<IContext, bool>> wait,
            Action<IContext, LockFailure[]> result = null);
        IProcessBuilder WaitUntil(Expression<Func<IContext, DateTime>> moment, Action<IContext> waitingFinished = null);
        IProcessBuilder WaitAny();
        IProcessBuilder Try();
        /// <summary>
        /// The constraint limits handlers to Exception types, and the handler receives the caught
        /// exception as that type.
        /// </summary>
        IProcessBuilder Catch<TException>(Action<IContext, TException> handler) where TException : Exception;
        IProcessBuilder Finally();
        IProcessBuilder Throw<TException>(Expression<Func<IContext, TException>> exception) where TException : Exception;
        IProcessBuilder End();
        IProcessBuilder Name(string name);
        IProcessBuilder Breakpoint(string name);
        IProcessBuilder Finish();
    }

    public interface IProcessDefinition
    {
        void DefineLocalSets(ISetsBuilder bld);
        void DefineProcess(IProcessBuilder process);
    }

    public interface IProcessesManager
    {
        ProcessStartResult<TOut> StartProcess<TIn, TOut>(string workflow, TIn args);
    }

    public interface IServicesProvider
    {
        /// <summary>
        /// Services are looked up by a path string together with the requested type TSvc.
        /// </summary>
        TSvc GetService<TSvc>(string servicePath);
    }

    public interface ISetPermissionBuilder
    {
        ISetPermissionBuilder AllowGetTo(string role);
        ISetPermissionBuilder AllowPutTo(string role);
    }

    public interface ISetsBuilder
    {
        /// <summary>
        /// Capacity defaults to 0. The optional acl function receives a permission builder and
        /// returns it, so AllowGetTo and AllowPutTo calls can be chained inside it.
        /// </summary>
        ISetsBuilder Set(string name, Type messageType, int capacity = 0, 
            Func<ISetPermissionBuilder, ISetPermissionBuilder> acl = null);
    }

    /// <summary>
    /// TIn is contravariant and TOut covariant, so an IWorkflow&lt;object, string&gt; can be used
    /// where an IWorkflow&lt;string, object&gt; is expected.
    /// </summary>
    public interface IWorkflow<in TIn, out TOut> : IProcessDefinition
    {
        TOut Initialize(IInitializationContext context, TIn arg);
    }
}
