namespace SceneHost;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

/// <summary>
///   Signature status and thumbprint of one binary.
/// </summary>
/// <param name="HResult">Signature-chain result, <c>0</c> being success.</param>
/// <param name="Thumbprint">
///   Thumbprint of the embedded signing certificate, or <c>null</c> when it
///   could not be read.
/// </param>
internal readonly record struct SignatureResult(int HResult, string? Thumbprint) {
  /// <summary>
  ///   Signature-chain result, <c>0</c> being success.
  /// </summary>
  public int HResult {
    get;
    init;
  } = HResult;

  /// <summary>
  ///   Thumbprint of the embedded signing certificate, or <c>null</c> when it
  ///   could not be read.
  /// </summary>
  public string? Thumbprint {
    get;
    init;
  } = Thumbprint;
}

/// <summary>
///   WinVerifyTrust over the application's binaries, plus the thumbprints the binaries must carry to be accepted.
/// </summary>
internal static class SignatureVerifier {
  /// <summary>
  ///   Thumbprints accepted for the application's own binaries.
  /// </summary>
  public static readonly string[] Thumbprints = [Resources.Strings.OK()];

  /// <summary>
  ///   Thumbprints accepted for the libraries, including the application's own.
  /// </summary>
  public static readonly string[] LibraryThumbprints = [Resources.Strings.Ok(), .. Thumbprints];

  private struct FileInfoNative {
    public uint Size;

    public nint Path;

    public nint File;

    public nint Known;
  }

  private struct TrustDataNative {
    public uint Size;

    public nint PolicyData;
    public nint ClientData;

    public uint UiChoice;
    public uint Revoke;

    public uint UnionChoice;
    public nint File;

    public uint StateAction;
    public nint StateData;

    public nint Url;

    public uint ProvFlags;

    public uint UiContext;
    public nint Settings;
  }

  /// <summary>
  /// Field order and sizes in the two structs must follow the native layout that WinVerifyTrust
  /// expects.
  /// </summary>
  [DllImport("wintrust.dll", EntryPoint = "WinVerifyTrust", ExactSpelling = true)]
  private static extern int WinVerifyTrust(
    nint window,
    ref Guid action,
    ref TrustDataNative data
  );

  private const int NoSignature = -2146762496;
  private const int BadDigest = -2146869232;
  private const int CertSignature = -2146869244;
  private const int SubjectNotTrusted = -2146762748;
  private const int ExplicitDistrust = -2146762479;

  private static readonly HashSet<int> ChainTroubles = new() {
    -2146762487,
    -2146762486,
    -2146762485,
    -2146762495,
    -2146762484,
    -2146885614,
    -2146885613,
    -2146762478,
    SubjectNotTrusted,
    ExplicitDistrust
  };

  /// <summary>
  ///   Classifies one verification result against the accepted thumbprints.
  /// </summary>
  public static SourceOrigin ClassifyCertificate(SignatureResult state, string[] thumbprints) {
    // The comparison ignores case, so configured thumbprints match whatever hex case the
    // certificate reports.
    bool expected = state.Thumbprint != null && Array.Exists(
      thumbprints, thumbprint => string.Equals(
        thumbprint,
        state.Thumbprint,
        StringComparison.OrdinalIgnoreCase
      )
    );

    if (state.HResult == 0) {
      // A verified chain with an unreadable certificate cannot be matched and stays Unknown.
      return state.Thumbprint == null
        ? SourceOrigin.Unknown
        : expected
          ? SourceOrigin.Genuine
          : SourceOrigin.Foreign;
    }

    // These results mean Foreign whatever thumbprint the file carries.
    if (state.HResult is NoSignature or BadDigest or CertSignature) {
      return SourceOrigin.Foreign;
    }

    // A chain problem is accepted as Unknown only when the certificate is unreadable or one of the expected ones.
    if (SignatureVerifier.ChainTroubles.Contains(state.HResult)) {
      return state.Thumbprint == null || expected ? SourceOrigin.Unknown : SourceOrigin.Foreign;
    }

    // Any other code, revocation included, leaves the file Unknown rather than Foreign.
    return SourceOrigin.Unknown;
  }

