/*
 * Business rules are checked through the save, update and delete paths, with a fresh database for
 * most tests and demo data for one. The rules covered are stock ledger movements and their
 * reversal on cancellation, current-account postings, price validity periods, delete guards,
 * fumigation locks, role limits and automatic numbering. Private builders create silos, a released
 * flour batch with one lot per warehouse, a shipment drawing from those lots and a dealer card, so
 * expected stocks and balances follow from fixed quantities. The last section checks the data
 * layer itself: full rollback when a post-save step fails, the condition operators and validation
 * errors on numeric fields.
 */
using System.Globalization;
using CY.Veri;
using Xunit;
using static RandimanPro.Tests.Ortam;

namespace RandimanPro.Tests;

/// <summary>İş kuralları ve veri katmanı: programın kendi sektörü, kaydetme/silme kancalarıyla.</summary>
public class KuralTestleri
{
    /// <summary>
    /// Timestamps are written with the invariant culture so the stored text does not depend on the
    /// locale.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Unlike the other file's helper, the code is used exactly as passed, so callers make it
    /// unique.
    /// </summary>
    private static long Silo(Uygulama app, string kod, string tip, decimal kapasiteTon = 500, long? urun = null)
        => app.Kaydet("silo", new Kayit { ["kod"] = kod, ["ad"] = kod, ["tip"] = tip, ["kapasite_ton"] = kapasiteTon, ["urun_id"] = urun, ["kalite_grubu"] = "karisik", ["durum"] = "aktif" });

    // Serbest bırakılmış un partisi: her ambara 100 çuval × 50 kg = 5.000 kg lot.
    private static (long Un, long[] Lotlar) LotKur(Uygulama app, Temel t, params long[] ambarlar)
    {
        // The flour product uses 50 kg bags, which is what turns 100 bags into 5.000 kg per lot.
        long un = app.Kaydet("urun", new Kayit { ["kod"] = $"UN-{t.E}", ["ad"] = $"Un {t.E}", ["grup"] = "un", ["ambalaj_kg"] = 50, ["aktif"] = 1 });
        // The batch is already released and its analysis passed, so its lots can be shipped at
        // once. The recorded raw input is 7.000 kg per warehouse.
        long pid = app.Kaydet("uretim_partisi", new Kayit
        {
            ["hat"] = "un_degirmeni", ["baslangic"] = Saat.Simdi.AddDays(-1).ToString("yyyy-MM-dd HH:mm:ss", Inv), ["bitis"] = Tr.Simdi(),
            ["girdi_kirli_kg"] = 7000 * ambarlar.Length, ["analiz_sonuc"] = "uygun", ["durum"] = "serbest",
        }, kalemler: ambarlar.Select(a => new Kayit { ["urun_id"] = un, ["cikti_tur"] = "ana_urun", ["cuval_adedi"] = 100, ["ambalaj_kg"] = 50, ["dokme_kg"] = 0, ["silo_id"] = a }).ToList());
        // The lot ids returned are the ids of the batch's output lines, one per warehouse and in
        // the same order.
        return (un, app.Kalemler("uretim_partisi", pid).Select(k => k.Id).ToArray());
    }

    // Her lottan 20 çuval × 50 kg = 1.000 kg, 20.000 TL/ton.
    private static long Sevk(Uygulama app, long cari, long un, params long[] lotlar)
        => app.Kaydet("sevkiyat", new Kayit { ["tarih_saat"] = Tr.Simdi(), ["cari_id"] = cari, ["kdv_orani"] = 1, ["durum"] = "sevk_edildi" },
            kalemler: lotlar.Select(l => new Kayit { ["uretim_kalem_id"] = l, ["urun_id"] = un, ["cuval_adedi"] = 20, ["ambalaj_kg"] = 50, ["dokme_kg"] = 0, ["birim_fiyat_ton"] = 20000, ["iskonto_yuzde"] = 0 }).ToList());

    private static long Bayi(Uygulama app, Temel t)
        => app.Kaydet("cari", new Kayit { ["unvan"] = $"Bayi {t.E}", ["tur"] = "bayi", ["kredi_limiti"] = 0, ["aktif"] = 1 });

    private static decimal Stok(Uygulama app, long silo) => app.Bul("silo", silo)!.Ondalik("stok_kg");

    private static long Say(Uygulama app, string sql, params object?[] a) => app.Db.DegerTam(sql, a);

