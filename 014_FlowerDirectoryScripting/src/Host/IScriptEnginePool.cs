using Jurassic;

namespace Flower.Directory.Host
{
    /// <summary>
    /// Pool of script engines kept per user name; an engine taken must be returned after use.
    /// </summary>
    public interface IScriptEnginePool
    {
        ScriptEngine GetScriptEngine(string userName);
        void ReturnScriptEngine(string userName, ScriptEngine scriptEngine);
    }
}
