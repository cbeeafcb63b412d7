/*
 * Holds the single XML namespace string used by the directory data contracts.
 */
namespace Flower.Directory.Data {
    internal static class XmlNamespace {
        public const string Value = "http://flower.codeplex.com/schemas/data/directory";
    }
}