    private static void Oturum(Uygulama app, string rol, string e)
    {
        // The email is lowercased so it matches however the role name is cased. The login result
        // is asserted, so later checks really run under that role.
        string eposta = $"{rol}-{e}@test.local".ToLowerInvariant();
        app.KullaniciOlustur(rol, eposta, "Sifre123", rol);
        Assert.True(app.GirisYap(eposta, "Sifre123"));
    }

    // ---- Demo ----

    [Fact]
    public void DemoVerisiSilolarKullanicilarVeBelgelerleYuklenir()
    {
        using var o = new Ortam(demo: true);
        var app = o.App;
        // The demo data set has exactly ten silos.
        Assert.Equal(10, app.Say("silo"));
        // Users are read ordered by email. The demo has exactly these five role accounts.
        var kullanicilar = app.Db.Satirlar("SELECT `ad`, `eposta`, `rol` FROM `kullanici` ORDER BY `eposta`")
            .Select(k => (k.Metin("eposta"), k.Metin("rol"))).ToList();
        Assert.Equal(new[]
        {
            ("alim@demo.local", "alim"), ("kantar@demo.local", "kantar"), ("lab@demo.local", "laborant"),
            ("muhasebe@demo.local", "muhasebe"), ("uretim@demo.local", "uretim"),
        }, kullanicilar);
        // Each main document table must hold at least one demo row. The message names the empty
        // table.
        foreach (var tablo in new[] { "kabul", "pacal", "uretim_partisi", "sevkiyat", "mustahsil_makbuz" })
            Assert.True(app.Say(tablo) > 0, tablo + " demo verisinde boş");
    }

    // ---- Kabul ----

    [Fact]
    public void TamamlanmisKabulIptaliTersHareketYazar()
    {
        using var o = new Ortam();
        var app = o.App;
        var t = TemelKur(app);
        long kid = KabulEt(app, t);
        // The completed delivery puts its 20.000 kg net into the silo.
        Assert.Equal(20000m, Stok(app, t.Silo));

        Rp.Guncelle(app, "kabul", kid, new Kayit { ["durum"] = "iptal" });

        var ters = app.Listele("stok_hareket", new Kosul { ["kabul_id"] = kid, ["tur"] = "kabul_iptal" });
        // Cancelling writes one reversing movement of −20.000 kg on the same silo, rather than
        // deleting the original.
        Assert.Equal(-20000m, Assert.Single(ters).Ondalik("miktar_kg"));
        Assert.Equal(t.Silo, ters[0].Tam("silo_id"));
        Assert.Equal(0m, Stok(app, t.Silo));
        // After the reversal, none of the delivery's weight counts as still in stock.
        Assert.Equal(0m, Rp.KabulStokta(app, kid));
    }

    [Fact]
    public void TuccarKabuluCariyeYazilirIptaliSiler()
    {
        using var o = new Ortam();
        var app = o.App;
        var t = TemelKur(app, new Kayit { ["tur"] = "tuccar" });
        // A trader delivery is posted to the current account at once, instead of waiting for a
        // farmer statement.
        long kid = KabulEt(app, t, new Kayit { ["kaynak_tur"] = "tuccar" });

        var h = Assert.Single(app.Listele("cari_hareket", new Kosul { ["kabul_id"] = kid }));
        Assert.Equal("hububat_alis", h.Metin("tur"));
        Assert.Equal(300000m, h.Ondalik("alacak"));
        // The purchase is a credit of 300.000, so the trader's balance is −300.000, owed by the
        // mill.
        Assert.Equal(-300000m, Rp.CariBakiye(app, t.Cari));
        // The delivery waits for the trader's invoice instead of a farmer statement.
        Assert.Equal("fatura_bekleniyor", app.Bul("kabul", kid)!.Metin("odeme_durumu"));

        Rp.Guncelle(app, "kabul", kid, new Kayit { ["durum"] = "iptal" });
        // Cancelling removes the posting itself, so the balance returns to 0.
        Assert.Equal(0, app.Say("cari_hareket", new Kosul { ["kabul_id"] = kid }));
        Assert.Equal(0m, Rp.CariBakiye(app, t.Cari));
    }

    // ---- Alım fiyatı ----

