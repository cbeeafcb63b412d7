/*
 * Holds the XML namespace string that the service and data contracts share.
 */
namespace Flower.Directory.Service
{
    static class XmlNamespace
    {
        public const string Value = "http://flower.codeplex.com/schemas/services/directory";
    }
}
