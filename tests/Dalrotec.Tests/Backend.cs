using Dalrotec.Core;
using Dalrotec.Stubs;

// The stores are static, as in the program: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Dalrotec.Tests;

/// <summary>
/// The stand-in backend of stubs/, started once on 127.0.0.1 for all the tests, and the program's
/// setting pointed at it.
/// </summary>
internal static class Backend
{
    public const string Password = "secret-1";

    public static readonly string Releases = Directory.CreateTempSubdirectory("dalrotec-releases").FullName;

    public static readonly SupabaseStub Stub = new(0, Releases);

    static Backend() => Environment.SetEnvironmentVariable("DALROTEC_SUPABASE_URL", Stub.Url);

    public static string NewEmail() => $"{Guid.NewGuid():N}@example.test";

    /// <summary>A new account, signed up and signed in, its session kept in the given store.</summary>
    public static async Task<string> SignedInAsync(MemoryStore? store = null)
    {
        AuthStore.Init(store ?? new MemoryStore());
        var email = NewEmail();
        await AuthStore.SignUpAsync(email, Password);
        await AuthStore.SignInAsync(email, Password);
        return email;
    }

    /// <summary>Runs the action with the setting pointed at a port nothing listens on.</summary>
    public static async Task UnreachableAsync(Func<Task> action)
    {
        Environment.SetEnvironmentVariable("DALROTEC_SUPABASE_URL", "http://127.0.0.1:1");
        try
        {
            await action();
        }
        finally
        {
            Environment.SetEnvironmentVariable("DALROTEC_SUPABASE_URL", Stub.Url);
        }
    }

    /// <summary>A clip as Recorder writes it: 16 kHz mono 16-bit WAV, here a 440 Hz tone.</summary>
    public static string Wav(double seconds)
    {
        var samples = (int)(16_000 * seconds);
        var path = Path.Combine(Directory.CreateTempSubdirectory("dalrotec-wav").FullName, "clip.wav");
        using var writer = new BinaryWriter(File.Create(path));
        writer.Write("RIFF"u8);
        writer.Write(36 + samples * 2);
        writer.Write("WAVEfmt "u8);
        writer.Write(16);
        writer.Write((short)1);
        writer.Write((short)1);
        writer.Write(16_000);
        writer.Write(32_000);
        writer.Write((short)2);
        writer.Write((short)16);
        writer.Write("data"u8);
        writer.Write(samples * 2);
        for (var i = 0; i < samples; i++)
        {
            writer.Write((short)(Math.Sin(2 * Math.PI * 440 * i / 16_000.0) * 8000));
        }

        return path;
    }
}

/// <summary>Keeps the session in memory; DPAPI is Windows-only.</summary>
internal sealed class MemoryStore : ISecretStore
{
    public string? Value { get; set; }

    public string? Load() => Value;

    public void Save(string value) => Value = value;

    public void Clear() => Value = null;
}
