/*
 * Builds a page where the user picks a target product, a total wheat amount and a set of grain
 * silos, then searches the ticked silos for blends and shows them as cards. The page keeps its
 * state in the context parameters "urun", "toplam" and "silo": the search button writes them and
 * calls b.Yenile, and the next Ciz call reads them back, so each search is one redraw. Ciz runs
 * EnUcuzPacal only when the parsed silo list is non-empty. Each card can pass its silo ids and
 * percentages to OneriKaydet, which stores a draft pacal. A table at the end compares predicted
 * and measured values for applied pacals.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CY.Arayuz;
using CY.Veri;
using static RandimanPro.Rp;

namespace RandimanPro;

/// <summary>
/// Paçal Hesap: verilen toplam buğday miktarı için, seçilen silolardan karışımı
/// oluşturacak en ucuz kompozisyonu arar. Hedefleri sağlayan öneriler listelenir;
/// bulunamazsa en az ihlalli seçenek gösterilir. Öneri taslak paçal olarak kaydedilebilir.
/// </summary>
public static class PacalHesapSayfasi
{
    /// <summary>Paçal hedefi seçilebilir etkin ürünler: un ve bulgur grupları.</summary>
    public static List<Kayit> HedefUrunler(Uygulama app) => app.Listele("urun",
        new Kosul { ["grup"] = new[] { "un", "bulgur" }, ["aktif"] = 1 }, "ad ASC");

    /// <summary>Virgülle ayrılmış metinden geçerli ve pozitif silo kimlikleri.</summary>
    public static List<long> SeciliSilolar(string? deger) => (deger ?? string.Empty)
        .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
        .Where(Cevir.SayisalMi).Select(Cevir.Tam).Where(x => x > 0).Distinct().ToList();

    /// <summary>Aramanın sonucunu taslak paçal ve seçili silolarına kaydeder.</summary>
    public static long OneriKaydet(Uygulama app, long urunId, decimal toplam, IReadOnlyList<long> siloIdler, IReadOnlyList<int> oranlar)
    {
        // Silo ids and percentages are paired by index. An index past the end of oranlar, or a
        // percentage of zero or less, is skipped. For example, ids [4, 7, 9] with [60, 40, 0] give
        // two items.
        var kalemler = new List<Kayit>();
        for (int i = 0; i < siloIdler.Count; i++)
            if (i < oranlar.Count && oranlar[i] > 0)
                kalemler.Add(new Kayit { ["silo_id"] = siloIdler[i], ["oran_yuzde"] = oranlar[i] });
        // When the product is not found, urun is null: the name falls back to "Paçal",
        // hedef_urun_id is stored as null, and the non-bulgur branch picks the flour mill with a
        // moisture target of 16.
        var urun = app.Bul("urun", urunId);
        bool bulgur = urun?.Metin("grup") == "bulgur";
        // The name is the product name plus the current day, month and time. The returned value is
        // used by callers as the id of the new record.
        return app.Kaydet("pacal", new Kayit
        {
            ["ad"] = (urun?.Metin("ad") ?? "Paçal") + " " + Saat.Simdi.ToString("dd.MM HH:mm", Bicim.Kultur),
            ["tarih"] = Tr.Bugun(), ["hat"] = bulgur ? "bulgur_hatti" : "un_degirmeni",
            ["hedef_urun_id"] = urun?.Id, ["toplam_kg"] = toplam, ["tav_hedef_nem"] = bulgur ? 0 : 16,
            ["durum"] = "taslak",
        }, null, kalemler);
    }

    /// <summary>
    /// Runs on every redraw and rebuilds the whole page from the context parameters. It runs the
    /// search only when at least one silo id was parsed, and it always adds the history card at the
    /// end.
    /// </summary>
    public static object? Ciz(Uygulama app, SayfaBaglami b)
    {
        var urunler = HedefUrunler(app);
        // A missing or non-numeric "urun" gives 0, which then becomes the first target product. If
        // there are no target products, it stays 0 and urun is null.
        long urunId = Cevir.SayisalMi(b.Al("urun")) ? Cevir.Tam(b.Al("urun")) : 0;
        if (urunId == 0) urunId = urunler.FirstOrDefault()?.Id ?? 0;
        var urun = urunId != 0 ? app.Bul("urun", urunId) : null;
        // When Sayi yields null for the "toplam" parameter, the total defaults to 300000 kg.
        decimal toplam = Sayi(b.Al("toplam")) ?? 300000m;
        // This parsed list decides whether a search runs, and it also restores the ticks on the
        // boxes below.
        var secili = SeciliSilolar(b.Al("silo"));
        var siloKayitlari = app.Listele("silo", new Kosul { ["tip"] = "hububat_silosu" }, "sira ASC, kod ASC");

        var urunSec = Ui.Secim("Hedef ürün", urunler.Select(u => new SecimOgesi(u.Id.ToString(Bicim.Kultur), u.Metin("ad"))),
            urunId == 0 ? null : urunId.ToString(Bicim.Kultur));
        var toplamKutu = Ui.Sayi("Toplam buğday (kg)", toplam, 0, "kg");
        // Silo seçim kutuları: fumigasyonda olanlar kilitli, boşlar kapalı; seçilenler geri yüklenir.
        var kutular = new List<(long Id, CheckBox Kutu)>();
        var silolar = new WrapPanel();
        foreach (var s in siloKayitlari)
        {
            // Locked or empty silos stay visible but are disabled and dimmed to 0.55 opacity.
            bool kilit = FumigasyonKilitli(s);
            bool bos = s.Ondalik("stok_kg") <= 0;
            // Silo etiketi: stok, protein, düşme sayısı, maliyet ve fumigasyon durumu.
            var etiket = Ui.ZenginYazi((s.Metin("kod"), true),
                " " + Ton(s.Ondalik("stok_kg"), 0) + " · P " + Tr.SayiKisa(s.Ondalik("ort_protein")) +
                " · FN " + Tr.SayiKisa(s.Ondalik("ort_dusme_sayisi"), 0) + " · " + Tr.ParaBicim(s["ort_maliyet_ton"], "₺") + "/t" +
                (kilit ? " · fumigasyon" : string.Empty));
            etiket.FontSize = 12.5;
            // A tick is restored from secili even on a disabled box, which is why the button
            // filters on IsEnabled.
            var kutu = new CheckBox { Content = etiket, IsChecked = secili.Contains(s.Id), IsEnabled = !kilit && !bos, VerticalContentAlignment = VerticalAlignment.Center };
            var satir = new Border { Child = kutu, Padding = new Thickness(8, 6, 8, 6), Margin = new Thickness(0, 0, 6, 6), CornerRadius = new CornerRadius(8),
                BorderThickness = new Thickness(1), Width = 330, Opacity = (kilit || bos) ? 0.55 : 1 };
            // The brush is bound as a resource reference, so it follows the LineBrush resource
            // rather than a fixed colour.
            satir.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
            silolar.Children.Add(satir);
            // Each box is kept with its silo id so the button can rebuild the "silo" parameter
            // from the current ticks.
            kutular.Add((s.Id, kutu));
        }

        // Seçili ürünün hedefleri ürün kartından okunur; boş alanlar hedefsiz sayılır.
        var hedefler = new List<string>();
        if (urun != null)
            foreach (var (_, enAz, enCok, etiket) in Hedefler)
            {
                // Each Hedefler entry names optional minimum and maximum fields on the product
                // record, and either may be null. With both set to 12 and 14, the text reads like
                // "label ≥ 12, ≤ 14". With only a maximum, it reads "label ≤ 14". If both values
                // are empty, the entry is left out.
                var enAzDeger = enAz == null ? null : Sayi(urun[enAz]); var enCokDeger = enCok == null ? null : Sayi(urun[enCok]);
                if (enAzDeger != null || enCokDeger != null)
                    hedefler.Add(etiket + " " + (enAzDeger != null ? "≥ " + Tr.SayiKisa(enAzDeger) : string.Empty)
                        + (enAzDeger != null && enCokDeger != null ? ", " : string.Empty) + (enCokDeger != null ? "≤ " + Tr.SayiKisa(enCokDeger) : string.Empty));
            }
        var hesap = Ui.Buton("En ucuz paçalı bul", "ana", "hesap", () =>
        {
            // The button only stores the choices and redraws. The search itself happens in the
            // next Ciz call.
            b.Parametreler["urun"] = urunSec.SeciliDeger;
            // The amount is stored as text so the next draw parses it back through Sayi.
            b.Parametreler["toplam"] = Cevir.Metin(toplamKutu.Deger);
            // Only ticked boxes that can be ticked are kept; a restored tick on a locked or empty
            // silo is dropped, so it never reaches the search.
            b.Parametreler["silo"] = string.Join(",", kutular.Where(x => x.Kutu.IsChecked == true && x.Kutu.IsEnabled).Select(x => x.Id.ToString(Bicim.Kultur)));
            b.Yenile();
        });
        // Without any grain silo rows, an empty-state message replaces the checkbox panel.
        var siloBolumu = silolar.Children.Count > 0 ? silolar : Ui.Bos("Hububat silosu tanımlı değil.", "depo");
        var govde = Ui.Dikey(10, Ui.Form((urunSec, AlanGenisligi.Yarim), (toplamKutu, AlanGenisligi.Ceyrek)),
            Ui.Yazi("Hedefler (ürün kartından): " + (hedefler.Count > 0 ? string.Join(" · ", hedefler) : "tanımlı değil"), gri: true, boyut: 13),
            siloBolumu, Ui.Ipucu("En çok 5 silo seçin; fumigasyon kilitli ve boş silolar seçilemez."), Ui.Yatay(8, hesap));
        var kart = Ui.Kart(govde, "Hedef ve silolar");

        var icerik = Ui.Dikey(16, kart);
        if (secili.Count > 0)
        {
            // The stopwatch times only the search call, and the time is shown in the hint below
            // the results.
            var kronometre = Stopwatch.StartNew();
            var sonuc = EnUcuzPacal(app, secili, toplam, urun, 3);
            kronometre.Stop();
            var kodlar = sonuc.Silolar.Select(s => s.Metin("kod")).ToList();
            // When no candidate meets the targets, only the closest one is listed. If that is null
            // too, no card is drawn and only the warning appears.
            var listelenecekler = sonuc.Uygun.Count > 0 ? sonuc.Uygun
                : (sonuc.EnYakin == null ? new List<PacalAdayi>() : new List<PacalAdayi> { sonuc.EnYakin });
            if (sonuc.Uygun.Count == 0)
                icerik.Children.Add(Ui.Uyari(sonuc.EnYakin != null
                    ? "Hedefleri sağlayan kombinasyon yok; en az ihlalli seçenek gösteriliyor: " + string.Join("; ", sonuc.EnYakin.Sapma)
                    : "Seçilen silolarda yeterli stok ya da kalite verisi yok."));

            var kartlar = new List<UIElement>();
            int sira = 0;
            // sira starts at 1. The first card gets the primary save button style, and when
            // candidates are valid its heading is "1. öneri".
            foreach (var oneri in listelenecekler) { sira++; kartlar.Add(OneriKarti(app, b, oneri, sonuc, kodlar, urun, urunId, toplam, sira)); }
            if (kartlar.Count > 0) icerik.Children.Add(Ui.Izgara(kartlar, 3, 16, 320));
            // The hint states the estimation formula; for example, FN 350 gives LN = 6000 / 300 =
            // 20.
            icerik.Children.Add(Ui.Ipucu(Tr.SayiBicim(sonuc.Taranan, 0) + " kombinasyon " + Tr.SayiKisa((decimal)kronometre.Elapsed.TotalSeconds) + " saniyede tarandı. Protein, gluten, sedimantasyon, hektolitre, nem ve süne doğrusal; FN sıvılaşma sayısı yöntemiyle (LN = 6000 / (FN − 50)) tahmin edilir. Tahmin yol göstericidir, son karar laboranttadır."));
        }

        icerik.Children.Add(Ui.Kart(Ui.GenisTablo(GecmisTablosu(app), 860), "Geçmiş paçallar: tahmin ile gerçekleşen"));
        return icerik;
    }

    // Aday kartı: oranlar, tahmin tablosu, uygunluk durumu, kaydetme işlemi.
    private static UIElement OneriKarti(Uygulama app, SayfaBaglami b, PacalAdayi oneri, PacalAramasi sonuc,
        List<string> kodlar, Kayit? urun, long urunId, decimal toplam, int sira)
    {
        // The same constant drives both the water calculation and the row label, so they cannot
        // disagree.
        const int tavNem = 16; // Tav hedefi: %16 nem.
        var oranParcalari = new List<object>();
        // Oranlar is aligned by index with kodlar, which comes from sonuc.Silolar. Zero
        // percentages are skipped, and the separator is added only between shown parts. For
        // example, 35% of 300000 kg shows as 105000 kg.
        for (int i = 0; i < oneri.Oranlar.Count; i++)
        {
            int oran = oneri.Oranlar[i];
            if (oran <= 0) continue;
            if (oranParcalari.Count > 0) oranParcalari.Add(" · ");
            oranParcalari.Add((kodlar[i], true));
            oranParcalari.Add(" %" + oran + " (" + Tr.SayiBicim(toplam * oran / 100m, 0) + " kg)");
        }
        // Water is computed only for the "un" group. For any other group, or when TavSuyu gives
        // zero or less, the row shows a dash.
        decimal su = urun?.Metin("grup") == "un" ? TavSuyu(toplam, oneri["nem"], tavNem) : 0m;
        var govde = Ui.Dikey(10, Ui.ZenginYazi(oranParcalari.ToArray()), Ui.TanimListesi(new[]
        {
            new KeyValuePair<string, object>("Ton maliyeti", Ui.Kalin(Tr.ParaBicim(oneri.MaliyetTon, "₺"))),
            new KeyValuePair<string, object>("Protein / gluten", Tr.SayiKisa(oneri["protein"].GetValueOrDefault()) + " / " + Tr.SayiKisa(oneri["yas_gluten"].GetValueOrDefault(), 1)),
            new KeyValuePair<string, object>("Sedimantasyon / hektolitre", Tr.SayiKisa(oneri["sedimantasyon"].GetValueOrDefault(), 0) + " / " + Tr.SayiKisa(oneri["hektolitre"].GetValueOrDefault(), 1)),
            new KeyValuePair<string, object>("FN (sıvılaşma) / süne", Tr.SayiKisa(oneri["dusme_sayisi"].GetValueOrDefault(), 0) + " / " + Tr.SayiKisa(oneri["sune"].GetValueOrDefault(), 2)),
            new KeyValuePair<string, object>("Tav (hedef %" + tavNem + ")", su > 0 ? Tr.SayiBicim(su, 0) + " litre su (nem " + Tr.SayiKisa(oneri["nem"].GetValueOrDefault(), 2) + ")" : "—"),
        }, 1));
        // Sapma holds the target violations of this candidate; when present, they are shown as an
        // error-styled warning.
        if (oneri.Sapma.Count > 0) govde.Children.Add(Ui.Uyari("Hedef dışı: " + string.Join("; ", oneri.Sapma), "hata"));

        // Üretim rolündekiler öneriyi taslak paçal olarak kaydedebilir.
        if (Rol(app, "uretim"))
        {
            // The ids and percentages are copied into lists before the closure captures them, so a
            // later save uses the values from this draw.
            var siloIdler = sonuc.Silolar.Select(s => s.Id).ToList();
            var oranListesi = oneri.Oranlar.ToList();
            govde.Children.Add(Ui.Yatay(8, Ui.Buton("Taslak paçal olarak kaydet", sira == 1 ? "ana" : "ikincil", "kaydet",
                () =>
                {
                    long id = 0;
                    // When the save reports success, the user is notified, the new id is announced
                    // and the pacal record is opened; otherwise the page is redrawn.
                    if (KayitIslemleri.Dene(app, () => { id = OneriKaydet(app, urunId, toplam, siloIdler, oranListesi); }))
                    {
                        app.Bildir("basari", "Taslak paçal kaydedildi. Kontrol edip onaylayın; \"Uygulandı\" yapılınca silolardan tüketim yazılır.");
                        KayitIslemleri.Duyur("pacal", id); Gezgin.Ac("pacal", id);
                    }
                    else b.Yenile();
                })));
        }

        // The heading tells the user whether the card is a ranked valid candidate or the fallback
        // closest option.
        return Ui.Kart(govde, sonuc.Uygun.Count > 0 ? sira + ". öneri" : "En yakın seçenek");
    }

    // Geçmiş paçallarda tahmin/gerçekleşen karşılaştırması.
    private static UIElement GecmisTablosu(Uygulama app)
    {
        // Only pacals in the "uygulandi" state are listed, newest date first.
        var pacallar = app.Listele("pacal", new Kosul { ["durum"] = "uygulandi" }, "tarih DESC", 8);
        var satirlar = new List<object[]>();
        foreach (var p in pacallar)
        {
            // Averages the production batches of this pacal, leaving out rows where mamul_protein
            // is null. The pacal id is passed as a query parameter.
            var gercek = app.Db.Satir("SELECT AVG(`mamul_protein`) AS p, AVG(`mamul_fn`) AS fn, AVG(`randiman`) AS r FROM `uretim_partisi` WHERE `pacal_id` = ? AND `mamul_protein` IS NOT NULL", p.Id);
            // The difference is measured minus predicted protein. Predicted 12.8 and measured 13.5
            // give +0.7, shown with a yellow badge because it exceeds 0.5. A difference of −0.3 is
            // shown green.
            decimal? fark = gercek?["p"] == null ? null : gercek.Ondalik("p") - p.Ondalik("tahmini_protein");
            satirlar.Add(new object[]
            {
                p.Metin("no"), app.GorunumAdi("urun", p.Tam("hedef_urun_id")),
                Tr.SayiKisa(p.Ondalik("tahmini_protein")),
                gercek?["p"] == null ? "—" : Tr.SayiKisa(gercek.Ondalik("p")),
                fark == null ? (object)"—" : Ui.Rozet((fark >= 0 ? "+" : string.Empty) + Tr.SayiKisa(fark), Math.Abs(fark.Value) > 0.5m ? "sari" : "yesil"),
                Tr.SayiKisa(p.Ondalik("tahmini_fn"), 0) + " / " + (gercek?["fn"] == null ? "—" : Tr.SayiKisa(gercek.Ondalik("fn"), 0)),
                gercek?["r"] == null ? "—" : "%" + Tr.SayiKisa(gercek.Ondalik("r")),
            });
        }
        // Each pacal adds exactly one row, in the same order, so row index i maps straight to
        // pacallar[i] when a row is clicked.
        return Ui.Tablo(new[] { new TabloSutunu("Paçal"), new TabloSutunu("Hedef ürün", false, "2*"), new TabloSutunu("Tahmini protein", true), new TabloSutunu("Mamul protein", true), new TabloSutunu("Sapma"), new TabloSutunu("FN tahmin / mamul"), new TabloSutunu("Randıman", true) },
            satirlar, null, i => Gezgin.Ac("pacal", pacallar[i].Id), bosMetin: "Uygulanmış paçal yok.");
    }
}
