// Stand-in for the missing CY platform (CY.Belge): only the members RandimanPro calls.
using System.Text;
using CY.Veri;

namespace CY.Belge;

public enum Hiza { Sol, Orta, Sag }

public sealed class Imza
{
    public Imza(string baslik, string? ad = null) { Baslik = baslik; Ad = ad; }
    public string Baslik { get; }
    public string? Ad { get; }
}

/// <summary>
/// Belge metninin biçimi: "**kalın**" işaretlemesi; "\*" ve "\\" işaretlemeyi kaçırır.
/// Yazıcı her metni HTML olarak kodlar, bu yüzden HTML hiçbir metinde etkili olmaz.
/// </summary>
public static class BelgeBicim
{
    /// <summary>Kullanıcı metnini düz metin yapar: içindeki "**" işaretleme, "&lt;b&gt;" HTML olarak işlemez.</summary>
    public static string Kacis(string metin) => metin.Replace("\\", "\\\\").Replace("*", "\\*");

    /// <summary>Kodlanmış HTML; işaretleme yalnızca "**" → &lt;b&gt; olur, satır sonu &lt;br&gt; olur.</summary>
    internal static string Html(string? metin)
    {
        var s = metin ?? "";
        var sb = new StringBuilder(s.Length + 16);
        bool kalin = false;
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            if (c == '\\' && i + 1 < s.Length && s[i + 1] is '\\' or '*') sb.Append(s[++i]);
            else if (c == '*' && i + 1 < s.Length && s[i + 1] == '*') { sb.Append(kalin ? "</b>" : "<b>"); kalin = !kalin; i++; }
            else if (c == '\n') sb.Append("<br>");
            else if (c != '\r') Kodla(sb, c);
        }
        if (kalin) sb.Append("</b>");
        return sb.ToString();
    }

    /// <summary>İşaretlemesiz, yalnızca kodlanmış düz metin.</summary>
    internal static string Duz(string? metin)
    {
        var sb = new StringBuilder();
        foreach (var c in metin ?? "") Kodla(sb, c);
        return sb.ToString();
    }

    private static void Kodla(StringBuilder sb, char c) => sb.Append(c switch
    {
        '&' => "&amp;", '<' => "&lt;", '>' => "&gt;", '"' => "&quot;", '\'' => "&#39;", _ => c.ToString(),
    });
}

/// <summary>Belgeyi HTML gövdesi olarak biriktirir; iç içe yazıcılar (sütun, kutu) kendi gövdelerini verir.</summary>
public class BelgeYazici
{
    private readonly StringBuilder govde = new();

    private static string H(string? metin) => BelgeBicim.Html(metin);

    private static string Ic(Action<BelgeYazici> yaz)
    {
        var b = new BelgeYazici();
        yaz(b);
        return b.govde.ToString();
    }

    public void Paragraf(string metin, Hiza hiza = Hiza.Sol, double ek = 0)
    {
        var stil = new List<string>();
        if (hiza != Hiza.Sol) stil.Add("text-align:" + (hiza == Hiza.Orta ? "center" : "right"));
        // ek: paragrafın altına eklenen boşluk (pt).
        if (ek > 0) stil.Add("margin-bottom:" + ek.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + "pt");
        govde.Append(stil.Count > 0 ? "<p style=\"" + string.Join(";", stil) + "\">" : "<p>").Append(H(metin)).Append("</p>\n");
    }

    public void Not(string metin) => govde.Append("<p class=\"not\">").Append(H(metin)).Append("</p>\n");

    public void IkiSutun(Action<BelgeYazici> sol, Action<BelgeYazici> sag)
        => govde.Append("<div class=\"iki\"><div>").Append(Ic(sol)).Append("</div><div>").Append(Ic(sag)).Append("</div></div>\n");

    public void Kutu(string baslik, Action<BelgeYazici> icerik)
        => govde.Append("<section class=\"kutu\"><h3>").Append(H(baslik)).Append("</h3>\n").Append(Ic(icerik)).Append("</section>\n");

    public void TanimTablosu(IEnumerable<(string Etiket, string Deger)> satirlar) => Ciftler("tanim", satirlar);

