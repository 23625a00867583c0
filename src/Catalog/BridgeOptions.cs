/*
 * Bundles the host name, folder, fetcher factory and two string callbacks used by pages.
 */
namespace Catalog;

using App;

internal sealed record BridgeOptions(string Host, string Folder, Func<CachingFetcher> Fetcher, Action<string> Console, Action<string> Exception);
