/*
 * Runs a fixed series of self-checks and reports each one by name and pass/fail flag through a
 * caller-supplied callback. The checks cover reflection over compiler-generated types, exact JSON
 * output from three System.Text.Json entry points, a settings save/load round trip, a ProgramCache
 * write and re-read, and a PackageWriter/PackReader round trip. The file-based checks share one
 * GUID-named temporary directory, which is removed afterwards. RunSafely wraps most checks so that
 * an exception becomes a failed result instead of stopping the run.
 */
namespace Licensing;

using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using App;
using App2;
using AppSettings = App2.AppSettings;

internal static class SelfTestRunner
{
    /// <summary>
    /// Checks run in a fixed order and each reports exactly once; the three file-based checks run
    /// only after the temporary directory exists.
    /// </summary>
    public static void RunAll(Action<string, bool> check)
    {
        // Every reported name is prefixed with the same resource string before it reaches the
        // callback.
        void Log(string name, bool ok) => check(Resources.Messages.tN() + name, ok);

        List<Type> generated = typeof(SelfTestRunner).Assembly.GetTypes().Where(IsCompilerGeneratedType).ToList();
        // The check passes only if at least one matching type exists, so an empty list fails even
        // though All on it would be true.
        Log($"{Resources.Messages.Mt()}{generated.Count}{Resources.Messages.MU()}", generated.Count > 0 && generated.All(HasValidConstructors));
        Log(Resources.Messages.Mu(), RunSafely(CheckDictionaryJsonRoundTrip));
        Log(Resources.Messages.MV(), RunSafely(CheckNodeJsonRoundTrip));
        Log(Resources.Messages.Mv(), RunSafely(CheckUtf8JsonRoundTrip));

        // The "N" GUID format gives 32 hex digits with no hyphens, so concurrent runs get distinct
        // directories.
        string dir = Path.Combine(Path.GetTempPath(), string.Concat("vibebg-update-", Guid.NewGuid().ToString("N")));
        Directory.CreateDirectory(dir);
        try
        {
            string settingsPath = Path.Combine(dir, Resources.Messages.Bb());
            Log(Resources.Messages.Mw(), RunSafely(() => VerifySettingsRoundTrip(settingsPath)));
            string archivePath = Path.Combine(dir, Resources.Messages.Ba());
            Log(Resources.Messages.MX(), RunSafely(() => VerifyArchiveRead(archivePath)));
            Log(Resources.Messages.Mx(), RunSafely(() => VerifyArchive(dir)));
        }
        finally
        {
            // Only IOException is swallowed, so a leftover directory does not hide the results;
            // any other exception from Delete propagates.
            try
            {
                Directory.Delete(dir, true);
            }
            catch (IOException)
            {
            }
        }
    }

    /// <summary>
    /// Any exception is written to the console as its type name and message and turned into false.
    /// </summary>
    internal static bool RunSafely(Func<bool> test)
    {
        try
        {
            return test();
        }
        catch (Exception ex)
        {
            Console.WriteLine(Resources.Messages.MY() + ex.GetType().Name + Resources.Messages.au() + ex.Message);
            return false;
        }
    }

    private static bool IsCompilerGeneratedType(Type type)
    {
        // A type must have the attribute and also contain the resource substring in its name;
        // either alone is not enough.
        return type.GetCustomAttribute<CompilerGeneratedAttribute>() != null && type.Name.Contains(Resources.Messages.tK());
    }

    private static bool HasValidConstructors(Type type)
    {
        // Non-public instance constructors are included. A type with no constructors passes
        // because All over an empty sequence is true.
        return type.GetConstructors(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).All(HasNamedParameters);
    }

    private static bool HasNamedParameters(ConstructorInfo constructor)
    {
        return constructor.GetParameters().All(IsNamedParameter);
    }

    private static bool IsNamedParameter(ParameterInfo parameter)
    {
        return !string.IsNullOrEmpty(parameter.Name);
    }

    private static bool CheckDictionaryJsonRoundTrip()
    {
        // The comparison is an exact string match, so property order, casing and whitespace of the
        // serializer output all matter.
        return JsonSerializer.Serialize(new { origin = Resources.Messages.tk(), permission = Resources.Messages.Eb() }) == Resources.Messages.tL();
    }

