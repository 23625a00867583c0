namespace SceneHost;

using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

/// <summary>
///   Keeps the stored bytes in memory only.
/// </summary>
internal sealed class MemoryStore : IByteStore {
  /// <summary>
  /// Public so the contents can be set or inspected directly; nothing here encrypts them.
  /// </summary>
  public byte[]? Data;

  public byte[]? GetData() => Data;

  public void SetData(byte[] value) => Data = value;
}

/// <summary>
///   Encrypts stored values so that only the current user account can read them back.
/// </summary>
internal static class DataProtector {
  /// <summary>
  /// Changing these bytes makes every copy already written unreadable, and each one then counts as
  /// absent.
  /// </summary>
  private static readonly byte[] Entropy = "VibeBackgrounds.v1"u8.ToArray();

  /// <summary>
  /// The CurrentUser scope means a copy taken from another account or computer does not decrypt, so
  /// it reads as no copy.
  /// </summary>
  public static byte[] Protect(byte[] value) => ProtectedData.Protect(value, Entropy, DataProtectionScope.CurrentUser);

  /// <summary>
  ///   Returns the decrypted contents, or <c>null</c> when nothing is given or
  ///   the bytes cannot be restored.
  /// </summary>
  public static byte[]? Unprotect(byte[]? value) {
    // An empty array is treated like a missing one and never reaches ProtectedData.
    if (value == null || value.Length == 0) {
      return null;
    }

    try {
      return ProtectedData.Unprotect(value, Entropy, DataProtectionScope.CurrentUser);
    } catch {
      return null;
    }
  }
}

/// <summary>
///   Keeps the value, encrypted for the current user, under a registry key of the current user.
/// </summary>
internal sealed class RegistryStore : IByteStore {
  private readonly string subKeyPath;
  private readonly string valueName;

  /// <summary>
  ///   Initializes a new instance of the <see cref="RegistryStore" /> class.
  /// </summary>
  /// <param name="path">Registry key, without its root.</param>
  /// <param name="name">Value under which the serialized anchor is kept.</param>
  public RegistryStore(string path, string name) {
    subKeyPath = path;
    valueName = name;
  }

  public byte[]? GetData() {
    try {
      using RegistryKey? key = Registry.CurrentUser.OpenSubKey(subKeyPath);
      // A value of another registry type fails the byte[] cast and reads as null, the same as a
      // missing key or value.
      return DataProtector.Unprotect((key?.GetValue(valueName)) as byte[]);
    } catch {
      return null;
    }
  }

  public void SetData(byte[] value) {
    try {
      using RegistryKey key = Registry.CurrentUser.CreateSubKey(subKeyPath);
      // Failures are logged and swallowed, so a store that cannot be written leaves the other
      // copies to carry the anchor.
      key.SetValue(valueName, DataProtector.Protect(value), RegistryValueKind.Binary);
    } catch(Exception ex) {
      global::App.LogWriter.Write(Resources.Strings.UE() + ex.GetType().Name);
    }
  }

  /// <summary>
  ///   Removes the stored value.
  /// </summary>
  public void Delete() {
    try {
      using RegistryKey? key = Registry.CurrentUser.OpenSubKey(subKeyPath, true);
      // A missing key gives null and a missing value is ignored, so deleting twice is harmless.
      key?.DeleteValue(valueName, false);
    } catch {
    }
  }
}

/// <summary>
///   Keeps the value as an encrypted file.
/// </summary>
internal sealed class FileStore : IByteStore {
  private readonly string filePath;

  /// <summary>
  ///   Initializes a new instance of the <see cref="FileStore" /> class.
  /// </summary>
  /// <param name="path">Full path of the file that holds the encrypted anchor.</param>
  public FileStore(string path) => filePath = path;

  public byte[]? GetData() {
    try {
      return File.Exists(filePath)
        ? DataProtector.Unprotect(File.ReadAllBytes(filePath))
        : null;
    } catch {
      return null;
    }
  }

  public void SetData(byte[] value) {
    try {
      // This does nothing if the folder exists. A path with no directory part makes the
      // null-forgiving call throw, and that is caught below.
      Directory.CreateDirectory(Path.GetDirectoryName(filePath)!);
      string pending = filePath + Resources.Strings.ac();
      // The data goes to a side file first and then replaces the target in one move. A failed
      // write leaves the previous copy intact rather than a truncated one.
      File.WriteAllBytes(pending, DataProtector.Protect(value));
      File.Move(pending, filePath, true);
    } catch(Exception ex) {
      global::App.LogWriter.Write(Resources.Strings.UE() + ex.GetType().Name);
    }
  }