    [Fact]
    public void YururlugeGirenFiyatAyniUrunVeKaynaktakiEskiAcikFiyatiKapatir()
    {
        using var o = new Ortam();
        var app = o.App;
        var t = TemelKur(app);
        // The price created by the setup, the only one for this product so far.
        long eski = app.Listele("alim_fiyati", new Kosul { ["urun_id"] = t.Urun }).Single().Id;
        // This farmer-only price started 30 minutes ago and is in force. It is the control that
        // must not be closed.
        long ciftci = app.Kaydet("alim_fiyati", new Kayit
        {
            ["urun_id"] = t.Urun, ["kaynak_tur"] = "ciftci", ["gecerlilik_bas"] = Saat.Simdi.AddMinutes(-30).ToString("yyyy-MM-dd HH:mm:ss", Inv),
            ["baz_fiyat_ton"] = 15500, ["durum"] = "yururlukte",
        });
        string bas = Tr.Simdi();
        // The new all-sources price starts now, and that timestamp must become the old price's
        // end.
        long yeni = app.Kaydet("alim_fiyati", new Kayit { ["urun_id"] = t.Urun, ["kaynak_tur"] = "tumu", ["gecerlilik_bas"] = bas, ["baz_fiyat_ton"] = 16000, ["durum"] = "yururlukte" });

        var e = app.Bul("alim_fiyati", eski)!;
        Assert.Equal("kapandi", e.Metin("durum"));
        Assert.Equal(bas, e.Metin("gecerlilik_bit"));
        Assert.Equal("yururlukte", app.Bul("alim_fiyati", yeni)!.Metin("durum"));
        // Başka kaynağın (çiftçi) açık fiyatına dokunulmaz.
        Assert.Equal("yururlukte", app.Bul("alim_fiyati", ciftci)!.Metin("durum"));
        Assert.True(Cevir.NullVeyaBos(app.Bul("alim_fiyati", ciftci)!["gecerlilik_bit"]));
    }

    // ---- Stok defteri, silme engelleri ----

    [Fact]
    public void StokDefteriKaydiGuncellenemez()
    {
        using var o = new Ortam();
        var app = o.App;
        var t = TemelKur(app);
        long hid = Rp.HareketYaz(app, new Kayit { ["silo_id"] = t.Silo, ["tur"] = "acilis", ["miktar_kg"] = 1000, ["birim_maliyet_ton"] = 15000 });

        // Updating a stock movement by id is refused, so corrections must be new movements.
        Assert.Throws<Hata>(() => app.Kaydet("stok_hareket", new Kayit { ["miktar_kg"] = 5000 }, hid));
        Assert.Equal(1000m, app.Bul("stok_hareket", hid)!.Ondalik("miktar_kg"));
        // The silo stock still reflects the original 1.000 kg.
        Assert.Equal(1000m, Stok(app, t.Silo));
    }

    [Fact]
    public void HareketliSiloVeSevkEdilmisSevkiyatSilinmez()
    {
        using var o = new Ortam();
        var app = o.App;
        var t = TemelKur(app);
        long ambar = Silo(app, $"A-{t.E}", "mamul_ambar", 1000);
        var (un, lotlar) = LotKur(app, t, ambar);
        long sid = Sevk(app, Bayi(app, t), un, lotlar);

        // The warehouse has movements from the batch and the shipment, and the shipment is already
        // shipped, so both deletes throw.
        Assert.Throws<Hata>(() => app.Sil("silo", ambar));
        Assert.Throws<Hata>(() => app.Sil("sevkiyat", sid));
        Assert.NotNull(app.Bul("silo", ambar));
        Assert.NotNull(app.Bul("sevkiyat", sid));
        // The refused delete left the shipment's line item in place as well.
        Assert.Single(app.Kalemler("sevkiyat", sid));
        // Hareketsiz silo silinebilir.
        app.Sil("silo", t.Silo);
        Assert.Null(app.Bul("silo", t.Silo));
    }

