/*
 * Licensing enums covering activation results, file check issues, key failures, license and mark
 * states, and insert modes.
 */
namespace Licensing;

internal enum ActivationResult
{
    Ok = 0,
    /// <summary>
    /// Activated is an alias of Ok, so both are 0 and compare equal.
    /// </summary>
    Activated = Ok,
    AlreadyLicensed = 1,
    Invalid = 2,
    NotAKey = 3,
    Incomplete = 4,
    Edition = 5,
    Revoked = 6,
    NeedsConfirm = 7,
}

internal enum FileIssue
{
    None = 0,
    Unreadable = 1,
    UnsafePath = 2,
    Symlink = 3,
    TooBig = 4,
    TooManyFiles = 5,
    NoIndex = 6,
    Unsupported = 7,
    CopyFailed = 8,
}

internal enum KeyFailure
{
    NotAKey = 0,
    Incomplete = 1,
    Signature = 2,
    Edition = 3,
}

internal enum LicenseState2
{
    Licensed = 0,
    Trial = 1,
    Grace = 2,
    Locked = 3,
    None = 4,
    Marked = 5,
}

internal enum MarkState
{
    None = 0,
    Marked = 1,
    Paused = 2,
}

internal enum InsertMode
{
    Paste = 0,
    /// <summary>
    /// Normal equals Paste (0) and Extra equals Company (3), so each pair is one value.
    /// </summary>
    Normal = Paste,
    Link = 1,
    Replace = 2,
    Company = 3,
    Extra = Company,
}
