/*
 * Defines a flour and bulgur mill sector on top of ArayuzSektoru. It supplies a brand description
 * and company labels, and Davranislar attaches per-table hooks keyed by table name: virtual
 * columns, detail blocks, before/after save, before delete, row colours and a default. It also
 * registers dashboards, reports, printable documents, custom pages, demo data and tests. The hook
 * bodies are one-line delegations to Rp, RpArayuz, RpBelgeler and RpRaporlar, so this class mainly
 * decides which table each rule applies to. EkranSenaryolari looks up sample records by code or
 * state and yields a screen scenario only when the records it needs exist.
 */
using System.Collections.Generic;
using System.Linq;
using CY.Arayuz;
using CY.Belge;
using CY.Veri;

namespace RandimanPro;

/// <summary>RandımanPro - bir değirmenin giriş-çıkış zincirinin tek yazılımda toplanmış hali.
///
/// Fabrikaya girip çıkan her kilo ölçülür, analiz edilir, silo bazında izlenir ve fiyatlanır; her kuruş bir belge, stok hareketi ve cari kayıtla kapanır.
///
/// </summary>
public sealed class RandimanProSektoru : ArayuzSektoru
{
    /// <summary>
    /// Each GirisMaddeleri entry holds a short key and a description separated by a pipe character.
    /// </summary>
    public override Marka Marka { get; } = new()
    {
        Ad = "RandımanPro",
        AsciiAd = "RandimanPro",
        UrunKodu = "RP",
        Sektor = "Un ve Bulgur Fabrikaları (Değirmenler)",
        Slogan = "Analize göre hububat fiyatı, silo kalitesi, paçal ve randıman",
        Renk = "#8a5a12",
        Ikon = "bugday",
        Surum = "1.0.0",
        GirisMaddeleri = new[]
        {
            "kamyon|Kantar kuyruğu, dolu / boş tartım ve analize göre anlık fiyat dökümü",
            "laboratuvar|Kalite skalasıyla nem, hektolitre, protein, FN ve süne prim / kesintisi",
            "depo|Silo bazında ağırlıklı kalite, maliyet ve fumigasyon kilidi",
            "hesap|En ucuz paçal araması, tav suyu, randıman ve görünmeyen kayıp",
            "fis|Müstahsil hakedişi, stopaj / Bağ-Kur kesintisi ve lot izlenebilirliği",
        },
    };

    public override string GirisBasligi =>
        "Analize göre hububat fiyatı, silo kalitesi, paçal ve randıman tek ekranda.";

    public override string FirmaEtiketi => "Fabrika";
    public override string FirmaOrnegi => "Örn. Toroslu Değirmencilik Un ve Bulgur San. Tic. A.Ş.";
    public override string DemoFirmaAdi => "Toroslu Değirmencilik Un ve Bulgur San. Tic. A.Ş.";

