/*
 * Double-dispatch target for directory entries: each subclass's AcceptVisitor calls the overload
 * for its own type, so a new entry type needs a method here.
 */
namespace Flower.Services.Data
{
    public interface IDirectoryEntryVisitor
    {
        void Visit(Assembly assembly);
        void Visit(Folder folder);
        void Visit(Link link);
        void Visit(Message message);
        void Visit(Process process);
        void Visit(Processor processor);
        void Visit(Role role);
        void Visit(ServiceContainer serviceContainer);
        void Visit(Set set);
        void Visit(State state);
        void Visit(Workflow workflow);
        void Visit(DirectoryEntryInfo directoryEntryInfo);
    }
}
