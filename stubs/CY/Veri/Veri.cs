// ---- Veri.cs ----
// Throwaway skeleton of the CY.Veri surface (no WPF types allowed here).
#nullable enable
using System;
using System.Collections.Generic;
using System.Globalization;
using CY.Belge;

namespace CY.Veri
{
    public class Kayit : Dictionary<string, object?>
    {
        public Kayit() { }
        public new object? this[string alan] { get => TryGetValue(alan, out var v) ? v : null; set => base[alan] = value; }
        public long Id => Tam("id");
        public string Metin(string alan) => Cevir.Metin(this[alan]);
        public string? MetinVeyaNull(string alan) => Cevir.Bos(this[alan]) ? null : Metin(alan);
        public decimal Ondalik(string alan) => Cevir.Ondalik(this[alan]);
        public decimal? OndalikVeyaNull(string alan) => this[alan] is null ? null : Ondalik(alan);
        public long Tam(string alan) => Cevir.Tam(this[alan]);
        public long? TamVeyaNull(string alan) => this[alan] is null ? null : Tam(alan);
        public bool Bool(string alan) => !Cevir.Bos(this[alan]);
        public bool Var(string alan) => this[alan] is not null;
        public Kayit Kopya() { var k = new Kayit(); foreach (var e in this) k[e.Key] = e.Value; return k; }
        public Kayit Birlestir(Kayit diger) { foreach (var e in diger) this[e.Key] = e.Value; return this; }
    }

    public class Kosul : Dictionary<string, object?>
    {
        public static Kosul operator +(Kosul a, Kosul b) { var k = new Kosul(); foreach (var e in a) k[e.Key] = e.Value; foreach (var e in b) k[e.Key] = e.Value; return k; }
    }

    public class Hata : Exception { public Hata(string mesaj) : base(mesaj) { } }

    public class DogrulamaHatasi : Hata
    {
        public DogrulamaHatasi(string mesaj, IReadOnlyDictionary<string, string> hatalar) : base(mesaj) { Hatalar = hatalar; }
        public IReadOnlyDictionary<string, string> Hatalar { get; }
    }

    public sealed class KaydetSecenek
    {
        public static KaydetSecenek SessizSecenek { get; } = new();
    }

    public static class Cevir
    {
        public static bool Bos(object? x) => x is null || x is DBNull || (x is string s && string.IsNullOrWhiteSpace(s)) || x is false || (x is IConvertible && x is not string && SayisalMi(x) && Ondalik(x) == 0);
        public static bool NullVeyaBos(object? x) => x is null || x is DBNull || (x is string s && string.IsNullOrWhiteSpace(s));
        public static bool SayisalMi(object? x) => throw null!;
        public static long Tam(object? x) => throw null!;
        public static decimal Ondalik(object? x) => throw null!;
        public static string Metin(object? x) => throw null!;
        public static DateTime? Tarih(object? x) => throw null!;
        public static decimal? DoubleOndalik(double x) => throw null!;
    }

    public static class Saat
    {
        public static DateTime Simdi => DateTime.Now;
        public static DateTime Bugun => DateTime.Today;
    }

    public static class Bicim
    {
        public static CultureInfo Kultur { get; } = CultureInfo.GetCultureInfo("tr-TR");
    }

    public static class Tr
    {
        public static string Simdi() => throw null!;
        public static string Bugun() => throw null!;
        public static string ParaBicim(object? deger, string? sembol = null) => throw null!;
        public static string SayiBicim(decimal deger, int basamak = 0) => throw null!;
        public static string SayiKisa(object? deger, int basamak = 2) => throw null!;
        public static string TarihBicim(object? deger) => throw null!;
        public static string TarihSaatBicim(object? deger) => throw null!;
        public static string TarihEkle(string tarih, int miktar, string birim) => throw null!;
        public static string Kisalt(string metin, int uzunluk) => throw null!;
        public static string TelefonUluslararasi(string telefon) => throw null!;
        public static string TelefonBicim(string? telefon) => throw null!;
        public static string Yaziyla(object? tutar) => throw null!;
    }

    public class Alan
    {
        public static string? TarihCoz(string? metin) => throw null!;
    }

    public class Varlik
    {
        public IReadOnlyDictionary<string, Alan> Alanlar { get; } = new Dictionary<string, Alan>();
    }

    public class Veritabani
    {
        public object? Deger(string sql, params object?[] args) => throw null!;
        public decimal DegerOndalik(string sql, params object?[] args) => throw null!;
        public long DegerTam(string sql, params object?[] args) => throw null!;
        public string? DegerMetin(string sql, params object?[] args) => throw null!;
        public Kayit? Satir(string sql, params object?[] args) => throw null!;
        public List<Kayit> Satirlar(string sql, params object?[] args) => throw null!;
        public int Sorgu(string sql, params object?[] args) => throw null!;
        public void Guncelle(string tablo, Kayit degerler, long id) => throw null!;
        public void Islem(Action islem) => throw null!;
    }