  /// <summary>
  ///   Summarizes the results for a set of files. Any Foreign answer decides Foreign; otherwise any unverified answer
  ///   leaves the whole Unknown.
  /// </summary>
  public static SourceOrigin ClassifyFiles(
    IEnumerable<string> paths,
    string[] thumbprints,
    Func<string, SignatureResult> verify
  ) {
    // An empty set of paths stays Genuine.
    SourceOrigin result = SourceOrigin.Genuine;
    foreach (string path in paths) {
      SourceOrigin step;
      try {
        // A missing file is reported as Unknown rather than Foreign.
        step = path is [_, ..] && File.Exists(path)
          ? SignatureVerifier.ClassifyCertificate(verify(path), thumbprints)
          : SourceOrigin.Unknown;
      } catch {
        step = SourceOrigin.Unknown;
      }

      // The first Foreign stops the loop, so later files are not verified.
      if (step == SourceOrigin.Foreign) {
        return SourceOrigin.Foreign;
      }

      if (step == SourceOrigin.Unknown) {
        result = SourceOrigin.Unknown;
      }
    }

    return result;
  }

  /// <summary>
  /// Genuine with Unknown gives Unknown, and anything with Foreign gives Foreign.
  /// </summary>
  public static SourceOrigin Combine(SourceOrigin a, SourceOrigin b) => a switch {
    not SourceOrigin.Foreign when b is not SourceOrigin.Foreign => SourceOrigin.Unknown switch {
      _ => a is SourceOrigin.Unknown || b is SourceOrigin.Unknown ? SourceOrigin.Unknown : SourceOrigin.Genuine
    },
    _ => SourceOrigin.Foreign
  };

  private static string[] OwnBinaryPaths() => [typeof(global::Licensing.LicenseManager).Assembly.Location, Environment.ProcessPath!];

  private static string[] LibraryPaths() => [typeof(Org.BouncyCastle.Math.EC.Rfc8032.Ed25519).Assembly.Location];

  /// <summary>
  ///   Combined verdict for the application's own binaries and its libraries.
  /// </summary>
  public static SourceOrigin VerifyAll() {
    return SignatureVerifier.Combine(
      SignatureVerifier.ClassifyFiles(SignatureVerifier.OwnBinaryPaths(), SignatureVerifier.Thumbprints, SignatureVerifier.ReadSignature),
      SignatureVerifier.ClassifyFiles(SignatureVerifier.LibraryPaths(), SignatureVerifier.LibraryThumbprints, SignatureVerifier.ReadSignature)
    );
  }

  /// <summary>
  ///   Signature status of one binary, plus the thumbprint of its
  ///   embedded signing certificate when it can be read.
  /// </summary>
  public static SignatureResult ReadSignature(string path) {
    int result = SignatureVerifier.VerifyFileTrust(path, 0u, 4112u);

    string? thumbprint = null;
    try {
      using X509Certificate2 certificate = new(X509Certificate.CreateFromSignedFile(path));
      thumbprint = certificate.Thumbprint;
    } catch {
    }

    return new SignatureResult(result, thumbprint);
  }

  internal static int VerifyFileTrust(string path, uint revocation = 0u, uint provider = 4112u) {
    Guid action = new(Resources.Strings.Oj());

    nint targetPath = Marshal.StringToHGlobalUni(path);

    // The path string must outlive the call, since the struct holds only its pointer. Both are
    // freed in the finally block.
    nint file = Marshal.AllocHGlobal(Marshal.SizeOf<FileInfoNative>());
    try {
      // Nothing needs releasing in freshly allocated memory, hence false.
      Marshal.StructureToPtr(
        new FileInfoNative {
          Size = (uint) Marshal.SizeOf<FileInfoNative>(),
          Path = targetPath
        },
        file,
        false
      );

      TrustDataNative data = new() {
        Size = (uint) Marshal.SizeOf<TrustDataNative>(),
        UiChoice = 2u,
        Revoke = revocation,
        UnionChoice = 1u,
        File = file,
        ProvFlags = provider
      };

      int result = SignatureVerifier.WinVerifyTrust(new nint(-1), ref action, ref data);

      return result;
    } finally {
      Marshal.FreeHGlobal(file);
      Marshal.FreeHGlobal(targetPath);
    }
  }
}
