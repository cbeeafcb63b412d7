using Flower.Services;

namespace Flower.Directory.Host
{
    /// <summary>
    /// Wraps a directory implementation in the proxy that its callers and scripts go through.
    /// </summary>
    public interface IDirectoryProxyProvider
    {
        IDirectory MakeProxy(IDirectory directory);
    }
}
