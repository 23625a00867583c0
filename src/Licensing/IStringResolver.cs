/*
 * Looks up a string by key, with caller-supplied fallback text.
 */
namespace Licensing;

internal interface IStringResolver
{
    string Resolve(string key, string fallback);
}
