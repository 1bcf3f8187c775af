/*
 * Builds two report pages as WPF control trees: ton-weighted quality figures per village for one
 * season, and a backward and forward trace of one finished-goods lot. Each page method reads its
 * input from the page context, then builds a selector whose chosen value is written into
 * b.Parametreler before b.Yenile() is called. The page is then rebuilt from that parameter, and no
 * other state is kept between calls. Rp supplies the data and Ui and Tr render and format it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Controls;
using CY.Arayuz;
using CY.Veri;

namespace RandimanPro;

// Ürün ve mahsul raporları.
// - Köy kalite performansı: seçilen sezonda alım yapılan her köy için mal hangi kalitede
//   geldi — protein / HL / nem / süne / yaş gluten ağırlıklı ortalamaları, geçen sezonun
//   proteini ve tonajı ile birlikte.
// - Lot izleme: bir mamul lotunun (çuval) geriye doğru (üretim partisi → paçal → silolar →
//   kabuller, çiftçiler ve köyler) ve ileriye doğru (hangi sevkiyatlardan hangi müşterilere)
//   zinciri. Geri çağırma için.
public static class RpRaporlar
{
    /// <summary>
    /// Used for year strings and counts so that option values and the selected value compare as the
    /// same text under any system culture.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    // Köy performansı: seçilen sezonda alım yapılan her köy nasıl karşıladı (ağırlıklı ort.).
    public static object KoyKalite(Uygulama app, SayfaBaglami b)
    {
        int buYil = Saat.Simdi.Year;
        // A missing or non-numeric "yil" gives 0, and the range check below turns that into the
        // current year, as it does for a value like 1999.
        int yil = Cevir.SayisalMi(b.Al("yil")) ? (int)Cevir.Tam(b.Al("yil")) : 0;
        if (yil < 2000 || yil > 2100) yil = buYil;
        // The offered seasons run from buYil + 1 down to buYil - 6, eight in all.
        var yillar = Enumerable.Range(0, 8).Select(i => buYil + 1 - i).ToList();
        // A valid year outside that window, such as 2003, is appended so the selector can still
        // show it as selected.
        if (!yillar.Contains(yil)) yillar.Add(yil);
        var yilSec = Ui.Secim("Sezon yılı", yillar.Select(y => new SecimOgesi(y.ToString(Inv), y.ToString(Inv))),
            yil.ToString(Inv));
        yilSec.Width = 160;
        // The button only stores the choice and rebuilds, and the report is recomputed from the
        // parameter on the next call.
        Button kosFiltre = Ui.Buton("Göster", "ikincil", "filtre", () =>
        { b.Parametreler["yil"] = yilSec.SeciliDeger; b.Yenile(); });
        kosFiltre.VerticalAlignment = System.Windows.VerticalAlignment.Bottom;

        // When a village has no current-season data (Bu is null), its count shows 0, its tonnage
        // shows 0, and the averages show "—". Kg is divided by 1000 before formatting, so 340250
        // kg is passed to SayiBicim as 340.25 with one decimal.
        List<object[]> satirlar = Rp.KoyKalite(app, yil).Select(x => new object[]
        {
            x.Yer,
            (x.Bu?.Adet ?? 0).ToString(Inv), Tr.SayiBicim(((x.Bu?.Kg ?? 0m) / 1000m), 1),
            x.Bu?.Ort("protein", 2) ?? "—", x.Bu?.Ort("hektolitre", 1) ?? "—", x.Bu?.Ort("nem", 2) ?? "—",
            x.Bu?.Ort("sune", 2) ?? "—", x.Bu?.Ort("yas_gluten", 1) ?? "—",
            (x.Gecen?.Ort("protein", 2) ?? "—") + " / " + Tr.SayiBicim(((x.Gecen?.Kg ?? 0m) / 1000m), 1) + " t"
        }).ToList();
        // The nine columns must stay in the same order as the nine values built for each row
        // above.
        TabloGorunumu tablo = Ui.Tablo(new[]
        {
            new TabloSutunu("İl / ilçe / köy", false, "2*", 200),
            new TabloSutunu("Araç", true), new TabloSutunu("Ton", true),
            new TabloSutunu("Protein", true), new TabloSutunu("HL", true), new TabloSutunu("Nem", true), new TabloSutunu("Süne", true), new TabloSutunu("Gluten", true),
            new TabloSutunu("Geçen sezon protein / ton", true)
        }, satirlar, bosMetin: "Bu sezonda tamamlanmış kabul yok.");

        return Ui.Dikey(16,
            Ui.Kart(Ui.Yatay(10, yilSec, kosFiltre)),
            Ui.Kart(Ui.GenisTablo(tablo, 900), "Bölge ve köy kalite haritası (ton ağırlıklı ortalama)"),
            Ui.Ipucu("Ortalamalar teslim edilen net ürün kg ile ağırlıklandırılır (ret edilenler dahil; " +
                "köyün gerçek kalite profilini gösterir). Bir sonraki sezonun alım bölgesi ve fiyat " +
                "stratejisi için kullanın."));
    }

    // Lot izleme: geri çağırma soruşturması için derinlik göstergesi (hem geri hem ileri zincir).
    public static object LotIzleme(Uygulama app, SayfaBaglami b)
    {
        // An empty lot number means no lot is chosen yet.
        string lotNo = Rp.Metin(b.Al("lot"));
        List<string> lotlar = Rp.LotNumaralari(app);
        // A lot taken from the parameter but missing from the known list is put first so the
        // selector can still show it.
        if (lotNo.Length > 0 && !lotlar.Contains(lotNo)) lotlar.Insert(0, lotNo);

        var lotSec = Ui.Secim("Lot", lotlar.Select(l => new SecimOgesi(l, l)),
            lotNo.Length > 0 ? lotNo : null, "Lot seçin");
        lotSec.Width = 300;
        Button izle = Ui.Buton("İzle", "ikincil", "ara", () =>
        { b.Parametreler["lot"] = lotSec.SeciliDeger; b.Yenile(); });
        izle.VerticalAlignment = System.Windows.VerticalAlignment.Bottom;
        // Changing the selection rebuilds at once, which does the same thing as pressing İzle.
        lotSec.Degisti += (_, _) => { b.Parametreler["lot"] = lotSec.SeciliDeger; b.Yenile(); };

        Yigin sayfa = Ui.Dikey(16, Ui.Kart(Ui.Yatay(10, lotSec, izle)));
        // With no lot chosen, the page shows only the selector and a prompt, and no trace is
        // queried.
        if (lotNo.Length == 0)
        {
            sayfa.Children.Add(Ui.Kart(Ui.Bos("Geri ve ileri izleme için bir mamul lotu seçin " +
                "(çuval etiketindeki lot no).", "ara")));
            return sayfa;
        }
        Rp.LotIzlemeSonucu s = Rp.LotIzleme(app, lotNo);
        // A null result stops the page after the warning, so everything below can rely on s.
        if (s == null) { sayfa.Children.Add(Ui.Uyari("Lot bulunamadı.", "hata")); return sayfa; }
        // Either value may be null, and the identity card then shows "—". Mamul analizi also shows
        // "—" when there is no production batch.
        Kayit parti = s.Parti, pacal = s.Pacal;

        sayfa.Children.Add(Ui.Kart(Ui.TanimListesi(new[]
        {
            ("Lot", (object)Ui.ZenginYazi((lotNo, true), " · " + app.GorunumAdi("urun", s.Kalem.Tam("urun_id")))),
            ("Üretim partisi", parti != null
                ? (object)Ui.Yatay(6, Ui.Baglanti(parti.Metin("parti_no"),
                        alTiklandi: () => Gezgin.Ac("uretim_partisi", parti.Id)),
                    Ui.Yazi("· " + Tr.TarihSaatBicim(parti["bitis"]) + " ·", gri: true, boyut: 13),
                    Ui.SecimRozeti(app, "uretim_partisi", "durum", parti["durum"]))
                : (object)Ui.Yazi("—", italik: true)),
            ("Paçal", pacal != null
                ? (object)Ui.Yatay(6, Ui.Baglanti((pacal.Metin("no") + " " + pacal.Metin("ad")).Trim(),
                        alTiklandi: () => Gezgin.Ac("pacal", pacal.Id)),
                    Ui.Yazi("· uygulama " + Tr.TarihSaatBicim(pacal["uygulama_zamani"]), gri: true, boyut: 13))
                : (object)Ui.Yazi("—", italik: true)),
            ("Mamul analizi", (object)(parti == null ? "—" :
                "Nem " + Tr.SayiKisa(parti.Ondalik("mamul_nem"), 2) +
                " · kül " + Tr.SayiKisa(parti.Ondalik("mamul_kul"), 3) +
                " · protein " + Tr.SayiKisa(parti.Ondalik("mamul_protein"), 2)))
        }), "Lot kimliği"));

        List<object[]> geri = s.Geri.Select(g =>
        {
            // The id is copied into a local so the link's click handler keeps only the number.
            long kid = g.kabul.Id;
            return new object[]
            {
                g.silo?.Metin("kod"), Ui.Baglanti(g.kabul.Metin("no"),
                    alTiklandi: () => Gezgin.Ac("kabul", kid)),
                Tr.TarihBicim(Rp.Gun(g.kabul["tarih_saat"])), app.GorunumAdi("cari", g.kabul.Tam("cari_id")),
                (g.kabul.Metin("mensei_ilce") + " / " + g.kabul.Metin("mensei_koy")).Trim(' ', '/'),
                Tr.SayiBicim(g.kabul.Ondalik("net_urun_kg"), 0),
                "P " + Tr.SayiKisa(g.kabul.Ondalik("protein"), 2) + " · HL " + Tr.SayiKisa(g.kabul.Ondalik("hektolitre"), 1)
            };
        }).ToList();
        sayfa.Children.Add(Ui.Kart(Ui.GenisTablo(Ui.Tablo(new[]
        {
            new TabloSutunu("Silo", false), new TabloSutunu("Kabul", false), new TabloSutunu("Tarih", false),
            new TabloSutunu("Teslim eden", false, "2*", 140), new TabloSutunu("İlçe / köy", false, "*", 110),
            new TabloSutunu("Kg", true), new TabloSutunu("Analiz", false)
        }, geri, bosMetin: "Paçal bağlantısı yok ya da silo kaynağı bulunamadı."), 900),
            "Geriye doğru: silolar, kabuller, çiftçiler ve köyler"));

        List<object[]> ileri = s.Ileri.Select(x =>
        {
            // The link opens the record from the "sid" column of the shipment row, not from its
            // Id.
            long sid = x.sevkiyat.Tam("sid");
            return new object[]
            {
                Ui.Baglanti(x.sevkiyat.Metin("no"), alTiklandi: () => Gezgin.Ac("sevkiyat", sid)),
                Tr.TarihSaatBicim(x.sevkiyat["tarih_saat"]), x.musteri?.Metin("unvan"),
                Tr.TelefonBicim(x.musteri?.Metin("telefon")),
                ((x.musteri?.Metin("ilce") ?? "") + " / " + (x.musteri?.Metin("il") ?? "")).Trim(' ', '/'),
                x.sevkiyat.Tam("cuval_adedi").ToString(Inv), Tr.SayiBicim(x.sevkiyat.Ondalik("miktar_kg"), 0)
            };
        }).ToList();
        // The export repeats the on-screen columns but passes the sack count and kg as raw numbers
        // instead of formatted text. The file name is built from the lot number.
        Button geriExcel = Ui.Buton("Geri çağırma listesi (Excel)", "hayalet", "indir", () =>
            DisaAktar.Tablo(app, "geri-cagirma-" + lotNo, "Geri çağırma",
                new[] { "Sevkiyat", "Tarih", "Müşteri", "Telefon", "İlçe / il", "Çuval", "Kg" },
                s.Ileri.Select(x => new object[]
                {
                    x.sevkiyat.Metin("no"), Tr.TarihSaatBicim(x.sevkiyat["tarih_saat"]), x.musteri?.Metin("unvan"),
                    Tr.TelefonBicim(x.musteri?.Metin("telefon")),
                    ((x.musteri?.Metin("ilce") ?? "") + " / " + (x.musteri?.Metin("il") ?? "")).Trim(' ', '/'),
                    x.sevkiyat.Tam("cuval_adedi"), x.sevkiyat.Ondalik("miktar_kg")
                })));
        // The footer row puts "Toplam" under Çuval and s.IleriToplam under Kg. The Excel button is
        // attached only when there is at least one shipment row.
        sayfa.Children.Add(Ui.Kart(Ui.GenisTablo(Ui.Tablo(new[]
        {
            new TabloSutunu("Sevkiyat", false), new TabloSutunu("Tarih", false),
            new TabloSutunu("Müşteri", false, "2*", 150), new TabloSutunu("Telefon", false),
            new TabloSutunu("İlçe / il", false, "*", 110), new TabloSutunu("Çuval", true), new TabloSutunu("Kg", true)
        }, ileri, new object[] { null, null, null, null, null, Ui.Kalin("Toplam"), Ui.Kalin(Tr.SayiBicim(s.IleriToplam, 0)) },
        bosMetin: "Bu lottan sevkiyat yok."), 900),
            "İleriye doğru: geri çağırma listesi", ileri.Count > 0 ? geriExcel : null));
        sayfa.Children.Add(Ui.Ipucu("Geri yön: paçal uygulandığı anda silolarda bulunan mal, silonun en son " +
            "boşaldığı andan sonraki kabullerden ve (transferle gelmişse) kaynak silodan " +
            "izlenir. Liste Excel'e aktarılarak geri çağırma tutanağına eklenebilir."));
        return sayfa;
    }
}