    [Fact]
    public void BelgeTurundekiCariHareketElleGirilemez()
    {
        using var o = new Ortam();
        var app = o.App;
        var t = TemelKur(app);
        // These posting types are created only by their source documents, so entering them by hand
        // is refused.
        foreach (var tur in new[] { "hububat_alis", "mustahsil_hakedis", "yasal_kesinti", "satis" })
            Assert.Throws<Hata>(() => app.Kaydet("cari_hareket", new Kayit { ["tarih"] = Tr.Bugun(), ["cari_id"] = t.Cari, ["tur"] = tur, ["tutar"] = 1000 }));
        // None of the refused postings was saved.
        Assert.Equal(0, app.Say("cari_hareket"));
        // An advance is allowed by hand and needs a payment method.
        app.Kaydet("cari_hareket", new Kayit { ["tarih"] = Tr.Bugun(), ["cari_id"] = t.Cari, ["tur"] = "avans", ["tutar"] = 1000, ["odeme_sekli"] = "nakit" });
        // An advance paid to the farmer gives a positive balance of 1.000.
        Assert.Equal(1000m, Rp.CariBakiye(app, t.Cari));
    }

    // ---- Fumigasyon, paçal, sevkiyat, hakediş ----

    [Fact]
    public void FumigasyonKaydiSiloyuKilitlerVeKabulAlmaz()
    {
        using var o = new Ortam();
        var app = o.App;
        var t = TemelKur(app);
        long eskiSilo = Silo(app, $"T2-{t.E}", "hububat_silosu");
        // The first fumigation was done one hour ago with a 48 hour wait, so its silo is still
        // locked.
        var yapilma = Saat.Simdi.AddHours(-1);
        app.Kaydet("tesis_takip", new Kayit { ["konu"] = "silo_fumigasyon", ["silo_id"] = t.Silo, ["yapilma_tarihi"] = yapilma.ToString("yyyy-MM-dd HH:mm:ss", Inv), ["bekleme_saat"] = 48 });
        // 3 gün önce yapılmış 48 saatlik fumigasyonun bekleme süresi dolmuştur.
        app.Kaydet("tesis_takip", new Kayit { ["konu"] = "silo_fumigasyon", ["silo_id"] = eskiSilo, ["yapilma_tarihi"] = Saat.Simdi.AddDays(-3).ToString("yyyy-MM-dd HH:mm:ss", Inv), ["bekleme_saat"] = 48 });

        var silo = app.Bul("silo", t.Silo)!;
        Assert.True(Rp.FumigasyonKilitli(silo));
        // The lock ends at the fumigation time plus the wait, 47 hours from now.
        Assert.Equal(yapilma.AddHours(48).ToString("yyyy-MM-dd HH:mm:ss", Inv), silo.Metin("fumigasyon_bitis"));
        Assert.False(Rp.FumigasyonKilitli(app.Bul("silo", eskiSilo)!));
        // A locked silo's list row is coloured "sari".
        Assert.Equal("sari", app.ListeVerisi("silo", new Kosul { ["id"] = t.Silo }).Single().Renk);
        // A delivery into the locked silo is refused, and no delivery record is left.
        Assert.Throws<Hata>(() => KabulEt(app, t));
        Assert.Equal(0, app.Say("kabul"));
        // A fumigation record without a wait time is refused.
        Assert.Throws<Hata>(() => app.Kaydet("tesis_takip", new Kayit { ["konu"] = "silo_fumigasyon", ["silo_id"] = eskiSilo, ["yapilma_tarihi"] = Tr.Simdi() }));
    }

    [Fact]
    public void UygulanmisPacalIptaliStoguSilolaraGeriVerir()
    {
        using var o = new Ortam();
        var app = o.App;
        var t = TemelKur(app);
        long a = Silo(app, $"PA-{t.E}", "hububat_silosu", 1000), b = Silo(app, $"PB-{t.E}", "hububat_silosu", 1000);
        // Two silos open with 300.000 kg each, at costs of 16.000 and 14.000.
        Rp.HareketYaz(app, new Kayit { ["silo_id"] = a, ["tur"] = "acilis", ["miktar_kg"] = 300000, ["birim_maliyet_ton"] = 16000, ["nem"] = 11, ["protein"] = 14 });
        Rp.HareketYaz(app, new Kayit { ["silo_id"] = b, ["tur"] = "acilis", ["miktar_kg"] = 300000, ["birim_maliyet_ton"] = 14000, ["nem"] = 11, ["protein"] = 11 });
        long p = app.Kaydet("pacal", new Kayit { ["ad"] = "Paçal", ["tarih"] = Tr.Bugun(), ["hat"] = "un_degirmeni", ["toplam_kg"] = 100000, ["durum"] = "uygulandi" },
            kalemler: new[] { new Kayit { ["silo_id"] = a, ["oran_yuzde"] = 40 }, new Kayit { ["silo_id"] = b, ["oran_yuzde"] = 60 } });
        // %40 → 40.000 kg, %60 → 60.000 kg düşer.
        Assert.Equal(260000m, Stok(app, a));
        Assert.Equal(240000m, Stok(app, b));

        Rp.Guncelle(app, "pacal", p, new Kayit { ["durum"] = "iptal" });
        Assert.Equal(300000m, Stok(app, a));
        Assert.Equal(300000m, Stok(app, b));
        // The returned stock also restores the original average cost.
        Assert.Equal(16000m, app.Bul("silo", a)!.Ondalik("ort_maliyet_ton"));
        // One return movement is written for each of the two line items.
        Assert.Equal(2, app.Say("stok_hareket", new Kosul { ["pacal_id"] = p, ["tur"] = "pacal_iade" }));
    }

