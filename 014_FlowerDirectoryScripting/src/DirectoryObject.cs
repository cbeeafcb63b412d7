/*
 * Exposes an IDirectory to scripts as an object whose methods are script functions named by their
 * JSFunction attributes. Each function turns its path or id arguments into strings with
 * JsConvert.ObjectToString, calls the matching directory method, and converts returned entries to
 * script objects with JsConvert.EntryToObject, or to script null when none comes back. Any
 * exception from conversion or from the directory is rethrown as a JavaScriptException of type
 * Error carrying the original message and inner exception, so scripts can catch it with try/catch.
 */
using Jurassic;
using Jurassic.Library;
using System;
using System.Linq;

namespace Flower.Directory.Scripting
{
    public class DirectoryObject : ObjectInstance
    {
        #region Constructor

        public DirectoryObject(ScriptEngine engine, Flower.Services.IDirectory directory)
            : base(engine)
        {
            // PopulateFunctions adds the JSFunction-marked methods as properties, so scripts can
            // call getPathById, get, save and the rest on this object. Assigning _directory
            // afterwards works because the functions read it only when called.
            this.PopulateFunctions();
            _directory = directory;
        }

        #endregion

        #region Directory

        private readonly Flower.Services.IDirectory _directory;

        /// <summary>
        /// Read by ScriptEngineExtensions.GetDirectory, which finds this object through the "$dir"
        /// global.
        /// </summary>
        public Flower.Services.IDirectory Directory
        {
            get { return _directory; }
        }

        #endregion

        #region getPathById

        [JSFunction(Name = "getPathById")]
        public string GetPathById(object id)
        {
            try
            {
                return _directory.GetPathById(
                    JsConvert.ObjectToString(id));
            }
            catch (Exception ex)
            {
                // Keeping ex as the inner exception preserves the directory's own error for host
                // code, while the script sees its message.
                throw new JavaScriptException(ErrorType.Error, ex.Message, ex);
            }
        }

        #endregion

        #region get

        [JSFunction(Name = "get")]
        public object Get(object what)
        {
            try
            {
                var entry = _directory.Get(
                    JsConvert.ObjectToString(what));

                // The cast to object lets the conditional mix Null.Value with the converted entry;
                // a missing entry becomes script null rather than undefined.
                return (entry == null ? (object)Null.Value : JsConvert.EntryToObject(this.Engine, entry));
            }
            catch (Exception ex)
            {
                throw new JavaScriptException(ErrorType.Error, ex.Message, ex);
            }
        }

        #endregion

        #region getInfo

        [JSFunction(Name = "getInfo")]
        public object GetInfo(object what)
        {
            try
            {
                var entry = _directory.GetInfo(
                    JsConvert.ObjectToString(what));

                return (entry == null ? (object)Null.Value : JsConvert.EntryToObject(this.Engine, entry));
            }
            catch (Exception ex)
            {
                throw new JavaScriptException(ErrorType.Error, ex.Message, ex);
            }
        }

        #endregion

        #region getChildren

        /// <summary>
        /// entryTypes, property and order arrive as plain numbers and are cast straight to
        /// DirectoryEntryTypes, SortProperty and SortOrder, so scripts pass the enums' numeric
        /// values; offset and limit go to the directory unchanged.
        /// </summary>
        [JSFunction(Name = "getChildren")]
        public ArrayInstance GetChildren(object parent, int entryTypes, int property, int order, int offset, int limit)
        {
            try
            {
                // The function returns a script array; with no children it stays empty.
                var array = this.Engine.Array.New();

                var entries = _directory.GetChildren(
                    JsConvert.ObjectToString(parent),
                    (Flower.Services.Data.DirectoryEntryTypes)entryTypes,
                    (Flower.Services.Data.SortProperty)property,
                    (Flower.Services.Data.SortOrder)order,
                    offset, limit)
                    .Select(ent => JsConvert.EntryToObject(this.Engine, ent));

                // Select is lazy, so EntryToObject runs here, inside the try, and a failure while
                // converting any entry is also rethrown as a script error.
                foreach (var entry in entries)
                {
                    array.Push(entry);
                }

                return array;
            }
            catch (Exception ex)
            {
                throw new JavaScriptException(ErrorType.Error, ex.Message, ex);
            }
        }

        #endregion

        #region getChildrenInfo

        /// <summary>
        /// Same flow as getChildren but backed by the directory's GetChildrenInfo; elements are
        /// pushed in the order the directory returns them.
        /// </summary>
        [JSFunction(Name = "getChildrenInfo")]
        public ArrayInstance GetChildrenInfo(object parent, int entryTypes, int property, int order, int offset, int limit)
        {
            try
            {
                var array = this.Engine.Array.New();

                var entries = _directory.GetChildrenInfo(
                    JsConvert.ObjectToString(parent),
                    (Flower.Services.Data.DirectoryEntryTypes)entryTypes,
                    (Flower.Services.Data.SortProperty)property,
                    (Flower.Services.Data.SortOrder)order,
                    offset, limit)
                    .Select(ent => JsConvert.EntryToObject(this.Engine, ent));

                foreach (var entry in entries)
                {
                    array.Push(entry);
                }

                return array;
            }
            catch (Exception ex)
            {
                throw new JavaScriptException(ErrorType.Error, ex.Message, ex);
            }
        }

