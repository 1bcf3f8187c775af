// ---- Arayuz.cs ----
// Throwaway skeleton of the CY.Arayuz surface (WPF).
#nullable enable
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using CY.Veri;

namespace CY.Arayuz
{
    public abstract class ArayuzSektoru : Sektor
    {
        public virtual string GirisBasligi => "";
        public virtual string FirmaEtiketi => "Firma";
        public virtual string FirmaOrnegi => "";
        public virtual IEnumerable<EkranSenaryosu> EkranSenaryolari(Uygulama app) { yield break; }
    }

    public sealed class EkranSenaryosu
    {
        public EkranSenaryosu(string ad, string hedef, object? parametreler = null) { Ad = ad; Hedef = hedef; Parametreler = parametreler; }
        public string Ad { get; }
        public string Hedef { get; }
        public object? Parametreler { get; }
    }

    public static class Baslat
    {
        public static int Calistir(ArayuzSektoru sektor, string[] args) => throw null!;
    }

    public class SayfaIcerigi
    {
        public SayfaIcerigi(UIElement icerik) { Icerik = icerik; }
        public UIElement Icerik { get; }   // not called by the app; the page host reads it
        public List<UIElement> Aksiyonlar { get; } = new();
    }

    public sealed class SecimOgesi
    {
        public SecimOgesi(string deger, string metin) { Deger = deger; Metin = metin; }
        public string Deger { get; }
        public string Metin { get; }
    }

    public sealed class TabloSutunu
    {
        public TabloSutunu(string baslik, bool sagaYasli = false, string genislik = "*", double minGenislik = 0, bool sar = false) { }
        public static implicit operator TabloSutunu(string baslik) => new(baslik);
    }

    public readonly struct AlanGenisligi
    {
        public AlanGenisligi(int kolon) { Kolon = kolon; }
        public int Kolon { get; }          // not called by the app
        public static AlanGenisligi Ceyrek => new(3);
        public static AlanGenisligi Yarim => new(6);
        public static AlanGenisligi Genis => new(12);
        public static implicit operator AlanGenisligi(int kolon) => new(kolon);
    }

    public class Yigin : StackPanel { }
    public class TabloGorunumu : Grid { }

    public class SayiAlani : StackPanel
    {
        public TextBox Kutu { get; } = new();
        public decimal? Deger { get; set; }
        public bool SabitBasamak { get; set; } = true;
    }

    public class MetinAlani : StackPanel
    {
        public string? Deger { get; set; }
    }
    public class TarihAlani : StackPanel
    {
        public DateTime? Deger { get; set; }
    }

    public class SecimAlani : StackPanel
    {
        public string? SeciliDeger { get; set; }
        public event EventHandler? Degisti;
    }

    public class AlanGirdisi
    {
        public UIElement Girdi { get; } = new StackPanel();
        public object? Deger { get; set; }
    }

