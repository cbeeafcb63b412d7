/*
 * Moves values between the Jurassic engine and the directory service model in both directions.
 * EntryToObject picks a script wrapper for an entry through a visitor. ObjectToEntry unwraps it
 * again. MakeScriptParameter classifies one script or CLR value into a typed ScriptParameter, and
 * ObjectToScriptParams applies it to every property of an object. ScriptParamsToObject goes the
 * other way, writing parameters onto a script object through a second visitor, which in turn calls
 * EntryToObject for entry-valued parameters. CleanupObject and ObjectToString are helpers for
 * clearing properties and stringifying values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Flower.Directory.Scripting.DirectoryEntries;
using Flower.Services.Data;
using Jurassic;
using ArrayInstance=Jurassic.Library.ArrayInstance;
using BooleanInstance=Jurassic.Library.BooleanInstance;
using ObjectInstance=Jurassic.Library.ObjectInstance;
using NumberInstance=Jurassic.Library.NumberInstance;
using StringInstance=Jurassic.Library.StringInstance;

namespace Flower.Directory.Scripting
{
    /// <summary>
    /// Couple stuff for converting JS objects to a DE tree and backwards.
    /// </summary>
    public static class JsConvert
    {
        public static DirectoryEntryObject EntryToObject(ScriptEngine engine, DirectoryEntry entry)
        {
            if (engine == null)
                throw new ArgumentNullException("engine");
            if (entry == null)
                throw new ArgumentNullException("entry");
            
            // Engine must be set before visiting, because each Visit method reads _engine to get
            // the prototype.
            var mapper = new EntryToObjectMapper{ Engine = engine };
            entry.AcceptVisitor(mapper);
            // Result stays null when the entry's AcceptVisitor reaches no Visit method of the
            // mapper. That case is reported as an unknown type.
            if (mapper.Result == null)
                throw new ArgumentException(string.Format("Unknown entry type {0}.", entry.GetType().FullName), "entry");
            return mapper.Result;
        }

        public static DirectoryEntry ObjectToEntry(ObjectInstance obj)
        {
            if (obj == null)
                throw new ArgumentNullException("obj");
            
            // Only wrapper objects produced by the DirectoryEntries classes are accepted. A plain
            // script object fails the cast and is rejected.
            var entryObject = obj as DirectoryEntryObject;
            if (entryObject == null)
                throw new ArgumentException(string.Format("Argument type {0} is invalid.", obj.GetType().FullName), "obj");
            // For the Link, Message and Process wrappers, reading Entry first copies their
            // script-side property back into the CLR entry.
            return entryObject.Entry;
        }

        public static ObjectInstance ScriptParamsToObject(ObjectInstance target, IEnumerable<ScriptParameter> parameters)
        {
            if (target == null)
                throw new ArgumentNullException("target");
            if (parameters == null)
                throw new ArgumentNullException("parameters");

            // Each parameter writes itself onto target by name. If two parameters share a name,
            // the later one overwrites the earlier one. Target is modified in place, and that same
            // instance is returned.
            var mapper = new InputParametersMapper(target);
            foreach (var param in parameters)
            {
                param.AcceptVisitor(mapper);
            }

            return target;
        }

        /// <summary>
        /// Converts CLR object to parameter subclass according to argument type.
        /// </summary>
        public static ScriptParameter MakeScriptParameter(string name, object value)
        {
            // Null, JS null and undefined all produce no parameter. ObjectToScriptParams treats
            // that as "skip this property".
            if (value == null || value is Jurassic.Null || value is Jurassic.Undefined)
                return null;

            // The order of these checks matters. Primitive and wrapper-instance forms of each JS
            // type are tested separately, and an object matching several checks gets the first
            // one.
            if (value is Boolean)
                return new BoolScriptParameter{ Name = name, Value = (bool)value };
            if (value is BooleanInstance)
                return new BoolScriptParameter { Name = name, Value = ((BooleanInstance)value).Value };
            if (value is Int32)
                return new IntScriptParameter { Name = name, Value = (int)value };
            // The engine may hold a whole number, such as an array length, as uint.
            if (value is UInt32)
                return new IntScriptParameter { Name = name, Value = (int)(uint)value };
            if (value is Double)
                return new DoubleScriptParameter { Name = name, Value = (double)value };
            if (value is NumberInstance)
                return new DoubleScriptParameter { Name = name, Value = ((NumberInstance)value).Value };
            if (value is String)
                return new StringScriptParameter { Name = name, Value = (string)value };
            if (value is StringInstance)
                return new StringScriptParameter { Name = name, Value = ((StringInstance)value).Value };
            // Jurassic may hold a string built by concatenation in this form. ToString flattens it
            // into an ordinary string.
            if (value is ConcatenatedString)
                return new StringScriptParameter { Name = name, Value = value.ToString() };
            // Reading Entry syncs the script-side properties of the wrapper into the entry before
            // it is captured.
            if (value is DirectoryEntryObject)
                return new DirectoryEntryScriptParameter { Name = name, Value = ((DirectoryEntryObject)value).Entry };
            if (value is DirectoryEntry)
                return new DirectoryEntryScriptParameter { Name = name, Value = (DirectoryEntry)value };
            // Typed CLR lists are passed through as they are, not copied. A string[] also matches
            // IList<string> here.
            if (value is IList<bool>)
                return new BoolArrayScriptParameter { Name = name, Value = (IList<bool>)value };
            if (value is IList<int>)
                return new IntArrayScriptParameter { Name = name, Value = (IList<int>)value };
            if (value is IList<double>)
                return new DoubleArrayScriptParameter { Name = name, Value = (IList<double>)value };
            if (value is IList<string>)
                return new StringArrayScriptParameter { Name = name, Value = (IList<string>)value };
            if (value is IList<DirectoryEntry>)
                return new DirectoryEntryArrayScriptParameter { Name = name, Value = (IList<DirectoryEntry>)value };

            // Special case for arrays. We assume that first element defines type of the array.
            if (value is ArrayInstance)
            {
                var arr = (ArrayInstance)value;
                // An empty array carries no element from which to infer a type, so it yields no
                // parameter.
                if (arr.Length == 0)
                    return null;

                var val = arr.ElementValues.First();
                // Each branch calls ToList, which forces the element casts to run inside this try.
                // For example, with the array [1, "a"], the first element is Int32, then unboxing
                // "a" as int throws, the exception is caught, and the whole array is dropped.
                try
                {
                    if (val is Boolean)
                        return new BoolArrayScriptParameter
                        {
                            Name = name,
                            Value = arr.ElementValues.Select(el => (bool)el).ToList()
                        };
                    if (val is BooleanInstance)
                        return new BoolArrayScriptParameter
                        {
                            Name = name,
                            Value = arr.ElementValues.Select(el => ((BooleanInstance)el).Value).ToList()
                        };
                    if (val is Int32)
                        return new IntArrayScriptParameter
                        {
                            Name = name,
                            Value = arr.ElementValues.Select(el => (int)el).ToList()
                        };
                    if (val is UInt32)
                        return new IntArrayScriptParameter
                        {
                            Name = name,
                            Value = arr.ElementValues.Select(el => (int)(uint)el).ToList()
                        };
                    if (val is Double)
                        return new DoubleArrayScriptParameter
                        {
                            Name = name,
                            Value = arr.ElementValues.Select(el => (double)el).ToList()
                        };
                    if (val is NumberInstance)
                        return new DoubleArrayScriptParameter
                        {
                            Name = name,
                            Value = arr.ElementValues.Select(el => ((NumberInstance)el).Value).ToList()
                        };
                    if (val is String)
                        return new StringArrayScriptParameter
                        {
                            Name = name,
                            Value = arr.ElementValues.Select(el => (string)el).ToList()
                        };
                    if (val is StringInstance)
                        return new StringArrayScriptParameter
                        {
                            Name = name,
                            Value = arr.ElementValues.Select(el => ((StringInstance)el).Value).ToList()
                        };
                    if (val is DirectoryEntryObject)
                        return new DirectoryEntryArrayScriptParameter
                        {
                            Name = name,
                            Value = arr.ElementValues.Select(el => ((DirectoryEntryObject)el).Entry).ToList()
                        };
                    if (val is DirectoryEntry)
                        return new DirectoryEntryArrayScriptParameter
                        {
                            Name = name,
                            Value = arr.ElementValues.Select(el => (DirectoryEntry)el).ToList()
                        };
                }
                catch (InvalidCastException)
                {
                    // invalid types in array, like one booleanInstance and one string
                    return null;
                }
            }

            // Reached for any unsupported value, and also for arrays whose first element matches
            // none of the types above.
            return null;
        }

        /// <summary>
        /// This is an iterator, so the null check and all conversion run lazily. The
        /// ArgumentNullException appears only when enumeration starts, not at the call.
        /// </summary>
        public static IEnumerable<ScriptParameter> ObjectToScriptParams(ObjectInstance obj)
        {
            if (obj == null)
                throw new ArgumentNullException("obj");

            foreach (var property in obj.Properties)
            {
                // Property keys are stringified to form parameter names. Values that
                // MakeScriptParameter cannot classify are left out, not reported.
                var param = MakeScriptParameter(property.Key.ToString(), property.Value);
                if (param != null)
                    yield return param;
            }
        }

        public static void CleanupObject(ObjectInstance obj)
        {
            if (obj == null)
                throw new ArgumentNullException("obj");

            // io optymizacio...
            foreach (var prop in obj.Properties)
            {
                // Properties are set to JS null rather than removed, so the object keeps its keys.
                // Ones already null are not rewritten.
                if (prop.Value != Jurassic.Null.Value)
                {
                    obj[prop.Key] = Jurassic.Null.Value;
                }
            }
        }

        /// <summary>
        /// Sometimes we don't know what we're stringifying... Deal with it.
        /// </summary>
        public static string ObjectToString(object obj)
        {
            // JS null and undefined map to a CLR null, not to the text "null" or "undefined".
            if (obj == null || obj is Jurassic.Null || obj is Jurassic.Undefined)
                return null;
            return obj.ToString();
        }

        /// <summary>
        /// Visitor that writes each parameter onto the wrapped script object under the parameter's
        /// Name.
        /// </summary>
        private class InputParametersMapper : IScriptParameterVisitor
        {
            private readonly ObjectInstance _in;

            public InputParametersMapper(ObjectInstance inObj)
            {
                _in = inObj;
            }


            public void Visit(BoolScriptParameter param)
            {
                _in.Set(param.Name, param.Value);
            }

            public void Visit(IntScriptParameter param)
            {
                _in.Set(param.Name, param.Value);
            }

            public void Visit(DoubleScriptParameter param)
            {
                _in.Set(param.Name, param.Value);
            }

            public void Visit(StringScriptParameter param)
            {
                _in.Set(param.Name, param.Value);
            }

            public void Visit(DirectoryEntryScriptParameter param)
            {
                // Entry parameters are wrapped through EntryToObject using the target object's
                // engine. A null entry there throws ArgumentNullException.
                _in[param.Name] = EntryToObject(_in.Engine, param.Value);
            }


            public void Visit(BoolArrayScriptParameter param)
            {
                // The cast only changes the static type, so overload resolution picks the
                // ICollection-typed Set for array parameters.
                _in.Set(param.Name, (ICollection<bool>)param.Value);
            }

            public void Visit(IntArrayScriptParameter param)
            {
                _in.Set(param.Name, (ICollection<int>)param.Value);
            }

            public void Visit(DoubleArrayScriptParameter param)
            {
                _in.Set(param.Name, (ICollection<double>)param.Value);
            }

            public void Visit(StringArrayScriptParameter param)
            {
                _in.Set(param.Name, (ICollection<string>)param.Value);
            }

            public void Visit(DirectoryEntryArrayScriptParameter param)
            {
                // Entries are wrapped one by one into a new JS array, keeping their order, before
                // the array is assigned under the parameter name.
                var array = _in.Engine.Array.Construct();
                foreach (var entry in param.Value)
                {
                    array.Push(EntryToObject(_in.Engine, entry));
                }
                _in[param.Name] = array;
            }
        }

        /// <summary>
        /// Visitor that turns each concrete directory entry type into its matching script wrapper.
        /// Every wrapper is built on the engine's base Object prototype, not on the prototype of
        /// its script constructor.
        /// </summary>
        private class EntryToObjectMapper : IDirectoryEntryVisitor
        {
            private ScriptEngine _engine;

            /// <summary>
            /// Write-only, and it must be assigned before AcceptVisitor; otherwise every Visit
            /// dereferences a null _engine.
            /// </summary>
            public ScriptEngine Engine { set { _engine = value; } }

            /// <summary>
            /// Set by whichever Visit the entry dispatches to. It is null if none ran.
            /// </summary>
            public DirectoryEntryObject Result { get; private set; }


            public void Visit(Assembly assembly)
            {
                Result = new AssemblyObject(_engine.Object.InstancePrototype, assembly);
            }

            public void Visit(Folder folder)
            {
                Result = new FolderObject(_engine.Object.InstancePrototype, folder);
            }

            public void Visit(Link link)
            {
                Result = new LinkObject(_engine.Object.InstancePrototype, link);
            }

            public void Visit(Message message)
            {
                Result = new MessageObject(_engine.Object.InstancePrototype, message);
            }

            public void Visit(Process process)
            {
                Result = new ProcessObject(_engine.Object.InstancePrototype, process);
            }

            public void Visit(Processor processor)
            {
                Result = new ProcessorObject(_engine.Object.InstancePrototype, processor);
            }

            public void Visit(Role role)
            {
                Result = new RoleObject(_engine.Object.InstancePrototype, role);
            }

            public void Visit(ServiceContainer serviceContainer)
            {
                Result = new ServiceContainerObject(_engine.Object.InstancePrototype, serviceContainer);
            }

            public void Visit(Set set)
            {
                Result = new SetObject(_engine.Object.InstancePrototype, set);
            }

            public void Visit(State state)
            {
                Result = new StateObject(_engine.Object.InstancePrototype, state);
            }

            public void Visit(Workflow workflow)
            {
                Result = new WorkflowObject(_engine.Object.InstancePrototype, workflow);
            }

            /// <summary>
            /// DirectoryEntryInfo gets its own wrapper, so info records can be exposed to scripts
            /// alongside full entries.
            /// </summary>
            public void Visit(DirectoryEntryInfo directoryEntryInfo)
            {
                Result = new DirectoryEntryInfoObject(_engine.Object.InstancePrototype, directoryEntryInfo);
            }
        }
    }
}