    public override void Davranislar(Davranis d)
    {
        // === Sanal sütunlar ve detay blokları ===
        d.Sanal("cari", "bakiye", (k, app) => Rp.ParaGorur(app) ? Rp.CariBakiye(app, k.Id) : null);
        // Unlike bakiye above, which yields null unless Rp.ParaGorur(app) is true, emanet_kg is
        // computed for every cari without that condition.
        d.Sanal("cari", "emanet_kg", (k, app) => Rp.EmanetKg(app, k.Id));
        d.DetayEk("cari", (k, app) => RpArayuz.CariOzeti(k, app));
        // A cari whose aktif value is empty is shown grey.
        d.SatirRengi("cari", (k, app) => Cevir.Bos(k["aktif"]) ? "gri" : null);

        // Hububat stoğu silodan, hazır ürün stok hareketlerinden okunur.
        d.Sanal("urun", "stok_kg", (k, app) => k.Metin("grup") == "hububat"
            ? app.Db.DegerOndalik("SELECT COALESCE(SUM(`stok_kg`),0) FROM `silo` WHERE `urun_id` = ?", k.Id)
            : app.Db.DegerOndalik("SELECT COALESCE(SUM(`miktar_kg`),0) FROM `stok_hareket` WHERE `urun_id` = ? AND `tur` IN ('uretim_cikti','sevk_cikis','sevk_iade')", k.Id));
        // Stock is divided by capacity converted from tons to kilograms, then scaled to a
        // percentage and rounded to one decimal. For example, 150000 kg in a 200 ton silo gives
        // 150000 / 200000 × 100 = 75.0. A capacity of zero or less returns 0 instead of dividing.
        d.Sanal("silo", "doluluk", (k, app) => k.Ondalik("kapasite_ton") > 0
            ? Rp.Yuvarla((k.Ondalik("stok_kg") / (k.Ondalik("kapasite_ton") * 1000m)) * 100m, 1) : 0m);
        d.DetayEk("silo", (k, app) => RpArayuz.SiloDetay(k, app));
        d.SilOnce("silo", (k, app) => Rp.SiloSilOnce(k, app));
        // The fumigation check comes first, so a locked silo that is also under maintenance shows
        // yellow, not red.
        d.SatirRengi("silo", (k, app) => Rp.FumigasyonKilitli(k) ? "sari" : (k.Metin("durum") == "bakimda" ? "kirmizi" : null));

        // Purchase price records pass through Rp.FiyatOnce before saving and Rp.FiyatSonra after;
        // closed prices are greyed.
        d.KaydetOnce("alim_fiyati", (f, eski, app, kalemler) => Rp.FiyatOnce(f, eski, app));
        d.KaydetSonra("alim_fiyati", (f, eski, app, kalemler) => Rp.FiyatSonra(f, app));
        d.SatirRengi("alim_fiyati", (k, app) => k.Metin("durum") == "kapandi" ? "gri" : null);

        // === Kantar ve kabul ===
        d.KaydetOnce("kabul", (k, eski, app, kalemler) => Rp.KabulOnce(k, eski, app));
        d.KaydetSonra("kabul", (k, eski, app, kalemler) => Rp.KabulSonra(k, eski, app));
        d.SilOnce("kabul", (k, app) => Rp.KabulSilOnce(k, app));
        d.DetayEk("kabul", (k, app) => RpArayuz.KabulDetay(k, app));
        // The checks run in order, and the first match wins. A rejected kabul is red even if it is
        // cancelled, and a cancelled one is grey even if it is still at the scale.
        d.SatirRengi("kabul", (k, app) => k.Metin("karar") == "ret" ? "kirmizi"
            : k.Metin("durum") == "iptal" ? "gri"
            : k.Metin("durum") == "kantarda" ? "sari"
            : k.Metin("karar") == "fiyat_bekliyor" ? "mavi" : null);

        // === Stok defteri: kayıtlar değiştirilemez, düzeltme ters hareketle yapılır ===
        d.KaydetOnce("stok_hareket", (k, eski, app, kalemler) =>
            eski is not null ? throw new Hata("Stok defteri kayıtları değiştirilemez; düzeltme ters hareketle yapılır.") : k);
        // The before-save hook above throws whenever an earlier version exists. Only newly
        // inserted movements get this far, and each one triggers a refresh of its own silo.
        d.KaydetSonra("stok_hareket", (k, eski, app, kalemler) => Rp.SiloYenile(app, k.Tam("silo_id")));
        // Negative quantities are highlighted in yellow.
        d.SatirRengi("stok_hareket", (k, app) => k.Ondalik("miktar_kg") < 0m ? "sari" : null);

        // === Paçal / randıman ve üretim partisi ===
        d.KaydetOnce("pacal", (p, eski, app, kalemler) => Rp.PacalOnce(p, eski, app, kalemler));
        d.KaydetSonra("pacal", (p, eski, app, kalemler) => Rp.PacalSonra(p, eski, app));
        d.SilOnce("pacal", (p, app) => Rp.PacalSilOnce(p));
        d.DetayEk("pacal", (p, app) => RpArayuz.PacalDetay(p, app));
        d.SatirRengi("pacal", (k, app) => k.Metin("hedef_uyum") == "sapma_var" ? "kirmizi"
            : k.Metin("durum") == "iptal" ? "gri" : null);

        d.KaydetOnce("uretim_partisi", (u, eski, app, kalemler) => Rp.UretimOnce(u, eski, app, kalemler));
        d.KaydetSonra("uretim_partisi", (u, eski, app, kalemler) => Rp.UretimSonra(u, eski, app));
        d.SilOnce("uretim_partisi", (u, app) => Rp.UretimSilOnce(u));
        d.DetayEk("uretim_partisi", (u, app) => RpArayuz.UretimDetay(u, app));
        // A loss warning or a red state wins over karantina, so such a batch is red rather than
        // yellow.
        d.SatirRengi("uretim_partisi", (k, app) => k.Bool("kayip_uyari") || k.Metin("durum") == "red" ? "kirmizi"
            : k.Metin("durum") == "karantina" ? "sari" : null);

        // === İrsaliye, müstahsil hakedişi, cari ===
        // Yeni fişte satış KDV'si ayardan gelir; girilmiş oran ezilmez.
        d.Varsayilan("sevkiyat", "kdv_orani", app => Rp.Ayar(app, "satis_kdv", 1m));
        // Shipments get their satis_kdv default from settings, with 1 as the fallback. They then
        // pass through separate before-save, after-save and before-delete checks.
        d.KaydetOnce("sevkiyat", (k, eski, app, kalemler) => Rp.SevkiyatOnce(k, eski, app, kalemler));
        d.KaydetSonra("sevkiyat", (k, eski, app, kalemler) => Rp.SevkiyatSonra(k, app));
        d.SilOnce("sevkiyat", (k, app) => Rp.SevkiyatSilOnce(k));
        d.DetayEk("sevkiyat", (k, app) => RpArayuz.SevkiyatDetay(k, app));
        // Any one of the three failed checks (risk limit, below-cost price, weight tolerance)
        // makes the row red before the state is even looked at.
        d.SatirRengi("sevkiyat", (k, app) => k.Metin("risk_kontrol") == "limit_asimi" || k.Metin("fiyat_kontrol") == "maliyet_alti"
            || k.Metin("tarti_onay") == "tolerans_disi" ? "kirmizi"
            : k.Metin("durum") == "iptal" ? "gri" : k.Metin("durum") == "hazirlaniyor" ? "sari" : null);

        d.KaydetOnce("mustahsil_makbuz", (k, eski, app, kalemler) => Rp.MakbuzOnce(k, eski, app, kalemler));
        d.KaydetSonra("mustahsil_makbuz", (k, eski, app, kalemler) => Rp.MakbuzSonra(k, app));
        d.SilOnce("mustahsil_makbuz", (k, app) => Rp.MakbuzSilOnce(k, app));
        // An approved receipt whose electronic receipt status is not yet duzenlendi is highlighted
        // yellow.
        d.SatirRengi("mustahsil_makbuz", (k, app) => k.Metin("durum") == "onaylandi" && k.Metin("e_mustahsil_durum") != "duzenlendi" ? "sari"
            : k.Metin("durum") == "iptal" ? "gri" : null);

        // Only a before-save check is registered for cari_hareket; no after-save hook exists here.
        d.KaydetOnce("cari_hareket", (h, eski, app, kalemler) => Rp.CariOnce(h));
        d.SilOnce("cari_hareket", (h, app) =>
        {
            // A movement is deletable only when all three source links are empty, as with a
            // manually entered one. Any single link blocks the delete.
            if (!Cevir.Bos(h["kabul_id"]) || !Cevir.Bos(h["mustahsil_makbuz_id"]) || !Cevir.Bos(h["sevkiyat_id"]))
                throw new Hata("Belgeden gelen cari hareket silinemez; kaynak belgeyi (kabul, hakediş, sevkiyat) iptal edin.");
        });
        // Rows with a positive debit are shown yellow.
        d.SatirRengi("cari_hareket", (k, app) => k.Ondalik("borc") > 0m ? "sari" : null);

        d.KaydetOnce("tesis_takip", (k, eski, app, kalemler) => Rp.TesisOnce(k, eski));
        d.KaydetSonra("tesis_takip", (k, eski, app, kalemler) => Rp.TesisSonra(k, app));

        // === Panolar, raporlar ve belgeler ===
        d.PanoOzel(5, app => RpArayuz.PanoSilolar(app));
        d.PanoOzel(7, app => RpArayuz.PanoRandiman(app));
        d.Rapor("koy-kalite", RpRaporlar.KoyKalite);
        d.Rapor("lot-izlenebilirlik", RpRaporlar.LotIzleme);

        // İptal kabul fişi basılmaz.
        d.BelgeKosulu("kabul-fisi", (k, app) => k.Metin("durum") != "iptal");
        // The condition on the line above keeps cancelled kabul records from getting this
        // document. hakedis-dokumu has no condition registered here.
        d.BelgeYaz("kabul-fisi", RpBelgeler.KabulFisi);
        d.BelgeYaz("hakedis-dokumu", RpBelgeler.HakedisDokumu);

        // === Özel ekranlar ===
        d.Sayfa("kantar", KantarSayfasi.Ciz);
        d.Sayfa("silo-panosu", SiloPanosuSayfasi.Ciz);
        d.Sayfa("pacal-hesap", PacalHesapSayfasi.Ciz);
        d.Sayfa("odeme-merkezi", OdemeMerkeziSayfasi.Ciz);

        // Demo data loading and the test registrations come last, after all the table behaviours
        // are in place.
        d.Demo(RpDemo.Yukle);
        RpTestler.Kaydet(d);
    }