    public static class Ui
    {
        public static Yigin Dikey(double bosluk, params UIElement[] ogeler) => throw null!;
        public static Panel Yatay(double bosluk, params UIElement[] ogeler) => throw null!;
        public static FrameworkElement Kart(UIElement icerik, string? baslik = null, UIElement? aksiyon = null) => throw null!;
        public static FrameworkElement Bolum(string baslik, UIElement icerik) => throw null!;
        public static FrameworkElement Izgara(IEnumerable<UIElement> ogeler, int kolon, double bosluk = 0, double minGenislik = 0) => throw null!;
        public static FrameworkElement DengeliIzgara(IEnumerable<UIElement> ogeler, int kolon, double bosluk = 0, double minGenislik = 0) => throw null!;
        public static FrameworkElement YatayKaydirici(UIElement icerik) => throw null!;
        public static FrameworkElement Istatistik(string baslik, string deger, string ikon, string renk, string? alt = null) => throw null!;
        public static TextBlock Yazi(string metin, bool gri = false, double? boyut = null, bool kalin = false, bool sar = false, bool italik = false, bool kucuk = false) => throw null!;
        public static TextBlock Kalin(string metin) => throw null!;
        public static TextBlock ZenginYazi(params object[] parcalar) => throw null!;
        public static FrameworkElement IkiSatir(string ust, string alt) => throw null!;
        public static FrameworkElement Ipucu(string metin) => throw null!;
        public static FrameworkElement Uyari(string metin, string tur = "uyari") => throw null!;
        public static FrameworkElement Bos(string metin, string ikon, UIElement? aksiyon = null) => throw null!;
        public static FrameworkElement Rozet(string metin, string renk, bool dolu = false) => throw null!;
        public static FrameworkElement SecimRozeti(Uygulama app, string varlik, string alan, object? deger) => throw null!;
        public static FrameworkElement Baglanti(string metin, Action alTiklandi) => throw null!;
        public static Button Buton(string metin, string stil, string ikon, Action tikla) => throw null!;
        public static FrameworkElement Segment(IEnumerable<(string Metin, bool Secili, Action Tikla)> secenekler) => throw null!;
        public static TabloGorunumu Tablo(IReadOnlyList<TabloSutunu> sutunlar, IEnumerable<IReadOnlyList<object?>> satirlar, IReadOnlyList<object?>? toplamSatiri = null, Action<int>? onSec = null, string? bosMetin = null, bool dolgu = false) => throw null!;
        public static FrameworkElement GenisTablo(UIElement tablo, double minGenislik = 0) => throw null!;
        public static FrameworkElement TanimListesi(params (string Etiket, object? Deger)[] satirlar) => throw null!;
        public static FrameworkElement TanimListesi(IEnumerable<KeyValuePair<string, object?>> satirlar, int kolon) => throw null!;
        public static FrameworkElement Form(params (UIElement Girdi, AlanGenisligi Genislik)[] alanlar) => throw null!;
        public static SayiAlani Sayi(string? etiket, decimal? deger, int basamak, string? birim = null) => throw null!;
        public static MetinAlani Metin(string etiket, string? deger = null, string? ipucu = null) => throw null!;
        public static MetinAlani UzunMetin(string etiket, string? deger = null, string? ipucu = null) => throw null!;
        public static TarihAlani Tarih(string etiket, DateTime? deger = null) => throw null!;
        public static SecimAlani Secim(string etiket, IEnumerable<SecimOgesi> ogeler, string? secili = null, string? ipucu = null) => throw null!;
        public static AlanGirdisi AlanGirdisi(Uygulama app, Alan alan, object? deger = null) => throw null!;
        public static void Tiklanabilir(Border hedef, Action tikla, string vurguFircasi) => throw null!;
        public static void KoseleriKirp(FrameworkElement hedef, CornerRadius kose) => throw null!;
    }

    public static class Gezgin
    {
        public static void Ac(string varlik, long id) => throw null!;
        public static bool Duzenle(string varlik, long id) => throw null!;
        public static void Liste(string varlik, object? filtre = null) => throw null!;
        public static void Sayfa(string ad, object? parametreler = null) => throw null!;
        public static long? YeniKayit(string varlik) => throw null!;
    }

    public static class KayitIslemleri
    {
        public static bool Dene(Uygulama app, Action islem) => throw null!;
        public static void Duyur(string varlik, long id = 0) => throw null!;
    }

    public static class Ileti
    {
        public static bool Sor(string mesaj, string baslik, string evet, string hayir) => throw null!;
        public static void Baglanti(string adres) => throw null!;
    }

    public static class DisaAktar
    {
        public static void Tablo(Uygulama app, string dosyaAdi, string baslik, IReadOnlyList<string> basliklar, IEnumerable<IReadOnlyList<object?>> satirlar) => throw null!;
        public static string Csv(IEnumerable<IEnumerable<object?>> satirlar) => throw null!;
    }
}