    [Fact]
    public void SevkiyatIptaliStoguGeriVerirSatisiSiler()
    {
        using var o = new Ortam();
        var app = o.App;
        var t = TemelKur(app);
        long ambar = Silo(app, $"A-{t.E}", "mamul_ambar", 1000);
        var (un, lotlar) = LotKur(app, t, ambar);
        long bayi = Bayi(app, t);
        long sid = Sevk(app, bayi, un, lotlar);
        // 5.000 kg lot − 20 bags × 50 kg = 4.000 kg left in the warehouse.
        Assert.Equal(4000m, Stok(app, ambar));
        // 1 t × 20.000 = 20.000 + %1 KDV.
        Assert.Equal(20200m, Rp.CariBakiye(app, bayi));

        Rp.Guncelle(app, "sevkiyat", sid, new Kayit { ["durum"] = "iptal" });
        Assert.Equal(5000m, Stok(app, ambar));
        // The lot's remaining quantity goes back to the full 5.000 kg.
        Assert.Equal(5000m, Rp.LotKalan(app, lotlar[0]));
        // The sale posting is deleted, not reversed, so the dealer's balance returns to 0.
        Assert.Equal(0, app.Say("cari_hareket", new Kosul { ["sevkiyat_id"] = sid, ["tur"] = "satis" }));
        Assert.Equal(0m, Rp.CariBakiye(app, bayi));
    }

    [Fact]
    public void TaslakHakedisSilinceKabullerBeklemeyeDoner()
    {
        using var o = new Ortam();
        var app = o.App;
        var t = TemelKur(app);
        long kid = KabulEt(app, t);
        // A local function builds a fresh line-item array for each save.
        Kayit[] Kalem() => new[] { new Kayit { ["kabul_id"] = kid, ["tutar"] = 300000 } };
        long mid = app.Kaydet("mustahsil_makbuz", new Kayit { ["cari_id"] = t.Cari, ["tarih"] = Tr.Bugun(), ["durum"] = "taslak" }, kalemler: Kalem());
        // Saving a statement that includes the delivery marks the delivery as in a statement.
        Assert.Equal("hakediste", app.Bul("kabul", kid)!.Metin("odeme_durumu"));

        app.Sil("mustahsil_makbuz", mid);
        Assert.Equal("bekliyor", app.Bul("kabul", kid)!.Metin("odeme_durumu"));
        // Deleting the draft also deletes its line items.
        Assert.Equal(0, app.Say("makbuz_kalem"));

        long onayli = app.Kaydet("mustahsil_makbuz", new Kayit { ["cari_id"] = t.Cari, ["tarih"] = Tr.Bugun(), ["durum"] = "onaylandi" }, kalemler: Kalem());
        // An approved statement cannot be deleted, and its delivery stays marked as in a
        // statement.
        Assert.Throws<Hata>(() => app.Sil("mustahsil_makbuz", onayli));
        Assert.Equal("hakediste", app.Bul("kabul", kid)!.Metin("odeme_durumu"));
    }

    // ---- Sanal sütunlar ve satır renkleri ----

