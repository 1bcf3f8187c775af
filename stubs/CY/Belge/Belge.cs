// Stand-in for the missing CY platform (CY.Belge): only the members RandimanPro calls.
#nullable enable
using System;
using System.Collections.Generic;

namespace CY.Belge
{
    public enum Hiza { Sol, Orta, Sag }

    public sealed class Imza
    {
        public Imza(string baslik, string? ad = null) { Baslik = baslik; Ad = ad; }
        public string Baslik { get; }
        public string? Ad { get; }
    }

    public static class BelgeBicim
    {
        public static string Kacis(string metin) => throw new NotImplementedException();
    }

    public class BelgeYazici
    {
        public void Paragraf(string metin, Hiza hiza = Hiza.Sol, double ek = 0) { }
        public void Not(string metin) { }
        public void IkiSutun(Action<BelgeYazici> sol, Action<BelgeYazici> sag) { }
        public void Kutu(string baslik, Action<BelgeYazici> icerik) { }
        public void TanimTablosu(IEnumerable<(string Etiket, string Deger)> satirlar) { }
        public void Tablo(IReadOnlyList<string> basliklar, IEnumerable<IReadOnlyList<string>> satirlar, IReadOnlyCollection<int>? sagaYasli = null) { }
        public void Toplamlar(IEnumerable<(string Etiket, string Deger)> satirlar) { }
        public void Imzalar(params Imza[] imzalar) { }
    }
}