  public void Delete() {
    try {
      File.Delete(filePath);
    } catch {
    }
  }
}

/// <summary>
///   Derived locations for one distribution of the application.
/// </summary>
/// <param name="RegistrySubKey">Registry key under the current user's hive.</param>
/// <param name="Folder">Folder of the file copy of the anchor.</param>
/// <param name="RoamingFolder">Second folder holding a file copy of the anchor.</param>
/// <param name="ClassesSubKey">Second registry key holding a copy of the anchor.</param>
/// <param name="ReadMachineKey">Whether the machine-wide key is consulted at all.</param>
internal sealed record class StoreLocations(
  string RegistrySubKey,
  string Folder,
  string RoamingFolder,
  string ClassesSubKey,
  bool ReadMachineKey = false
) {
  /// <summary>
  ///   Registry key under the current user's hive.
  /// </summary>
  public string RegistrySubKey {
    get;
    init;
  } = RegistrySubKey;

  /// <summary>
  ///   Folder of the file copy of the anchor.
  /// </summary>
  public string Folder {
    get;
    init;
  } = Folder;

  /// <summary>
  ///   Second folder holding a file copy of the anchor.
  /// </summary>
  public string RoamingFolder {
    get;
    init;
  } = RoamingFolder;

  /// <summary>
  ///   Second registry key holding a copy of the anchor.
  /// </summary>
  public string ClassesSubKey {
    get;
    init;
  } = ClassesSubKey;

  /// <summary>
  ///   Whether the machine-wide key is consulted at all.
  /// </summary>
  public bool ReadMachineKey {
    get;
    init;
  } = ReadMachineKey;

  /// <summary>
  ///   Derived locations for the distribution named by <paramref name="relativePath" />.
  /// </summary>
  public static StoreLocations Create(string relativePath) => new(
    Resources.Strings.OO() + relativePath,
    global::Licensing.AppConfig.CombinePath([Resources.Strings.Oo() + relativePath]),
    StoreLocations.CombineLocal(Resources.Strings.Oo() + relativePath),
    Resources.Strings.OP() + relativePath,
    false
  );

  private static string CombineLocal(params string[] parts) {
    // Falls back to the temp folder when the variable is unset, so a path is always produced.
    string root = Environment.GetEnvironmentVariable(Resources.Strings.Om()) ?? Path.GetTempPath();
    string vendor = Resources.Strings.aW();

    return Path.Combine([root, vendor, .. parts]);
  }

  /// <summary>
  ///   The layout this build keeps its state in.
  /// </summary>
  public static StoreLocations Live => new(
    Resources.Strings.ON(),
    global::Licensing.AppConfig.CombinePath([]),
    StoreLocations.CombineLocal(),
    Resources.Strings.On(),
    true
  );

  /// <summary>
  ///   The registry copy and the file copy of the anchor.
  /// </summary>
  public (IByteStore Registry, IByteStore Machine) PrimaryStores() {
    return (
      new RegistryStore(RegistrySubKey, Resources.Strings.Op()),
      new FileStore(Path.Combine(Folder, Resources.Strings.OQ()))
    );
  }

  /// <summary>
  ///   Every location the anchor is stored in.
  /// </summary>
  public IByteStore[] AllStores() {
    (IByteStore registry, IByteStore machine) = this.PrimaryStores();
    // The order does not affect the result, because merging takes the earliest start and latest
    // moment whatever the order.
    return [registry, machine, new FileStore(Path.Combine(RoamingFolder, Resources.Strings.Oq())), new RegistryStore(ClassesSubKey, Resources.Strings.OR())];
  }

  public (IByteStore Registry, IByteStore Machine) BackupStores() {
    return (
      new RegistryStore(RegistrySubKey, Resources.Strings.Or()),
      new FileStore(Path.Combine(Folder, Resources.Strings.OS()))
    );
  }

  /// <summary>
  ///   The machine-wide store, or <c>null</c> when <see cref="ReadMachineKey" /> is off.
  /// </summary>
  public IByteStore? MachineKeyStore() => this.ReadMachineKey
    ? new LicenceKeyProvider(new RegistryValueReader())
    : null;

  public (IByteStore Registry, IByteStore Machine) LegacyStores() {
    return (
      new RegistryStore(RegistrySubKey, Resources.Strings.Os()),
      new FileStore(Path.Combine(Folder, Resources.Strings.OT()))
    );
  }

  public (IByteStore Registry, IByteStore Machine) FallbackStores() {
    return (
      new RegistryStore(RegistrySubKey, Resources.Strings.Gc()),
      new FileStore(Path.Combine(Folder, Resources.Strings.Ot()))
    );
  }

  public (IByteStore Registry, IByteStore Machine) RoamingStores() {
    return (
      new RegistryStore(RegistrySubKey, Resources.Strings.OU()),
      new FileStore(Path.Combine(Folder, Resources.Strings.Ou()))
    );
  }

  public (IByteStore Registry, IByteStore Machine) ArchiveStores() {
    return (
      new RegistryStore(RegistrySubKey, Resources.Strings.OV()),
      new FileStore(Path.Combine(Folder, Resources.Strings.Ov()))
    );
  }
}

