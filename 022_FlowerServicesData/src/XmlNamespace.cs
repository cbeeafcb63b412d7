/*
 * Internal namespace constants given to DataContract attributes. Changing a value changes the
 * serialized XML namespace, which breaks peers that still expect the old one.
 */
namespace Flower.Services.Data
{
    static class XmlNamespace
    {
        public const string Directory = "http://flower.codeplex.com/schemas/data/directory";
        public const string Processor = "http://flower.codeplex.com/schemas/data/processor";
        public const string StateService = "http://flower.codeplex.com/schemas/data/state-service";
        public const string QueueService = "http://flower.codeplex.com/schemas/data/queue-service";
    }
}
