/*
 * End-to-end tests for the randıman module, registered on a Davranis runner by Kaydet, each test
 * receiving an Uygulama and asserting through app.Dogrula. Each of the first five tests builds its
 * own scale, product, purchase price, farmer and silo through TemelKur, with a random suffix so
 * their records and stock do not mix. The tests save records and then read them back, checking the
 * fields computed on save against hand-worked numbers. Engel turns a blocking Hata into its
 * message text so the tests can assert that a save was refused. The last test reads existing demo
 * data instead of building fixtures.
 */
using System.Collections.Generic;
using System.Linq;
using CY.Arayuz;
using CY.Veri;

namespace RandimanPro;

/// <summary>
/// Randıman modülünün uçtan uca testleri: kabul fiyatlaması, silo ortalamaları, paçal, müstahsil hakedişi, üretim partisi ve ekranlar.
/// Aritmetik kurallar (kabul düşümü, paçal harmanlama, randıman) sayılarla doğrulanır.
/// </summary>
public static class RpTestler
{
    /// <summary>
    /// Timestamps, ids and balances are formatted with the invariant culture so the strings do not
    /// depend on the machine's culture.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>
    /// Returns null when the action completes and the error text when it throws Hata; callers treat
    /// non-null as "blocked". Exceptions of any other type are not caught and fail the test.
    /// </summary>
    private static string Engel(System.Action fn)
    {
        // Çekirdeğin veri katmanı "engelleyici doğrulama" için istisna fırlatır; testte bu engel sayılır.
        try
        {
            fn();
            return null;
        }
        catch (Hata h)
        {
            // Returning the message rather than a flag lets tests check its wording, e.g. that it
            // contains "fumigasyon" or "kül".
            return Rp.HataMetni(h);
        }
    }

    /// <summary>Her test kendi çiftçi / ürün / siloları üzerinden yürür, böylece sayılar birbirine karışmaz.</summary>
    private sealed record Temel(string Ek, long Skala, long Urun, long Cari, long Silo);

    /// <summary>
    /// Builds one isolated fixture and returns the ids in a Temel. cariEk, when given, is merged
    /// into the default farmer fields before saving, so a test can adjust the farmer's tax flags.
    /// </summary>
    private static Temel TemelKur(Uygulama app, Kayit cariEk = null)
    {
        // Five upper-case hex characters from a fresh GUID; they go into every code and name below
        // so repeated runs create distinct records.
        string e = System.Guid.NewGuid().ToString("N")[..5].ToUpperInvariant();
        // The four bands drive the first test's arithmetic: moisture above 13 deducts kg by the
        // dry-matter method, hectolitre below 77 cuts 50 TL/ton per whole step rounded up, protein
        // above 12.5 earns 50 TL/ton per 0.5 step rounded down, and süne from 3.5 upward with no
        // upper bound rejects the load.
        long skala = app.Kaydet("kalite_skala", new Kayit
        {
            ["ad"] = $"Test skalası {e}",
            ["hububat_cinsi"] = "diger",
            ["aktif"] = 1,
        }, kalemler: new[]
        {
            new Kayit { ["sira"] = 1, ["parametre"] = "nem", ["alt_sinir"] = 13, ["ust_sinir"] = 17, ["etki"] = "kg_dusum", ["deger"] = 0, ["baz_deger"] = 13, ["yuvarlama"] = "taban", ["dusum_yontemi"] = "kuru_madde" },
            new Kayit { ["sira"] = 1, ["parametre"] = "hektolitre", ["alt_sinir"] = 72, ["ust_sinir"] = 77, ["etki"] = "kesinti_tl_ton", ["deger"] = 50, ["baz_deger"] = 77, ["adim"] = 1, ["yuvarlama"] = "tavan", ["dusum_yontemi"] = "birebir" },
            new Kayit { ["sira"] = 1, ["parametre"] = "protein", ["alt_sinir"] = 12.5m, ["ust_sinir"] = 16, ["etki"] = "prim_tl_ton", ["deger"] = 50, ["baz_deger"] = 12.5m, ["adim"] = 0.5m, ["yuvarlama"] = "taban", ["dusum_yontemi"] = "birebir" },
            new Kayit { ["sira"] = 1, ["parametre"] = "sune", ["alt_sinir"] = 3.5m, ["ust_sinir"] = null, ["etki"] = "ret", ["deger"] = 0, ["yuvarlama"] = "taban", ["dusum_yontemi"] = "birebir" },
        });
        // The product's code carries the suffix. The production batch test rebuilds a lot number
        // from a code in the same way.
        long urun = app.Kaydet("urun", new Kayit
        {
            ["kod"] = $"TST-{e}", ["ad"] = $"Test buğdayı {e}", ["grup"] = "hububat", ["hububat_cinsi"] = "diger", ["aktif"] = 1,
        });
        // The price is valid from an hour ago so it is already in force when acceptances are
        // weighed; 15,000 TL/ton is the base every test's expected amount starts from, and the row
        // ties the product to the scale above.
        app.Kaydet("alim_fiyati", new Kayit
        {
            ["urun_id"] = urun,
            ["kaynak_tur"] = "tumu",
            ["gecerlilik_bas"] = Saat.Simdi.AddHours(-1).ToString("yyyy-MM-dd HH:mm:ss", Inv),
            ["baz_fiyat_ton"] = 15000,
            ["kalite_skala_id"] = skala,
            ["nakliye_tl_ton"] = 0,
            ["durum"] = "yururlukte",
        });
        // Default farmer: subject to stopaj and Bağ-Kur but not to the exchange. The settlement
        // test's zero borsa amount depends on borsa_tabi = 0.
        var cari = new Kayit
        {
            ["unvan"] = $"Test çiftçi {e}", ["tur"] = "ciftci", ["stopaj_tabi"] = 1, ["bagkur_tabi"] = 1, ["borsa_tabi"] = 0, ["aktif"] = 1,
        };
        // Only applied when the caller passes extra fields; the default farmer is used otherwise.
        if (cariEk != null)
            cari.Birlestir(cariEk);
        long cariId = app.Kaydet("cari", cari);
        // This silo is where KabulEt puts each acceptance unless another silo id is passed.
        long silo = app.Kaydet("silo", new Kayit
        {
            ["kod"] = $"T1-{e}", ["ad"] = "Test silosu", ["tip"] = "hububat_silosu",
            ["kapasite_ton"] = 500, ["kalite_grubu"] = "karisik", ["durum"] = "aktif",
        });
        return new(e, skala, urun, cariId, silo);
    }