    [Fact]
    public void ListeVerisiSanalSutunlariVeRetRenginiVerir()
    {
        using var o = new Ortam();
        var app = o.App;
        var t = TemelKur(app);
        long urunSilosu = Silo(app, $"S-{t.E}", "hububat_silosu", 500, t.Urun);
        long emanet = Silo(app, $"E-{t.E}", "emanet_bolumu");
        // The advance of 10.000 becomes the farmer's computed balance.
        app.Kaydet("cari_hareket", new Kayit { ["tarih"] = Tr.Bugun(), ["cari_id"] = t.Cari, ["tur"] = "avans", ["tutar"] = 10000, ["odeme_sekli"] = "nakit" });
        long normal = KabulEt(app, t, new Kayit { ["silo_id"] = urunSilosu });
        // The storage-for-others delivery puts 20.000 kg into the storage compartment. This is
        // shown as the farmer's held quantity.
        KabulEt(app, t, new Kayit { ["kaynak_tur"] = "emanet", ["silo_id"] = emanet });
        // A pest level of 4.2 gets a rejection decision, which colours the row red.
        long ret = KabulEt(app, t, new Kayit { ["sune"] = 4.2m });
        long ambar = Silo(app, $"A-{t.E}", "mamul_ambar", 1000);
        var (un, _) = LotKur(app, t, ambar);

        var cari = app.ListeVerisi("cari", new Kosul { ["id"] = t.Cari }).Single().Kayit;
        Assert.Equal(10000m, Cevir.Ondalik(cari["bakiye"]));
        Assert.Equal(20000m, Cevir.Ondalik(cari["emanet_kg"]));
        // Product stock is computed from the silos: 20.000 kg from the normal delivery into the
        // silo tied to this product.
        Assert.Equal(20000m, Cevir.Ondalik(app.ListeVerisi("urun", new Kosul { ["id"] = t.Urun }).Single().Kayit["stok_kg"]));
        // The flour product's stock is the single 5.000 kg lot in the warehouse.
        Assert.Equal(5000m, Cevir.Ondalik(app.ListeVerisi("urun", new Kosul { ["id"] = un }).Single().Kayit["stok_kg"]));
        // 20.000 kg / 500 t = %4,0.
        Assert.Equal(4.0m, Cevir.Ondalik(app.ListeVerisi("silo", new Kosul { ["id"] = urunSilosu }).Single().Kayit["doluluk"]));

        var kabuller = app.ListeVerisi("kabul", new Kosul { ["id"] = new[] { normal, ret } }).ToDictionary(x => x.Kayit.Id, x => x.Renk);
        Assert.Equal("ret", app.Bul("kabul", ret)!.Metin("karar"));
        Assert.Equal("kirmizi", kabuller[ret]);
        // An ordinary delivery row has no colour.
        Assert.Null(kabuller[normal]);
    }

    // ---- Roller ----

    [Fact]
    public void KantarKullanicisiAnalizDegeriniDegistiremez()
    {
        using var o = new Ortam();
        var app = o.App;
        var t = TemelKur(app);
        Oturum(app, "kantar", t.E);
        // A weighbridge user may create a delivery with the loaded weight.
        long kid = app.Kaydet("kabul", new Kayit { ["tarih_saat"] = Tr.Simdi(), ["cari_id"] = t.Cari, ["urun_id"] = t.Urun, ["plaka"] = "70 TS 1", ["dolu_tarti_kg"] = 35000 });
        // The same user may add the tare weight.
        Rp.Guncelle(app, "kabul", kid, new Kayit { ["bos_tarti_kg"] = 15000 });

        // Moisture is an analysis field, so the weighbridge role cannot set it. The record still
        // shows no moisture and keeps the tare.
        Assert.Throws<Hata>(() => Rp.Guncelle(app, "kabul", kid, new Kayit { ["nem"] = 12 }));
        var k = app.Bul("kabul", kid)!;
        Assert.True(Cevir.NullVeyaBos(k["nem"]));
        Assert.Equal(15000m, k.Ondalik("bos_tarti_kg"));
    }

    [Fact]
    public void AlimVeMuhasebeDisindakiKullaniciParaGormez()
    {
        using var o = new Ortam();
        var app = o.App;
        var t = TemelKur(app);
        app.Kaydet("cari_hareket", new Kayit { ["tarih"] = Tr.Bugun(), ["cari_id"] = t.Cari, ["tur"] = "avans", ["tutar"] = 10000, ["odeme_sekli"] = "nakit" });
        // Reads the computed balance for the farmer. The user's role decides whether it is filled
        // in.
        object? Bakiye() => app.ListeVerisi("cari", new Kosul { ["id"] = t.Cari }).Single().Kayit["bakiye"];

        Oturum(app, "uretim", t.E);
        Assert.False(Rp.ParaGorur(app));
        // For a production user the balance column is null, not zero.
        Assert.Null(Bakiye());
        // Logs out before switching, so the accounting session is the only one active.
        app.CikisYap();
        Oturum(app, "muhasebe", t.E);
        Assert.True(Rp.ParaGorur(app));
        Assert.Equal(10000m, Cevir.Ondalik(Bakiye()));
    }

