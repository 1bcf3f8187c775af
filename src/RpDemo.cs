/*
 * Seeds a running application with a linked demo dataset: settings, operator accounts, products,
 * silos and warehouses, opening stock, quality scales and purchase prices, counterparties,
 * intakes, blends, production batches, shipments, settlements, collections and facility
 * maintenance records. All the work happens inside Yukle, which saves records in dependency order
 * and keeps the returned ids in local dictionaries (u for products, s for silos, musteriler for
 * customers, ciftciler for farmers). Later sections look those ids up. Every date is an offset
 * from Saat.Bugun or Saat.Simdi, so the data always sits around the current day. Production
 * batches append lots to a list, and shipments then draw from it in FIFO order, so production must
 * be seeded before shipments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CY.Veri;
using static CY.Veri.Demo;
namespace RandimanPro;
/// <summary>
/// Demo verisi — SATIŞ / TEST İÇİN.
/// Senaryo: Toroslu Değirmencilik A.Ş. — un + bulgur fabrikası, Karaman merkez.
/// 9 çiftçi · 2 tüccar · 4 müşteri + TMO · ~40 kabul · 10 silo/ambar → iş akışı boyunca dolma/tüketim ile canlı.
/// </summary>
public static class RpDemo
{
    /// <summary>
    /// Invariant culture, so dates always format as yyyy-MM-dd and numbers turned into document
    /// numbers are not affected by the machine's locale.
    /// </summary>
    static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;
    /// <summary>
    /// The single save option passed to every app.Kaydet call in this seeder.
    /// </summary>
    static readonly KaydetSecenek O = KaydetSecenek.SessizSecenek;
    // Gün kayması: bugün 0; geçmiş negatif
    static string T(int gun) => Saat.Bugun.AddDays(gun).ToString("yyyy-MM-dd", Inv);
    /// <summary>
    /// Joins the shifted date with a time of day. For example, Z(-1) gives yesterday's date
    /// followed by " 09:00:00". Kabul relies on this shape: it tells an 8-character time from a
    /// full timestamp by length.
    /// </summary>
    static string Z(int gun, string saat = "09:00:00") => $"{T(gun)} {saat}";
    // Kayıtları birleştirir; aynı anahtarda ilk gelen değer geçerli
    static Kayit Birles(params Kayit[] parcalar)
    {
        // The result starts empty, so a key's value comes from the first part that holds it.
        // Callers pass overrides first.
        var sonuc = new Kayit();
        foreach (var parca in parcalar)
            foreach (var e in parca)
                if (!sonuc.ContainsKey(e.Key)) sonuc[e.Key] = e.Value;
        return sonuc;
    }
    // Bant yardımcısı
    static Kayit Bant(int sira, string p, decimal? alt, decimal? ust, string etki,
                      decimal deger = 0, decimal? baz = null, decimal? adim = null,
                      string yuv = "taban", string yon = "birebir") =>
        new() { ["sira"] = sira, ["parametre"] = p, ["alt_sinir"] = alt, ["ust_sinir"] = ust, ["etki"] = etki,
                ["deger"] = deger, ["baz_deger"] = baz, ["adim"] = adim, ["yuvarlama"] = yuv, ["dusum_yontemi"] = yon };

    /// <summary>
    /// Id is the saved production output item. Kg is its saved quantity. Gun is the day the lot can
    /// first be shipped, which is the batch day plus one. Durum is copied from the batch, and only
    /// "serbest" lots are drawn by StokBul.
    /// </summary>
    sealed record Lot(long Id, long UrunId, decimal Kg, int Gun, string Durum);

    /// <summary>
    /// The sections run top to bottom and later ones index dictionaries filled by earlier ones.
    /// Moving a section above its source throws KeyNotFoundException or leaves shipments with no
    /// stock to draw.
    /// </summary>
    public static void Yukle(Uygulama app)
    {
        // ─────────────── Skala şablonları ───────────────
        List<Kayit> Ortak()
        {
            // Nem tabanı 13, 17'ye kadar kg düşümü, 17'nin üstü ret
            const int taban = 13, tavan = 17, esik = 1, ymTavan = 5, kirikEsik = 4;
            // Builds a new list on every call because both scales concatenate it with their own
            // bands. Each scale gets its own band records rather than a shared list. Each Bant
            // passes sira, parameter, lower and upper limit, effect, value, base, step, rounding
            // and method in that order. For example, the second nem band has lower limit 17, no
            // upper limit and effect "ret".
            return new List<Kayit>
            {
                Bant(1, "nem", taban, tavan, "kg_dusum", 0, taban, null, "taban", "kuru_madde"),
                Bant(2, "nem", tavan, null, "ret"),
                Bant(1, "sune", esik, 3.5m, "kesinti_tl_ton", 60, esik, 0.5m, "tavan"),
                Bant(2, "sune", 3.5m, null, "ret"),
                Bant(1, "yabanci_madde", esik, ymTavan, "kg_dusum", 0, esik),
                Bant(2, "yabanci_madde", ymTavan, null, "ret"),
                Bant(1, "canli_bocek", esik, null, "karantina"),
                Bant(1, "kirik_tane", kirikEsik, null, "kesinti_tl_ton", 30, kirikEsik, esik, "tavan"),
            };
        }
        // Every lab key is set to null. Passed as the extras to Kabul, these nulls win over the
        // random Kaliteler values in Birles, so vehicles still on the scale carry no analysis.
        // canli_bocek is not listed here, so it keeps the default 0.
        Kayit Bos() => new() { ["nem"] = null, ["hektolitre"] = null, ["protein"] = null, ["yas_gluten"] = null, ["sedimantasyon"] = null, ["dusme_sayisi"] = null, ["sune"] = null, ["yabanci_madde"] = null, ["kirik_tane"] = null, ["ciliz_tane"] = null };

        // Tekrarlanabilir rastgele veri
        Tohum(32);

        // ─────────────────────────────────────── Kurulum / operatörler ────────────
        app.AyarYaz("firma_adi", "Toroslu Değirmencilik Un ve Bulgur San. Tic. A.Ş.");
        // Creates five operator accounts, one per role given as the last argument.
        app.KullaniciOlustur("Hasan Kocabaş", "alim@demo.local", "Demo1234", "alim");
        app.KullaniciOlustur("Mehmet Yörük", "kantar@demo.local", "Demo1234", "kantar");
        app.KullaniciOlustur("Elif Aksoy", "lab@demo.local", "Demo1234", "laborant");
        app.KullaniciOlustur("Ramazan Kaya", "uretim@demo.local", "Demo1234", "uretim");
        app.KullaniciOlustur("Zeynep Karaca", "muhasebe@demo.local", "Demo1234", "muhasebe");

        // ─────────────────────────────────────── Ürünler ───────────────────────────
        var u = new Dictionary<string, long>();
        // Registers the three raw grain products under short keys in u. The product code is "BGD-"
        // plus the upper-cased key, so "krs" becomes "BGD-KRS".
        foreach (var (k, ad, grup, cins) in new[]
        {
            ("krs", "Ekmeklik buğday – kırmızı sert (Bezostaja)", "hububat", "ekmeklik_kirmizi_sert"),
            ("bym", "Ekmeklik buğday – beyaz yumuşak", "hububat", "ekmeklik_beyaz_yumusak"),
            ("drm", "Makarnalık durum buğdayı", "hububat", "makarnalik_durum"),
        })
            u[k] = app.Kaydet("urun", new Kayit { ["kod"] = "BGD-" + k.ToUpperInvariant(), ["ad"] = ad, ["grup"] = grup, ["hububat_cinsi"] = cins, ["aktif"] = 1 }, opsiyon: O);

        // Each tuple's last element feeds hedef_randiman, kul_min, kul_max, nem_max, raf_omru_gun
        // and a record of target specs, in that order. The spec record goes first in Birles, and
        // its keys do not clash with the fields below. Packaging values are derived from bag size
        // and group. A 50 kg flour bag gets tare 0.15 and cost 18. A 25 kg bag gets 0.09 and 11. A
        // 40 kg by-product gets 0.15 and 12.
        foreach (var (k, kod, ad, grup, kg, liste, bayi, an) in new (string, string, string, string, decimal, decimal, decimal, (decimal?, decimal?, decimal?, decimal?, int, Kayit))[]
        {
            ("un550", "UN550-50", "Tip 550 ekmeklik un 50 kg", "un", 50, 19800, 19200, (76, 0.50m, 0.60m, 14.5m, 180, new Kayit { ["hedef_protein_min"] = 12.2m, ["hedef_gluten_min"] = 27, ["hedef_sedim_min"] = 30, ["hedef_hl_min"] = 76, ["hedef_fn_min"] = 250, ["hedef_fn_max"] = 400, ["hedef_sune_max"] = 2 })),
            ("un650", "UN650-50", "Tip 650 böreklik un 50 kg", "un", 50, 19000, 18400, (77.5m, 0.61m, 0.70m, 14.5m, 180, new Kayit { ["hedef_protein_min"] = 11.0m, ["hedef_gluten_min"] = 24, ["hedef_sedim_min"] = 24, ["hedef_hl_min"] = 75, ["hedef_fn_min"] = 230, ["hedef_fn_max"] = 400, ["hedef_sune_max"] = 2.5m })),
            ("bak", "UN-BAK-25", "Baklavalık un 25 kg", "un", 25, 21500, 20900, (72, 0.45m, 0.55m, 14.5m, 180, new Kayit { ["hedef_protein_min"] = 13.0m, ["hedef_gluten_min"] = 30, ["hedef_sedim_min"] = 38, ["hedef_hl_min"] = 78, ["hedef_fn_min"] = 280, ["hedef_fn_max"] = 420, ["hedef_sune_max"] = 1.5m })),
            ("plv", "BLG-PLV-25", "Pilavlık bulgur 25 kg", "bulgur", 25, 25200, 24500, (76, null, null, 12.5m, 365, new Kayit { ["hedef_protein_min"] = 12.5m, ["hedef_hl_min"] = 78, ["hedef_sune_max"] = 1.5m })),
            ("kft", "BLG-KFT-25", "Köftelik bulgur 25 kg", "bulgur", 25, 23800, 23000, (null, null, null, 12.5m, 365, new Kayit())),
            ("kpk", "KPK-40", "Kepek 40 kg", "yan_urun", 40, 7900, 7600, (null, null, null, null, 90, new Kayit())),
            ("rzm", "RZM-40", "Razmol 40 kg", "yan_urun", 40, 8900, 8600, (null, null, null, null, 90, new Kayit())),
            ("bnk", "BNK-40", "Bonkalit 40 kg", "yan_urun", 40, 9600, 9200, (null, null, null, null, 90, new Kayit()))
        })
            u[k] = app.Kaydet("urun", Birles(an.Item6, new Kayit
            {
                ["kod"] = kod,
                ["ad"] = ad,
                ["grup"] = grup,
                ["ambalaj_kg"] = kg,
                ["bos_ambalaj_dara_kg"] = kg >= 40 ? 0.15m : 0.09m,
                ["ambalaj_birim_maliyet"] = grup == "yan_urun" ? 12 : kg >= 50 ? 18 : 11,
                ["raf_omru_gun"] = an.Item5,
                ["liste_fiyat_ton"] = liste,
                ["bayi_fiyat_ton"] = bayi,
                ["hedef_randiman"] = an.Item1,
                ["kul_min"] = an.Item2,
                ["kul_max"] = an.Item3,
                ["nem_max"] = an.Item4,
                ["kritik_stok_kg"] = grup == "yan_urun" ? 10000 : 40000,
                ["aktif"] = 1,
                ["etiket_icerik"] = grup == "yan_urun" ? "Yem hammaddesi. Serin ve kuru yerde saklayınız." : $"İçindekiler: {(grup == "un" ? "buğday unu" : "durum buğdayı")}. Alerjen: GLUTEN içerir. Serin, kuru ve kokusuz ortamda, zeminle temas ettirmeden saklayınız.",
            }), opsiyon: O);

        // ─────────────────────────────────────── Silolar ───────────────────────────
        var s = new Dictionary<string, long>();
        // The product key is null for silos that do not hold one fixed grain: the mixed,
        // quarantine, deposit and warehouse entries. Their urun_id is therefore saved as null.
        foreach (var (k, kod, ad, tip, kap, urun, grp, sira) in new (string, string, string, string, int, string?, string, int)[]
        {
            ("S1","S-01","Kırmızı sert – yüksek protein","hububat_silosu",2000,"krs","yuksek",1),
            ("S2","S-02","Kırmızı sert – orta protein","hububat_silosu",2000,"krs","orta",2),
            ("S3","S-03","Beyaz yumuşak – orta","hububat_silosu",2000,"bym","orta",3),
            ("S4","S-04","Beyaz yumuşak – düşük","hububat_silosu",2000,"bym","dusuk",4),
            ("S5","S-05","Durum buğdayı","hububat_silosu",2000,"drm","durum",5),
            ("S6","S-06","Karışık / paçal yedeği","hububat_silosu",2000,null,"karisik",6),
            ("K1","K-01","Karantina silosu","karantina",300,null,"karantina",7),
            ("E1","E-01","Emanet bölümü (un takası)","emanet_bolumu",600,null,"emanet",8),
            ("A1","A-01","Çuvallı un ambarı","mamul_ambar",3000,null,"mamul",10),
            ("A2","A-02","Bulgur ve yan ürün ambarı","mamul_ambar",2000,null,"mamul",11),
        })
        {
            // Only grain silos get the cylinder and cone geometry fields. All other types get an
            // empty record, so those keys are simply absent.
            var geometri = tip == "hububat_silosu" ? new Kayit { ["cap_m"] = 12, ["silindir_yukseklik_m"] = 22, ["koni_hacim_m3"] = 160 } : new Kayit();
            // The saved id goes into s under the short key, such as "S1" or "A1". Blends,
            // production outputs and fumigation records refer to silos only through these keys.
            s[k] = app.Kaydet("silo", Birles(geometri, new Kayit { ["kod"] = kod, ["ad"] = ad, ["tip"] = tip, ["kapasite_ton"] = kap, ["urun_id"] = urun != null ? u[urun] : null, ["kalite_grubu"] = grp, ["sira"] = sira, ["durum"] = "aktif" }), opsiyon: O);
        }

        // ─────────────────────────────────────── Başlangıç stok girdileri (açılış) ───────────────────────────
        foreach (var (silo, urun, ton, nem, hl, prot, glu, sedim, fn, sune, maliyet) in new (string, string, int, decimal, decimal, decimal, decimal, int, int, decimal, int)[]
        {
            ("S1","krs",850, 11.8m,79.0m,13.5m,30.5m,38, 340, 0.8m, 15150),
            ("S2","krs",700, 12.0m,78.0m,12.4m,28.0m,32, 310, 1.2m, 14900),
            ("S3","bym",600, 12.2m,77.5m,11.9m,26.5m,28, 290, 1.0m, 14650),
            ("S4","bym",450, 12.4m,76.5m,11.0m,24.0m,24, 270, 1.6m, 14300),
            ("S5","drm",400, 11.5m,80.5m,13.8m,31.0m,36, 380, 0.6m, 16200),
            ("S6","krs",300, 12.1m,77.0m,12.0m,27.0m,30, 300, 1.4m, 14700),
        })
            Rp.HareketYaz(app, new Kayit { ["tarih_saat"] = Z(-120, "08:00:00"), ["silo_id"] = s[silo], ["urun_id"] = u[urun], ["tur"] = "acilis", ["miktar_kg"] = ton * 1000, ["birim_maliyet_ton"] = maliyet, ["nem"] = nem, ["hektolitre"] = hl, ["protein"] = prot, ["yas_gluten"] = glu, ["sedimantasyon"] = sedim, ["dusme_sayisi"] = fn, ["sune"] = sune, ["kaynak_belge"] = "AÇILIŞ", ["aciklama"] = "Geçen sezondan devreden stok" });

        // ─────────────────────────────────────── Skala + fiyat ─────────────────────
        var skala26 = app.Kaydet("kalite_skala", new Kayit { ["ad"] = "2026 ekmeklik buğday skalası", ["sezon"] = "2026-2027", ["hububat_cinsi"] = "ekmeklik_kirmizi_sert", ["kaynak"] = "tmo_kopya", ["aktif"] = 1, ["aciklama"] = "TMO 2026 fiyat farkı tablosundan uyarlandı; protein primi firma politikası." }, null, Ortak().Concat(new[]
        {
            Bant(1, "hektolitre", null, 72, "ret"),
            Bant(2, "hektolitre", 72, 77, "kesinti_tl_ton", 50, 77, 1, "tavan"),
            Bant(3, "hektolitre", 79, null, "prim_tl_ton", 25, 79, 1),
            Bant(1, "protein", null, 11, "kesinti_tl_ton", 400),
            Bant(2, "protein", 11, 12.5m, "kesinti_tl_ton", 40, 12.5m, 0.5m, "tavan"),
            Bant(3, "protein", 12.5m, 16, "prim_tl_ton", 50, 12.5m, 0.5m),
            Bant(1, "yas_gluten", 30, null, "prim_tl_ton", 20, 30, 2),
            Bant(1, "dusme_sayisi", null, 200, "kesinti_tl_ton", 250),
        }).ToList(), O);
        // The durum scale reuses the common moisture, sune, foreign-matter, insect and
        // broken-grain bands and adds its own hectolitre and protein bands. It is linked only to
        // the durum price entry below.
        var skala26Durum = app.Kaydet("kalite_skala", new Kayit { ["ad"] = "2026 makarnalık durum skalası", ["sezon"] = "2026-2027", ["hububat_cinsi"] = "makarnalik_durum", ["kaynak"] = "firma", ["aktif"] = 1 }, null, Ortak().Concat(new[]
        {
            Bant(1, "hektolitre", null, 74, "ret"),
            Bant(2, "hektolitre", 74, 80, "kesinti_tl_ton", 50, 80, 1, "tavan"),
            Bant(1, "protein", null, 12, "kesinti_tl_ton", 300),
            Bant(2, "protein", 13, 16, "prim_tl_ton", 60, 13, 0.5m),
        }).ToList(), O);

        // ─────────────────────────────────────── Fiyat geçmişi ─────────────────────
        Fiyat("krs", "tumu", -100, 15400, skala: skala26, durum: "kapandi", bitGun: -40);
        // The two early price rows close at day -40, the same moment the replacement rows for the
        // same product and source open.
        Fiyat("bym", "tumu", -100, 14950, skala: skala26, durum: "kapandi", bitGun: -40);
        // From day -40 krs carries two live prices, one for source "tumu" and one for "tuccar".
        // Referans and its description are chosen in Fiyat from the source.
        Fiyat("krs", "tumu", -40, 15750, skala: skala26, durum: "yururlukte");
        Fiyat("krs", "tuccar", -40, 15600, skala: skala26, durum: "yururlukte");
        Fiyat("bym", "tumu", -40, 15250, skala: skala26, durum: "yururlukte");
        // Only the durum price points at the durum scale; every other price uses skala26.
        Fiyat("drm", "tumu", -5, 16900, skala: skala26Durum, durum: "yururlukte");
        Fiyat("krs", "tumu", 1, 15900, skala: skala26, durum: "taslak"); // yarından geçerli taslak

        // ─────────────────────────────────────── Çiftçiler (9) ────────────────────
        var ciftciler = new List<long>();
        // The tuple fields are name, province, district, village, and three 0/1 flags. The flags
        // are saved as stopaj_tabi, bagkur_tabi and borsa_tabi.
        var ciftciListe = new[]
        {
            ("Mehmet Ali Çetinkaya","Karaman","Merkez","Akçaşehir",1,1,1),
            ("Hüseyin Yıldırım","Karaman","Kazımkarabekir","Akarköy",1,1,1),
            ("Ayşe Kocaoğlu","Karaman","Ayrancı","Berendi",1,1,0),
            ("Mustafa Demirtaş","Karaman","Merkez","Kızık",1,0,1),
            ("Osman Arslan","Konya","Ereğli","Akhüyük",1,1,1),
            ("İbrahim Özdemir","Karaman","Ayrancı","Ağızboğaz",1,1,1),
            ("Fatma Şahin","Konya","Emirgazi","Karaören",1,1,0),
            ("Ramazan Kurt","Karaman","Merkez","Yollarbaşı",1,1,1),
            ("Halil Aydoğan","Niğde","Bor","Kemerhisar",1,1,1),
        };
        // The index n is kept because it decides whatsapp_izin. When n % 3 == 2 the flag is 0, so
        // the farmers at positions 2, 5 and 8 have it off. ciftciler stores ids in list order, and
        // later code picks farmers by this position.
        for (int n = 0; n < ciftciListe.Length; n++)
        {
            var (ad, il, ilce, koy, st, bg, bs) = ciftciListe[n];
            // Tax id, phone, IBAN and registry number are drawn from the Demo helpers for every
            // farmer. Cari does the same for traders and customers.
            var tckn = Tckn(); var tel = Telefon(); var iban = Iban(); var cks = Sayi(1000000, 9999999).ToString(Inv);
            ciftciler.Add(app.Kaydet("cari", new Kayit
            {
                ["unvan"] = ad, ["tur"] = "ciftci", ["tckn_vkn"] = tckn, ["telefon"] = tel, ["il"] = il, ["ilce"] = ilce, ["koy_mahalle"] = koy,
                ["adres"] = $"{koy} Mah. / {ilce} – {il}", ["iban"] = iban, ["cks_no"] = cks, ["stopaj_tabi"] = st, ["bagkur_tabi"] = bg, ["borsa_tabi"] = bs,
                ["kvkk_onay"] = 1, ["whatsapp_izin"] = n % 3 == 2 ? 0 : 1, ["aktif"] = 1,
            }, opsiyon: O));
        }
        // Two trader accounts. The intake loop chooses between them by index.
        var tuccarlar = new[]
        {
            Cari("Toros Hububat Tic. Ltd. Şti.", "tuccar", "Karaman", "Merkez"),
            Cari("Ereğli Tahıl Pazarlama A.Ş.", "tuccar", "Konya", "Ereğli"),
        };

        // Customers are keyed by short name for the sales and collection helpers. The extras
        // record holds price group, credit limit and payment term. The "tmo" entry has none, so
        // its fiyat_grubu is absent and BSat would price it at list.
        var musteriler = new Dictionary<string, long>
        {
            ["tmo"] = Cari("TMO Karaman Şube Müdürlüğü", "tmo", "Karaman", "Merkez"),
            ["mersin"] = Cari("Akdeniz Gıda Un Bayii Ltd. Şti.", "bayi", "Mersin", "Tarsus", new Kayit { ["fiyat_grubu"] = "bayi", ["kredi_limiti"] = 3500000, ["vade_gun"] = 45, ["whatsapp_izin"] = 1 }),
            ["konya"] = Cari("Selçuklu Unlu Mamuller Toptan A.Ş.", "toptanci", "Konya", "Selçuklu", new Kayit { ["fiyat_grubu"] = "bayi", ["kredi_limiti"] = 2500000, ["vade_gun"] = 30 }),
            ["adana"] = Cari("Seyhan Gıda Dağıtım Ltd. Şti.", "bayi", "Adana", "Seyhan", new Kayit { ["fiyat_grubu"] = "bayi", ["kredi_limiti"] = 2500000, ["vade_gun"] = 45 }),
            ["firin"] = Cari("Hasan Usta Ekmek Fırını", "firin", "Karaman", "Merkez", new Kayit { ["fiyat_grubu"] = "liste", ["kredi_limiti"] = 300000, ["vade_gun"] = 15, ["whatsapp_izin"] = 1 }),
        };
        // Açılış bakiyeleri (geçen dönemden devir)
        foreach (var (k, tutar) in new[] { ("mersin", 400000), ("konya", 250000), ("adana", 300000), ("firin", 150000) })
            app.Kaydet("cari_hareket", new Kayit { ["tarih"] = T(-120), ["cari_id"] = musteriler[k], ["tur"] = "devir_borc", ["tutar"] = tutar, ["aciklama"] = "Geçen dönemden devir" }, opsiyon: O);
        // Çiftçilere verilen avanslar
        app.Kaydet("cari_hareket", new Kayit { ["tarih"] = T(-60), ["cari_id"] = ciftciler[0], ["tur"] = "avans", ["tutar"] = 40000, ["odeme_sekli"] = "havale_eft", ["aciklama"] = "Hasat öncesi gübre avansı" }, opsiyon: O);
        // The second advance goes to the farmer at position 3.
        app.Kaydet("cari_hareket", new Kayit { ["tarih"] = T(-50), ["cari_id"] = ciftciler[3], ["tur"] = "avans", ["tutar"] = 25000, ["odeme_sekli"] = "nakit", ["aciklama"] = "Mazot avansı" }, opsiyon: O);

        // Kabullerde menşei için cari önbelleği
        var cariBilgi = new Dictionary<long, Kayit>();

        // ─────────────────────────────────────── Kabuller ──────────────────────────
        // Geçmiş 30 çiftçi + tüccar kabulü — son üç ay dağınık
        var gunler = new List<int>();
        // Thirty random day offsets in the past, between -96 and -2.
        for (int i = 0; i < 30; i++) gunler.Add((int)Sayi(-96, -2));
        // Sorting makes loop index order match date order, so the special cases chosen by index
        // below land at predictable positions in time.
        gunler.Sort();
        var tuccarKabulIds = new List<long>();
        for (int i = 0; i < gunler.Count; i++)
        {
            // Produces a time such as "07:05:00". It is 8 characters long, so Kabul prefixes it
            // with the date instead of using it as a full timestamp.
            var dakika = $"{Sayi(7, 17):00}:{Sayi(0, 59):00}:00";
            // i % 3 == 1 selects the white soft wheat. Intakes 1, 4, 7 and so on are bym; all
            // others are krs.
            var urun = i % 3 == 1 ? "bym" : "krs";
            Kayit? ek = null;
            // Worked through: i % 7 == 3 matches 3, 10, 17 and 24, but 10 is taken first. Trader
            // choice is i / 7 % 2, so i = 3 and i = 17 both go to tuccarlar[0] and i = 24 goes to
            // tuccarlar[1]. Deposit intake 5 uses ciftciler[8] and 18 uses ciftciler[6]. Plain
            // farmers use ciftciler[i % 8], so position 8 is reached only through a deposit.
            string kaynakTur; long cari;
            // The rules are checked in order: i = 10 is the TMO intake, i = 3, 17 and 24 go to
            // traders, so i = 24 never becomes a deposit intake despite being listed there.
            if (i == 10) { kaynakTur = "tmo"; cari = musteriler["tmo"]; }
            else if (i % 7 == 3) { kaynakTur = "tuccar"; cari = tuccarlar[i / 7 % 2]; }
            else if (i is 5 or 18 or 24) { kaynakTur = "emanet"; cari = ciftciler[i == 18 ? 6 : 8]; }
            else { kaynakTur = "ciftci"; cari = ciftciler[i % 8]; }
            // These extras are passed first to Birles inside Kabul, so they replace the random lab
            // values. The 17.6 moisture is above the 17 upper nem limit. The 70.9 hectolitre is
            // below 72 and comes with an explicit "ret" decision. The 3.8 sune is above 3.5 and is
            // routed to S6 with a conditional acceptance. Intake 20 flags a live insect, and
            // intake 16 marks a factory vehicle.
            if (i == 8) ek = new Kayit { ["nem"] = 17.6m };
            else if (i == 14) ek = new Kayit { ["hektolitre"] = 70.9m, ["karar"] = "ret" };
            else if (i == 20) ek = new Kayit { ["canli_bocek"] = 1, ["aciklama"] = "Numunede canlı böcek (buğday biti) görüldü; karantina silosuna alındı, fumigasyon planlandı." };
            else if (i == 12) ek = new Kayit { ["sune"] = 3.8m, ["karar"] = "sartli_kabul", ["karar_gerekcesi"] = "Süne yüksek; S-06 karışım silosunda düşük oranda paçala verilecek, 60 TL/ton ek kesinti çiftçiyle mutabık.", ["silo_id"] = s["S6"] };
            else if (i == 16) ek = new Kayit { ["fabrika_araci"] = 1 };
            // Kabul returns the saved intake id.
            var kid = Kabul(gunler[i], dakika, cari, kaynakTur, urun, ek);
            // Trader intake ids are kept only so the first one can receive a purchase invoice
            // number below.
            if (kaynakTur == "tuccar") tuccarKabulIds.Add(kid);
        }
        // Durum buğdayı kabulleri
        foreach (var (gun, c) in new[] { (-30, 1), (-22, 4), (-16, 5), (-9, 7), (-3, 2), (-2, 0) })
        {
            // Durum intakes all come from farmers, picked by position in ciftciler, on fixed days.
            var dakika = $"{Sayi(8, 16):00}:{Sayi(0, 59):00}:00";
            // No extras are passed, so every quality value comes from the default Kaliteler
            // branch.
            Kabul(gun, dakika, ciftciler[c], "ciftci", "drm");
        }
        // İlk tüccar kabulüne alış faturası
        if (tuccarKabulIds.Count > 0)
            Rp.Guncelle(app, "kabul", tuccarKabulIds[0], new Kayit { ["alis_fatura_no"] = "THT2026000000" + Sayi(100, 999).ToString(Inv) }, null);

        // Kantarda bekleyen araçlar
        Kabul(0, Saat.Simdi.AddMinutes(-85).ToString("yyyy-MM-dd HH:mm:ss", Inv), ciftciler[1], "ciftci", "krs", durum: "kantarda");
        // Full timestamps are passed here, and being longer than 8 characters they are used as-is.
        // Durum "kantarda" leaves bos_tarti_kg null, so only the loaded weight exists. The last
        // two also pass Bos() and have no lab values. The first keeps its random analysis.
        Kabul(0, Saat.Simdi.AddMinutes(-40).ToString("yyyy-MM-dd HH:mm:ss", Inv), ciftciler[5], "ciftci", "bym", Bos(), durum: "kantarda");
        Kabul(0, Saat.Simdi.AddMinutes(-12).ToString("yyyy-MM-dd HH:mm:ss", Inv), tuccarlar[0], "tuccar", "krs", Bos(), durum: "kantarda");

        // Paçallar
        var pac1 = Pacal("Ekmeklik 550 – Eylül-1", -28, "un_degirmeni", "un550", 600000, new[] { ("S1", 40m), ("S2", 35m), ("S3", 25m) });
        // Each blend's silo percentages add up to 100. The bulgur blend passes tav 0, and Pacal
        // gives non-mill lines zero conditioning hours.
        var pac2 = Pacal("Böreklik 650 – Eylül-2", -20, "un_degirmeni", "un650", 400000, new[] { ("S3", 40m), ("S4", 35m), ("S6", 25m) });
        var pac4 = Pacal("Pilavlık bulgur – Ekim-1", -14, "bulgur_hatti", "plv", 180000, new[] { ("S5", 100m) }, tav: 0);
        var pac3 = Pacal("Ekmeklik 550 – Ekim-1", -7, "un_degirmeni", "un550", 800000, new[] { ("S1", 45m), ("S2", 30m), ("S3", 25m) });
        // Blends not in "uygulandi" state get a null uygulama_zamani, and no production batch
        // refers to them.
        Pacal("Baklavalık – Ekim-2 (öneri)", 0, "un_degirmeni", "bak", 300000, new[] { ("S1", 70m), ("S5", 30m) }, durum: "taslak");
        Pacal("Ekmeklik 550 – Ekim-3", 0, "un_degirmeni", "un550", 600000, new[] { ("S1", 40m), ("S2", 35m), ("S6", 25m) }, durum: "onaylandi");

        // Üretim partileri
        decimal sayac = 184250.0m;
        // Filled by Una from the saved output items and consumed by StokBul. It keeps production
        // order, which is what makes the draw first-in-first-out.
        var lotlar = new List<Lot>();
        (string, decimal)[] YanUrunler = { ("kpk", 0.62m), ("rzm", 0.25m), ("bnk", 0.13m) };
        // The three by-product shares add up to 1. Each share splits the by-product mass left
        // after the main product among bran, middlings and the third by-product.
        Una(pac1, -27, "un_degirmeni", new[] { ("un550", 76.4m) }, YanUrunler, 0.55m);
        Una(pac1, -26, "un_degirmeni", new[] { ("un550", 75.6m) }, YanUrunler, 0.57m);
        Una(pac1, -25, "un_degirmeni", new[] { ("un550", 76.9m) }, YanUrunler, 0.54m, kayipYuzde: 2.1m);
        Una(pac2, -19, "un_degirmeni", new[] { ("un650", 77.8m) }, YanUrunler, 0.66m);
        Una(pac2, -18, "un_degirmeni", new[] { ("un650", 78.3m) }, YanUrunler, 0.64m);
        // The bulgur line makes two main products from 90 t of input, bagging only bran as a
        // by-product. It passes a null ash value and a 3% loss that Una records as a bulk fire
        // row.
        Una(pac4, -13, "bulgur_hatti", new[] { ("plv", 46m), ("kft", 29m) }, new[] { ("kpk", 0.6m) }, null, 3m, girdi: 90000);
        Una(pac4, -12, "bulgur_hatti", new[] { ("plv", 47m), ("kft", 28.5m) }, new[] { ("kpk", 0.6m) }, null, 3m, girdi: 90000);
        Una(pac3, -6, "un_degirmeni", new[] { ("un550", 76.1m) }, YanUrunler, 0.56m);
        Una(pac3, -5, "un_degirmeni", new[] { ("un550", 75.2m) }, YanUrunler, 0.58m);
        // The batch is saved with durum "karantina". Its lots enter lotlar but StokBul never picks
        // them.
        Una(pac3, -2, "un_degirmeni", new[] { ("un550", 76.6m) }, YanUrunler, 0.55m, durum: "karantina");
        // A batch still running. Its elektrik_son is null and it gets no analysis values. Its lots
        // are listed but, not being "serbest", cannot be shipped.
        Una(pac3, 0, "un_degirmeni", new[] { ("un550", 76.0m) }, YanUrunler, 0.55m, durum: "devam", girdi: 150000);

        // FIFO kalan stok haritası (sevkiyatlar boyunca düşülür)
        var kalan = lotlar.ToDictionary(l => l.Id, l => l.Kg);

        // ─────────────────────────────────────── Sevkiyatlar ───
        var urunKart = new Dictionary<string, Kayit>();
        // Invoice and dispatch numbers are used only for the first shipment. Later shipments that
        // need an invoice number build their own.
        var belgeNo = new Kayit { ["fatura_no"] = "GIB2026000" + Sayi(100000, 999999).ToString(Inv), ["e_irsaliye_no"] = "IRS2026000" + Sayi(100000, 999999).ToString(Inv) };
        // Worked through: 600 bags of un550 is 30,000 kg. StokBul takes it from the first free
        // un550 lot, which comes from the day -27 batch and is available from day -26.
        BSat(-24, "mersin", new[] { Bs("un550", 600) }, ek: belgeNo);
        BSat(-23, "konya", new[] { Bs("un550", 500), Bs("kpk", 300) }, ek: new Kayit { ["fatura_no"] = "GIB2026000" + Sayi(100000, 999999).ToString(Inv) });
        BSat(-21, "firin", new[] { Bs("un550", 120) });
        BSat(-17, "adana", new[] { Bs("un650", 600) }, ek: new Kayit { ["fatura_no"] = "GIB2026000" + Sayi(100000, 999999).ToString(Inv) });
        BSat(-16, "mersin", new[] { Bs("un550", 400), Bs("un650", 200) });
        BSat(-11, "konya", new[] { Bs("plv", 800), Bs("kft", 400) });
        // The extra onay_gerekcesi is merged first into the shipment record through Birles.
        BSat(-10, "firin", new[] { Bs("un550", 100) }, ek: new Kayit { ["onay_gerekcesi"] = "Fırın haftalık düzenli ödüyor; limit aşımı bir haftalık, yönetici onayladı." }); // limit aşımı + onay örneği
        BSat(-9, "adana", new[] { Bs("kpk", 500), Bs("rzm", 200) });
        BSat(-5, "mersin", new[] { Bs("un550", 700, 17800) }, ek: new Kayit { ["onay_gerekcesi"] = "Yıl sonu kampanyası: 35 ton tek seferde, maliyet altı fiyat yönetici onaylı." }); // maliyet altı fiyat + onay
        BSat(-3, "konya", new[] { Bs("un650", 400), Bs("bnk", 150) });
        // Still being prepared, but a nonzero deviation makes BSat fill in both weights. The
        // loaded weight is inflated by 1.2% of the load.
        BSat(-1, "adana", new[] { Bs("plv", 600) }, durum: "hazirlaniyor", tartiSapma: 1.2m); // tartı sapması %1.2
        // In "hazirlaniyor" state with no deviation, no weights are written.
        BSat(0, "mersin", new[] { Bs("un550", 600) }, durum: "hazirlaniyor");

        // ─────────────────────────────────────── Hakediş + Müstahsil Makbuzu ──────────────────────
        var bekleyenKabuller = app.Listele("kabul", new Kosul { ["kaynak_tur"] = "ciftci", ["durum"] = "tamamlandi", ["karar"] = new[] { "kabul", "sartli_kabul" }, ["odeme_durumu"] = "bekliyor", ["tutar >"] = 0, ["tarih_saat <"] = Z(-20, "00:00:00") }, "tarih_saat ASC");
        // Position of the current farmer group. It selects the settlement date and how far each
        // settlement is advanced.
        int hk = 0;
        // GroupBy keeps groups in the order each farmer first appears, so the farmer with the
        // oldest pending intake gets hk = 0.
        foreach (var grp in bekleyenKabuller.GroupBy(k => k.Tam("cari_id")))
        {
            // At most five farmers are settled. Later farmers keep intakes with a pending payment
            // status.
            if (hk >= 5) break;
            // Dates are chosen by position, not by intake date. For example, the third group gets
            // day -12.
            var hakedisTarihi = T(new[] { -38, -30, -12, -20, -6 }[hk]);
            var hId = Rp.HakedisOlustur(app, grp.Key, grp.ToList(), hakedisTarihi);
            // The id returned by Rp.HakedisOlustur is used directly as a mustahsil_makbuz id. The
            // three thresholds cascade: groups 0–3 are approved, 0–2 also get an e-receipt number,
            // and 0–1 are also marked paid. Group 4 stays in its initial state.
            if (hk <= 3) Rp.Guncelle(app, "mustahsil_makbuz", hId, new Kayit { ["durum"] = "onaylandi" }, null);
            // The random number is left-padded with zeros to nine digits. For example, 4521
            // becomes "000004521".
            if (hk <= 2) Rp.Guncelle(app, "mustahsil_makbuz", hId, new Kayit { ["e_mustahsil_no"] = "GIB2026" + Sayi(1, 999999).ToString(Inv).PadLeft(9, '0'), ["e_mustahsil_tarihi"] = hakedisTarihi }, null);
            if (hk <= 1) Rp.Guncelle(app, "mustahsil_makbuz", hId, new Kayit { ["durum"] = "odendi", ["odeme_tarihi"] = Tr.TarihEkle(hakedisTarihi, 10, "day") }, null);
            hk++;
        }

        // ─────────────────────────────────────── Tahsilatlar ──────────────────────
        Tahsilat(-20, "mersin", 600000, "havale_eft");
        // For cheques and bills, the extra day count is turned into a maturity date relative to
        // today. Here that is six days ahead.
        Tahsilat(-6, "mersin", 400000, "cek", 6, "Çek tahsilatı (Ziraat Bankası Tarsus şb.)");
        Tahsilat(-15, "konya", 500000, "havale_eft");
        Tahsilat(-8, "adana", 450000, "senet", 40, "Senet");
        Tahsilat(-4, "firin", 100000, "nakit");
        Tahsilat(-1, "konya", 350000, "cek", 28, "Çek (vadeli)");
        // Tüccar ve TMO ödemeleri
        app.Kaydet("cari_hareket", new Kayit { ["tarih"] = T(-10), ["cari_id"] = tuccarlar[0], ["tur"] = "odeme", ["tutar"] = 400000, ["odeme_sekli"] = "havale_eft", ["aciklama"] = "Hububat alış ödemesi" }, opsiyon: O);
        app.Kaydet("cari_hareket", new Kayit { ["tarih"] = T(-7), ["cari_id"] = musteriler["tmo"], ["tur"] = "odeme", ["tutar"] = 250000, ["odeme_sekli"] = "havale_eft", ["aciklama"] = "TMO buğday alımı ödemesi" }, opsiyon: O);

        // ─────────────────────────────────────── Tesis takip ──────────────────────
        // Kantar muayene: 345 gün önce yapıldı, 1 yıl geçerli => 20 gün sonra vadesi doluyor
        Tt("kantar_muayene", Z(-345, "09:00:00"), 365,
            new Kayit { ["firma"] = "Ölçü Aletleri Muayene Kuruluşu", ["belge_no"] = "KM-2025-1184", ["makine"] = "60 t köprü kantar", ["tutar"] = 4500 });
        // Hektolitre terazisi / nem ölçer kalibrasyonu: 6 ay periyot
        Tt("hektolitre_kalibrasyon", Z(-190, "09:00:00"), 180, new Kayit { ["firma"] = "Laboratuvar Cihazları Servisi", ["makine"] = "Hektolitre terazisi" });
        // Done 170 days ago on a 180-day period, so the next calibration falls due in about ten
        // days.
        Tt("nem_olcer_kalibrasyon", Z(-170, "09:00:00"), 180, new Kayit { ["makine"] = "Nem ölçer (kapasitif)", ["firma"] = "Laboratuvar Cihazları Servisi" });
        Tt("nir_kalibrasyon", Z(-30, "09:00:00"), 180, new Kayit { ["makine"] = "NIR tahıl analizörü", ["firma"] = "Cihaz distribütörü", ["tutar"] = 18000 });
        // Vals taraklama: 3 ayda bir
        Tt("vals_taraklama", Z(-80, "09:00:00"), 90, new Kayit { ["makine"] = "Vals-3 (kırma)", ["firma"] = "Değirmen makine servisi", ["tutar"] = 26000 });
        // Done 40 days ago on a 60-day period, leaving twenty days.
        Tt("elek_degisimi", Z(-40, "09:00:00"), 60, new Kayit { ["makine"] = "Plansichter-1", ["sonuc"] = "Un eleklerinden 4 adet değiştirildi." });
        // Depo ilaçlama: 90 günde bir
        Tt("depo_ilaclama", Z(-20, "09:00:00"), 90, new Kayit { ["firma"] = "Lisanslı ilaçlama firması", ["uygulanan_urun"] = "Pirimifos-metil", ["doz"] = "Etiket dozunda" });
        // Silo fumigasyon
        Tt("silo_fumigasyon", Z(-60, "18:00:00"), 180, new Kayit { ["silo_id"] = s["S6"], ["bekleme_saat"] = 96, ["firma"] = "Lisanslı fumigasyon firması", ["uygulanan_urun"] = "Fosfin (alüminyum fosfit)", ["doz"] = "Uygulama talimatına göre" });
        // Fumigation started 30 hours ago with a 72-hour waiting time, so at load time silo S4 is
        // still inside its waiting window.
        Tt("silo_fumigasyon", Saat.Simdi.AddHours(-30).ToString("yyyy-MM-dd HH:mm:ss", Inv), 180, new Kayit { ["silo_id"] = s["S4"], ["bekleme_saat"] = 72, ["firma"] = "Lisanslı fumigasyon firması", ["uygulanan_urun"] = "Fosfin (alüminyum fosfit)", ["doz"] = "Uygulama talimatına göre", ["sonuc"] = "Sıcaklık turunda böceklenme görüldü; fumigasyon yapıldı." });
        // Uzun periyotlu belgeler
        Tt("gida_isletme_kayit", Z(-700, "09:00:00"), 1095, new Kayit { ["belge_no"] = "TR-70-K-000123", ["firma"] = "İl Tarım ve Orman Müdürlüğü" });
        // Done 340 days ago on a 365-day period, so it falls due in about 25 days.
        Tt("sigorta", Z(-340, "09:00:00"), 365, new Kayit { ["belge_no"] = "POL-2025-778812", ["firma"] = "Sigorta şirketi (yangın + emtia)", ["tutar"] = 186000 });

        // ═══════════════ Yardımcılar (demo) ═══════════════
        void Fiyat(string urun, string kaynak, int gun, decimal baz, long skala, string durum, int? bitGun = null) =>
            app.Kaydet("alim_fiyati", new Kayit { ["urun_id"] = u[urun], ["kaynak_tur"] = kaynak, ["gecerlilik_bas"] = Z(gun, "08:00:00"), ["gecerlilik_bit"] = bitGun.HasValue ? Z(bitGun.Value, "08:00:00") : null, ["baz_fiyat_ton"] = baz, ["kalite_skala_id"] = skala, ["nakliye_tl_ton"] = 250, ["referans"] = kaynak == "tuccar" ? "borsa" : "tmo", ["referans_aciklama"] = kaynak == "tuccar" ? "Karaman Ticaret Borsası ortalaması" : "TMO alım fiyatı + 150 TL/ton", ["durum"] = durum }, opsiyon: O);
        // Caller extras go first in Birles and win on any clash. vergi_dairesi is filled with the
        // district name, and contact details come from the Demo helpers.
        long Cari(string unvan, string tur, string il, string ilce, Kayit? ek = null) =>
            app.Kaydet("cari", Birles(ek ?? new Kayit(), new Kayit { ["unvan"] = unvan, ["tur"] = tur, ["tckn_vkn"] = Vkn(), ["vergi_dairesi"] = ilce, ["telefon"] = Telefon(), ["eposta"] = Eposta(unvan), ["il"] = il, ["ilce"] = ilce, ["adres"] = Adres(il), ["iban"] = Iban(), ["kvkk_onay"] = 1, ["aktif"] = 1 }), opsiyon: O);
        // Builds one intake record and returns its id. Callers pass a time of day for past intakes
        // and a full timestamp for vehicles on the scale today.
        long Kabul(int gun, string saat, long cariId, string kaynak, string urun, Kayit? ek = null, string durum = "tamamlandi")
        {
            // Each counterparty is read once and cached for origin fields. If app.Bul returns
            // null, the c?[...] lookups leave province, district and village null.
            if (!cariBilgi.TryGetValue(cariId, out var c)) cariBilgi[cariId] = c = app.Bul("cari", cariId);
            // Trader and "tmo" deliveries always use the heavy-vehicle ranges. For farmers the
            // choice comes from Olasilik(55).
            var (dolu, bos) = Agirlik(kaynak == "tuccar" || kaynak == "tmo" || Olasilik(55));
            var kalite = Kaliteler(urun);
            var plaka = Plaka(Sec(new[] { "70", "42", "51" }));
            var sofor = AdSoyad(); var sofTel = Telefon();
            // Records whether the weight came from the scale or was typed in, chosen through
            // Olasilik(70).
            var tartiKaynak = Olasilik(70) ? "kantar" : "elle";
            // The first record that holds a key wins in Birles, so the per-intake extras
            // override the random quality values, which in turn override the defaults below.
            var k = Birles(ek ?? new Kayit(), kalite, new Kayit
            {
                ["tarih_saat"] = saat.Length > 8 ? saat : Z(gun, saat), ["cari_id"] = cariId, ["kaynak_tur"] = kaynak, ["urun_id"] = u[urun],
                ["plaka"] = plaka, ["sofor_ad"] = sofor, ["sofor_tel"] = sofTel,
                ["mensei_il"] = c?["il"], ["mensei_ilce"] = c?["ilce"], ["mensei_koy"] = c?["koy_mahalle"],
                ["dolu_tarti_kg"] = dolu, ["bos_tarti_kg"] = durum == "tamamlandi" ? bos : null, ["tarti_kaynak"] = tartiKaynak,
                ["cuval_adedi"] = 0, ["cuval_dara_kg"] = 0.15m, ["durum"] = durum,
            });
            // Only the empty weight depends on the intake state. Net weight and lab-based amounts
            // are not computed here.
            return app.Kaydet("kabul", k, opsiyon: O);
        }
        long Pacal(string ad, int gun, string hat, string urun, decimal toplam, (string silo, decimal oran)[] oranlar, string durum = "uygulandi", decimal tav = 16m)
            => app.Kaydet("pacal", new Kayit { ["ad"] = ad, ["tarih"] = T(gun), ["hat"] = hat, ["hedef_urun_id"] = u[urun], ["toplam_kg"] = toplam, ["tav_hedef_nem"] = tav, ["tav_bekleme_saat"] = hat == "un_degirmeni" ? 24 : 0, ["uygulama_zamani"] = durum == "uygulandi" ? Z(gun, "06:00:00") : null, ["durum"] = durum }, null, oranlar.Select(o => new Kayit { ["silo_id"] = s[o.silo], ["oran_yuzde"] = o.oran }).ToList(), O);
        // Simulates one production batch. It computes cleaning loss and conditioning water, whole
        // bags of main product, by-product bags from the remaining mass, an optional bulk loss
        // row, meter readings and lab results. It then saves the batch with its output items and
        // registers the non-loss items as lots.
        void Una(long pacalId, int gun, string hat, (string, decimal)[] ana, (string, decimal)[] yanlar, decimal? kul, decimal fireYuzde = 0, string durum = "serbest", decimal girdi = 200000, decimal? kayipYuzde = null)
        {
            // The blend is read back from the store, so tav_suyu_kg and the tahmini_* values come
            // from the saved record, not from what Pacal passed in.
            var p = app.Bul("pacal", pacalId);
            var unHatti = hat == "un_degirmeni";
            // Cleaning loss is a random 0.9–1.3% of the dirty input. For example, 200,000 kg at
            // 1.1% gives 2,200 kg.
            var temizlik = Rp.Yuvarla(girdi * Ondalik(0.9m, 1.3m, 2) / 100m, 0);
            // Conditioning water is scaled from the whole blend to this batch by input share. It
            // falls back to 0 when the blend's toplam_kg is not positive, which avoids a division
            // by zero.
            var tav = p.Ondalik("toplam_kg") > 0 ? Rp.Yuvarla(p.Ondalik("tav_suyu_kg") * girdi / p.Ondalik("toplam_kg"), 0) : 0m;
            var net = girdi - temizlik;
            var tavli = net + tav;   // tav suyuyla ağırlık artar
            var cuvallar = new List<Kayit>();
            decimal anaToplam = 0m;
            foreach (var (urunAd, oran) in ana)
            {
                var anaId = u[urunAd];
                var amb = app.Bul("urun", anaId).Ondalik("ambalaj_kg");
                // Floor keeps only full bags. For example, 197,800 kg × 76.4% / 50 kg = 3,022.38,
                // which gives 3,022 bags or 151,100 kg. The unbagged remainder flows into the
                // by-product mass.
                var adet = (long)Math.Floor(net * oran / 100m / amb);
                anaToplam += adet * amb;
                cuvallar.Add(new Kayit { ["urun_id"] = anaId, ["cikti_tur"] = "ana_urun", ["cuval_adedi"] = adet, ["ambalaj_kg"] = amb, ["dokme_kg"] = 0, ["silo_id"] = unHatti ? s["A1"] : s["A2"] });
            }
            // Uses the explicit loss when given. Otherwise it draws 0.6–1.3% for the mill and
            // 11–14% for the bulgur line.
            var kayip = kayipYuzde ?? (unHatti ? Ondalik(0.6m, 1.3m, 2) : Ondalik(11, 14, 1));
            // With no conditioning water and 1% loss: 197,800 × 0.99 − 151,100 = 44,722 kg of
            // by-product mass. Max clamps the result at zero so a high yield cannot give negative
            // bag counts.
            var yanUrunKg = Math.Max(tavli * (1m - kayip / 100m) - anaToplam, 0);
            foreach (var (y, oran) in yanlar)
            {
                // By-products always go in 40 kg bags into A2. For example, 44,722 × 0.62 / 40 =
                // 693.19, which gives 693 bran bags.
                var adet = (long)Math.Floor(yanUrunKg * oran / 40m);
                cuvallar.Add(new Kayit { ["urun_id"] = u[y], ["cikti_tur"] = "yan_urun", ["cuval_adedi"] = adet, ["ambalaj_kg"] = 40, ["dokme_kg"] = 0, ["silo_id"] = s["A2"] });
            }
            // A loss row is added only for a positive fireYuzde. It is bulk with no bags and no
            // silo. At 3% of a net 87,300 kg it would be 2,619 kg.
            if (fireYuzde > 0)
                cuvallar.Add(new Kayit { ["urun_id"] = u["kpk"], ["cikti_tur"] = "fire", ["cuval_adedi"] = 0, ["ambalaj_kg"] = 40, ["dokme_kg"] = Rp.Yuvarla(net * fireYuzde / 100m, 0), ["silo_id"] = null });
            // The meter advances by net tonnes times a random per-tonne figure: 54–62 for the mill
            // and 40–48 for bulgur. For example, 197.8 t × 58 gives 11,472.4.
            var ilk = sayac; sayac += Rp.Yuvarla(net / 1000m * (unHatti ? Ondalik(54, 62, 1) : Ondalik(40, 48, 1)), 1);
            // Only released batches get finished-product lab values and an "uygun" result.
            // Quarantined and running batches keep nulls and "bekliyor".
            var okundu = durum == "serbest";
            var saat = Ondalik(21.5m, 23.5m, 1);
            var durus = Sayi(20, 90);
            var neden = Sec(new[] { "Vals ayarı", "Elek temizliği", "Helezon tıkanması", "Elektrik kesintisi" });
            var mNem = okundu ? (decimal?)Ondalik(unHatti ? 13.6m : 10.4m, unHatti ? 14.3m : 11.6m, 2) : null;
            // Ash is recorded only for the flour mill.
            var mKul = unHatti && okundu ? kul : null;
            // Product protein and gluten are the blend's estimates minus a random drop, and
            // falling number is the estimate shifted by −25 to +15.
            var mPro = okundu ? (decimal?)Rp.Yuvarla(p.Ondalik("tahmini_protein") - Ondalik(0.6m, 1.1m, 2), 2) : null;
            var mGlu = okundu ? (decimal?)Rp.Yuvarla(p.Ondalik("tahmini_gluten") - Ondalik(0.5m, 1.5m, 1), 1) : null;
            var mFn = okundu ? (long?)Rp.Yuvarla(p.Ondalik("tahmini_fn") + Sayi(-25, 15), 0) : null;
            // Output rows are saved as the batch's items. Per-item quantities are then read back
            // rather than computed here.
            var pid = app.Kaydet("uretim_partisi", new Kayit
            {
                ["hat"] = hat, ["vardiya"] = "gunluk", ["baslangic"] = Z(gun, "07:00:00"), ["bitis"] = Z(gun + 1, "06:30:00"),
                ["pacal_id"] = pacalId, ["girdi_kirli_kg"] = girdi, ["temizleme_fire_kg"] = temizlik,
                ["elektrik_ilk"] = ilk, ["elektrik_son"] = durum == "devam" ? null : sayac,
                ["calisma_saat"] = saat, ["durus_dk"] = durus, ["durus_nedeni"] = neden,
                ["mamul_nem"] = mNem, ["mamul_kul"] = mKul, ["mamul_protein"] = mPro, ["mamul_gluten"] = mGlu, ["mamul_fn"] = mFn,
                ["analiz_sonuc"] = okundu ? "uygun" : "bekliyor", ["durum"] = durum,
                ["notlar"] = unHatti ? "Katkı: askorbik asit 40 g/ton, enzim (fungal amilaz) 10 g/ton" : null,
            }, null, cuvallar, O);
            // Walks the saved items so each lot carries the store's item id and miktar_kg. Loss
            // rows are skipped and never become shippable stock.
            foreach (var k in app.Kalemler("uretim_partisi", pid))
                if (k.Metin("cikti_tur") != "fire")
                    lotlar.Add(new Lot(k.Id, k.Tam("urun_id"), k.Ondalik("miktar_kg"), gun + 1, durum));
        }
        // FIFO lot tüketimi — ilk yeterli serbest parti
        long? StokBul(string urun, decimal kg, int gun)
        {
            // Scans lots in production order and returns the first one with the same product,
            // "serbest" status, availability day not after the sale day, and enough remaining kg
            // for the whole line. A line is never split across lots. When no lot fits, null is
            // returned and nothing is deducted.
            foreach (var l in lotlar)
                if (l.UrunId == u[urun] && l.Durum == "serbest" && l.Gun <= gun && kalan[l.Id] >= kg)
                { kalan[l.Id] -= kg; return l.Id; }
            return null;
        }
        void BSat(int gun, string cari, (string urun, int cuval, decimal? fiyat)[] satirlar, string durum = "sevk_edildi", Kayit? ek = null, decimal tartiSapma = 0)
        {
            // The customer record supplies the delivery address and price group.
            var cr = app.Bul("cari", musteriler[cari]);
            var kal = new List<Kayit>();
            decimal yukKg = 0;
            foreach (var (urunAd, cuval, fiyat) in satirlar)
            {
                // Product cards are cached by key so repeated lines do not read the store again.
                if (!urunKart.TryGetValue(urunAd, out var ur)) urunKart[urunAd] = ur = app.Bul("urun", u[urunAd]);
                // Line weight in kg is bags times bag size. For example, 600 × 50 = 30,000.
                var kg = cuval * ur.Ondalik("ambalaj_kg");
                var lot = StokBul(urunAd, kg, gun);
                if (lot != null)
                {
                    // An explicit price wins. Otherwise customers in price group "bayi" pay the
                    // dealer price and all others the list price. For example, 600 bags of un550
                    // to "mersin" are priced at 19,200.
                    var birim = fiyat ?? (cr.Metin("fiyat_grubu") == "bayi" ? ur.Ondalik("bayi_fiyat_ton") : ur.Ondalik("liste_fiyat_ton"));
                    kal.Add(new Kayit { ["uretim_kalem_id"] = lot, ["urun_id"] = u[urunAd], ["cuval_adedi"] = cuval, ["ambalaj_kg"] = ur["ambalaj_kg"], ["dokme_kg"] = 0, ["birim_fiyat_ton"] = birim, ["iskonto_yuzde"] = 0 });
                    // Load weight includes empty bag tare. For example, 600 × (50 + 0.15) = 30,090
                    // kg.
                    yukKg += kg + cuval * ur.Ondalik("bos_ambalaj_dara_kg");
                }
            }
            // If no line found stock, no shipment is saved.
            if (kal.Count == 0) return;
            // Empty truck weight is always a multiple of 10 kg.
            var bos = Sayi(1380, 1520) * 10L;
            var t = new Kayit();
            // Weights are written for shipped loads or when a deviation is given. Worked through
            // for 600 bulgur bags with a 1.2% deviation: the load is 15,054 kg, or 15,234.65 after
            // deviation. With 14,500 kg empty and no noise, 29,734.65 / 10 is rounded to 2,973 and
            // multiplied back, which gives 29,730.
            if (durum == "sevk_edildi" || tartiSapma != 0) { t["bos_tarti_kg"] = bos; t["dolu_tarti_kg"] = (long)(Rp.Yuvarla((bos + yukKg * (1 + tartiSapma / 100m) + Sayi(-4, 4) * 10L) / 10m, 0) * 10m); }
            var dakika = $"{Sayi(8, 16):00}:30:00";
            var plaka = Plaka(Sec(new[] { "70", "33", "42", "01" }));
            var sofor = AdSoyad(); var tckn = Tckn();
            // Birles order makes caller extras override the weights, and the weights override the
            // base fields.
            app.Kaydet("sevkiyat", Birles(ek ?? new Kayit(), t, new Kayit { ["tarih_saat"] = Z(gun, dakika), ["cari_id"] = musteriler[cari], ["teslim_adresi"] = cr["adres"], ["plaka"] = plaka, ["sofor_ad"] = sofor, ["sofor_tckn"] = tckn, ["durum"] = durum }), null, kal, O);
        }
        // A vade day count is converted to a maturity date relative to today. Without it the field
        // is null.
        void Tahsilat(int gun, string cari, decimal tutar, string sekil, int? vadeGun = null, string acik = "Tahsilat") =>
            app.Kaydet("cari_hareket", new Kayit { ["tarih"] = T(gun), ["cari_id"] = musteriler[cari], ["tur"] = "tahsilat", ["tutar"] = tutar, ["odeme_sekli"] = sekil, ["cek_senet_vade"] = vadeGun.HasValue ? T(vadeGun.Value) : null, ["aciklama"] = acik }, opsiyon: O);
        // Caller extras come first, but they never contain konu, yapilma_tarihi or periyot_gun, so
        // all three always come from the arguments.
        void Tt(string konu, string zaman, int? periyot, Kayit ek)
            => app.Kaydet("tesis_takip", Birles(ek, new Kayit { ["konu"] = konu, ["yapilma_tarihi"] = zaman, ["periyot_gun"] = periyot }), opsiyon: O);
        // Picks product-specific ranges for krs and bym. Every other key, including drm, uses the
        // default branch. Defect values are shared by all products, and canli_bocek starts at 0 so
        // only explicit extras can flag insects.
        static Kayit Kaliteler(string urun) => Birles(urun switch
        {
            "krs" => new Kayit { ["nem"] = Ondalik(10.8m, 13.9m, 1), ["hektolitre"] = Ondalik(76.0m, 81.2m, 1), ["protein"] = Ondalik(12.0m, 14.6m, 1), ["yas_gluten"] = Ondalik(26, 34, 1), ["sedimantasyon"] = Sayi(28, 46), ["dusme_sayisi"] = Sayi(270, 410) },
            "bym" => new Kayit { ["nem"] = Ondalik(11.0m, 13.8m, 1), ["hektolitre"] = Ondalik(75.5m, 80.0m, 1), ["protein"] = Ondalik(10.8m, 12.8m, 1), ["yas_gluten"] = Ondalik(23, 29, 1), ["sedimantasyon"] = Sayi(22, 32), ["dusme_sayisi"] = Sayi(250, 360) },
            _ => new Kayit { ["nem"] = Ondalik(10.5m, 13.2m, 1), ["hektolitre"] = Ondalik(78.5m, 83.0m, 1), ["protein"] = Ondalik(12.8m, 15.2m, 1), ["yas_gluten"] = Ondalik(28, 35, 1), ["sedimantasyon"] = Sayi(30, 44), ["dusme_sayisi"] = Sayi(330, 450) },
        }, new Kayit
        {
            ["sune"] = Ondalik(0.3m, 2.4m, 1),
            ["yabanci_madde"] = Ondalik(0.4m, 2.2m, 1),
            ["kirik_tane"] = Ondalik(0.5m, 4.8m, 1),
            ["ciliz_tane"] = Ondalik(1.0m, 4.0m, 1),
            ["canli_bocek"] = 0,
        });
        // Weights are drawn in 10 kg steps. For example, with the heavy ranges an empty 15,000 kg
        // plus a 20,000 kg load gives 35,000 kg loaded.
        static (long dolu, long bos) Agirlik(bool tir)
        {
            var bos = tir ? Sayi(1400, 1650) * 10L : Sayi(550, 700) * 10L;
            var dolu = bos + (tir ? Sayi(1800, 2700) : Sayi(800, 1200)) * 10L;
            return (dolu, bos);
        }
        // Builds one sale line tuple. A null price tells BSat to use the customer's price group.
        static (string urun, int cuval, decimal? fiyat) Bs(string urun, int cuval, decimal? fiyat = null) => (urun, cuval, fiyat);
    }
}