        #endregion

        #region countChildren

        [JSFunction(Name = "countChildren")]
        public int CountChildren(object parent, int entryTypes)
        {
            try
            {
                // The directory's count is cast to int, the type this script function returns.
                return (int)_directory.CountChildren(
                    JsConvert.ObjectToString(parent),
                    (Flower.Services.Data.DirectoryEntryTypes)entryTypes);
            }
            catch (Exception ex)
            {
                throw new JavaScriptException(ErrorType.Error, ex.Message, ex);
            }
        }

        #endregion

        #region getAncestor

        [JSFunction(Name = "getAncestor")]
        public object GetAncestor(object child, int n, int ancestorEntryTypes)
        {
            try
            {
                // n and ancestorEntryTypes go to the directory unchanged apart from the enum cast;
                // a null ancestor reaches the script as null.
                var entry = _directory.GetAncestor(
                    JsConvert.ObjectToString(child),
                    n,
                    (Flower.Services.Data.DirectoryEntryTypes)ancestorEntryTypes);

                return (entry == null ? (object)Null.Value : JsConvert.EntryToObject(this.Engine, entry));
            }
            catch (Exception ex)
            {
                throw new JavaScriptException(ErrorType.Error, ex.Message, ex);
            }
        }

        #endregion

        #region getAncestorInfo

        [JSFunction(Name = "getAncestorInfo")]
        public object GetAncestorInfo(object child, int n, int ancestorEntryTypes)
        {
            try
            {
                var entry = _directory.GetAncestorInfo(
                    JsConvert.ObjectToString(child),
                    n,
                    (Flower.Services.Data.DirectoryEntryTypes)ancestorEntryTypes);

                return (entry == null ? (object)Null.Value : JsConvert.EntryToObject(this.Engine, entry));
            }
            catch (Exception ex)
            {
                throw new JavaScriptException(ErrorType.Error, ex.Message, ex);
            }
        }

        #endregion

        #region save

        [JSFunction(Name = "save")]
        public string Save(object parent, ObjectInstance entry)
        {
            try
            {
                // The script object is converted by JsConvert.ObjectToEntry before Save is called,
                // so a failed conversion surfaces as a script error without Save running.
                return _directory.Save(
                    JsConvert.ObjectToString(parent),
                    JsConvert.ObjectToEntry(entry));
            }
            catch (Exception ex)
            {
                throw new JavaScriptException(ErrorType.Error, ex.Message, ex);
            }
        }

        #endregion

        #region move

        [JSFunction(Name = "move")]
        public void Move(object what, object where)
        {
            try
            {
                _directory.Move(
                    JsConvert.ObjectToString(what),
                    JsConvert.ObjectToString(where));
            }
            catch (Exception ex)
            {
                throw new JavaScriptException(ErrorType.Error, ex.Message, ex);
            }
        }

        #endregion

        #region remove

        [JSFunction(Name = "remove")]
        public void Remove(object what)
        {
            try
            {
                // move and remove return nothing to the script; a failure shows up only as a
                // thrown Error.
                _directory.Remove(
                    JsConvert.ObjectToString(what));
            }
            catch (Exception ex)
            {
                throw new JavaScriptException(ErrorType.Error, ex.Message, ex);
            }
        }

        #endregion

        #region exists

        [JSFunction(Name = "exists")]
        public bool Exists(object what, object timestamp)
        {
            try
            {
                DateTime time;
                // A missing argument, script null and undefined all mean no timestamp and become
                // DateTime.MinValue.
                if (timestamp == null || timestamp is Null || timestamp is Undefined)
                {
                    time = DateTime.MinValue;
                }
                else if (timestamp is DateTime)
                {
                    // A boxed DateTime is taken unchanged; a script Date below contributes its
                    // DateInstance.Value.
                    time = (DateTime)timestamp;
                }
                else if (timestamp is DateInstance)
                {
                    time = ((DateInstance)timestamp).Value;
                }
                else
                {
                    // Any other type, such as a number or string, is rejected; the
                    // ArgumentException is caught below and reaches the script as an Error with
                    // this message.
                    throw new ArgumentException(
                        string.Format("Argument timestamp has invalid type {0}.", timestamp.GetType().FullName),
                        "timestamp");
                }

                return _directory.Exists(
                    JsConvert.ObjectToString(what),
                    time);
            }
            catch (Exception ex)
            {
                throw new JavaScriptException(ErrorType.Error, ex.Message, ex);
            }
        }

        #endregion
    }
}
