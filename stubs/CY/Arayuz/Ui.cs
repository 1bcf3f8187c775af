// Stand-in for the missing CY platform (CY.Arayuz, WPF): only the members RandimanPro calls.
#nullable enable
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using CY.Veri;

namespace CY.Arayuz
{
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
        public static Yigin Dikey(double bosluk, params UIElement[] ogeler) => throw new NotImplementedException();
        public static Panel Yatay(double bosluk, params UIElement[] ogeler) => throw new NotImplementedException();
        public static FrameworkElement Kart(UIElement icerik, string? baslik = null, UIElement? aksiyon = null) => throw new NotImplementedException();
        public static FrameworkElement Bolum(string baslik, UIElement icerik) => throw new NotImplementedException();
        public static FrameworkElement Izgara(IEnumerable<UIElement> ogeler, int kolon, double bosluk = 0, double minGenislik = 0) => throw new NotImplementedException();
        public static FrameworkElement DengeliIzgara(IEnumerable<UIElement> ogeler, int kolon, double bosluk = 0, double minGenislik = 0) => throw new NotImplementedException();
        public static FrameworkElement YatayKaydirici(UIElement icerik) => throw new NotImplementedException();
        public static FrameworkElement Istatistik(string baslik, string deger, string ikon, string renk, string? alt = null) => throw new NotImplementedException();
        public static TextBlock Yazi(string metin, bool gri = false, double? boyut = null, bool kalin = false, bool sar = false, bool italik = false, bool kucuk = false) => throw new NotImplementedException();
        public static TextBlock Kalin(string metin) => throw new NotImplementedException();
        public static TextBlock ZenginYazi(params object[] parcalar) => throw new NotImplementedException();
        public static FrameworkElement IkiSatir(string ust, string alt) => throw new NotImplementedException();
        public static FrameworkElement Ipucu(string metin) => throw new NotImplementedException();
        public static FrameworkElement Uyari(string metin, string tur = "uyari") => throw new NotImplementedException();
        public static FrameworkElement Bos(string metin, string ikon, UIElement? aksiyon = null) => throw new NotImplementedException();
        public static FrameworkElement Rozet(string metin, string renk, bool dolu = false) => throw new NotImplementedException();
        public static FrameworkElement SecimRozeti(Uygulama app, string varlik, string alan, object? deger) => throw new NotImplementedException();
        public static FrameworkElement Baglanti(string metin, Action alTiklandi) => throw new NotImplementedException();
        public static Button Buton(string metin, string stil, string ikon, Action tikla) => throw new NotImplementedException();
        public static FrameworkElement Segment(IEnumerable<(string Metin, bool Secili, Action Tikla)> secenekler) => throw new NotImplementedException();
        public static TabloGorunumu Tablo(IReadOnlyList<TabloSutunu> sutunlar, IEnumerable<IReadOnlyList<object?>> satirlar, IReadOnlyList<object?>? toplamSatiri = null, Action<int>? onSec = null, string? bosMetin = null, bool dolgu = false) => throw new NotImplementedException();
        public static FrameworkElement GenisTablo(UIElement tablo, double minGenislik = 0) => throw new NotImplementedException();
        public static FrameworkElement TanimListesi(params (string Etiket, object? Deger)[] satirlar) => throw new NotImplementedException();
        public static FrameworkElement TanimListesi(IEnumerable<KeyValuePair<string, object?>> satirlar, int kolon) => throw new NotImplementedException();
        public static FrameworkElement Form(params (UIElement Girdi, AlanGenisligi Genislik)[] alanlar) => throw new NotImplementedException();
        public static SayiAlani Sayi(string? etiket, decimal? deger, int basamak, string? birim = null) => throw new NotImplementedException();
        public static MetinAlani Metin(string etiket, string? deger = null, string? ipucu = null) => throw new NotImplementedException();
        public static MetinAlani UzunMetin(string etiket, string? deger = null, string? ipucu = null) => throw new NotImplementedException();
        public static TarihAlani Tarih(string etiket, DateTime? deger = null) => throw new NotImplementedException();
        public static SecimAlani Secim(string etiket, IEnumerable<SecimOgesi> ogeler, string? secili = null, string? ipucu = null) => throw new NotImplementedException();
        public static AlanGirdisi AlanGirdisi(Uygulama app, Alan alan, object? deger = null) => throw new NotImplementedException();
        public static void Tiklanabilir(Border hedef, Action tikla, string vurguFircasi) => throw new NotImplementedException();
        public static void KoseleriKirp(FrameworkElement hedef, CornerRadius kose) => throw new NotImplementedException();
    }

}
