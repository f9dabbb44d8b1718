// The file of the proxy stand-in (see Proxy.csproj): what matters is its PE header and string table.
namespace ValviVan.Proxy
{
    internal static class ProxyFile
    {
    }
}
