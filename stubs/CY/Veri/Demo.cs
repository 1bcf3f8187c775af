// Stand-in for the missing CY platform (CY.Veri): only the members RandimanPro calls.
using System.Globalization;

namespace CY.Veri;

/// <summary>Tohumlanmış rastgele demo verisi: aynı tohum aynı veriyi üretir.</summary>
public static class Demo
{
    // Her iş parçacığının kendi dizisi: aynı anda yüklenen iki demo birbirinin sayılarını çekmez.
    [ThreadStatic] private static Uretec? uretec;
    private static Uretec rnd => uretec ??= new Uretec(1);

    /// <summary>SplitMix64 üreteci: tohumdan belirlenen, platformdan bağımsız dizi.</summary>
    private sealed class Uretec
    {
        private ulong durum;
        public Uretec(int tohum) { durum = (ulong)tohum; }

        private ulong Sonraki()
        {
            var z = durum += 0x9E3779B97F4A7C15UL;
            z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
            z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
            return z ^ (z >> 31);
        }

        public double NextDouble() => (Sonraki() >> 11) * (1.0 / (1UL << 53));
        public int Next(int ust) => (int)(NextDouble() * ust);
        public int Next(int alt, int ust) => alt + Next(ust - alt);
        public long NextInt64(long alt, long ust) => alt + (long)(NextDouble() * (ust - alt));
    }
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private static readonly string[] Adlar = { "Ahmet", "Mehmet", "Mustafa", "Ali", "Hüseyin", "Hasan", "İbrahim", "Osman", "Yusuf", "Ayşe", "Fatma", "Emine", "Hatice", "Zeynep" };
    private static readonly string[] Soyadlar = { "Yılmaz", "Kaya", "Demir", "Şahin", "Çelik", "Yıldız", "Öztürk", "Aydın", "Arslan", "Doğan", "Kılıç", "Aslan", "Koç", "Kurt" };

    public static void Tohum(int tohum) => uretec = new Uretec(tohum);

    /// <summary>min ile max arasında (ikisi dahil) tam sayı.</summary>
    public static long Sayi(long min, long max) => rnd.NextInt64(min, max + 1);

    public static decimal Ondalik(decimal min, decimal max, int basamak)
        => Math.Round(min + (max - min) * (decimal)rnd.NextDouble(), basamak);

    public static bool Olasilik(int yuzde) => rnd.Next(100) < yuzde;

    public static T Sec<T>(IReadOnlyList<T> secenekler) => secenekler[rnd.Next(secenekler.Count)];

    private static string Rakamlar(int adet) => string.Concat(Enumerable.Range(0, adet).Select(_ => rnd.Next(10)));

    /// <summary>Denetim basamakları doğru 11 haneli T.C. kimlik numarası.</summary>
    public static string Tckn()
    {
        var d = (rnd.Next(1, 10) + Rakamlar(8)).Select(c => c - '0').ToList();
        d.Add(((d[0] + d[2] + d[4] + d[6] + d[8]) * 7 - (d[1] + d[3] + d[5] + d[7])) % 10 is var x && x < 0 ? x + 10 : x);
        d.Add(d.Sum() % 10);
        return string.Concat(d);
    }

    public static string Vkn() => rnd.Next(1, 10) + Rakamlar(9);

    public static string Telefon() => "05" + rnd.Next(30, 56).ToString(Inv) + Rakamlar(7);

    /// <summary>Denetim basamakları mod 97 ile hesaplanmış TR IBAN.</summary>
    public static string Iban()
    {
        var bban = "000" + rnd.Next(10, 99).ToString(Inv) + "0" + Rakamlar(16);
        var kalan = System.Numerics.BigInteger.Parse(bban + "2927" + "00", Inv) % 97;
        return "TR" + (98 - (int)kalan).ToString("00", Inv) + bban;
    }

    public static string AdSoyad() => Sec(Adlar) + " " + Sec(Soyadlar);

    /// <summary>Unvandan ASCII e-posta adresi.</summary>
    public static string Eposta(string unvan)
    {
        var ascii = unvan.ToLower(Bicim.Kultur).Replace('ı', 'i').Replace('ğ', 'g').Replace('ü', 'u')
            .Replace('ş', 's').Replace('ö', 'o').Replace('ç', 'c');
        var ad = string.Concat(ascii.Where(char.IsAsciiLetterOrDigit).Take(16));
        return (ad.Length > 0 ? ad : "iletisim") + "@example.com";
    }

    public static string Adres(string il)
        => Sec(new[] { "Cumhuriyet", "Atatürk", "Yeni", "Fatih", "Karşıyaka" }) + " Mah. " + Sec(new[] { "Değirmen", "Harman", "Çarşı", "Okul" })
           + " Sok. No:" + Sayi(1, 120).ToString(Inv) + " " + il;

    /// <summary>İl kodlu plaka: "70 ABC 123".</summary>
    public static string Plaka(string ilKodu)
    {
        const string harfler = "ABCDEFGHJKLMNPRSTUVYZ";
        var h = string.Concat(Enumerable.Range(0, rnd.Next(1, 4)).Select(_ => harfler[rnd.Next(harfler.Length)]));
        return ilKodu + " " + h + " " + Sayi(h.Length == 3 ? 10 : 100, h.Length == 1 ? 9999 : 999).ToString(Inv);
    }
}