    /// <summary>
    /// Saves a completed farmer acceptance for the fixture; net weight is dolu minus bos, so dolu
    /// 40,000 and bos 15,000 give 25,000 kg.
    /// </summary>
    private static long KabulEt(Uygulama app, Temel t, long dolu, long bos, Kayit analiz, long? silo = null)
    {
        var k = analiz.Kopya();
        var ortak = new Kayit
        {
            ["tarih_saat"] = Tr.Simdi(),
            ["cari_id"] = t.Cari,
            ["kaynak_tur"] = "ciftci",
            ["urun_id"] = t.Urun,
            ["plaka"] = "70 TS 032",
            ["dolu_tarti_kg"] = dolu,
            ["bos_tarti_kg"] = bos,
            ["cuval_adedi"] = 0,
            ["silo_id"] = silo ?? t.Silo,
            ["durum"] = "tamamlandi",
        };
        // Defaults are added only for keys the analysis lacks, so a caller may override any of
        // them, such as the silo or the status.
        foreach (var (a, v) in ortak)
            if (!k.ContainsKey(a))
                k[a] = v;
        return app.Kaydet("kabul", k);
    }

    // ---- Skala, kesinti, prim ve fiyat ---------------------------------

    public static void Kaydet(Davranis d)
    {
        // Each d.Test call registers one named test; the lambda receives the application it runs
        // against.
        d.Test("Skala motoru: kuru madde nem düşümü, adımlı hektolitre kesintisi ve protein primi fiyata yansır", app =>
        {
            var t = TemelKur(app);
            // Brüt 40.000, boş 15.000 → net 25.000. Nem %14,5: nem düşümü = 25.000 × 1,5 / 87 = 431 kg.
            // Hektolitre 75,4 → kesinti = tavan(77 − 75,4) = tavan(1,6) = 2 adım × 50 = 100 TL/ton.
            // Protein 13,3 → prim = taban((13,3 − 12,5) / 0,5) = taban(1,6) = 1 → 50 TL/ton. Fiyat = 15.000 + 50 − 100 = 14.950.
            long kid = KabulEt(app, t, 40000, 15000, new Kayit { ["nem"] = 14.5m, ["hektolitre"] = 75.4m, ["protein"] = 13.3m });
            // The computed fields only exist after save, so the record is fetched again rather
            // than using the Kayit that was passed in.
            var k = app.Bul("kabul", kid);
            app.Dogrula(k.Ondalik("nem_dusum_kg") == 431m, $"Nem düşümü 25.000 × 1,5 / 87 = 431 kg olmalı, bulunan: {k.Metin("nem_dusum_kg")}");
            app.Dogrula(System.Math.Abs(k.Ondalik("kesinti_tl_ton") - 100m) < 0.01m, $"Hektolitre 75,4 → tavan(1,6) × 50 = 100 TL/ton kesinti olmalı, bulunan: {k.Metin("kesinti_tl_ton")}");
            app.Dogrula(System.Math.Abs(k.Ondalik("prim_tl_ton") - 50m) < 0.01m, $"Protein 13,3 → taban(1,6) × 50 = 50 TL/ton prim olmalı, bulunan: {k.Metin("prim_tl_ton")}");
            app.Dogrula(System.Math.Abs(k.Ondalik("birim_fiyat_ton") - (15000 + 50 - 100)) < 0.01m, $"Birim fiyat 15.000 + 50 − 100 = 14.950 olmalı, bulunan: {k.Metin("birim_fiyat_ton")}");
            // Payable kg is net minus the moisture deduction, 25,000 − 431 = 24,569, and the
            // amount is 24,569 kg × 14,950 / 1,000 = 367,306.55.
            app.Dogrula(k.Ondalik("odenecek_kg") == 24569m && System.Math.Abs(k.Ondalik("tutar") - 367306.55m) < 0.01m,
                $"Ödenecek 24.569 kg ve tutar 367.306,55 olmalı, bulunan: {k.Metin("odenecek_kg")} / {k.Metin("tutar")}");
            // The price breakdown text must name the hectolitre band, showing the band lines are
            // written into the record.
            app.Dogrula(k.Metin("karar") == "kabul" && k.Metin("fiyat_dokumu").Contains("Hektolitre", System.StringComparison.Ordinal),
                "Karar \"kabul\" olmalı ve fiyat dökümü parametre satırlarını içermeli.");

            // Ret bandı: süne 4,2 (3,5 ve üzeri ret).
            var sonuc = Rp.KabulHesapla(app, new Kayit { ["urun_id"] = t.Urun, ["kaynak_tur"] = "ciftci", ["_net_kg"] = 20000, ["nem"] = 12, ["hektolitre"] = 78, ["sune"] = 4.2m });
            app.Dogrula(sonuc.Oneri == "ret", $"Süne 4,2 ret bandına düşmeli, öneri: {sonuc.Oneri}");

            // Brüt 30.000 < boş 31.000 → negatif net, kayıt engellenmeli.
            string engel = Engel(() => KabulEt(app, t, 30000, 31000, new Kayit { ["nem"] = 12, ["hektolitre"] = 78 }));
            app.Dogrula(engel != null, "Boş tartım dolu tartımdan büyükse kayıt engellenmeli.");
        });

        // ---- Silo ortalamalarının ağırlıklı hesabı + fumigasyon kilidi ----

        d.Test("Silo ağırlıklı kalite ve maliyet ortalaması; fumigasyon kilidi çıkışı engeller", app =>
        {
            // A second silo keeps the averages below free of anything the fixture silo already
            // holds.
            var t = TemelKur(app);
            long silo = app.Kaydet("silo", new Kayit
            {
                ["kod"] = $"T2-{t.Ek}", ["ad"] = "Test silosu 2", ["tip"] = "hububat_silosu",
                ["kapasite_ton"] = 500, ["kalite_grubu"] = "karisik", ["durum"] = "aktif",
            });
            KabulEt(app, t, 35000, 15000, new Kayit { ["nem"] = 12, ["hektolitre"] = 78, ["protein"] = 14 }, silo);   // 20.000 kg, protein 14, maliyet 15.225
            KabulEt(app, t, 45000, 15000, new Kayit { ["nem"] = 12, ["hektolitre"] = 78, ["protein"] = 12 }, silo);   // 30.000 kg, protein 12, maliyet 15.075
            // Silo averages are weighted by the kg of each acceptance, so the 30,000 kg load
            // counts one and a half times as much as the 20,000 kg one.
            var s = app.Bul("silo", silo);
            app.Dogrula(System.Math.Abs(s.Ondalik("stok_kg") - 50000m) < 0.5m, $"Silo stoğu 50.000 kg olmalı, bulunan: {s.Metin("stok_kg")}");
            app.Dogrula(System.Math.Abs(s.Ondalik("ort_protein") - 12.8m) < 0.005m, $"Ağırlıklı protein (20×14 + 30×12) / 50 = 12,8 olmalı, bulunan: {s.Metin("ort_protein")}");
            app.Dogrula(System.Math.Abs(s.Ondalik("ort_maliyet_ton") - 15135m) < 0.05m, $"Ağırlıklı maliyet (20×15.225 + 30×15.075) / 50 = 15.135 olmalı, bulunan: {s.Metin("ort_maliyet_ton")}");

            // Bekleme süresi dolmamış fumigasyon → çıkış engellenir.
            app.Kaydet("tesis_takip", new Kayit
            {
                ["konu"] = "silo_fumigasyon", ["silo_id"] = silo, ["yapilma_tarihi"] = Tr.Simdi(),
                ["bekleme_saat"] = 48, ["periyot_gun"] = 180,
            });
            app.Dogrula(Rp.FumigasyonKilitli(app.Bul("silo", silo)), "Fumigasyon kaydı siloyu kilitlemeli.");
            // A 1,000 kg transfer from the fumigated silo to the fixture silo must be refused with
            // a message that mentions fumigation.
            string engel = Engel(() => Rp.Transfer(app, silo, t.Silo, 1000m, ""));
            app.Dogrula(engel != null && engel.Contains("fumigasyon", System.StringComparison.Ordinal), "Fumigasyon bekleme süresinde silodan transfer çıkışı engellenmeli.");
            // The unchanged 50,000 kg shows that the refused transfer wrote no stock movement.
            app.Dogrula(System.Math.Abs(app.Bul("silo", silo).Ondalik("stok_kg") - 50000m) < 0.5m, "Engellenen transferden sonra stok değişmemeli.");
        });

        // ---- Paçal: FN sayısı, tav suyu ve en ucuz paçal araması ----

        d.Test("Paçal: FN sıvılaşma sayısıyla, tav suyu ve en ucuz paçal araması", app =>
        {
            var t = TemelKur(app);
            long siloA = app.Kaydet("silo", new Kayit { ["kod"] = $"PA-{t.Ek}", ["ad"] = "Paçal A", ["tip"] = "hububat_silosu", ["kapasite_ton"] = 1000, ["kalite_grubu"] = "yuksek", ["durum"] = "aktif" });
            long siloB = app.Kaydet("silo", new Kayit { ["kod"] = $"PB-{t.Ek}", ["ad"] = "Paçal B", ["tip"] = "hububat_silosu", ["kapasite_ton"] = 1000, ["kalite_grubu"] = "dusuk", ["durum"] = "aktif" });
            // Opening movements put 300 t in each silo; A is dearer, higher in protein and lower
            // in falling number, so price and quality pull in opposite directions.
            Rp.HareketYaz(app, new Kayit { ["silo_id"] = siloA, ["tur"] = "acilis", ["miktar_kg"] = 300000, ["birim_maliyet_ton"] = 16000, ["nem"] = 11, ["protein"] = 14, ["dusme_sayisi"] = 250, ["hektolitre"] = 80 });
            Rp.HareketYaz(app, new Kayit { ["silo_id"] = siloB, ["tur"] = "acilis", ["miktar_kg"] = 300000, ["birim_maliyet_ton"] = 14000, ["nem"] = 11, ["protein"] = 11, ["dusme_sayisi"] = 400, ["hektolitre"] = 77 });

            // Eşit harman: düşme sayısı sıvılaşma sayısı üzerinden ortalanır.
            var tahmin = Rp.PacalTahmin(app, new[] { new Kayit { ["silo_id"] = siloA, ["oran_yuzde"] = 50 }, new Kayit { ["silo_id"] = siloB, ["oran_yuzde"] = 50 } });
            // Liquefaction numbers are 6000 / (FN − 50): A 6000 / 200 = 30, B 6000 / 350 ≈ 17.14,
            // mean ≈ 23.57, back to 6000 / 23.57 + 50 ≈ 304.6, and the exact match with 305
            // expects a whole-number result.
            app.Dogrula(tahmin["dusme_sayisi"] == 305m, $"FN: 6000 / ((30 + 17,14) / 2) + 50 ≈ 305 olmalı (doğrusal ortalama 325 olurdu), bulunan: {Cevir.Metin(tahmin["dusme_sayisi"])}");
            // With equal shares protein is (14 + 11) / 2 = 12.5 and cost (16,000 + 14,000) / 2 =
            // 15,000.
            app.Dogrula(System.Math.Abs(tahmin["protein"].GetValueOrDefault() - 12.5m) < 0.001m && System.Math.Abs(tahmin.MaliyetTon - 15000m) < 0.01m, "Protein 12,5 ve maliyet 15.000 olmalı.");

            // Tav suyu: %11'den %16'ya → 100.000 × 5 / (100 − 16) = 5.952 kg.
            app.Dogrula(System.Math.Abs(Rp.TavSuyu(100000m, 11m, 16m) - 5952.4m) < 0.05m, "Tav suyu 100.000 × 5 / 84 = 5.952 kg olmalı.");

            // The target flour requires protein of at least 12, which is what rules out blends
            // with too little silo A.
            long hedef = app.Kaydet("urun", new Kayit
            {
                ["kod"] = $"TUN-{t.Ek}", ["ad"] = "Test unu", ["grup"] = "un", ["ambalaj_kg"] = 50, ["hedef_protein_min"] = 12, ["aktif"] = 1,
            });

            // %35 A + %65 B → protein 0,35×14 + 0,65×11 = 12,05 ≥ 12 ve maliyet 14.700; hedefi tutan en ucuz harman budur.
            var ara = Rp.EnUcuzPacal(app, new[] { siloA, siloB }, 100000m, app.Bul("urun", hedef), 3);
            // The test takes the first suitable blend as the cheapest; it also expects exactly 21
            // blends to have been scanned for two silos.
            var iyi = ara.Uygun.FirstOrDefault();
            app.Dogrula(ara.Taranan == 21 && iyi != null && iyi.Oranlar.SequenceEqual(new[] { 35, 65 }) && System.Math.Abs(iyi.MaliyetTon - 14700m) < 0.01m,
                $"En ucuz uygun paçal %35 A + %65 B (14.700 TL/ton) olmalı, bulunan: {(iyi == null ? "yok" : string.Join(",", iyi.Oranlar))}");

            // Uygulanmış paçal: silolardan 35.000 + 65.000 kg düşer, tav suyu ve hedef uyumu hesaplanır.
            long p = app.Kaydet("pacal", new Kayit
            {
                ["ad"] = "Test paçal", ["tarih"] = Tr.Bugun(), ["hat"] = "un_degirmeni",
                ["hedef_urun_id"] = hedef, ["toplam_kg"] = 100000, ["tav_hedef_nem"] = 16, ["tav_bekleme_saat"] = 24, ["durum"] = "uygulandi",
            }, kalemler: new[]
            {
                new Kayit { ["silo_id"] = siloA, ["oran_yuzde"] = 35 },
                new Kayit { ["silo_id"] = siloB, ["oran_yuzde"] = 65 },
            });
            var kayit = app.Bul("pacal", p);
            // Both silos hold 11% moisture, so tempering to 16% gives the same 5,952.4 kg as the
            // direct TavSuyu call above.
            app.Dogrula(System.Math.Abs(kayit.Ondalik("tav_suyu_kg") - 5952.4m) < 0.05m && kayit.Metin("hedef_uyum") == "uygun",
                $"Uygulanan paçalda tav suyu 5.952 kg ve hedef uyumu \"uygun\" olmalı, bulunan: {kayit.Metin("tav_suyu_kg")} / {kayit.Metin("hedef_uyum")}");
            app.Dogrula(System.Math.Abs(app.Bul("silo", siloA).Ondalik("stok_kg") - 265000m) < 0.5m
                     && System.Math.Abs(app.Bul("silo", siloB).Ondalik("stok_kg") - 235000m) < 0.5m, "Paçal uygulanınca silolardan 35.000 ve 65.000 kg düşmeli.");

            // Shares of 60 + 30 = 90 must block approval.
            string engel = Engel(() => app.Kaydet("pacal", new Kayit { ["ad"] = "Hatalı oran", ["tarih"] = Tr.Bugun(), ["hat"] = "un_degirmeni", ["hedef_urun_id"] = hedef, ["toplam_kg"] = 1000, ["durum"] = "onaylandi" },
                kalemler: new[] { new Kayit { ["silo_id"] = siloA, ["oran_yuzde"] = 60 }, new Kayit { ["silo_id"] = siloB, ["oran_yuzde"] = 30 } }));
            app.Dogrula(engel != null, "Oran toplamı %100 olmayan paçal onaylanamamalı.");
        });

        // ---- Müstahsil hakedişi: stopaj, avans, cari etki ----

        d.Test("Müstahsil hakedişi: stopaj, Bağ-Kur, borsa tescili, avans mahsubu ve cari etkisi", app =>
        {
            var t = TemelKur(app);
            // 20,000 kg with nem 12, hektolitre 78 and protein 12 hits no band, so the price stays
            // at 15,000.
            long kid = KabulEt(app, t, 35000, 15000, new Kayit { ["nem"] = 12, ["hektolitre"] = 78, ["protein"] = 12 });
            app.Dogrula(System.Math.Abs(app.Bul("kabul", kid).Ondalik("tutar") - 300000m) < 0.01m, "Kabul tutarı 20.000 kg × 15.000 = 300.000 olmalı.");

            // This cash advance creates the 10,000 open advance that the receipt below offsets and
            // that limits any later offset.
            app.Kaydet("cari_hareket", new Kayit { ["tarih"] = Tr.Bugun(), ["cari_id"] = t.Cari, ["tur"] = "avans", ["tutar"] = 10000, ["odeme_sekli"] = "nakit" });

            // Stopaj %2 + Bağ-Kur %1 + borsa %0,2 + avans mahsubu 10.000:
            // stopaj 6.000, Bağ-Kur 3.000, borsa 0 (çiftçi borsaya tabi değil).
            long mid = app.Kaydet("mustahsil_makbuz", new Kayit
            {
                ["cari_id"] = t.Cari, ["tarih"] = Tr.Bugun(), ["stopaj_orani"] = 2, ["bagkur_orani"] = 1, ["borsa_orani"] = 0.2m, ["avans_mahsup"] = 10000, ["durum"] = "taslak",
            }, kalemler: new[] { new Kayit { ["kabul_id"] = kid, ["tutar"] = 300000 } });
            var m = app.Bul("mustahsil_makbuz", mid);
            app.Dogrula(System.Math.Abs(m.Ondalik("stopaj_tutar") - 6000m) < 0.01m
                     && System.Math.Abs(m.Ondalik("bagkur_tutar") - 3000m) < 0.01m
                     && System.Math.Abs(m.Ondalik("borsa_tutar")) < 0.01m, "Stopaj 6.000, Bağ-Kur 3.000, borsa 0 (tabi değil) olmalı.");
            // Net is 300,000 − 6,000 stopaj − 3,000 Bağ-Kur − 0 borsa − 10,000 advance = 281,000.
            app.Dogrula(System.Math.Abs(m.Ondalik("net_odenecek") - 281000m) < 0.01m, $"Net 300.000 − 9.000 − 10.000 = 281.000 olmalı, bulunan: {m.Metin("net_odenecek")}");
            // Putting the acceptance on a receipt line moves its payment status to hakediste.
            app.Dogrula(app.Bul("kabul", kid).Metin("odeme_durumu") == "hakediste", "Kabul \"hakedişte\" olmalı.");

            // Açık avanstan büyük mahsup engellenir.
            string engel = Engel(() => Rp.Guncelle(app, "mustahsil_makbuz", mid, new Kayit { ["avans_mahsup"] = 20000 }, null));
            app.Dogrula(engel != null, "Açık avanstan büyük mahsup engellenmeli.");

            // Onay → ödeme: cariye alacak yazılır, ödeme yapılınca kapanır.
            Rp.Guncelle(app, "mustahsil_makbuz", mid, new Kayit { ["durum"] = "onaylandi" }, null);
            // A negative balance means the business owes the farmer; after approval the farmer is
            // owed the net 281,000.
            app.Dogrula(System.Math.Abs(Rp.CariBakiye(app, t.Cari) - -281000m) < 0.01m, $"Onay sonrası cariye net 281.000 alacak kalmalı, bakiye: {Rp.CariBakiye(app, t.Cari).ToString(Inv)}");
            // Marking the receipt paid must bring the balance to zero and carry the paid status
            // back to the acceptance.
            Rp.Guncelle(app, "mustahsil_makbuz", mid, new Kayit { ["durum"] = "odendi" }, null);
            app.Dogrula(System.Math.Abs(Rp.CariBakiye(app, t.Cari)) < 0.01m && app.Bul("kabul", kid).Metin("odeme_durumu") == "odendi",
                "Ödeme sonrası bakiye kapanmalı ve kabul \"ödendi\" olmalı.");
        });

        // ---- Randıman, görünmeyen kayıp, kül / nem hedefi, lot serbest bırakma, maliyet-altı sevk onayı ----

        d.Test("Üretim partisi: randıman, görünmeyen kayıp, lot serbest bırakma ve maliyet altı sevkiyat onayı", app =>
        {
            // The flour's ash range 0.50–0.60, moisture limit 14.5 and target yield 75 are the
            // limits the batch is checked against below.
            var t = TemelKur(app);
            // Mamul (50 kg'lık tip 550 un — kül TGK aralığı 0,50–0,60, nem ≤ %14,5) ve yan ürün (kepek).
            long un = app.Kaydet("urun", new Kayit
            {
                ["kod"] = $"TUN5-{t.Ek}", ["ad"] = "Test Tip 550", ["grup"] = "un", ["ambalaj_kg"] = 50, ["bos_ambalaj_dara_kg"] = 0.15m,
                ["raf_omru_gun"] = 180, ["hedef_randiman"] = 75, ["kul_min"] = 0.50m, ["kul_max"] = 0.60m, ["nem_max"] = 14.5m,
                ["liste_fiyat_ton"] = 19800, ["bayi_fiyat_ton"] = 19200, ["aktif"] = 1,
            });
            long kepek = app.Kaydet("urun", new Kayit { ["kod"] = $"TKP-{t.Ek}", ["ad"] = "Test kepek", ["grup"] = "yan_urun", ["ambalaj_kg"] = 40, ["liste_fiyat_ton"] = 8000, ["aktif"] = 1 });
            long ambar = app.Kaydet("silo", new Kayit { ["kod"] = $"TA-{t.Ek}", ["ad"] = "Test ambarı", ["tip"] = "mamul_ambar", ["kapasite_ton"] = 1000, ["kalite_grubu"] = "mamul", ["durum"] = "aktif" });

            // Girdi 100.000 kg (temizleme firesi 1.000 ile birlikte): mamul 1.500 çuval × 50 = 75.000 kg, yan ürün 690 × 40 = 27.600 kg.
            // Randıman 75.000 / 99.000 = %75,76 ≈ hedef. Görünmeyen kayıp = 99.000 + 4.000 tav suyu − 102.600 = 400 kg.
            // Elektrik sayacı 1.000 → 6.940: 5.940 kWh / 99 t = 60 kWh/t.
            long pid = app.Kaydet("uretim_partisi", new Kayit
            {
                ["hat"] = "un_degirmeni", ["baslangic"] = Saat.Simdi.AddDays(-1).ToString("yyyy-MM-dd HH:mm:ss", Inv), ["bitis"] = Tr.Simdi(),
                ["girdi_kirli_kg"] = 100000, ["temizleme_fire_kg"] = 1000, ["tav_suyu_kg"] = 4000,
                ["elektrik_ilk"] = 1000, ["elektrik_son"] = 5940 + 1000, ["analiz_sonuc"] = "bekliyor", ["durum"] = "karantina",
            }, kalemler: new[]
            {
                new Kayit { ["urun_id"] = un, ["cikti_tur"] = "ana_urun", ["cuval_adedi"] = 1500, ["ambalaj_kg"] = 50, ["dokme_kg"] = 0, ["silo_id"] = ambar },
                new Kayit { ["urun_id"] = kepek, ["cikti_tur"] = "yan_urun", ["cuval_adedi"] = 690, ["ambalaj_kg"] = 40, ["dokme_kg"] = 0, ["silo_id"] = ambar },
            });
            var p = app.Bul("uretim_partisi", pid);
            // 75,000 / 99,000 = 75.7575…, so 75.76, and the deviation from target 75 is +0.76.
            app.Dogrula(System.Math.Abs(p.Ondalik("randiman") - 75.76m) < 0.005m && System.Math.Abs(p.Ondalik("randiman_sapma") - 0.76m) < 0.005m,
                $"Randıman 75.000 / 99.000 = %75,76 ve sapma +0,76 olmalı, bulunan: {p.Metin("randiman")} / {p.Metin("randiman_sapma")}");
            app.Dogrula(System.Math.Abs(p.Ondalik("gorunmeyen_kayip_kg") - 400m) < 0.5m && System.Math.Abs(p.Ondalik("kwh_ton") - 60m) < 0.01m,
                $"Görünmeyen kayıp 103.000 − 102.600 = 400 kg ve 5.940 kWh / 99 t = 60 kWh/t olmalı.");
            // Both output lines point at the same store, so it holds 75,000 + 27,600 = 102,600 kg.
            app.Dogrula(System.Math.Abs(app.Bul("silo", ambar).Ondalik("stok_kg") - 102600m) < 0.5m, "Çıktılar ambara stok olarak girmeli.");

            // Lot no → parti no-ürün kodu.
            var lot = app.Db.Satir("SELECT * FROM `uretim_kalem` WHERE `uretim_partisi_id` = ? AND `urun_id` = ?", p.Id, un);
            app.Dogrula(lot != null && lot.Metin("lot_no") == $"{p.Metin("parti_no")}-TUN5-{t.Ek}" && lot.Metin("lot_durum") == "karantina",
                "Lot no parti no + ürün kodu olmalı ve lot karantinada olmalı.");

            // Analiz kül 0,65 → TGK aralığı dışında: serbest bırakılamaz.
            string engel = Engel(() => Rp.Guncelle(app, "uretim_partisi", pid, new Kayit { ["mamul_kul"] = 0.65m, ["mamul_nem"] = 14.0m, ["analiz_sonuc"] = "uygun", ["durum"] = "serbest" }, null));
            app.Dogrula(engel != null && engel.Contains("kül", System.StringComparison.Ordinal), "Kül TGK aralığı (0,50–0,60) dışındaysa lot serbest bırakılamamalı.");
            // Ash 0.55 is inside the range and moisture 14.0 is under 14.5, so the same update now
            // releases the batch.
            Rp.Guncelle(app, "uretim_partisi", pid, new Kayit { ["mamul_kul"] = 0.55m, ["mamul_nem"] = 14.0m, ["analiz_sonuc"] = "uygun", ["durum"] = "serbest" }, null);
            // The lot line is read again because release changes its status on the row.
            lot = app.Db.Satir("SELECT * FROM `uretim_kalem` WHERE `id` = ?", lot.Id);
            app.Dogrula(lot?.Metin("lot_durum") == "serbest", "Uygun analizle lot serbest olmalı.");

            // Maliyet altı fiyat + onay gerekçesi olmadan sevk engeli.
            app.Db.Guncelle("urun", new Kayit { ["birim_maliyet_ton"] = 18000 }, un);
            var bayi = app.Kaydet("cari", new Kayit { ["unvan"] = $"Test bayi {t.Ek}", ["tur"] = "bayi", ["fiyat_grubu"] = "bayi", ["kredi_limiti"] = 0, ["aktif"] = 1 });
            long lotId = lot.Id;
            // A fresh line for each save attempt: 100 sacks × 50 kg = 5,000 kg of the released lot
            // at 17,000 TL/ton.
            Kayit Kalem() => new()
            {
                ["uretim_kalem_id"] = lotId, ["urun_id"] = un, ["cuval_adedi"] = 100, ["ambalaj_kg"] = 50, ["dokme_kg"] = 0, ["birim_fiyat_ton"] = 17000, ["iskonto_yuzde"] = 0,
            };
            // A below-cost shipment without onay_gerekcesi must be refused.
            string engelFiyat = Engel(() => app.Kaydet("sevkiyat", new Kayit { ["tarih_saat"] = Tr.Simdi(), ["cari_id"] = bayi, ["kdv_orani"] = 1, ["durum"] = "sevk_edildi" }, kalemler: new[] { Kalem() }));
            app.Dogrula(engelFiyat != null, "Maliyet altı fiyatlı sevkiyat onay gerekçesi olmadan sevk edilememeli.");
            long sevk = app.Kaydet("sevkiyat", new Kayit { ["tarih_saat"] = Tr.Simdi(), ["cari_id"] = bayi, ["kdv_orani"] = 1, ["onay_gerekcesi"] = "Test kampanyası", ["durum"] = "sevk_edildi" },
                kalemler: new[] { Kalem() });
            var s = app.Bul("sevkiyat", sevk);
            // 5 t × 17,000 = 85,000 plus 1% VAT of 850 gives 85,850, and supplying a reason sets
            // the price check to approved.
            app.Dogrula(s.Metin("fiyat_kontrol") == "onaylandi" && System.Math.Abs(s.Ondalik("genel_toplam") - 85850m) < 0.01m,
                $"Fiyat kontrolü onaylandı olmalı; 5 t × 17.000 = 85.000 + %1 KDV = 85.850, bulunan: {s.Metin("genel_toplam")}");
            // The store drops to 102,600 − 5,000 = 97,600 kg, the lot keeps 75,000 − 5,000 =
            // 70,000 kg, and the dealer's positive balance is the amount it owes.
            app.Dogrula(System.Math.Abs(app.Bul("silo", ambar).Ondalik("stok_kg") - 97600m) < 0.5m
                     && System.Math.Abs(Rp.CariBakiye(app, bayi) - 85850m) < 0.01m
                     && System.Math.Abs(Rp.LotKalan(app, lotId) - 70000m) < 0.5m, "Sevkiyat ambardan 5.000 kg düşmeli, lot kalanı 70.000 kg olmalı ve cariye 85.850 borç yazılmalı.");
        });

        // ---- Lot izleme (geri/ileri), paçal arama ekranı, ödeme merkezi ve EFT dosyaları ----

        d.Test("Ekranlar: lot izleme (geri / ileri), paçal araması, ödeme merkezi sekmeleri ve e-Müstahsil CSV", app =>
        {
            // This test reads demo data: it picks the earliest shipped shipment whose lot number
            // starts with "UP-".
            var lot = app.Db.DegerMetin("SELECT uk.`lot_no` FROM `sevkiyat_kalem` sk JOIN `sevkiyat` s ON s.`id` = sk.`sevkiyat_id` JOIN `uretim_kalem` uk ON uk.`id` = sk.`uretim_kalem_id` WHERE s.`durum` = 'sevk_edildi' AND uk.`lot_no` LIKE 'UP-%' ORDER BY s.`id` ASC LIMIT 1");
            app.Dogrula(!string.IsNullOrEmpty(lot), "Demo verisinde sevk edilmiş bir lot olmalı.");
            // Backward entries carry the acceptance record as their second item and forward
            // entries the shipment as their first; the check reads their number prefixes.
            var izleme = Rp.LotIzleme(app, lot);
            app.Dogrula(izleme != null && izleme.Geri.Any(g => g.Item2.Metin("no").StartsWith("HK-", System.StringComparison.Ordinal)) && izleme.Ileri.Any(x => x.Item1.Metin("no").StartsWith("SV-", System.StringComparison.Ordinal)),
                "Lot izleme geriye kabulleri (HK-) ve ileriye sevkiyatları (SV-) göstermeli.");

            // The village quality report for the current year must include a Karaman origin from
            // the demo data.
            app.Dogrula(Rp.KoyKalite(app, Saat.Simdi.Year).Any(x => x.Yer.Contains("Karaman", System.StringComparison.Ordinal)), "Köy kalite haritası menşei bölgeleri listelemeli.");

            // Paçal aramasını gerçek aday havuzu ve bir hedef unla çalıştır.
            var hedef = app.Listele("urun", new Kosul { ["kod"] = "UN550-50" }, null, 1).FirstOrDefault();
            var siloIdleri = app.Listele("silo", new Kosul { ["kod"] = new[] { "S-01", "S-02", "S-03" } }).Select(s => s.Id).ToList();
            // The blend search runs only when the demo flour and at least one of the named silos
            // exist; otherwise this check is skipped.
            if (hedef != null && siloIdleri.Count > 0)
            {
                var sonuc = Rp.EnUcuzPacal(app, siloIdleri, 300000m, hedef, 3);
                app.Dogrula(sonuc.Taranan > 0 && (sonuc.Uygun.Count > 0 || sonuc.EnYakin != null), "Paçal hesaplayıcı öneri üretmeli.");
            }

            // Ödeme merkezi: bekleyen buğday kabulleri fiyatlanabilir, hakediş kayıtları onaylanıp dağıtılabilir.
            var bugday = app.Listele("urun", new Kosul { ["kod"] = "BGD-DRM" }, null, 1).FirstOrDefault();
            // The price valid most recently is the row with the latest gecerlilik_bas.
            var gecerli = bugday == null ? null : app.Listele("alim_fiyati", new Kosul { ["urun_id"] = bugday.Id }, "gecerlilik_bas DESC", 1).FirstOrDefault();
            // At least one pending durum wheat acceptance must get a positive new amount in the
            // bulk pricing preview.
            app.Dogrula(bugday != null && gecerli != null && OdemeMerkeziSayfasi.FiyatOnizleme(app, bugday.Id, gecerli.Id).Any(x => x.Yeni != null && x.Yeni.Tutar > 0),
                "Fiyatı bekleyen durum buğdayı kabulleri toplu fiyatlama önizlemesinde görünmeli.");
            // Settlement groups are listed for the last 120 days up to today.
            app.Dogrula(OdemeMerkeziSayfasi.HakedisGruplari(app, Tr.TarihEkle(Tr.Bugun(), -120, "day"), Tr.Bugun()).Count > 0, "Hakediş sekmesi ödemesi bekleyen çiftçileri listelemeli.");

            var eftler = OdemeMerkeziSayfasi.EftSatirlari(app);
            // The EFT export must have one row for each payable settlement.
            app.Dogrula(eftler.Count == OdemeMerkeziSayfasi.OdenecekHakedisler(app).Count, "e-Müstahsil sekmesi açılmalı.");
            foreach (var (ad, basliklar, satirlar) in new[]
            {
                ("emustahsil", OdemeMerkeziSayfasi.EMustahsilBasliklari, OdemeMerkeziSayfasi.EMustahsilSatirlari(app)),
                ("eft", OdemeMerkeziSayfasi.EftBasliklari, eftler),
            })
            {
                // The CSV's first row is the header list, followed by each data row.
                var csv = DisaAktar.Csv(new[] { basliklar.Cast<object>().ToList() }.Concat(satirlar.Select(x => x.ToList())));
                // Each row must have as many cells as there are headers, and the output must
                // contain the first header.
                app.Dogrula(csv.Length > 0 && csv.Contains(basliklar[0], System.StringComparison.Ordinal) && satirlar.All(x => x.Count == basliklar.Length), $"{ad} CSV dışa aktarımı dosya döndürmeli.");
            }

            // Kantar ekranı kuyruğu ve fiyat simülatörü gerçek veriyle doğrulanır.
            var kuyruk = KantarSayfasi.Kuyruk(app);
            // The same inputs as the scale test, but given as screen query strings in invariant
            // format ("14.5"), run on the demo product.
            var simulasyon = Rp.KabulHesapla(app, KantarSayfasi.SimulasyonGirdisi(app,
                new SayfaBaglami(new Dictionary<string, string>
                {
                    ["urun"] = app.Listele("urun", new Kosul { ["kod"] = "BGD-KRS" }, null, 1).FirstOrDefault()?.Id.ToString(RpTestler.Inv),
                    ["net"] = "25000", ["nem"] = "14.5", ["hektolitre"] = "75.4", ["protein"] = "13.3",
                })));
            // The message reports both counts so a failure shows which screen part came back
            // empty.
            app.Dogrula(kuyruk.Count > 0 && simulasyon.Satirlar.Count > 0,
                $"Kantar ekranı kuyruğu ve fiyat simülatörünü göstermeli (kuyruk {kuyruk.Count}, döküm satırı {simulasyon.Satirlar.Count}).");
        });
    }
}