    public class Kimlik
    {
        public object? Kullanici { get; }
        public long? KullaniciId { get; }
        public bool Yonetici { get; }
        public string? Rol { get; }
        public bool Izin(string varlik, string islem) => throw null!;
        public bool RolIzinli(params string[] roller) => throw null!;
    }

    public class Uygulama
    {
        public Veritabani Db { get; } = new();
        public Kimlik Kimlik { get; } = new();
        public long Kaydet(string varlik, Kayit kayit, long? id = null, IEnumerable<Kayit>? kalemler = null, KaydetSecenek? opsiyon = null) => throw null!;
        public List<Kayit> Listele(string varlik, Kosul? kosul = null, string? sira = null, int? limit = null) => throw null!;
        public Kayit? Bul(string varlik, long id) => throw null!;
        public int Say(string varlik, Kosul? kosul = null) => throw null!;
        public decimal Topla(string varlik, string alan, Kosul? kosul = null) => throw null!;
        public List<Kayit> Kalemler(string varlik, long id) => throw null!;
        public string GorunumAdi(string varlik, long id) => throw null!;
        public string Goster(string varlik, string alan, object? deger) => throw null!;
        public Varlik Varlik(string ad) => throw null!;
        public void Bildir(string tur, string mesaj) => throw null!;
        public string Ayar(string anahtar, string varsayilan = "") => throw null!;
        public void AyarYaz(string anahtar, string? deger) => throw null!;
        public object? SektorAyar(string anahtar, object? varsayilan = null) => throw null!;
        public long KullaniciOlustur(string ad, string eposta, string sifre, string rol) => throw null!;
        public void Dogrula(bool kosul, string mesaj) => throw null!;
    }

    public class SayfaBaglami
    {
        public SayfaBaglami(IDictionary<string, string?>? parametreler = null) { }
        public Dictionary<string, string?> Parametreler { get; } = new();
        public string? Varlik { get; init; }
        public long? Id { get; init; }
        public string? Al(string anahtar, string? varsayilan = null) => throw null!;
        public SayfaBaglami Parametre(string anahtar, object? deger) => throw null!;
        public void Yenile() => throw null!;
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
        public IReadOnlyList<string> GirisMaddeleri { get; init; } = Array.Empty<string>();
    }

    public class Davranis
    {
        public void Sanal(string varlik, string alan, Func<Kayit, Uygulama, object?> hesapla) { }
        public void DetayEk(string varlik, Func<Kayit, Uygulama, object?> ciz) { }
        public void SatirRengi(string varlik, Func<Kayit, Uygulama, string?> renk) { }
        public void SilOnce(string varlik, Action<Kayit, Uygulama> kontrol) { }
        public void KaydetOnce(string varlik, Func<Kayit, Kayit?, Uygulama, List<Kayit>?, Kayit> once) { }
        public void KaydetSonra(string varlik, Action<Kayit, Kayit?, Uygulama, List<Kayit>?> sonra) { }
        public void Varsayilan(string varlik, string alan, Func<Uygulama, object?> deger) { }
        public void PanoOzel(int sira, Func<Uygulama, object?> ciz) { }
        public void Rapor(string ad, Func<Uygulama, SayfaBaglami, object?> ciz) { }
        public void BelgeKosulu(string belge, Func<Kayit, Uygulama, bool> kosul) { }
        public void BelgeYaz(string belge, Action<BelgeYazici, Kayit, Uygulama> yaz) { }
        public void Sayfa(string ad, Func<Uygulama, SayfaBaglami, object?> ciz) { }
        public void Demo(Action<Uygulama> yukle) { }
        public void Test(string ad, Action<Uygulama> test) { }
    }

    public abstract class Sektor
    {
        public abstract Marka Marka { get; }
        public virtual string DemoFirmaAdi => "";
        public virtual void Davranislar(Davranis d) { }
    }

    public static class Demo
    {
        public static void Tohum(int tohum) { }
        public static long Sayi(long min, long max) => throw null!;
        public static decimal Ondalik(decimal min, decimal max, int basamak) => throw null!;
        public static bool Olasilik(int yuzde) => throw null!;
        public static T Sec<T>(IReadOnlyList<T> secenekler) => throw null!;
        public static string Tckn() => throw null!;
        public static string Vkn() => throw null!;
        public static string Telefon() => throw null!;
        public static string Iban() => throw null!;
        public static string Eposta(string ad) => throw null!;
        public static string Adres(string il) => throw null!;
        public static string Plaka(string ilKodu) => throw null!;
        public static string AdSoyad() => throw null!;
    }
}