/// <summary>
///   Persisted trial anchor. Records the trial start and the latest moment the computer is known to have reached.
/// </summary>
/// <param name="Start">When the trial began on this computer.</param>
/// <param name="Latest">The greatest time this computer has been known to reach.</param>
internal sealed record class TimeWindow(DateTime Start, DateTime Latest) {
  /// <summary>
  ///   When the trial began on this computer.
  /// </summary>
  public DateTime Start {
    get;
    init;
  } = Start;

  /// <summary>
  ///   The greatest time this computer has been known to reach. Kept so that
  ///   the anchor survives a move of the clock between runs.
  /// </summary>
  public DateTime Latest {
    get;
    init;
  } = Latest;
}

/// <summary>
///   Combines and advances trial anchors.
/// </summary>
internal static class TimeWindowMath {
  /// <summary>
  ///   The length of the trial.
  /// </summary>
  public const int Days = 15;

  public const int GraceDays = 5;

  /// <summary>
  ///   Combines two anchors: the earliest start and the latest moment win.
  /// </summary>
  public static TimeWindow? Union(TimeWindow? first, TimeWindow? second) {
    // With Start 3 and Latest 9 against Start 1 and Latest 7, the result is Start 1 and Latest 9.
    // A single null side returns the other copy unchanged.
    TimeWindow? result = (first, second) switch {
      (null, null) => null,
      (null, _) => second,
      (_, null) => first,
      var (a, b) => new TimeWindow(
        a.Start < b.Start
          ? a.Start
          : b.Start,
        a.Latest > b.Latest
          ? a.Latest
          : b.Latest
      )
    };
    return result;
  }

  /// <summary>
  ///   The current trial day, plus the anchor the computer should be recording from now on.
  /// </summary>
  public static (int Days, TimeWindow Record) ExtendWindow(TimeWindow window, DateTime now) => (window.Latest - now).TotalSeconds > 3600 // the clock has been moved back
    ? (
      (int) (Math.Max(0, (window.Latest - window.Start).TotalSeconds) / (60 * 60 * 24)) + 1,
      new TimeWindow(now.AddSeconds(-Math.Max(0, (window.Latest - window.Start).TotalSeconds)), now)
    )
    : (
      (int) (Math.Max(0, ((now > window.Latest ? now : window.Latest) - window.Start).TotalSeconds) / (60 * 60 * 24)) + 1,
      new TimeWindow(window.Start, now > window.Latest
        ? now
        : window.Latest)
    );
}

/// <summary>
///   Reads and writes the persisted anchor across several stores.
/// </summary>
internal sealed class TrustStateManager {
  private readonly IByteStore[] stores;

  /// <summary>
  ///   Initializes a new instance of the <see cref="TrustStateManager" /> class.
  /// </summary>
  /// <param name="stores">Every place the anchor is written.</param>
  public TrustStateManager(params IByteStore[] stores) => this.stores = stores;

  private static TimeWindow? Deserialize(byte[]? bytes) {
    if (bytes == null) {
      return null;
    }

    // A missing property, a non-integer value or seconds outside the DateTime range all throw here
    // and end up as null.
    try {
      using JsonDocument document = JsonDocument.Parse(bytes.AsMemory());
      JsonElement root = document.RootElement;
      return new TimeWindow(
        DateTime.UnixEpoch.AddSeconds(root.GetProperty(Resources.Strings.dy()).GetInt64()),
        DateTime.UnixEpoch.AddSeconds(root.GetProperty(Resources.Strings.Oy()).GetInt64())
      );
    } catch {
      return null;
    }
  }

