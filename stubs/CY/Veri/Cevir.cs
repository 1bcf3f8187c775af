// Stand-in for the missing CY platform (CY.Veri): only the members RandimanPro calls.
using System.Globalization;
using System.Text;

namespace CY.Veri;

/// <summary>Veritabanından ve ekrandan gelen değerlerin dönüşümleri.</summary>
public static class Cevir
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private static readonly string[] TarihBicimleri = { "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm", "yyyy-MM-dd", "yyyy-MM-ddTHH:mm:ss" };

    /// <summary>null, DBNull, boş metin, sayısal 0 ve false boştur.</summary>
    public static bool Bos(object? x) => NullVeyaBos(x) || x is false
        || (x is not string && x is not bool && SayisalMi(x) && Ondalik(x) == 0m);

    /// <summary>Yalnızca null, DBNull ve boş metin; 0 boş sayılmaz.</summary>
    public static bool NullVeyaBos(object? x) => x is null or DBNull || (x is string s && string.IsNullOrWhiteSpace(s));

    public static bool SayisalMi(object? x) => x switch
    {
        null or DBNull => false,
        bool => true,
        sbyte or byte or short or ushort or int or uint or long or ulong or decimal => true,
        float f => float.IsFinite(f),
        double d => double.IsFinite(d),
        string s => decimal.TryParse(s.Trim(), NumberStyles.Float, Inv, out _),
        _ => false,
    };

    public static long Tam(object? x) => x switch
    {
        long l => l,
        int i => i,
        bool b => b ? 1 : 0,
        _ => SayisalMi(x) ? (long)decimal.Truncate(Ondalik(x)) : 0,
    };

    public static decimal Ondalik(object? x)
    {
        switch (x)
        {
            case decimal m: return m;
            case double d: return DoubleOndalik(d) ?? 0m;
            case float f: return DoubleOndalik(f) ?? 0m;
            case bool b: return b ? 1m : 0m;
            case string s:
                if (decimal.TryParse(s.Trim(), NumberStyles.Float, Inv, out var v)) return v;
                return double.TryParse(s.Trim(), NumberStyles.Float, Inv, out var dd) ? DoubleOndalik(dd) ?? 0m : 0m;
            case IConvertible c when SayisalMi(x): return c.ToDecimal(Inv);
            default: return 0m;
        }
    }

    /// <summary>Değeri değişmez kültürle metne çevirir; null boş metin verir.</summary>
    public static string Metin(object? x) => x switch
    {
        null or DBNull => "",
        string s => s,
        bool b => b ? "1" : "0",
        decimal m => m.ToString(Inv),
        double d => d.ToString("R", Inv),
        DateTime t => t.ToString(t.TimeOfDay == TimeSpan.Zero ? "yyyy-MM-dd" : "yyyy-MM-dd HH:mm:ss", Inv),
        IFormattable f => f.ToString(null, Inv),
        _ => x.ToString() ?? "",
    };

    public static DateTime? Tarih(object? x)
    {
        if (x is DateTime t) return t;
        var s = Metin(x).Trim();
        if (s.Length == 0) return null;
        if (DateTime.TryParseExact(s, TarihBicimleri, Inv, DateTimeStyles.None, out var d)) return d;
        return DateTime.TryParseExact(s, new[] { "dd.MM.yyyy", "dd.MM.yyyy HH:mm", "d.M.yyyy" }, Inv, DateTimeStyles.None, out d) ? d : null;
    }

    /// <summary>double değeri ondalığa çevirir; NaN, sonsuz ve aralık dışı için null.</summary>
    public static decimal? DoubleOndalik(double x)
    {
        if (!double.IsFinite(x) || Math.Abs(x) >= 7.9e28) return null;
        return (decimal)x;
    }
}

/// <summary>Tek saat: Saat.Simdi ve Tr.Simdi aynı saati okur.</summary>
public static class Saat
{
    public static DateTime Simdi => DateTime.Now;
    public static DateTime Bugun => DateTime.Today;
}

public static class Bicim
{
    public static CultureInfo Kultur { get; } = CultureInfo.GetCultureInfo("tr-TR");
}

/// <summary>Türkçe sayı, para, tarih ve telefon biçimleri.</summary>
public static class Tr
{
    private static CultureInfo K => Bicim.Kultur;