    /// <summary>Ekran senaryoları: belirli kayıtlarla açılan sayfa, rapor ve liste görünümleri.</summary>
    public override IEnumerable<EkranSenaryosu> EkranSenaryolari(Uygulama app)
    {
        // Silo panosu: S-01 ya da ilk hububat silosu, sayım değeriyle açılır.
        var silo = app.Listele("silo", new() { ["kod"] = "S-01" }, limit: 1).FirstOrDefault()
                   ?? app.Listele("silo", new() { ["tip"] = "hububat_silosu" }, sira: "sira ASC", limit: 1).FirstOrDefault();
        // The panel scenario opens the silo found by code S-01. Failing that, it uses the
        // lowest-sira hububat_silosu, and with no silo at all it is skipped.
        if (silo is not null)
            yield return new EkranSenaryosu("sayfa-silo-panosu-sayim", "s:silo-panosu",
                new { silo = silo.Id, bosluk = "6.5" });

        // Paçal hesap önerisi: UN550-50 için S-01, S-02, S-03 siloları ve 300 ton hedef;
        //    silo kimlikleri değişmez kültürle metne çevrilir.
        var un = app.Listele("urun", new() { ["kod"] = "UN550-50" }, limit: 1).FirstOrDefault();
        // An array in the filter matches any of the listed codes, so up to three silos come back,
        // ordered by code.
        var siloIdleri = app.Listele("silo", new() { ["kod"] = new[] { "S-01", "S-02", "S-03" } }, sira: "kod ASC")
            .Select(s => s.Id.ToString(System.Globalization.CultureInfo.InvariantCulture)).ToList();
        // One matching silo is enough. With ids 3, 4 and 7, the silo parameter becomes "3,4,7".
        if (un is not null && siloIdleri.Count > 0)
            yield return new EkranSenaryosu("sayfa-pacal-hesap-oneri", "s:pacal-hesap",
                new { urun = un.Id, toplam = "300000", silo = string.Join(",", siloIdleri) });

        // Ödeme merkezi: fiyat, hakediş ve e-müstahsil sekmeleri.
        var bugday = app.Listele("urun", new() { ["kod"] = "BGD-DRM" }, limit: 1).FirstOrDefault();
        if (bugday is not null)
            yield return new EkranSenaryosu("sayfa-odeme-merkezi-fiyat", "s:odeme-merkezi",
                new { sekme = "fiyat", urun = bugday.Id });
        // The hakedis and emustahsil tabs need no record, so these two scenarios are always
        // produced.
        yield return new EkranSenaryosu("sayfa-odeme-merkezi-hakedis", "s:odeme-merkezi",
            new { sekme = "hakedis" });
        yield return new EkranSenaryosu("sayfa-odeme-merkezi-emustahsil", "s:odeme-merkezi",
            new { sekme = "emustahsil" });

        // Sevk edilmiş ilk lotun izlenebilirlik raporu.
        var lot = app.Db.DegerMetin(
            "SELECT uk.`lot_no` FROM `sevkiyat_kalem` sk "
            + "JOIN `sevkiyat` s ON s.`id` = sk.`sevkiyat_id` "
            + "JOIN `uretim_kalem` uk ON uk.`id` = sk.`uretim_kalem_id` "
            + "WHERE s.`durum` = 'sevk_edildi' ORDER BY s.`id` ASC LIMIT 1");
        // The query takes the lot number of the shipped shipment with the lowest id, through its
        // production line. If it returns null or an empty string, the report scenario is skipped.
        if (!string.IsNullOrEmpty(lot))
            yield return new EkranSenaryosu("rapor-lot-izlenebilirlik-lot", "r:lot-izlenebilirlik",
                new { lot = lot });

        // Kantarda bekleyen en eski kabul.
        var kuyruk = app.Listele("kabul", new() { ["durum"] = "kantarda" }, sira: "tarih_saat ASC", limit: 1).FirstOrDefault();
        // List scenarios pass the record id directly instead of a parameter object.
        if (kuyruk is not null)
            yield return new EkranSenaryosu("liste-kabul-kantarda", "v:kabul", kuyruk.Id);

        // En son biten serbest üretim partisi.
        var parti = app.Listele("uretim_partisi", new() { ["durum"] = "serbest" }, "bitis DESC", limit: 1).FirstOrDefault();
        if (parti is not null)
            yield return new EkranSenaryosu("liste-uretim-partisi-serbest", "v:uretim_partisi", parti.Id);
    }
}