    public void Tablo(IReadOnlyList<string> basliklar, IEnumerable<IReadOnlyList<string>> satirlar, IReadOnlyCollection<int>? sagaYasli = null)
    {
        string Hucre(string etiket, int i, string? metin)
            => "<" + etiket + (sagaYasli?.Contains(i) == true ? " class=\"sag\">" : ">") + H(metin) + "</" + etiket + ">";

        govde.Append("<table class=\"tablo\"><thead><tr>");
        for (int i = 0; i < basliklar.Count; i++) govde.Append(Hucre("th", i, basliklar[i]));
        govde.Append("</tr></thead><tbody>\n");
        foreach (var satir in satirlar)
        {
            govde.Append("<tr>");
            for (int i = 0; i < satir.Count; i++) govde.Append(Hucre("td", i, satir[i]));
            govde.Append("</tr>\n");
        }
        govde.Append("</tbody></table>\n");
    }

    /// <summary>Sağa yaslı özet; son satır (genel toplam) kalın basılır.</summary>
    public void Toplamlar(IEnumerable<(string Etiket, string Deger)> satirlar) => Ciftler("toplam", satirlar);

    /// <summary>İmza alanları; başlık ve ad işaretlemesiz düz metindir.</summary>
    public void Imzalar(params Imza[] imzalar)
    {
        govde.Append("<div class=\"imzalar\">");
        foreach (var i in imzalar)
            govde.Append("<div class=\"imza\">").Append(BelgeBicim.Duz(i.Baslik))
                 .Append(string.IsNullOrWhiteSpace(i.Ad) ? "" : "<br>" + BelgeBicim.Duz(i.Ad)).Append("</div>");
        govde.Append("</div>\n");
    }

    private void Ciftler(string sinif, IEnumerable<(string Etiket, string Deger)> satirlar)
    {
        govde.Append("<table class=\"").Append(sinif).Append("\">\n");
        foreach (var (etiket, deger) in satirlar)
            govde.Append("<tr><th>").Append(H(etiket)).Append("</th><td>").Append(H(deger)).Append("</td></tr>\n");
        govde.Append("</table>\n");
    }

    private const string Stil =
        "body{font:10pt/1.35 'Segoe UI',Arial,sans-serif;color:#000;margin:12mm}" +
        "header{display:flex;justify-content:space-between;align-items:baseline;border-bottom:2px solid #000;margin-bottom:8pt}" +
        "h1{font-size:14pt;margin:0}h3{font-size:10pt;margin:0 0 3pt;text-transform:uppercase}" +
        ".iki{display:flex;gap:8pt}.iki>div{flex:1}" +
        ".kutu{border:1px solid #888;padding:4pt 6pt;margin-bottom:6pt}" +
        "table{border-collapse:collapse}th,td{padding:1pt 4pt;vertical-align:top;text-align:left}" +
        ".tanim th{font-weight:normal;color:#444;white-space:nowrap}" +
        ".tablo{width:100%}.tablo th{border-bottom:1px solid #000}.tablo td{border-bottom:1px solid #ddd}" +
        ".sag{text-align:right}" +
        ".toplam{margin:6pt 0 6pt auto}.toplam td{text-align:right}.toplam tr:last-child{font-weight:bold;border-top:1px solid #000}" +
        ".not{font-size:8.5pt;color:#333}" +
        ".imzalar{display:flex;gap:24pt;margin-top:28pt}.imza{flex:1;border-top:1px solid #000;padding-top:2pt;text-align:center}" +
        "@media print{body{margin:0}}";

    /// <summary>Başlığı (firma adı, belge adı, tarih) ve biçemiyle bütün HTML belge.</summary>
    internal string Html(string firma, string baslik, DateTime tarih)
    {
        var b = BelgeBicim.Duz(baslik);
        return "<!DOCTYPE html>\n<html lang=\"tr\"><head><meta charset=\"utf-8\"><title>" + b + "</title>\n<style>" + Stil + "</style></head>\n<body>\n"
               + "<header><div class=\"firma\"><b>" + BelgeBicim.Duz(firma) + "</b></div><h1>" + b + "</h1><div class=\"tarih\">"
               + BelgeBicim.Duz(Tr.TarihSaatBicim(tarih)) + "</div></header>\n" + govde + "</body></html>\n";
    }
}