  /// <summary>
  /// Times are stored as whole seconds since the Unix epoch, and the cast drops the fraction.
  /// RecordUse compares starts at that same precision.
  /// </summary>
  private static byte[] Serialize(TimeWindow window) => Encoding.UTF8.GetBytes(
    $"{Resources.Strings.OZ()}{(long) (window.Start - DateTime.UnixEpoch).TotalSeconds}{Resources.Strings.Oz()}{(long) (window.Latest - DateTime.UnixEpoch).TotalSeconds}{Resources.Strings.EP()}"
  );

  private TimeWindow?[] ReadAll() => [.. stores.Select(
    store => {
      try {
        // A store that throws counts as one without a copy, so one bad location cannot stop the
        // others from being read.
        return TrustStateManager.Deserialize(store.GetData());
      } catch {
        return null;
      }
    }
  )];

  private static TimeWindow? Merge(TimeWindow?[] copies, DateTime now) {
    TimeWindow[] known = [.. copies.OfType<TimeWindow>()];
    // Copies whose start lies more than a day after now are ignored, unless every copy does.
    TimeWindow[] recent = [.. known.Where(copy => copy.Start <= now.AddDays(1))];
    // The null seed makes an empty set give null rather than throw.
    TimeWindow? result = (recent.Length != 0 ? recent : known).Aggregate(
      (TimeWindow?) null,
      TimeWindowMath.Union
    );
    return result;
  }

  /// <summary>
  ///   The anchor merged from every store that holds one.
  /// </summary>
  public TimeWindow? GetMerged(DateTime? now = null) => TrustStateManager.Merge(this.ReadAll(), now ?? DateTime.UtcNow);

  /// <summary>
  ///   Writes the anchor to every store.
  /// </summary>
  public void Save(TimeWindow window) {
    byte[] bytes = TrustStateManager.Serialize(window);
    foreach (IByteStore store in this.stores) {
      store.SetData(bytes);
    }
  }

  /// <summary>
  ///   Loads every stored anchor, rewrites them when they differ or have advanced, and returns
  ///   the current trial day.
  /// </summary>
  public int RecordUse(DateTime now) {
    TimeWindow?[] copies = this.ReadAll();
    // With no readable copy, the anchor starts fresh at now.
    TimeWindow? merged = TrustStateManager.Merge(copies, now);
    (int Days, TimeWindow @record) = TimeWindowMath.ExtendWindow(merged ??
                                   new TimeWindow(now, now), now);
    // A null copy compares unequal, so any missing or unreadable location forces a rewrite that
    // restores it.
    bool extended = Array.TrueForAll(copies, copy
      => copy?.Start.Ticks / 10_000_000L == @record.Start.Ticks / 10_000_000L
    );
    // Latest is rewritten only after it has moved at least an hour, which limits writes to roughly
    // one per hour of use.
    bool rolled = merged == null ||
                  (@record.Latest - merged.Latest)
                  .TotalSeconds >= 3600;
    if ((merged == null || !extended) | rolled) {
      this.Save(@record);
    }

    // Counting starts at 1. With Start at day 0, Latest at day 4 and now at day 6, the result is 7
    // and Latest becomes day 6. If Latest is 10 days after Start but now is more than an hour
    // before Latest, the result is 11 and Start is moved back 10 days before now.
    return Days;
  }
}

/// <summary>
///   Reinterpreting casts over buffers.
/// </summary>
internal sealed class BufferCasts {
  /// <summary>
  /// Length is counted in TTo elements, and nothing checks that the buffer actually spans them.
  /// </summary>
  internal static ReadOnlySpan<TTo> AsReadOnlySpan<TFrom, TTo>(in TFrom buffer, int length) => MemoryMarshal.CreateReadOnlySpan(ref Unsafe.As<TFrom, TTo>(
    ref Unsafe.AsRef(in buffer)
  ), length);

  internal static ref TTo RefAt<TFrom, TTo>(ref TFrom source, int index) => ref Unsafe.Add(ref Unsafe.As<TFrom, TTo>(ref source), index);
}
