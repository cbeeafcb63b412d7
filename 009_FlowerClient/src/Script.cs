/*
 * Collects a script text and uniquely named, typed parameters through chained calls, then sends
 * both to the directory in Execute and wraps the returned parameters in a Result. Each
 * AddParameter overload first rejects a name already in the list, then wraps the value in the
 * matching parameter subtype. Result walks the returned parameters with a visitor that copies each
 * Name and Value into a dictionary, and Get<T> reads from that dictionary by name. SetText must be
 * called before Execute, and the list keeps the order of the AddParameter calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Flower.Services;
using Flower.Services.Data;

namespace Flower.Client
{
    /// <summary>
    /// Обёртка над скриптом.
    /// </summary>
    public sealed class Script
    {
        /// <summary>
        /// Target of Execute, and Execute is the only member that uses it.
        /// </summary>
        private readonly IDirectory _directory;
        /// <summary>
        /// Parameters in the order they were added; names are unique because every AddParameter
        /// checks this list first.
        /// </summary>
        private readonly IList<ScriptParameter> _params;
        /// <summary>
        /// Stays null until SetText succeeds, which is why Execute checks it again.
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
            // Whitespace-only text is rejected like null, so _text is never set to blank; calling
            // SetText again replaces the previous text.
            if (String.IsNullOrWhiteSpace(text))
                throw new ArgumentNullException("text");
            _text = text;
            return this;
        }

        /// <summary>
        /// Linear scan with ordinal string equality, so names that differ only in case count as
        /// distinct; the check runs before the add, so a rejected call leaves the list unchanged.
        /// </summary>
        private void CheckParameterExists(String name)
        {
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
            // type at the call site picks the overload.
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
            // ToList copies the sequence at this point, so later changes to the caller's
            // collection do not reach the script; a null sequence makes ToList throw after the
            // name check has already passed.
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
            // The list is handed to the directory as is, so Execute can be run again with the same
            // text and parameters, and any parameter added in between is included.
            return new Result(_directory.ExecuteScript(_text, _params));
        }

        public class Result
        {
            private readonly Dictionary<String, Object> _data = new Dictionary<string, object>();

            /// <summary>
            /// Each parameter's AcceptVisitor calls the Visit overload for its own subtype, which
            /// stores its value under its name; a later parameter with a name already seen
            /// overwrites the earlier value.
            /// </summary>
            public Result(ICollection<ScriptParameter> result)
            {
                var mapper = new ParamsMapper(_data);
                foreach (var param in result)
                {
                    param.AcceptVisitor(mapper);
                }
            }

            /// <summary>
            /// A missing name and a stored null both give default(T), e.g. 0 for Get&lt;int&gt; or
            /// false for Get&lt;bool&gt;; otherwise the cast must match the stored runtime type or
            /// it throws InvalidCastException.
            /// </summary>
            public T Get<T>(String paramName)
            {
                object res;
                if (_data.TryGetValue(paramName, out res))
                {
                    // Without this, casting null to a value type T would throw
                    // NullReferenceException instead of returning the default.
                    if (res == null)
                        return default(T);
                    return (T) res;
                }
                return default(T);
            }

            /// <summary>
            /// Writes into the Result's own dictionary, passed in through the constructor, so
            /// visiting fills _data directly.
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
}