    [Fact]
    public void HakedisiYalnizcaYoneticiOnaylar()
    {
        using var o = new Ortam();
        var app = o.App;
        var t = TemelKur(app);
        long kid = KabulEt(app, t);
        Oturum(app, "muhasebe", t.E);
        long mid = app.Kaydet("mustahsil_makbuz", new Kayit { ["cari_id"] = t.Cari, ["tarih"] = Tr.Bugun(), ["durum"] = "taslak" },
            kalemler: new[] { new Kayit { ["kabul_id"] = kid, ["tutar"] = 300000 } });

        // An accounting user cannot approve. The statement stays a draft and nothing is posted.
        Assert.Throws<Hata>(() => Rp.Guncelle(app, "mustahsil_makbuz", mid, new Kayit { ["durum"] = "onaylandi" }));
        Assert.Equal("taslak", app.Bul("mustahsil_makbuz", mid)!.Metin("durum"));
        Assert.Equal(0, app.Say("cari_hareket", new Kosul { ["mustahsil_makbuz_id"] = mid }));

        app.CikisYap();
        // After logging out, the same update succeeds. Approval writes exactly one statement
        // posting to the current account.
        Rp.Guncelle(app, "mustahsil_makbuz", mid, new Kayit { ["durum"] = "onaylandi" });
        Assert.Equal("onaylandi", app.Bul("mustahsil_makbuz", mid)!.Metin("durum"));
        Assert.Equal(1, app.Say("cari_hareket", new Kosul { ["mustahsil_makbuz_id"] = mid, ["tur"] = "mustahsil_hakedis" }));
    }

    // ---- Platform veri tarafı ----

    [Fact]
    public void KaydetSonraHatasiKaydinTamaminiGeriAlir()
    {
        using var o = new Ortam();
        var app = o.App;
        var t = TemelKur(app);
        long a = Silo(app, $"A1-{t.E}", "mamul_ambar", 1000), b = Silo(app, $"A2-{t.E}", "mamul_ambar", 1000);
        var (un, lotlar) = LotKur(app, t, a, b);
        long bayi = Bayi(app, t);
        // The second warehouse is locked by a fumigation made just now. Drawing its lot must fail
        // after the first lot's exit has been written.
        app.Kaydet("tesis_takip", new Kayit { ["konu"] = "silo_fumigasyon", ["silo_id"] = b, ["yapilma_tarihi"] = Tr.Simdi(), ["bekleme_saat"] = 48 });
        // A single text snapshot of four table counts. Any row left behind by the failed save
        // changes it.
        string sayim = "SELECT (SELECT COUNT(*) FROM `sevkiyat`) || '/' || (SELECT COUNT(*) FROM `sevkiyat_kalem`) || '/' || (SELECT COUNT(*) FROM `stok_hareket`) || '/' || (SELECT COUNT(*) FROM `cari_hareket`)";
        string once = app.Db.DegerMetin(sayim)!;

        // İlk lotun çıkışı yazılır, ikinci lotun ambarı kilitli olduğundan KaydetSonra hata verir.
        var h = Assert.ThrowsAny<Hata>(() => Sevk(app, bayi, un, lotlar));
        Assert.Contains("fumigasyon", h.Message);
        // The counts match the snapshot taken before. The first warehouse is back to 5.000 kg, and
        // the dealer has no balance.
        Assert.Equal(once, app.Db.DegerMetin(sayim));
        Assert.Equal(5000m, Stok(app, a));
        Assert.Equal(0m, Rp.CariBakiye(app, bayi));
    }