    public static string Simdi() => Saat.Simdi.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
    public static string Bugun() => Saat.Bugun.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    public static string ParaBicim(object? deger, string? sembol = null)
        => Cevir.Ondalik(deger).ToString("N2", K) + (string.IsNullOrEmpty(sembol) ? "" : " " + sembol);

    public static string SayiBicim(decimal deger, int basamak = 0) => deger.ToString("N" + basamak, K);

    /// <summary>En çok basamak kadar ondalıkla, sondaki sıfırlar atılmış sayı; boş değer "—".</summary>
    public static string SayiKisa(object? deger, int basamak = 2)
        => Cevir.SayisalMi(deger) ? Math.Round(Cevir.Ondalik(deger), basamak).ToString("#,0." + new string('#', basamak), K) : "—";

    public static string TarihBicim(object? deger) => Cevir.Tarih(deger)?.ToString("dd.MM.yyyy", K) ?? "";
    public static string TarihSaatBicim(object? deger) => Cevir.Tarih(deger)?.ToString("dd.MM.yyyy HH:mm", K) ?? "";

    public static string TarihEkle(string tarih, int miktar, string birim)
    {
        var t = Cevir.Tarih(tarih) ?? Saat.Bugun;
        if (birim != "day") throw new ArgumentException("Bilinmeyen birim: " + birim);
        return t.AddDays(miktar).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    }

    public static string Kisalt(string metin, int uzunluk)
        => metin.Length <= uzunluk ? metin : metin[..Math.Max(0, uzunluk - 1)] + "…";

    private static string Rakamlar(string? tel) => new((tel ?? "").Where(char.IsDigit).ToArray());

    /// <summary>Ülke koduyla yalnızca rakamlar: 0532… → 90532….</summary>
    public static string TelefonUluslararasi(string tel)
    {
        var r = Rakamlar(tel);
        if (r.StartsWith("00")) return r[2..];
        if (r.StartsWith("0")) return "90" + r[1..];
        return r.Length == 10 ? "90" + r : r;
    }

    /// <summary>0 (532) 123 45 67 biçimi; tanınmayan numara olduğu gibi döner.</summary>
    public static string TelefonBicim(string? tel)
    {
        var r = TelefonUluslararasi(tel ?? "");
        if (r.Length != 12 || !r.StartsWith("90")) return tel ?? "";
        return $"0 ({r[2..5]}) {r[5..8]} {r[8..10]} {r[10..12]}";
    }

    private static readonly string[] Birler = { "", "bir", "iki", "üç", "dört", "beş", "altı", "yedi", "sekiz", "dokuz" };
    private static readonly string[] Onlar = { "", "on", "yirmi", "otuz", "kırk", "elli", "altmış", "yetmiş", "seksen", "doksan" };
    private static readonly string[] Binler = { "", "bin", "milyon", "milyar", "trilyon" };

    /// <summary>Tutarın yazıyla okunuşu: "bin iki yüz elli Türk lirası kırk kuruş".</summary>
    public static string Yaziyla(object? tutar)
    {
        var t = Math.Round(Math.Abs(Cevir.Ondalik(tutar)), 2);
        var lira = (long)decimal.Truncate(t);
        var kurus = (int)((t - lira) * 100);
        var metin = (lira == 0 ? "sıfır" : SayiYaziyla(lira)) + " Türk lirası";
        return kurus > 0 ? metin + " " + SayiYaziyla(kurus) + " kuruş" : metin;
    }

    private static string SayiYaziyla(long sayi)
    {
        var parcalar = new List<string>();
        for (int i = 0; sayi > 0; i++, sayi /= 1000)
        {
            var uc = (int)(sayi % 1000);
            if (uc == 0) continue;
            var sb = new StringBuilder();
            if (uc / 100 > 0) sb.Append(uc / 100 == 1 ? "yüz " : Birler[uc / 100] + " yüz ");
            sb.Append(Onlar[uc / 10 % 10]).Append(' ').Append(i == 1 && uc == 1 ? "" : Birler[uc % 10]);
            parcalar.Insert(0, (sb.ToString().Trim() + " " + Binler[i]).Trim());
        }
        return string.Join(" ", parcalar).Replace("  ", " ");
    }
}
