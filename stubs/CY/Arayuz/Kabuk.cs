// Stand-in for the missing CY platform (CY.Arayuz shell, WPF): only the members RandimanPro calls.
#nullable enable
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using CY.Veri;

namespace CY.Arayuz
{
    public static class Baslat
    {
        public static int Calistir(ArayuzSektoru sektor, string[] args) => throw new NotImplementedException();
    }

    public class SayfaIcerigi
    {
        public SayfaIcerigi(UIElement icerik) { Icerik = icerik; }
        public UIElement Icerik { get; }   // not called by the app; the page host reads it
        public List<UIElement> Aksiyonlar { get; } = new();
    }

    public static class Gezgin
    {
        public static void Ac(string varlik, long id) => throw new NotImplementedException();
        public static bool Duzenle(string varlik, long id) => throw new NotImplementedException();
        public static void Liste(string varlik, object? filtre = null) => throw new NotImplementedException();
        public static void Sayfa(string ad, object? parametreler = null) => throw new NotImplementedException();
        public static long? YeniKayit(string varlik) => throw new NotImplementedException();
    }

    public static class KayitIslemleri
    {
        public static bool Dene(Uygulama app, Action islem) => throw new NotImplementedException();
        public static void Duyur(string varlik, long id = 0) => throw new NotImplementedException();
    }

    public static class Ileti
    {
        public static bool Sor(string mesaj, string baslik, string evet, string hayir) => throw new NotImplementedException();
        public static void Baglanti(string adres) => throw new NotImplementedException();
    }

    public static partial class DisaAktar
    {
        public static void Tablo(Uygulama app, string dosyaAdi, string baslik, IReadOnlyList<string> basliklar, IEnumerable<IReadOnlyList<object?>> satirlar) => throw new NotImplementedException();
    }
}