    private static bool CheckNodeJsonRoundTrip()
    {
        var group = new { name = Resources.Messages.MM(), kind = Resources.Messages.kO(), items = new[] { new { id = Resources.Messages.tl(), count = 1 } } };
        return JsonSerializer.SerializeToNode(group)!.ToJsonString() == Resources.Messages.tM();
    }

    private static bool CheckUtf8JsonRoundTrip()
    {
        var bundle = new { name = Resources.Messages.GG(), nodes = new[] { new { id = Resources.Messages.tl(), from = 1L, to = 2L, text = Resources.Messages.Kw() } } };
        return Encoding.UTF8.GetString(JsonSerializer.SerializeToUtf8Bytes(bundle)) == Resources.Messages.tm();
    }

    private static bool VerifySettingsRoundTrip(string settingsPath)
    {
        var settings = new AppSettings
        {
            SizeName = Resources.Messages.to(),
            PanelX = 12,
            PanelY = 34,
            PinDone = 3,
            GhostOut = true,
            SetupDone = true,
            SlowNoted = true,
            Webcam = Resources.Messages.tP(),
            RestSeconds = 15,
            KeepOnTop = true,
        };
        settings.Options = new Dictionary<string, Dictionary<string, string>>
        {
            [Resources.Messages.kS()] = new Dictionary<string, string> { [Resources.Messages.tp()] = Resources.Messages.NH() },
        };
        // The expected JSON is taken before Save, so the loaded object must re-serialize
        // identically to the in-memory original.
        string expected = JsonSerializer.Serialize(settings);
        settings.Save(settingsPath);
        AppSettings loaded = AppSettings.Load(settingsPath);
        return File.Exists(settingsPath) && JsonSerializer.Serialize(loaded) == expected;
    }

    private static bool VerifyArchiveRead(string archivePath)
    {
        var attributes = new ContextAttributes { Alpha = true, PowerPreference = Resources.Messages.fi() };
        var spec = new ProgramSpec(true, attributes, new[] { Resources.Messages.tQ() }, Resources.Messages.tq(), Resources.Messages.tq());
        var cache = new ProgramCache(archivePath);
        // Exactly one entry must be reported as added for the single spec.
        if (cache.AddEntries(Resources.Messages.kS(), 3L, [spec], 1000L, null) != 1)
        {
            return false;
        }

        // A fresh ProgramCache on the same path is used, so the check goes through what that path
        // yields rather than the instance that added the entry.
        IReadOnlyList<CacheEntry> entries = new ProgramCache(archivePath).Entries;
        if (entries.Count == 1 && entries[0].Scene == Resources.Messages.kS() && entries[0].Version == 3L && entries[0].VertexSource == Resources.Messages.tq())
        {
            // A null Attrs fails this test through the null-conditional access.
            if (entries[0].Attrs?.PowerPreference == Resources.Messages.fi() && entries[0].ToJson().Contains(Resources.Messages.tR()))
            {
                return entries[0].ToJson().Contains(Resources.Messages.tr());
            }
        }

        return false;
    }

    private static bool VerifyArchive(string dir)
    {
        string source = Path.Combine(dir, Resources.Messages.Dv());
        Directory.CreateDirectory(source);
        File.WriteAllText(Path.Combine(source, Resources.Messages.GD()), Resources.Messages.tn());
        File.WriteAllText(Path.Combine(source, Resources.Messages.hy()), Resources.Messages.GT());
        string packPath = Path.Combine(dir, Resources.Messages.tO());
        // Write must report 2, matching the two files just created in the source directory.
        if (PackageWriter.Write(source, packPath, null) != 2)
        {
            return false;
        }

        var reader = new PackReader(packPath);
        PackEntry? entry = reader.Find(Resources.Messages.GD());
        // The found entry must have Length 15 and the pack must list exactly two entries.
        if (entry == null || entry.Length != 15L || reader.Entries.Count() != 2)
        {
            return false;
        }

        using Stream stream = reader.Open(entry);
        using var streamReader = new StreamReader(stream);
        return streamReader.ReadToEnd() == Resources.Messages.tn();
    }
}

