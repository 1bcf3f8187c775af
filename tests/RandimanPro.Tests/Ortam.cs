using CY.Veri;

namespace RandimanPro.Tests;

/// <summary>Her test için programın kendi sektörüyle açılmış geçici veritabanı.</summary>
public sealed class Ortam : IDisposable
{
    private readonly string dosya = Path.Combine(Path.GetTempPath(), "rp-test-" + Guid.NewGuid().ToString("N") + ".db");

    public Ortam(bool demo = false)
    {
        App = new Uygulama(new RandimanProSektoru(), dosya);
        if (demo) App.DemoYukle();
    }

    public Uygulama App { get; }

    public void Dispose()
    {
        App.Dispose();
        foreach (var f in new[] { dosya, dosya + "-wal", dosya + "-shm" }) File.Delete(f);
    }
}
