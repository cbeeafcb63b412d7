/*
 * Declares one Visit overload for each of the ten ScriptParameter subclasses, scalar and list
 * forms of bool, int, double, string and directory entry, so dispatch needs no type tests.
 */
namespace Flower.Directory.Data {
    public interface IScriptParameterVisitor {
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
