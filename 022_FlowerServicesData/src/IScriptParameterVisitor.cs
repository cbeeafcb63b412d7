/*
 * One Visit overload per concrete ScriptParameter type. AcceptVisitor passes this with its
 * subclass type, so the overload is picked at compile time, and each new parameter type needs a
 * member here.
 */
namespace Flower.Services.Data
{
    public interface IScriptParameterVisitor
    {
        void Visit(BoolScriptParameter param);
        void Visit(IntScriptParameter param);
        void Visit(DoubleScriptParameter param);
        void Visit(StringScriptParameter param);
        void Visit(DirectoryEntryScriptParameter param);
        void Visit(BoolArrayScriptParameter param);
        void Visit(IntArrayScriptParameter param);
        void Visit(DoubleArrayScriptParameter param);
        void Visit(StringArrayScriptParameter param);
        void Visit(DirectoryEntryArrayScriptParameter param);
    }
}
