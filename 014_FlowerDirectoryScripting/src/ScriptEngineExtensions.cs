/*
 * Gets the IDirectory behind the DirectoryObject that scripts see as the global "$dir".
 */
using Flower.Services;
using Jurassic;

namespace Flower.Directory.Scripting
{
    static class ScriptEngineExtensions
    {
        public static IDirectory GetDirectory(this ScriptEngine engine)
        {
            var dir = engine.GetGlobalValue("$dir") as DirectoryObject;

            // Also thrown when "$dir" holds another kind of value.
            if (dir == null)
                throw new JavaScriptException(Jurassic.Library.ErrorType.Error, "The directory is not set.");

            return dir.Directory;
        }
    }
}
