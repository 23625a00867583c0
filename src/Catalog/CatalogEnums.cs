/*
 * Small enums for building catalog content, covering outcomes, security, blocking, access, profile
 * sources, scripts and settings.
 */
namespace Catalog;

internal enum BuildOutcome
{
    NoAnswer = 0,
    NoContext = 1,
    Failed = 2,
    Compiled = 3,
    Saved = 4,
}

internal enum ContentSecurity
{
    None = 0,
    NotHttps = 1,
    Blocked = 2,
}

internal enum ResourceBlockKind
{
    Link = 0,
    Blocked = 1,
    Load = 2,
    Frame = 3,
    Api = 4,
    Manifest = 5,
    Timeout = 6,
}

internal enum AccessDecision
{
    Allow = 0,
    Library = 1,
    Block = 2,
}

internal enum ProfileSource
{
    BuiltIn = 0,
    /// <summary>
    /// Bundled and Source both equal BuiltIn (0), so ToString and switch cases can't tell them
    /// apart.
    /// </summary>
    Bundled = BuiltIn,
    Source = BuiltIn,
    Custom = 1,
    Company = 2,
    Catalog = 3,
}

internal enum ScriptSourceKind
{
    None = 0,
    File = 1,
    Inline = 2,
}

internal enum SettingKind
{
    Bool = 0,
    Choice = 1,
}
