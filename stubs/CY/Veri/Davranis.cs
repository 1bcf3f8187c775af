// Stand-in for the missing CY platform (CY.Veri): only the members RandimanPro calls.
using System.Globalization;
using CY.Belge;

namespace CY.Veri;

/// <summary>Sektörün kaydettiği davranışlar: kancalar, sanal sütunlar, renkler, sayfalar, belgeler, demo, testler.</summary>
public class Davranis
{
    internal readonly Dictionary<string, List<(string Alan, Func<Kayit, Uygulama, object?> Hesapla)>> Sanallar = new();
    internal readonly Dictionary<string, List<Func<Kayit, Uygulama, object?>>> Detaylar = new();
    internal readonly Dictionary<string, Func<Kayit, Uygulama, string?>> Renkler = new();
    internal readonly Dictionary<string, List<Action<Kayit, Uygulama>>> SilOnceler = new();
    internal readonly Dictionary<string, List<Func<Kayit, Kayit?, Uygulama, List<Kayit>?, Kayit>>> KaydetOnceler = new();
    internal readonly Dictionary<string, List<Action<Kayit, Kayit?, Uygulama, List<Kayit>?>>> KaydetSonralar = new();
    internal readonly Dictionary<string, List<(string Alan, Func<Uygulama, object?> Deger)>> Varsayilanlar = new();
    internal readonly Dictionary<string, Func<Kayit, Uygulama, bool>> BelgeKosullari = new();
    internal readonly Dictionary<string, Action<BelgeYazici, Kayit, Uygulama>> BelgeYazicilari = new();
    internal readonly List<(string Ad, Action<Uygulama> Calistir)> Testler = new();
    internal Action<Uygulama>? DemoYukleyici;
    private readonly List<(int Sira, Func<Uygulama, object?> Ciz)> panolar = new();

    /// <summary>Pano parçaları sıra numarasına göre.</summary>
    public IReadOnlyList<Func<Uygulama, object?>> Panolar => panolar.OrderBy(p => p.Sira).Select(p => p.Ciz).ToList();
    public Dictionary<string, Func<Uygulama, SayfaBaglami, object?>> Sayfalar { get; } = new();
    public Dictionary<string, Func<Uygulama, SayfaBaglami, object?>> Raporlar { get; } = new();
    /// <summary>Kayıt görünümüne eklenen bölümler (WPF öğesi ya da null).</summary>
    public IReadOnlyList<Func<Kayit, Uygulama, object?>> DetayEkleri(string varlik) => Detaylar.GetValueOrDefault(varlik) ?? new();

    private static void Ekle<T>(Dictionary<string, List<T>> d, string anahtar, T deger)
    {
        if (!d.TryGetValue(anahtar, out var l)) d[anahtar] = l = new List<T>();
        l.Add(deger);
    }

    public void Sanal(string varlik, string alan, Func<Kayit, Uygulama, object?> hesapla) => Ekle(Sanallar, varlik, (alan, hesapla));
    public void DetayEk(string varlik, Func<Kayit, Uygulama, object?> ciz) => Ekle(Detaylar, varlik, ciz);
    public void SatirRengi(string varlik, Func<Kayit, Uygulama, string?> renk) => Renkler[varlik] = renk;
    public void SilOnce(string varlik, Action<Kayit, Uygulama> kontrol) => Ekle(SilOnceler, varlik, kontrol);
    public void KaydetOnce(string varlik, Func<Kayit, Kayit?, Uygulama, List<Kayit>?, Kayit> once) => Ekle(KaydetOnceler, varlik, once);
    public void KaydetSonra(string varlik, Action<Kayit, Kayit?, Uygulama, List<Kayit>?> sonra) => Ekle(KaydetSonralar, varlik, sonra);
    public void Varsayilan(string varlik, string alan, Func<Uygulama, object?> deger) => Ekle(Varsayilanlar, varlik, (alan, deger));
    public void PanoOzel(int sira, Func<Uygulama, object?> ciz) => panolar.Add((sira, ciz));
    public void Rapor(string ad, Func<Uygulama, SayfaBaglami, object?> ciz) => Raporlar[ad] = ciz;
    public void BelgeKosulu(string belge, Func<Kayit, Uygulama, bool> kosul) => BelgeKosullari[belge] = kosul;
    public void BelgeYaz(string belge, Action<BelgeYazici, Kayit, Uygulama> yaz) => BelgeYazicilari[belge] = yaz;
    public void Sayfa(string ad, Func<Uygulama, SayfaBaglami, object?> ciz) => Sayfalar[ad] = ciz;
    public void Demo(Action<Uygulama> yukle) => DemoYukleyici = yukle;
    public void Test(string ad, Action<Uygulama> test) => Testler.Add((ad, test));
}

/// <summary>Bir sektör: marka, demo firma adı ve davranışlar.</summary>
public abstract class Sektor
{
    public abstract Marka Marka { get; }
    public virtual string DemoFirmaAdi => "";
    public virtual void Davranislar(Davranis d) { }
}

public sealed class Marka
{
    public string Ad { get; init; } = "";
    public string AsciiAd { get; init; } = "";
    public string UrunKodu { get; init; } = "";
    public string Sektor { get; init; } = "";
    public string Slogan { get; init; } = "";
    public string Renk { get; init; } = "";
    public string Ikon { get; init; } = "";
    public string Surum { get; init; } = "";
    /// <summary>"ikon|metin" satırları.</summary>
    public IReadOnlyList<string> GirisMaddeleri { get; init; } = Array.Empty<string>();
}

/// <summary>Sayfa ve rapor bağlamı: parametreler, açıldığı kayıt, yeniden çizim.</summary>
public class SayfaBaglami
{
    public SayfaBaglami(IDictionary<string, string?>? parametreler = null)
    {
        if (parametreler is not null) foreach (var (a, v) in parametreler) Parametreler[a] = v;
    }

    public Dictionary<string, string?> Parametreler { get; } = new();
    public string? Varlik { get; init; }
    public long? Id { get; init; }
    /// <summary>Kabuğun verdiği yeniden çizim; elle kurulan bağlamda yoktur ve Yenile bir şey yapmaz.</summary>
    public Action? YenileIslemi { get; set; }

    public string? Al(string anahtar, string? varsayilan = null)
        => Parametreler.TryGetValue(anahtar, out var v) && !string.IsNullOrEmpty(v) ? v : varsayilan;

    public SayfaBaglami Parametre(string anahtar, object? deger)
    {
        Parametreler[anahtar] = Cevir.NullVeyaBos(deger) ? null : Cevir.Metin(deger);
        return this;
    }

    public void Yenile() => YenileIslemi?.Invoke();

    /// <summary>Adsız nesnenin (new { silo = 5 }) özelliklerini değişmez kültürle metin parametrelere çevirir.</summary>
    public static Dictionary<string, string?> Nesneden(object? nesne)
    {
        var d = new Dictionary<string, string?>();
        if (nesne is null) return d;
        foreach (var p in nesne.GetType().GetProperties())
        {
            var v = p.GetValue(nesne);
            d[p.Name] = v is null ? null : Convert.ToString(v, CultureInfo.InvariantCulture);
        }
        return d;
    }
}
