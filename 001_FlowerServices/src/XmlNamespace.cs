/*
 * Holds the XML namespaces for the four service contracts; changing a value renames that contract
 * on the wire, so existing clients stop matching.
 */
namespace Flower.Services
{
    internal static class XmlNamespace
    {
        public const string Directory = "http://flower.example/schemas/services/directory";
        public const string Processor = "http://flower.example/schemas/services/processor";
        public const string StateService = "http://flower.example/schemas/services/state-service";
        public const string QueueService = "http://flower.example/schemas/services/queue-service";
    }
}
