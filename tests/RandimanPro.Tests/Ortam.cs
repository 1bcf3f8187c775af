/*
 * Gives each test its own database file in the temp folder, opened through the program's sector
 * and optionally seeded with demo data, which Dispose removes. TemelKur builds the base records a
 * receiving test needs and returns their ids in a Temel. KabulEt then records a completed
 * acceptance against those ids, so TemelKur must run first on the same Uygulama.
 */
using System.Globalization;
using CY.Veri;

namespace RandimanPro.Tests;

/// <summary>Her test için programın kendi sektörüyle açılmış geçici veritabanı.</summary>
public sealed class Ortam : IDisposable
{
    /// <summary>
    /// A GUID in the name keeps tests that run in parallel from sharing a database file.
    /// </summary>
    private readonly string dosya = Path.Combine(Path.GetTempPath(), "rp-test-" + Guid.NewGuid().ToString("N") + ".db");

    public Ortam(bool demo = false)
    {
        App = new Uygulama(new RandimanProSektoru(), dosya);
        if (demo) App.DemoYukle();
    }

    public Uygulama App { get; }

    public sealed record Temel(string E, long Urun, long Cari, long Silo);

    /// <summary>
    /// Five uppercase hex characters, used as a suffix so that codes and names from repeated calls
    /// in one database differ.
    /// </summary>
    public static string Ek() => Guid.NewGuid().ToString("N")[..5].ToUpperInvariant();

    /// <summary>RpTestler.TemelKur'un özü: süne ret bantlı skala, ürün, (isteğe bağlı) 15.000 TL/t fiyat, çiftçi, 500 t silo.</summary>
    public static Temel TemelKur(Uygulama app, Kayit? cariEk = null, bool fiyat = true)
    {
        var e = Ek();
        var skala = app.Kaydet("kalite_skala", new Kayit { ["ad"] = "Skala " + e, ["hububat_cinsi"] = "diger", ["aktif"] = 1 }, kalemler: new[]
        {
            new Kayit { ["sira"] = 1, ["parametre"] = "sune", ["alt_sinir"] = 3.5m, ["etki"] = "ret", ["deger"] = 0 },
        });
        var urun = app.Kaydet("urun", new Kayit { ["kod"] = "TST-" + e, ["ad"] = "Test buğdayı " + e, ["grup"] = "hububat", ["hububat_cinsi"] = "diger", ["aktif"] = 1 });
        // Validity starts three days back so the price is already in force when an acceptance is
        // stamped with the current time, and the invariant culture keeps the timestamp text the
        // same whatever the machine's culture.
        if (fiyat) app.Kaydet("alim_fiyati", new Kayit
        {
            ["urun_id"] = urun, ["kaynak_tur"] = "tumu", ["gecerlilik_bas"] = Saat.Simdi.AddDays(-3).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
            ["baz_fiyat_ton"] = 15000, ["kalite_skala_id"] = skala, ["nakliye_tl_ton"] = 0, ["durum"] = "yururlukte",
        });
        var cari = new Kayit { ["unvan"] = "Çiftçi " + e, ["tur"] = "ciftci", ["stopaj_tabi"] = 1, ["bagkur_tabi"] = 1, ["borsa_tabi"] = 0, ["aktif"] = 1 };
        if (cariEk != null) cari.Birlestir(cariEk);
        var silo = app.Kaydet("silo", new Kayit { ["kod"] = "T1-" + e, ["ad"] = "Test silosu", ["tip"] = "hububat_silosu", ["kapasite_ton"] = 500, ["kalite_grubu"] = "karisik", ["durum"] = "aktif" });
        return new(e, urun, app.Kaydet("cari", cari), silo);
    }

    /// <summary>Tamamlanmış kabul. Nem 12 / hl 78 / protein 12 kesinti ve prim doğurmaz: 20.000 kg net → 300.000 TL.</summary>
    public static long KabulEt(Uygulama app, Temel t, Kayit? ek = null, long dolu = 35000, long bos = 15000)
    {
        var k = new Kayit
        {
            ["tarih_saat"] = Tr.Simdi(), ["cari_id"] = t.Cari, ["kaynak_tur"] = "ciftci", ["urun_id"] = t.Urun, ["plaka"] = "70 TS 032",
            ["dolu_tarti_kg"] = dolu, ["bos_tarti_kg"] = bos, ["cuval_adedi"] = 0, ["silo_id"] = t.Silo, ["durum"] = "tamamlandi",
            ["nem"] = 12, ["hektolitre"] = 78, ["protein"] = 12,
        };
        if (ek != null) k.Birlestir(ek);
        return app.Kaydet("kabul", k);
    }

    public void Dispose()
    {
        App.Dispose();
        // The app is disposed first so the files are released before deletion, then the main file
        // and its -wal and -shm companions are removed.
        foreach (var f in new[] { dosya, dosya + "-wal", dosya + "-shm" }) File.Delete(f);
    }
}
