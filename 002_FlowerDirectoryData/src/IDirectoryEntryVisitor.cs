/*
 * Declares one Visit overload per concrete directory entry type, twelve in all, so AcceptVisitor
 * calls resolve by static type without casts.
 */
namespace Flower.Directory.Data {
    public interface IDirectoryEntryVisitor {
        void Visit(Assembly assembly);
        void Visit(Folder folder);
        void Visit(Link link);
        void Visit(Message message);
        void Visit(Process process);
        void Visit(Processor processor);
        void Visit(Role role);
        void Visit(ServicesContainer serviceContainer);
        void Visit(Set set);
        void Visit(State state);
        void Visit(Workflow workflow);
        void Visit(DirectoryEntryInfo directoryEntryInfo);
    }
}