    [Fact]
    public void NumaraEklemedeVerilirGuncellemedeKorunur()
    {
        using var o = new Ortam();
        var app = o.App;
        var t = TemelKur(app);
        // Each call saves a new delivery that is still on the weighbridge, so the number is
        // assigned on insert.
        long Kantarda() => app.Kaydet("kabul", new Kayit { ["tarih_saat"] = Tr.Simdi(), ["cari_id"] = t.Cari, ["urun_id"] = t.Urun, ["plaka"] = "70 TS 1", ["dolu_tarti_kg"] = 35000 });
        long k1 = Kantarda(), k2 = Kantarda();
        string yil = Saat.Simdi.Year.ToString(Inv);
        // Numbers have the form HK-year-five digits and count up per insert.
        Assert.Equal($"HK-{yil}-00001", app.Bul("kabul", k1)!.Metin("no"));
        Assert.Equal($"HK-{yil}-00002", app.Bul("kabul", k2)!.Metin("no"));

        Rp.Guncelle(app, "kabul", k1, new Kayit { ["plaka"] = "70 TS 2" });
        // Updating the delivery keeps its number.
        Assert.Equal($"HK-{yil}-00001", app.Bul("kabul", k1)!.Metin("no"));
        // The next insert gets 00003, so the update did not use up a number.
        Assert.Equal($"HK-{yil}-00003", app.Bul("kabul", Kantarda())!.Metin("no"));
    }

    [Fact]
    public void KosulIslecleriVeInListesiSuzer()
    {
        using var o = new Ortam();
        var app = o.App;
        var t = TemelKur(app);
        var kodlar = new[] { $"K1-{t.E}", $"K2-{t.E}", $"K3-{t.E}" };
        // Capacities are 100, 200 and 300 t. Only the third silo is tied to the product.
        for (int i = 0; i < 3; i++) Silo(app, kodlar[i], "hububat_silosu", 100 * (i + 1), i == 2 ? t.Urun : null);
        // Combines the code IN-list with an extra condition, so each count sees only these three
        // silos.
        Kosul Bu(Kosul ek) => new Kosul { ["kod"] = kodlar } + ek;
        int Adet(Kosul k) => app.Listele("silo", k).Count;

        Assert.Equal(3, Adet(Bu(new())));
        // Capacities of 200 or more: the 200 and 300 t silos.
        Assert.Equal(2, Adet(Bu(new() { ["kapasite_ton >="] = 200 })));
        Assert.Equal(1, Adet(Bu(new() { ["kapasite_ton <"] = 200 })));
        Assert.Equal(2, Adet(Bu(new() { ["kapasite_ton !="] = 200 })));
        // A `!=` with an array excludes the listed codes, keeping the second and third silos in
        // order.
        Assert.Equal(new[] { kodlar[1], kodlar[2] }, app.Listele("silo", Bu(new() { ["kod !="] = new[] { kodlar[0] } })).Select(s => s.Metin("kod")));
        // A null value matches a missing product, and `!=` null matches a set one.
        Assert.Equal(2, Adet(Bu(new() { ["urun_id"] = null })));
        Assert.Equal(1, Adet(Bu(new() { ["urun_id !="] = null })));
        // An empty IN-list matches no rows at all, not every row.
        Assert.Equal(0, Adet(new Kosul { ["kod"] = Array.Empty<string>() }));
        Assert.Equal(3, app.Say("silo", Bu(new())));
        // The sum of capacities above 100: 200 + 300 = 500.
        Assert.Equal(500m, app.Topla("silo", "kapasite_ton", Bu(new() { ["kapasite_ton >"] = 100 })));
    }

    [Fact]
    public void SayisalAlanaMetinDogrulamaHatasiVerir()
    {
        using var o = new Ortam();
        var app = o.App;
        // Text in a numeric field throws a validation error, and the error is keyed by the field
        // name.
        var h = Assert.Throws<DogrulamaHatasi>(() => app.Kaydet("urun", new Kayit { ["kod"] = "X", ["ad"] = "X", ["grup"] = "un", ["ambalaj_kg"] = "elli" }));
        Assert.True(h.Hatalar.ContainsKey("ambalaj_kg"));
        Assert.Equal(0, app.Say("urun"));
        // Kalemdeki hatalı değer, önce yazılmış başlığı da geri aldırır.
        var k = Assert.Throws<DogrulamaHatasi>(() => app.Kaydet("pacal", new Kayit { ["ad"] = "P", ["tarih"] = Tr.Bugun(), ["toplam_kg"] = 1000, ["durum"] = "taslak" },
            kalemler: new[] { new Kayit { ["oran_yuzde"] = "yarım" } }));
        Assert.True(k.Hatalar.ContainsKey("oran_yuzde"));
        // The blend header is not left behind after its line item failed validation.
        Assert.Equal(0, app.Say("pacal"));
    }
}
