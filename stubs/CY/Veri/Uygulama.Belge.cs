// Stand-in for the missing CY platform (CY.Veri): only the members RandimanPro calls.
using CY.Belge;

namespace CY.Veri;

public partial class Uygulama
{
    private static readonly Dictionary<string, string> BelgeAdlari = new()
    {
        ["kabul-fisi"] = "Kabul fişi",
        ["hakedis-dokumu"] = "Hakediş dökümü",
    };

    /// <summary>Belgenin görünen adı; bilinmeyen kod "kod-adi" → "Kod adi".</summary>
    public static string BelgeAdi(string belge)
    {
        if (BelgeAdlari.TryGetValue(belge, out var ad)) return ad;
        var s = belge.Replace('-', ' ').Replace('_', ' ');
        return s.Length == 0 ? s : char.ToUpper(s[0], Bicim.Kultur) + s[1..];
    }

    /// <summary>Belgenin kayıtlı koşulu bu kayıt için tutuyor mu; koşulu olmayan belge her zaman uygundur.</summary>
    public bool BelgeUygun(string belge, Kayit kayit)
        => !Davranis.BelgeKosullari.TryGetValue(belge, out var kosul) || kosul(kayit, this);

    /// <summary>Kaydın belgesini başlığıyla bütün bir HTML sayfası olarak üretir.</summary>
    public string BelgeHtml(string belge, string varlik, long id)
    {
        var v = Varlik(varlik);
        var ad = BelgeAdi(belge);
        if (!v.Belgeler.Contains(belge)) throw new Hata(v.Etiket + " için tanımsız belge: " + belge);
        var kayit = Bul(varlik, id) ?? throw new Hata("Kayıt bulunamadı: " + varlik + " #" + id);
        if (!Davranis.BelgeYazicilari.TryGetValue(belge, out var yaz)) throw new Hata(ad + " için belge yazıcısı kayıtlı değil.");
        if (!BelgeUygun(belge, kayit)) throw new Hata(ad + " bu kayıt için basılamaz.");
        var b = new BelgeYazici();
        yaz(b, kayit, this);
        return b.Html(Ayar("firma_adi", ""), ad, Saat.Simdi);
    }
}
