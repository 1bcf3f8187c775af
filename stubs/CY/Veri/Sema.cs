// Stand-in for the missing CY platform (CY.Veri): only the members RandimanPro calls.
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace CY.Veri;

/// <summary>Bir seçim alanının kodu, etiketi ve rozet rengi.</summary>
public sealed record Secenek(string Kod, string Etiket, string? Renk);

/// <summary>Bir alanın tanımı: tür (metin, uzun_metin, ondalik, tam, bayrak, tarih, tarih_saat, ref, secim).</summary>
public class Alan
{
    public string Ad { get; init; } = "";
    public string Varlik { get; init; } = "";
    public string Tur { get; init; } = "metin";
    public string Etiket { get; init; } = "";
    /// <summary>ref alanının gösterdiği tablo.</summary>
    public string? Tablo { get; init; }
    public IReadOnlyList<Secenek> Secenekler { get; init; } = Array.Empty<Secenek>();
    public object? Varsayilan { get; init; }
    /// <summary>Kancanın ya da platformun yazdığı alan; formda salt okunur.</summary>
    public bool Hesap { get; init; }

    public bool Sayisal => Tur is "ondalik" or "tam" or "bayrak" or "ref";
    internal string SqlTuru => Tur == "ondalik" ? "REAL" : Sayisal ? "INTEGER" : "TEXT";

    /// <summary>Kullanıcının yazdığı tarihi (gg.aa.yyyy ya da yyyy-aa-gg) yyyy-MM-dd yapar; çözülemezse null.</summary>
    public static string? TarihCoz(string? metin)
    {
        if (string.IsNullOrWhiteSpace(metin)) return null;
        var bicimler = new[] { "dd.MM.yyyy", "d.M.yyyy", "yyyy-MM-dd", "yyyy-MM-dd HH:mm:ss", "dd.MM.yyyy HH:mm" };
        return DateTime.TryParseExact(metin.Trim(), bicimler, CultureInfo.InvariantCulture, DateTimeStyles.None, out var t)
            ? t.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : null;
    }
}

/// <summary>Bir tablonun tanımı.</summary>
public class Varlik
{
    public string Ad { get; init; } = "";
    public string Etiket { get; init; } = "";
    public IReadOnlyDictionary<string, Alan> Alanlar { get; init; } = new Dictionary<string, Alan>();
    /// <summary>Alanların şemadaki sırası.</summary>
    public IReadOnlyList<Alan> Sirali { get; init; } = Array.Empty<Alan>();
    public IReadOnlyList<string> Gorunum { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> YazmaRolleri { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> Belgeler { get; init; } = Array.Empty<string>();
    public string? KalemTablosu { get; init; }
    /// <summary>Kalem tablosunun başlığı; bağ alanı UstTablo + "_id".</summary>
    public string? UstTablo { get; internal set; }
    public string? NumaraAlani { get; init; }
    public string? NumaraOneki { get; init; }
}

public sealed record AyarTanimi(string Anahtar, string Etiket, string Varsayilan);

/// <summary>Sektör derlemesine gömülü sema.json: tablolar, alanlar, kodlar, ayarlar, roller.</summary>
public sealed class Sema
{
    public IReadOnlyDictionary<string, Varlik> Varliklar { get; private init; } = new Dictionary<string, Varlik>();
    public IReadOnlyList<AyarTanimi> Ayarlar { get; private init; } = Array.Empty<AyarTanimi>();
    public IReadOnlyDictionary<string, string> Roller { get; private init; } = new Dictionary<string, string>();

    private static readonly Regex Ad = new("^[a-z_][a-z0-9_]*$");
    internal static bool AdGecerli(string ad) => Ad.IsMatch(ad);

    public static Sema Yukle(Assembly derleme)
    {
        using var akis = derleme.GetManifestResourceStream("sema.json")
            ?? throw new InvalidOperationException(derleme.GetName().Name + " içinde sema.json yok.");
        using var belge = JsonDocument.Parse(akis);
        var kok = belge.RootElement;
        var varliklar = new Dictionary<string, Varlik>();
        foreach (var t in kok.GetProperty("tablolar").EnumerateObject())
        {
            var sirali = new List<Alan>();
            foreach (var a in t.Value.GetProperty("alanlar").EnumerateObject())
            {
                var v = a.Value;
                sirali.Add(new Alan
                {
                    Ad = a.Name,
                    Varlik = t.Name,
                    Tur = Metin(v, "tur") ?? "metin",
                    Etiket = Metin(v, "etiket") ?? a.Name,
                    Tablo = Metin(v, "tablo"),
                    Varsayilan = v.TryGetProperty("varsayilan", out var vs) ? Deger(vs) : null,
                    Hesap = v.TryGetProperty("hesap", out var h) && h.GetBoolean(),
                    Secenekler = v.TryGetProperty("secenekler", out var s)
                        ? s.EnumerateArray().Select(x => new Secenek(x[0].GetString()!, x[1].GetString()!,
                            x.GetArrayLength() > 2 ? x[2].GetString() : null)).ToList()
                        : Array.Empty<Secenek>(),
                });
            }
            var numara = t.Value.TryGetProperty("numara", out var n) ? n : (JsonElement?)null;
            varliklar[t.Name] = new Varlik
            {
                Ad = t.Name,
                Etiket = Metin(t.Value, "etiket") ?? t.Name,
                Sirali = sirali,
                Alanlar = sirali.ToDictionary(a => a.Ad),
                Gorunum = Liste(t.Value, "gorunum"),
                YazmaRolleri = Liste(t.Value, "yazma"),
                Belgeler = Liste(t.Value, "belgeler"),
                KalemTablosu = Metin(t.Value, "kalem"),
                NumaraAlani = numara is { } na ? Metin(na, "alan") : null,
                NumaraOneki = numara is { } no ? Metin(no, "onek") : null,
            };
        }
        foreach (var v in varliklar.Values)
            if (v.KalemTablosu is { } kt) varliklar[kt].UstTablo = v.Ad;
        if (varliklar.Keys.Concat(varliklar.Values.SelectMany(v => v.Alanlar.Keys)).FirstOrDefault(a => !AdGecerli(a)) is { } kotu)
            throw new InvalidOperationException("Şemada geçersiz ad: " + kotu);
        return new Sema
        {
            Varliklar = varliklar,
            Ayarlar = kok.TryGetProperty("ayarlar", out var ay)
                ? ay.EnumerateObject().Select(a => new AyarTanimi(a.Name, Metin(a.Value, "etiket") ?? a.Name,
                    Cevir.Metin(a.Value.TryGetProperty("varsayilan", out var d) ? Deger(d) : null))).ToList()
                : Array.Empty<AyarTanimi>(),
            Roller = kok.TryGetProperty("roller", out var r)
                ? r.EnumerateObject().ToDictionary(x => x.Name, x => x.Value.GetString() ?? x.Name)
                : new Dictionary<string, string>(),
        };
    }

    private static string? Metin(JsonElement e, string ad) => e.TryGetProperty(ad, out var v) ? v.GetString() : null;
    private static IReadOnlyList<string> Liste(JsonElement e, string ad)
        => e.TryGetProperty(ad, out var v) ? v.EnumerateArray().Select(x => x.GetString()!).ToList() : Array.Empty<string>();
    private static object? Deger(JsonElement e) => e.ValueKind switch
    {
        JsonValueKind.String => e.GetString(),
        JsonValueKind.Number => e.TryGetInt64(out var l) ? l : e.GetDecimal(),
        JsonValueKind.True => 1L,
        JsonValueKind.False => 0L,
        _ => null,
    };
}
