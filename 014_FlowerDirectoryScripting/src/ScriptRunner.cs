/*
 * Runs a directory script inside a transaction scope and returns its output parameters, choosing
 * one of two routes by the script's first character. Text starting with "@" names a public method
 * in this assembly that is marked with ClrScriptAttribute; inputs are matched to that method's
 * parameters by name, and the dictionary it returns is turned back into script parameters. Any
 * other text runs as JavaScript on an engine taken from the pool for the user. Before the run, the
 * directory, inputs and outputs are set as the globals $dir, $in and $out. The JavaScript route
 * keeps one directory object and one input and output object per engine and reuses them on every
 * later run on that engine.
 */
namespace Flower.Directory.Scripting
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Linq.Expressions;
    using System.Reflection;
    using Flower.Directory.Host;
    using Flower.Services;
    using Flower.Services.Data;
    using Jurassic;
    using Jurassic.Library;

    /// <summary>
    /// Helper class to run a script with a parameter array.
    /// </summary>
    /// 
    public sealed class ScriptRunner
    {
        private readonly IScriptEnginePool _scriptEnginePool;
        private readonly IDirectory _directory;

        static readonly Lazy<Dictionary<string, MethodInfo>> _clrScripts = new Lazy<Dictionary<string, MethodInfo>>(ScriptRunner.GetClrScripts);

        /// <summary>
        /// Constructs new instance of <see cref="ScriptRunner"/> with the specified script engine pool.
        /// </summary>
        /// <param name="scriptEnginePool"><see cref="IScriptEnginePool"/> to use when running the scripts.</param>
        /// <param name="directory"><see cref="IDirectory"/> to use when running the scripts.</param>
        /// 
        public ScriptRunner(IScriptEnginePool scriptEnginePool, IDirectory directory)
        {
            this._scriptEnginePool = scriptEnginePool;
            this._directory = directory;
        }

        /// <summary>
        /// Checks every type in this assembly and each of its public methods for
        /// ClrScriptAttribute. Dictionary.Add throws on a repeated key, so two attributed methods
        /// in one type, or two such types with the same simple name, make the scan throw.
        /// </summary>
        private static Dictionary<string, MethodInfo> GetClrScripts()
        {
            var scripts = new Dictionary<string, MethodInfo>();
            var assembly = typeof(ScriptRunner).Assembly;
            var types = assembly.GetTypes();
            foreach (var type in types)
            {
                var methods = type.GetMethods();
                foreach (var method in methods)
                {
                    object attrib = method.GetCustomAttribute(typeof(ClrScriptAttribute));
                    if (attrib != null)
                    {
                        scripts.Add(type.Name, method);
                    }
                }
            }
            return scripts;
        }

        /// <summary>
        /// Runs the script with the specified user name and input parameter collection and returns the output parameter collection.
        /// </summary>
        /// <param name="userName">Name of the user that the script is executed in behalf of.</param>
        /// <param name="script">Script source code.</param>
        /// <param name="args">Collection of parameters providing the input for the script.</param>
        /// <returns>Collection of parameters that the script returned as output.</returns>
        /// 
        public ICollection<ScriptParameter> ExecuteScript(string userName, string script, ICollection<ScriptParameter> args)
        {
            // The scope joins an ambient transaction if there is one, and its isolation level is
            // copied from that transaction because TransactionScope throws when a joining scope
            // asks for a different level. With no ambient transaction, a new one starts at
            // ReadCommitted with a one-minute timeout.
            System.Transactions.TransactionOptions txOptions = new System.Transactions.TransactionOptions();
            txOptions.IsolationLevel = System.Transactions.Transaction.Current == null ? System.Transactions.IsolationLevel.ReadCommitted : System.Transactions.Transaction.Current.IsolationLevel;
            txOptions.Timeout = TimeSpan.FromMinutes(1);

            using (var txScope = new System.Transactions.TransactionScope(System.Transactions.TransactionScopeOption.Required, txOptions))
            {
                ICollection<ScriptParameter> result = null;

                if (script.StartsWith("@"))
                {
                    result = this.ExecuteClrScript(script, args);
                }
                else
                {
                    result = this.ExecuteJsScript(userName, script, args);
                }
                // Reached only when the chosen runner returns normally; if it throws, the scope is
                // disposed without Complete and the transaction does not commit.
                txScope.Complete();
                return result;
            }
        }

        private ICollection<ScriptParameter> ExecuteClrScript(string script, ICollection<ScriptParameter> args)
        {
            MethodInfo scriptMethod;
            // Substring(1) drops the "@", so "@Foo" looks up the key "Foo"; an unknown name throws
            // before anything is invoked.
            if (!ScriptRunner._clrScripts.Value.TryGetValue(script.Substring(1), out scriptMethod))
            {
                throw new ArgumentException(String.Format("Unknown script {0}.", script), "script");
            }
            var methodParameters = scriptMethod.GetParameters();
            object[] invokeParameters = new object[methodParameters.Length];
            var propertyGetter = new ScriptParameterGetter();
            // Slot zero of every CLR script receives the directory. The other slots are filled
            // from args by matching the parameter name to ScriptParameter.Name, and a parameter
            // with no matching argument is passed as null.
            invokeParameters[0] = _directory;
            for (int i = 1; i < methodParameters.Length; i++)
            {
                var scriptParam = args.FirstOrDefault(p => p.Name == methodParameters[i].Name);
                if (scriptParam != null)
                {
                    // The visitor stores the typed value of whichever subclass it visits, so one
                    // getter serves every argument and is read straight after each visit.
                    scriptParam.AcceptVisitor(propertyGetter);
                    invokeParameters[i] = propertyGetter.Value;
                }
            }
            // Invoked with a null target; a result that is not a Dictionary<string, object> gives
            // an empty output list.
            var ret = scriptMethod.Invoke(null, invokeParameters) as Dictionary<string, object>;
            var outParams = new List<ScriptParameter>();
            if (ret != null)
            {
                foreach (var kv in ret)
                {
                    // An entry that fails to convert is skipped only when its value is null; any
                    // other unconvertible value stops the call with InvalidCastException.
                    var param = JsConvert.MakeScriptParameter(kv.Key, kv.Value);
                    if (param != null)
                    {
                        outParams.Add(param);
                    }
                    else if (kv.Value != null)
                    {
                        throw new InvalidCastException(String.Format("Failed to convert output parameter of type {0}.", kv.Value.GetType()));
                    }
                }
            }
            return outParams;
        }

        private ICollection<ScriptParameter> ExecuteJsScript(string userName, string script, ICollection<ScriptParameter> args)
        {
            var engine = _scriptEnginePool.GetScriptEngine(userName);
            try
            {
                // GetOrAdd creates the directory wrapper the first time this engine is seen and
                // reuses it after that, while the global itself is set again on every run.
                engine.SetGlobalValue("$dir", _directoryObjectsPool.GetOrAdd(engine, (eng) => { return new DirectoryObject(eng, _directory); }));
                var jsIn = _inputObjectsPool.GetOrAdd(engine, (eng) => { return eng.Object.Construct(); });
                var jsOut = _outputObjectsPool.GetOrAdd(engine, (eng) => { return eng.Object.Construct(); });
                // The cached input and output objects are cleared before each run, so the
                // properties of an earlier run, even one whose script threw, never reach this one.
                JsConvert.CleanupObject(jsIn);
                JsConvert.CleanupObject(jsOut);
                engine.SetGlobalValue("$in", JsConvert.ScriptParamsToObject(jsIn, args));
                engine.SetGlobalValue("$out", jsOut);
                engine.Execute(script);
                // $out is read back from the global rather than from jsOut, so a script that
                // assigns a new object to $out still gets that object's properties returned.
                return JsConvert.ObjectToScriptParams(engine.GetGlobalValue<ObjectInstance>("$out")).ToList();
            }
            finally
            {
                _scriptEnginePool.ReturnScriptEngine(userName, engine);
            }
        }

        /// <summary>
        /// Copies the value out of any of the ten ScriptParameter kinds into one field; Value holds
        /// the value of the last parameter visited.
        /// </summary>
        private class ScriptParameterGetter : IScriptParameterVisitor
        {
            private object _value;

            public object Value { get { return this._value; } }

            public void Visit(BoolScriptParameter param)
            {
                this._value = param.Value;
            }

            public void Visit(IntScriptParameter param)
            {
                this._value = param.Value;
            }

            public void Visit(DoubleScriptParameter param)
            {
                this._value = param.Value;
            }

            public void Visit(StringScriptParameter param)
            {
                this._value = param.Value;
            }

            public void Visit(DirectoryEntryScriptParameter param)
            {
                this._value = param.Value;
            }

            public void Visit(BoolArrayScriptParameter param)
            {
                this._value = param.Value;
            }

            public void Visit(IntArrayScriptParameter param)
            {
                this._value = param.Value;
            }

            public void Visit(DoubleArrayScriptParameter param)
            {
                this._value = param.Value;
            }

            public void Visit(StringArrayScriptParameter param)
            {
                this._value = param.Value;
            }

            public void Visit(DirectoryEntryArrayScriptParameter param)
            {
                this._value = param.Value;
            }
        }

        /// <summary>
        /// Per-engine caches for the JavaScript route, keyed by engine instance. Entries are added
        /// the first time an engine is used and are never removed, so each one lives as long as
        /// this runner.
        /// </summary>
        readonly ConcurrentDictionary<ScriptEngine, DirectoryObject> _directoryObjectsPool = new ConcurrentDictionary<ScriptEngine, DirectoryObject>();
        readonly ConcurrentDictionary<ScriptEngine, ObjectInstance> _inputObjectsPool = new ConcurrentDictionary<ScriptEngine, ObjectInstance>();
        readonly ConcurrentDictionary<ScriptEngine, ObjectInstance> _outputObjectsPool = new ConcurrentDictionary<ScriptEngine, ObjectInstance>();
    }
}
