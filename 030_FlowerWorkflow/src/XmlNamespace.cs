/*
 * Holds the one XML namespace string that the data contracts share.
 */
namespace Flower.Workflow
{
    static class XmlNamespace
    {
        internal const string Value = "http://flower.codeplex.com/schemas/data/workflow";
    }
}
