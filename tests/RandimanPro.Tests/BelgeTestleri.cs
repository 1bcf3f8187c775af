/*
 * Each test loads the demo data set and asks the program to render printable HTML documents for
 * real records. The acceptance slip and the payment statement are checked for their key rows and
 * for the amount written out in words. The tests also cover the rejection report variant, when a
 * document may be printed at all, and the escaping of user-entered text.
 */
using CY.Veri;
using Xunit;

namespace RandimanPro.Tests;

/// <summary>Kabul fişi ve hakediş dökümü: programın kendi belge yazıcıları, demo verisi üzerinde.</summary>
public class BelgeTestleri
{
    /// <summary>
    /// Takes the first record that matches the condition. `Single` fails the test if the demo data
    /// has no such record.
    /// </summary>
    private static Kayit Kabul(Uygulama app, Kosul kosul) => app.Listele("kabul", kosul, limit: 1).Single();

    [Fact]
    public void Fiyatli_kabulun_fisi_miktarlari_fiyati_ve_yaziyla_tutari_gosterir()
    {
        using var o = new Ortam(demo: true);
        var app = o.App;
        // The `tutar >` key filters on the amount being greater than zero. This picks a completed,
        // priced farmer delivery, so the slip has quantities, a unit price and an amount in words.
        var k = Kabul(app, new Kosul { ["durum"] = "tamamlandi", ["karar"] = "kabul", ["kaynak_tur"] = "ciftci", ["tutar >"] = 0 });
        // The first argument names the document, the second the table and the third the record id.
        // The same record id can be refused under another document name, as the cancellation test
        // below shows.
        var html = app.BelgeHtml("kabul-fisi", "kabul", k.Id);

        Assert.StartsWith("<!DOCTYPE html>", html);
        Assert.Contains(app.Ayar("firma_adi"), html);
        Assert.Contains("<h1>Kabul fişi</h1>", html);
        Assert.Contains("<b>" + k.Metin("no") + "</b>", html);
        Assert.Contains(Tr.SayiBicim(k.Ondalik("net_urun_kg")) + " kg", html);
        // The expected strings are built with the program's own number and money formatting, so
        // they stay correct whatever the demo values are.
        Assert.Contains("<th>Ödenecek miktar</th><td>" + Tr.SayiBicim(k.Ondalik("odenecek_kg")) + " kg", html);
        Assert.Contains("<th>Birim fiyat</th><td>" + Tr.ParaBicim(k["birim_fiyat_ton"], "₺") + "/ton", html);
        Assert.Contains("Yalnız " + Tr.Yaziyla(k["tutar"]) + ".", html);
        Assert.DoesNotContain("RET TUTANAĞI", html);
    }

    [Fact]
    public void Ret_edilen_kabulun_fisi_gerekceli_ret_tutanagidir()
    {
        using var o = new Ortam(demo: true);
        var app = o.App;
        // A rejected delivery has no price. Its slip swaps the payment section for a report that
        // must carry the stored rejection reason.
        var k = Kabul(app, new Kosul { ["karar"] = "ret" });
        var html = app.BelgeHtml("kabul-fisi", "kabul", k.Id);

        Assert.NotEmpty(k.Metin("karar_gerekcesi"));
        Assert.Contains("<b>RET TUTANAĞI</b>", html);
        Assert.Contains("<b>Ret gerekçesi:</b> " + k.Metin("karar_gerekcesi"), html);
        // "Yalnız" only starts the amount-in-words line. Its absence shows that a rejected
        // delivery prints no payable amount.
        Assert.DoesNotContain("Yalnız", html);
    }

    [Fact]
    public void Iptal_edilen_kabulun_fisi_ve_tabloya_ait_olmayan_belge_basilmaz()
    {
        using var o = new Ortam(demo: true);
        var app = o.App;
        var id = Kabul(app, new Kosul { ["durum"] = "kantarda" }).Id;
        // A delivery still on the weighbridge may be printed, so the later refusal comes only from
        // the status change.
        Assert.True(app.BelgeUygun("kabul-fisi", app.Bul("kabul", id)));

        Rp.Guncelle(app, "kabul", id, new Kayit { ["durum"] = "iptal" });

        Assert.False(app.BelgeUygun("kabul-fisi", app.Bul("kabul", id)));
        // Once cancelled, rendering throws as well as reporting unsuitable. A document built for
        // the payment-statement table is also refused for a delivery id.
        Assert.Throws<Hata>(() => app.BelgeHtml("kabul-fisi", "kabul", id));
        Assert.Throws<Hata>(() => app.BelgeHtml("hakedis-dokumu", "kabul", id));
    }

    [Fact]
    public void Hakedis_dokumu_kabulleri_kesintileri_ve_neti_listeler()
    {
        using var o = new Ortam(demo: true);
        var app = o.App;
        // Only a statement with a withholding amount above zero is taken, so both deduction lines
        // have non-zero values to find.
        var m = app.Listele("mustahsil_makbuz", new Kosul { ["stopaj_tutar >"] = 0 }, limit: 1).Single();
        var html = app.BelgeHtml("hakedis-dokumu", "mustahsil_makbuz", m.Id);

        Assert.Contains("<h1>Hakediş dökümü</h1>", html);
        var kalemler = app.Kalemler("mustahsil_makbuz", m.Id);
        Assert.NotEmpty(kalemler);
        // Each line item points to a delivery through `kabul_id`. The statement must list that
        // delivery's number in its own table cell.
        foreach (var kalem in kalemler) Assert.Contains("<td>" + app.Bul("kabul", kalem.Tam("kabul_id")).Metin("no") + "</td>", html);
        Assert.Contains("− " + Tr.ParaBicim(m["stopaj_tutar"], "₺"), html);
        Assert.Contains("− " + Tr.ParaBicim(m["bagkur_tutar"], "₺"), html);
        Assert.Contains("<th>Net ödenecek</th><td>" + Tr.ParaBicim(m["net_odenecek"], "₺"), html);
        Assert.Contains("Yalnız " + Tr.Yaziyla(m["net_odenecek"]) + ".", html);
    }

    [Fact]
    public void Kullanici_metnindeki_isaretleme_ve_html_duz_metin_basilir()
    {
        using var o = new Ortam(demo: true);
        var app = o.App;
        var k = Kabul(app, new Kosul { ["karar"] = "ret" });
        // The farmer's title is overwritten with markdown-like asterisks, an HTML tag and an
        // ampersand. This is the text that must come out literally.
        Rp.Guncelle(app, "cari", k.Tam("cari_id"), new Kayit { ["unvan"] = "**Kalın** <b>Ali</b> & Oğul" });
        var html = app.BelgeHtml("kabul-fisi", "kabul", k.Id);

        // The tag and the ampersand must appear entity-escaped, and the asterisks must appear
        // unchanged. The next two assertions prove that neither the markup nor the tag was turned
        // into bold text.
        Assert.Contains("<td>**Kalın** &lt;b&gt;Ali&lt;/b&gt; &amp; Oğul</td>", html);
        Assert.DoesNotContain("<b>Kalın</b>", html);
        Assert.DoesNotContain("<b>Ali", html);
    }
}
