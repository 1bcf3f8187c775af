/*
 * Each test here drives a screen's static helpers against a fresh or demo database built by
 * `Ortam`. The screens covered are payment centre, weighbridge queue, silo board, blend calculator
 * and reports. Small local builders create prices, silos, opening stock and extra farmers with
 * fixed quality values, so the expected money and weight figures can be worked out by hand. Most
 * tests check both a helper's return value and the rows it leaves behind. Several tests also check
 * that a failure partway leaves no partial records.
 */
using System.Globalization;
using CY.Veri;
using Xunit;
using static RandimanPro.Tests.Ortam;

namespace RandimanPro.Tests;

public class EkranVeriTestleri
{
    /// <summary>
    /// Timestamps are formatted with the invariant culture, so the date text does not depend on the
    /// machine's locale.
    /// </summary>
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// Produces a database-style timestamp a given number of days before the program clock.
    /// Fractional days give minutes: 90 / 1440 days is 90 minutes ago.
    /// </summary>
    static string Once(double gun) => Saat.Simdi.AddDays(-gun).ToString("yyyy-MM-dd HH:mm:ss", Inv);
    /// <summary>
    /// Creates an in-force purchase price for every source, valid from three days ago, with zero
    /// freight. The base price defaults to 15.000 per ton and may be tied to a quality scale. The
    /// new price id is returned.
    /// </summary>
    static long FiyatKur(Uygulama app, long urun, long? skala = null, decimal baz = 15000) => app.Kaydet("alim_fiyati", new Kayit
    {
        ["urun_id"] = urun, ["kaynak_tur"] = "tumu", ["gecerlilik_bas"] = Once(3),
        ["baz_fiyat_ton"] = baz, ["kalite_skala_id"] = skala, ["nakliye_tl_ton"] = 0, ["durum"] = "yururlukte",
    });

    /// <summary>
    /// Creates an active mixed-grade grain silo with a given capacity in tons, 500 unless stated.
    /// Any extra fields in `ek` are merged over the defaults before saving, which is how the
    /// geometry fields are added.
    /// </summary>
    static long Silo(Uygulama app, string kod, decimal ton = 500, Kayit? ek = null)
    {
        var s = new Kayit { ["kod"] = kod + "-" + Ek(), ["ad"] = kod, ["tip"] = "hububat_silosu", ["kapasite_ton"] = ton, ["kalite_grubu"] = "karisik", ["durum"] = "aktif" };
        if (ek != null) s.Birlestir(ek);
        return app.Kaydet("silo", s);
    }

    /// <summary>
    /// Writes an opening stock movement with the given weight, protein and cost per ton. Moisture,
    /// hectolitre weight and falling number are fixed, so quality averages after a transfer are
    /// predictable, for example 300 for the falling number.
    /// </summary>
    static void Acilis(Uygulama app, long silo, decimal kg, decimal protein, decimal maliyet) => Rp.HareketYaz(app, new Kayit
    {
        ["silo_id"] = silo, ["tur"] = "acilis", ["miktar_kg"] = kg, ["birim_maliyet_ton"] = maliyet,
        ["nem"] = 11, ["protein"] = protein, ["hektolitre"] = 78, ["dusme_sayisi"] = 300,
    });

    /// <summary>
    /// Returns only the two transfer movement types, so opening movements do not appear in the
    /// transfer assertions.
    /// </summary>
    static List<Kayit> Hareketler(Uygulama app) => app.Listele("stok_hareket", new Kosul { ["tur"] = new[] { "transfer_cikis", "transfer_giris" } });

    /// <summary>
    /// Copies the setup record with a `with` expression and replaces only its farmer with a new
    /// active farmer card. The product, silo and price stay shared.
    /// </summary>
    static Temel Ciftci(Uygulama app, Temel t, string ad) =>
        t with { Cari = app.Kaydet("cari", new Kayit { ["unvan"] = ad + " " + t.E, ["tur"] = "ciftci", ["aktif"] = 1 }) };

    /// <summary>
    /// Fails the test unless the farmer has exactly one payment statement.
    /// </summary>
    static Kayit Makbuz(Uygulama app, long cari) => app.Listele("mustahsil_makbuz", new Kosul { ["cari_id"] = cari }).Single();

    static string Bugun => Tr.Bugun();


    [Fact]
    public void TopluFiyatla_FiyatBekleyenKabulSecilenFiyatlaFiyatlanirVeSiloMaliyetiDuzelir()
    {
        using var o = new Ortam(); var app = o.App;
        // With no price set up, a completed delivery cannot be valued, so its decision stays
        // "fiyat_bekliyor".
        var t = TemelKur(app, fiyat: false);
        var kid = KabulEt(app, t);
        Assert.Equal("fiyat_bekliyor", app.Bul("kabul", kid)!.Metin("karar"));
        var fid = FiyatKur(app, t.Urun);

        // Aynı kabul iki kez seçilse de bir kez sayılır.
        Assert.Equal(1, OdemeMerkeziSayfasi.TopluFiyatla(app, fid, new[] { kid, kid }));
        var k = app.Bul("kabul", kid)!;
        Assert.Equal(("kabul", fid), (k.Metin("karar"), k.Tam("alim_fiyati_id")));
        // 20.000 kg at 15.000 per ton gives 300.000.
        Assert.Equal(300000m, k.Ondalik("tutar"));
        Assert.DoesNotContain(OdemeMerkeziSayfasi.FiyatBekleyenler(app), x => x.Id == kid);
        // Geçici maliyet 0 idi (fiyat yoktu); yeni maliyet 15.000 + 75 alım gideri = 15.075.
        Assert.Equal(15075m, k.Ondalik("birim_maliyet_ton"));
        Assert.Single(app.Listele("stok_hareket", new Kosul { ["kabul_id"] = kid, ["tur"] = "maliyet_duzeltme" }));
        Assert.Equal(15075m, app.Bul("silo", t.Silo)!.Ondalik("ort_maliyet_ton"));

        // A zero price id and an empty delivery list are both refused.
        Assert.Throws<Hata>(() => OdemeMerkeziSayfasi.TopluFiyatla(app, 0, new[] { kid }));
        Assert.Throws<Hata>(() => OdemeMerkeziSayfasi.TopluFiyatla(app, fid, Array.Empty<long>()));
    }

    [Fact]
    public void HakedisHazirla_DonemdekiKabullerdenCiftciBasinaTaslakHakedisKurulur()
    {
        using var o = new Ortam(); var app = o.App;
        var t = TemelKur(app);
        var t2 = Ciftci(app, t, "İkinci");
        var bos = Ciftci(app, t, "Kabulsüz").Cari;
        var k1 = KabulEt(app, t);
        var k2 = KabulEt(app, t);
        var k3 = KabulEt(app, t2);
        // This delivery is dated yesterday, which falls outside the today-to-today period. It must
        // stay waiting for payment.
        var dun = KabulEt(app, t, new Kayit { ["tarih_saat"] = Once(1) });

        // Kabulü olmayan çiftçi sayılmaz.
        Assert.Equal(2, OdemeMerkeziSayfasi.HakedisHazirla(app, new[] { t.Cari, t2.Cari, bos }, Bugun, Bugun));
        var m = Makbuz(app, t.Cari);
        Assert.Equal("taslak", m.Metin("durum"));
        // Line items follow delivery order, so each statement lists its deliveries in the order
        // they were taken in.
        Assert.Equal(new[] { k1, k2 }, app.Kalemler("mustahsil_makbuz", m.Id).Select(x => x.Tam("kabul_id")));
        // 600.000 brüt − %2 stopaj 12.000 − %1 Bağ-Kur 6.000 = 582.000.
        Assert.Equal((600000m, 582000m), (m.Ondalik("brut_tutar"), m.Ondalik("net_odenecek")));
        // The second farmer has one delivery, so the gross is a single 300.000.
        Assert.Equal(300000m, Makbuz(app, t2.Cari).Ondalik("brut_tutar"));
        Assert.All(new[] { k1, k2, k3 }, id => Assert.Equal("hakediste", app.Bul("kabul", id)!.Metin("odeme_durumu")));
        Assert.Equal("bekliyor", app.Bul("kabul", dun)!.Metin("odeme_durumu"));
        Assert.Empty(app.Listele("mustahsil_makbuz", new Kosul { ["cari_id"] = bos }));

        // Avansı hakedişi aşan, üç kesintiye tabi çiftçi: 19.050 kg × 15.050 = 286.702,50 brüt;
        // kuruşa yuvarlanan kesintiler 9.174,49, mahsup kalanın tamamı, net 0.
        var t3 = TemelKur(app, new Kayit { ["borsa_tabi"] = 1 }, fiyat: false);
        FiyatKur(app, t3.Urun, baz: 15050);
        // An advance of 300.000 is more than this farmer's gross, so the set-off is capped at what
        // is left after deductions.
        app.Kaydet("cari_hareket", new Kayit { ["tarih"] = Bugun, ["cari_id"] = t3.Cari, ["tur"] = "avans", ["tutar"] = 300000, ["odeme_sekli"] = "nakit" });
        // A loaded weight of 34.050 kg gives the 19.050 kg net used in the worked numbers above.
        KabulEt(app, t3, dolu: 34050);
        Assert.Equal(1, OdemeMerkeziSayfasi.HakedisHazirla(app, new[] { t3.Cari }, Bugun, Bugun));
        var m3 = Makbuz(app, t3.Cari);
        // 286.702,50 − 9.174,49 = 277.528,01 is set off, which leaves a net payable of 0.
        Assert.Equal((286702.50m, 277528.01m, 0m), (m3.Ondalik("brut_tutar"), m3.Ondalik("avans_mahsup"), m3.Ondalik("net_odenecek")));
    }

    [Fact]
    public void HakedisHazirla_BirCiftciHataVerirseHicHakedisKalmaz()
    {
        using var o = new Ortam(); var app = o.App;
        var t = TemelKur(app);
        var t2 = Ciftci(app, t, "Silinen");
        var k1 = KabulEt(app, t);
        KabulEt(app, t2);
        // Kartı silinmiş çiftçinin kabulü beklemede kalır; hakedişi "Çiftçi seçin." ile reddedilir.
        app.Sil("cari", t2.Cari);

        // The valid farmer is processed together with the deleted one. The whole call must fail as
        // one unit.
        Assert.Throws<Hata>(() => OdemeMerkeziSayfasi.HakedisHazirla(app, new[] { t.Cari, t2.Cari }, Bugun, Bugun));
        // No statement and no line item survives, not even the one for the valid farmer. The first
        // farmer's delivery is also returned to waiting.
        Assert.Equal(0, app.Say("mustahsil_makbuz"));
        Assert.Equal(0, app.Say("makbuz_kalem"));
        Assert.Equal("bekliyor", app.Bul("kabul", k1)!.Metin("odeme_durumu"));
    }

    [Fact]
    public void HakedisVeMakbuzNo_AlimRoluneKapalidir()
    {
        using var o = new Ortam(); var app = o.App;
        var t = TemelKur(app);
        KabulEt(app, t);
        // The user is created with the "alim" role and then logged in. The next calls run under
        // that role.
        app.KullaniciOlustur("Alım", "alim@test", "parola1", "alim");

        Assert.True(app.GirisYap("alim@test", "parola1"));
        Assert.Throws<Hata>(() => OdemeMerkeziSayfasi.HakedisHazirla(app, new[] { t.Cari }, Bugun, Bugun));
        // The input is a single line of statement number, a semicolon and a filing number. It is
        // refused before anything is parsed or written.
        Assert.Throws<Hata>(() => OdemeMerkeziSayfasi.MakbuzNoYaz(app, "MM-2026-00001;GIB1"));
        Assert.Equal(0, app.Say("mustahsil_makbuz"));
    }

    [Fact]
    public void MakbuzNoYaz_OnayliHakediseNumaraYazarBilinmeyeniVeTaslagiSaymaz()
    {
        using var o = new Ortam(); var app = o.App;
        var t = TemelKur(app);
        var t2 = Ciftci(app, t, "Taslak");
        var t3 = Ciftci(app, t, "Tarihsiz");
        foreach (var x in new[] { t, t2, t3 }) KabulEt(app, x);
        OdemeMerkeziSayfasi.HakedisHazirla(app, new[] { t.Cari, t2.Cari, t3.Cari }, Bugun, Bugun);
        var (m1, m2, m3) = (Makbuz(app, t.Cari), Makbuz(app, t2.Cari), Makbuz(app, t3.Cari));
        // Only the first and third statements are approved. The second stays a draft, so a number
        // written for it must be ignored.
        foreach (var m in new[] { m1, m3 }) Rp.Guncelle(app, "mustahsil_makbuz", m.Id, new Kayit { ["durum"] = "onaylandi" });

        // The input mixes CRLF and LF line breaks and semicolon and tab separators. It also has an
        // optional third field with a day.month.year date, a line for an unknown statement number
        // and a blank line.
        var metin = $"{m1.Metin("no")};GIB2026000000123;12.10.2026\r\n{m2.Metin("no")};GIB2026000000999\nMM-1999-99999;GIB0\n\n{m3.Metin("no")}\tGIB2026000000124";
        // Only the two approved, known statements count. The draft line, the unknown number and
        // the blank line add nothing.
        Assert.Equal(2, OdemeMerkeziSayfasi.MakbuzNoYaz(app, metin));
        var y1 = app.Bul("mustahsil_makbuz", m1.Id)!;
        // The dotted date 12.10.2026 is stored as ISO 2026-10-12, and the filing status becomes
        // "duzenlendi".
        Assert.Equal(("GIB2026000000123", "2026-10-12", "duzenlendi"), (y1.Metin("e_mustahsil_no"), y1.Metin("e_mustahsil_tarihi"), y1.Metin("e_mustahsil_durum")));
        var y3 = app.Bul("mustahsil_makbuz", m3.Id)!;
        // A line with no date field takes today's date.
        Assert.Equal(("GIB2026000000124", Bugun), (y3.Metin("e_mustahsil_no"), y3.Metin("e_mustahsil_tarihi")));
        Assert.Equal("", app.Bul("mustahsil_makbuz", m2.Id)!.Metin("e_mustahsil_no"));
        // Both approved statements now carry a number, so the list of statements waiting for one
        // is empty.
        Assert.Empty(OdemeMerkeziSayfasi.EMustahsilHazir(app));
    }

    [Fact]
    public void EftVeEMustahsilSatirlari_BasliklaraUyarVeCiftcininIbanVeTutarlariniTasir()
    {
        using var o = new Ortam(); var app = o.App;
        // The farmer is given a tax id, an IBAN written with spaces and a province, district and
        // village. These fields must reappear in the export rows.
        var t = TemelKur(app, new Kayit { ["tckn_vkn"] = "12345678901", ["iban"] = "TR12 0001 0002 0003 0004 0005 06", ["il"] = "Konya", ["ilce"] = "Cihanbeyli", ["koy_mahalle"] = "Yeniceoba" });
        var t2 = Ciftci(app, t, "Taslak");
        KabulEt(app, t); KabulEt(app, t2);
        OdemeMerkeziSayfasi.HakedisHazirla(app, new[] { t.Cari, t2.Cari }, Bugun, Bugun);
        var m = Makbuz(app, t.Cari);
        // Only the first farmer's statement is approved. The second stays a draft.
        Rp.Guncelle(app, "mustahsil_makbuz", m.Id, new Kayit { ["durum"] = "onaylandi" });
        var no = m.Metin("no");
        var unvan = "Çiftçi " + t.E;

        // Taslak hakediş iki listeye de girmez. Net: 300.000 − 6.000 stopaj − 3.000 Bağ-Kur = 291.000.
        var eft = Assert.Single(OdemeMerkeziSayfasi.EftSatirlari(app));
        Assert.Equal(OdemeMerkeziSayfasi.EftBasliklari.Length, eft.Count);
        // In the transfer row the IBAN appears with its spaces removed. The amount uses a decimal
        // comma with two places, and the description is a fixed prefix followed by the statement
        // number.
        Assert.Equal(new object?[] { unvan, "12345678901", "TR120001000200030004000506", "291000,00", "Hububat hakedişi " + no }, eft);

        var em = Assert.Single(OdemeMerkeziSayfasi.EMustahsilSatirlari(app));
        Assert.Equal(OdemeMerkeziSayfasi.EMustahsilBasliklari.Length, em.Count);
        // The row carries the weight 20000, the unit price with four decimals (15.000 per ton
        // shows as 15,0000), the gross and the rate "2". It also carries the withholding and
        // social-security amounts, a further 0,00 amount and the net, all with two-decimal comma
        // formatting.
        Assert.Equal(new object?[] { no, Tr.TarihBicim(Bugun), unvan, "12345678901", "Konya", "Cihanbeyli", "Yeniceoba", "Test buğdayı " + t.E,
            "20000", "15,0000", "300000,00", "2", "6000,00", "3000,00", "0,00", "291000,00" }, em);
    }


    [Fact]
    public void Kuyruk_KantardakiAraclariEskidenYeniyeSiloOnerisiyleListeler()
    {
        using var o = new Ortam(); var app = o.App;
        var t = TemelKur(app);
        // Builds an override for a delivery still on the scale. It has no tare weight and is dated
        // the given number of minutes ago.
        Kayit Kantarda(int dk) => new() { ["durum"] = "kantarda", ["bos_tarti_kg"] = null, ["tarih_saat"] = Once(dk / 1440.0) };
        var yeni = KabulEt(app, t, Kantarda(30));
        var eski = KabulEt(app, t, Kantarda(90));
        // Süne 4,2 ret bandında: ret önerilen araca silo önerilmez.
        var ret = KabulEt(app, t, Kantarda(10).Birlestir(new Kayit { ["sune"] = 4.2m }));
        // This delivery is completed, so it must not appear in the weighbridge queue.
        KabulEt(app, t);

        var kuyruk = KantarSayfasi.Kuyruk(app);
        // The queue runs oldest first (90, then 30, then 10 minutes), whatever order the
        // deliveries were saved in.
        Assert.Equal(new[] { eski, yeni, ret }, kuyruk.Select(x => x.Kabul.Id));
        // `Dakika` is the waiting time in whole minutes, counted from each delivery's timestamp.
        Assert.Equal(new[] { 90, 30, 10 }, kuyruk.Select(x => x.Dakika));
        // The oldest vehicle's suggestion is the code of the only grain silo, the one from the
        // setup.
        Assert.Equal(app.Bul("silo", t.Silo)!.Metin("kod"), kuyruk[0].SiloOnerisi);
        Assert.Equal("ret", kuyruk[2].Hesap.Oneri);
        Assert.Null(kuyruk[2].SiloOnerisi);
    }

    [Fact]
    public void SimulasyonGirdisi_SayfaParametreleriniVirgulluVeNoktaliOkurEksikleriVarsayilanlaDoldurur()
    {
        using var o = new Ortam(); var app = o.App;
        var t = TemelKur(app);
        // Page parameters arrive as strings. Moisture uses a decimal comma and hectolitre a
        // decimal point, and both must be read.
        var b = new SayfaBaglami(new Dictionary<string, string?> { ["net"] = "30000", ["nem"] = "12,5", ["hektolitre"] = "76.8", ["kaynak"] = "tuccar" });
        var k = KantarSayfasi.SimulasyonGirdisi(app, b);

        // No product parameter is given, so the product created by the setup is chosen.
        Assert.Equal(t.Urun, k.Tam("urun_id"));
        Assert.Equal((30000m, 12.5m, 76.8m, "tuccar"), (k.Ondalik("_net_kg"), k.Ondalik("nem"), k.Ondalik("hektolitre"), k.Metin("kaynak_tur")));
        // Protein was not supplied, so it comes from the default, 13.3.
        Assert.Equal(13.3m, k.Ondalik("protein"));

        // An unparsable net weight falls back to 25.000 kg. The missing source becomes "ciftci"
        // and the missing moisture becomes 14.5.
        var bos = KantarSayfasi.SimulasyonGirdisi(app, new SayfaBaglami(new Dictionary<string, string?> { ["net"] = "yok" }));
        Assert.Equal((25000m, "ciftci", 14.5m), (bos.Ondalik("_net_kg"), bos.Metin("kaynak_tur"), bos.Ondalik("nem")));
    }


    [Fact]
    public void Transfer_StoguKaliteVeMaliyetleBirliktekiIkiHareketleTasir()
    {
        using var o = new Ortam(); var app = o.App;
        long a = Silo(app, "A"), b = Silo(app, "B");
        Acilis(app, a, 50000, 14, 16000);

        // Moves 20.000 kg of the 50.000 kg opening stock from A to B.
        Rp.Transfer(app, a, b, 20000, "deneme");
        var (sa, sb) = (app.Bul("silo", a)!, app.Bul("silo", b)!);
        // The source loses only weight. Its average cost per ton is unchanged by the transfer.
        Assert.Equal((30000m, 16000m), (sa.Ondalik("stok_kg"), sa.Ondalik("ort_maliyet_ton")));
        // The empty target takes over the source's cost, protein and falling number with the moved
        // weight.
        Assert.Equal((20000m, 16000m, 14m, 300L), (sb.Ondalik("stok_kg"), sb.Ondalik("ort_maliyet_ton"), sb.Ondalik("ort_protein"), sb.Tam("ort_dusme_sayisi")));
        var h = Hareketler(app);
        // The transfer is written as a pair. The exit has a negative weight on the source, the
        // entry a positive weight on the target, and each names the other silo.
        Assert.Equal(new[] { ("transfer_cikis", a, b, -20000m), ("transfer_giris", b, a, 20000m) },
            h.Select(x => (x.Metin("tur"), x.Tam("silo_id"), x.Tam("karsi_silo_id"), x.Ondalik("miktar_kg"))));
        // Both movements share one source document value, which ties the pair together.
        Assert.Single(h.Select(x => x.Metin("kaynak_belge")).Distinct());
    }

    [Fact]
    public void Transfer_StokYetmezseYaDaHedefTasarsaYarimHareketKalmaz()
    {
        using var o = new Ortam(); var app = o.App;
        long a = Silo(app, "A"), b = Silo(app, "B"), kucuk = Silo(app, "K", 10);
        Acilis(app, a, 50000, 14, 16000);

        // 60.000 kg is more than the 50.000 kg in stock, so the transfer fails before anything is
        // written.
        Assert.Contains("stoğu yetersiz", Assert.Throws<Hata>(() => Rp.Transfer(app, a, b, 60000)).Message);
        // Çıkış yazıldıktan sonra 10 t'luk hedefin kapasitesi aşılır; çıkış da geri alınmalı.
        Assert.Contains("kapasitesi", Assert.Throws<Hata>(() => Rp.Transfer(app, a, kucuk, 20000)).Message);
        // A transfer from a silo to itself and a zero quantity are both refused.
        Assert.Throws<Hata>(() => Rp.Transfer(app, a, a, 1000));
        Assert.Throws<Hata>(() => Rp.Transfer(app, a, b, 0));

        // No transfer movement remains from any of the failed calls, and both silos keep their
        // stock.
        Assert.Empty(Hareketler(app));
        Assert.Equal(50000m, app.Bul("silo", a)!.Ondalik("stok_kg"));
        Assert.Equal(0m, app.Bul("silo", kucuk)!.Ondalik("stok_kg"));
    }

    static long OlculuSilo(Uygulama app)
    {
        // A 6 m diameter (radius 3 m), a 20 m cylinder and no cone give a computable volume for
        // the physical stock count.
        var s = Silo(app, "S", 600, new Kayit { ["cap_m"] = 6, ["silindir_yukseklik_m"] = 20, ["koni_hacim_m3"] = 0 });
        // 400.000 kg on the books is the figure the measured stock is compared against.
        Acilis(app, s, 400000, 13, 16000);
        return s;
    }

    [Fact]
    public void SayimDuzelt_OlculenBosluktanTahminiStokBulurFarkiSayimHareketiyleYazar()
    {
        using var o = new Ortam(); var app = o.App;
        var s = OlculuSilo(app);

        // π × 3² × (20 − 2) = 508,94 m³ × 780 kg/m³ (hl 78) × 1,03 sıkışma = 408.881 kg; kitapta 400.000.
        Assert.Equal(8881m, SiloPanosuSayfasi.SayimDuzelt(app, s, 2m));
        // The difference is written as one stock-count correction movement with the same positive
        // quantity.
        var h = Assert.Single(app.Listele("stok_hareket", new Kosul { ["silo_id"] = s, ["tur"] = "sayim_duzeltme" }));
        Assert.Equal(8881m, h.Ondalik("miktar_kg"));
        Assert.Equal(408881m, app.Bul("silo", s)!.Ondalik("stok_kg"));
    }

    [Fact]
    public void SayimDuzelt_GeometrisizSiloVeYoneticiOlmayanReddedilir()
    {
        using var o = new Ortam(); var app = o.App;
        var olculu = OlculuSilo(app);
        var olcusuz = Silo(app, "O");
        Acilis(app, olcusuz, 100000, 13, 16000);

        // A silo with no geometry fields cannot turn a measured gap into a volume, so it is
        // refused.
        Assert.Throws<Hata>(() => SiloPanosuSayfasi.SayimDuzelt(app, olcusuz, 2m));
        // The user is created with the "uretim" role and logged in. The error must say that only
        // an administrator may do this.
        app.KullaniciOlustur("Şef", "sef@test", "parola1", "uretim");
        Assert.True(app.GirisYap("sef@test", "parola1"));
        Assert.Contains("yönetici", Assert.Throws<Hata>(() => SiloPanosuSayfasi.SayimDuzelt(app, olculu, 2m)).Message);
        // None of the refused calls left a correction movement.
        Assert.Equal(0, app.Say("stok_hareket", new Kosul { ["tur"] = "sayim_duzeltme" }));
    }


    [Fact]
    public void OneriKaydet_TaslakPacaliSifirdanBuyukOranlarlaKaydederSeciliSilolarMetniCozer()
    {
        using var o = new Ortam(); var app = o.App;
        var e = Ek();
        long a = Silo(app, "PA"), b = Silo(app, "PB"), c = Silo(app, "PC");
        Acilis(app, a, 300000, 14, 16000);
        Acilis(app, b, 300000, 11, 14000);
        var un = app.Kaydet("urun", new Kayit { ["kod"] = "UN-" + e, ["ad"] = "Un " + e, ["grup"] = "un", ["aktif"] = 1 });
        var bulgur = app.Kaydet("urun", new Kayit { ["kod"] = "BL-" + e, ["ad"] = "Bulgur " + e, ["grup"] = "bulgur", ["aktif"] = 1 });

        // The third silo has a 0 % share and is dropped. Each remaining share is turned into
        // kilograms of the 100.000 kg total: 35 % gives 35.000 kg.
        var id = PacalHesapSayfasi.OneriKaydet(app, un, 100000m, new[] { a, b, c }, new[] { 35, 65, 0 });
        var p = app.Bul("pacal", id)!;
        // The result is saved as a draft. A flour target gives the flour-mill line and a
        // conditioning moisture target of 16.
        Assert.Equal(("taslak", "un_degirmeni", 16m, 100000m, un), (p.Metin("durum"), p.Metin("hat"), p.Ondalik("tav_hedef_nem"), p.Ondalik("toplam_kg"), p.Tam("hedef_urun_id")));
        Assert.Equal(new[] { (a, 35m, 35000m), (b, 65m, 65000m) },
            app.Kalemler("pacal", id).Select(k => (k.Tam("silo_id"), k.Ondalik("oran_yuzde"), k.Ondalik("kg"))));
        // Taslak stoktan düşmez; maliyet 0,35 × 16.000 + 0,65 × 14.000 = 14.700.
        Assert.Equal(14700m, p.Ondalik("tahmini_maliyet_ton"));
        // Silo A still holds its full 300.000 kg, because a draft blend does not draw stock.
        Assert.Equal(300000m, app.Bul("silo", a)!.Ondalik("stok_kg"));

        // Two silos are passed with only one share. Only the pair that has a share becomes a line
        // item.
        var pb = app.Bul("pacal", PacalHesapSayfasi.OneriKaydet(app, bulgur, 50000m, new[] { a, b }, new[] { 100 }))!;
        // A bulgur target selects the bulgur line with no conditioning moisture target.
        Assert.Equal(("bulgur_hatti", 0m), (pb.Metin("hat"), pb.Ondalik("tav_hedef_nem")));
        Assert.Single(app.Kalemler("pacal", pb.Id));

        // The id list is trimmed and split on commas. Non-numbers, empty items, zero, negatives
        // and repeats are dropped, and first-seen order is kept: " 3, 1,abc,,-2,0,3,2" gives 3, 1,
        // 2.
        Assert.Equal(new long[] { 3, 1, 2 }, PacalHesapSayfasi.SeciliSilolar(" 3, 1,abc,,-2,0,3,2"));
        Assert.Empty(PacalHesapSayfasi.SeciliSilolar(null));
    }


    [Fact]
    public void KoyKalite_TamamlanmisKabulleriMenseyeVeYilaGoreKgAgirlikliToplar()
    {
        using var o = new Ortam(demo: true); var app = o.App;
        var t = TemelKur(app);
        // The village is empty, so the place label built from these fields is province / district
        // only.
        var yer = new Kayit { ["mensei_il"] = "Testil " + t.E, ["mensei_ilce"] = "Ova", ["mensei_koy"] = "" };
        // Each delivery is copied from the same origin. The first has the default net weight of
        // 20.000 kg with protein 14.
        KabulEt(app, t, yer.Kopya().Birlestir(new Kayit { ["protein"] = 14 }));
        // A 45.000 kg loaded weight gives 30.000 kg net, with protein 12.
        KabulEt(app, t, yer.Kopya().Birlestir(new Kayit { ["protein"] = 12 }), dolu: 45000);
        // This delivery is dated in the previous year and must appear only in the last-year
        // figures.
        KabulEt(app, t, yer.Kopya().Birlestir(new Kayit { ["tarih_saat"] = $"{Saat.Simdi.Year - 1}-06-15 10:00:00" }));

        var yil = Saat.Simdi.Year;
        var liste = Rp.KoyKalite(app, yil);
        var g = Assert.Single(liste, x => x.Yer == $"Testil {t.E} / Ova");
        // (20.000 kg × 14 + 30.000 kg × 12) / 50.000 = 12,8.
        Assert.Equal((50000m, 2, "12,8"), (g.Bu!.Kg, g.Bu.Adet, g.Bu.Ort("protein")));
        Assert.Equal((20000m, 1), (g.Gecen!.Kg, g.Gecen.Adet));
        // The demo data brings its own origins, so the list is not limited to the test's place.
        Assert.Contains(liste, x => x.Yer.Contains("Karaman", StringComparison.Ordinal));
        var sql = app.Db.DegerOndalik("SELECT COALESCE(SUM(`net_urun_kg`),0) FROM `kabul` WHERE `durum` = 'tamamlandi' AND `tarih_saat` >= ? AND `tarih_saat` < ?", $"{yil}-01-01", $"{yil + 1}-01-01");
        // The current-year weights of all places add up to the net weight of this year's completed
        // deliveries, queried straight from the table.
        Assert.Equal(sql, liste.Sum(x => x.Bu?.Kg ?? 0m));
        // Places are ordered by current-year weight, largest first. A place with no current-year
        // figure counts as 0.
        Assert.Equal(liste.OrderByDescending(x => x.Bu?.Kg ?? 0m).Select(x => x.Yer), liste.Select(x => x.Yer));
    }

    [Fact]
    public void LotIzleme_GeriyePacalSilolarininKabullerineIleriyeSevkiyatlaraIner()
    {
        using var o = new Ortam(demo: true); var app = o.App;
        // This shared SQL tail joins shipped shipment lines to their production lines. It is
        // reused for both the lot lookup and the forward check.
        const string Sevk = "FROM `sevkiyat_kalem` sk JOIN `sevkiyat` s ON s.`id` = sk.`sevkiyat_id` JOIN `uretim_kalem` uk ON uk.`id` = sk.`uretim_kalem_id` WHERE s.`durum` = 'sevk_edildi'";
        // Takes the lot number of the earliest shipped line in the demo data.
        var lot = app.Db.DegerMetin("SELECT uk.`lot_no` " + Sevk + " ORDER BY s.`id` LIMIT 1")!;

        var iz = Rp.LotIzleme(app, lot)!;
        // The batch found for the lot must point to the blend that was found.
        Assert.Equal(iz.Pacal!.Id, iz.Parti!.Tam("pacal_id"));
        var silolar = app.Kalemler("pacal", iz.Pacal.Id).Select(k => k.Tam("silo_id")).ToList();
        Assert.NotEmpty(iz.Geri);
        // Every backward hit is a completed delivery in one of the blend's silos. It must be dated
        // no later than the time the blend was applied, compared as text.
        Assert.All(iz.Geri, g => Assert.True(silolar.Contains(g.silo.Id) && g.kabul.Metin("durum") == "tamamlandi"
            && string.CompareOrdinal(g.kabul.Metin("tarih_saat"), iz.Pacal.Metin("uygulama_zamani")) <= 0));

        // The forward side must list every shipped line for the lot and sum the same quantity.
        var ileri = app.Db.Satirlar("SELECT sk.`miktar_kg` " + Sevk + " AND uk.`lot_no` = ?", lot);
        Assert.Equal(ileri.Count, iz.Ileri.Count);
        Assert.Equal(ileri.Sum(r => r.Ondalik("miktar_kg")), iz.IleriToplam);
        // Each forward hit pairs a shipment with its own customer card.
        Assert.All(iz.Ileri, x => Assert.Equal(x.sevkiyat.Tam("cari_id"), x.musteri.Id));
        // A lot number that does not exist yields null, not an empty trace.
        Assert.Null(Rp.LotIzleme(app, "YOK-" + Guid.NewGuid().ToString("N")));
    }

    [Fact]
    public void LotIzleme_SiloyuTamamenTuketenPacalinKabulleriniKaybetmez()
    {
        using var o = new Ortam(); var app = o.App;
        var t = TemelKur(app);
        var kid = KabulEt(app, t);
        var un = app.Kaydet("urun", new Kayit { ["kod"] = "UN-" + t.E, ["ad"] = "Un " + t.E, ["grup"] = "un", ["ambalaj_kg"] = 50, ["aktif"] = 1 });
        var ambar = app.Kaydet("silo", new Kayit { ["kod"] = "AM-" + t.E, ["ad"] = "Ambar", ["tip"] = "mamul_ambar", ["kapasite_ton"] = 100, ["kalite_grubu"] = "mamul", ["durum"] = "aktif" });
        // Paçal silodaki 20.000 kg'ın tamamını çeker.
        var pid = app.Kaydet("pacal", new Kayit { ["ad"] = "Tam", ["tarih"] = Bugun, ["hat"] = "un_degirmeni", ["hedef_urun_id"] = un, ["toplam_kg"] = 20000, ["durum"] = "uygulandi" },
            kalemler: new[] { new Kayit { ["silo_id"] = t.Silo, ["oran_yuzde"] = 100 } });
        var parti = app.Kaydet("uretim_partisi", new Kayit
        {
            ["hat"] = "un_degirmeni", ["pacal_id"] = pid, ["baslangic"] = Tr.Simdi(), ["bitis"] = Tr.Simdi(), ["girdi_kirli_kg"] = 20000,
            ["analiz_sonuc"] = "bekliyor", ["durum"] = "karantina",
        }, kalemler: new[] { new Kayit { ["urun_id"] = un, ["cikti_tur"] = "ana_urun", ["cuval_adedi"] = 300, ["ambalaj_kg"] = 50, ["dokme_kg"] = 0, ["silo_id"] = ambar } });
        // The lot number is read back from the batch's only output line, where saving the batch
        // assigned it.
        var lot = app.Kalemler("uretim_partisi", parti).Single().Metin("lot_no");

        // The delivery must still be found, even though its silo is empty by now.
        Assert.Contains(Rp.LotIzleme(app, lot)!.Geri, g => g.kabul.Id == kid);
    }

    [Fact]
    public void SiloKaynakKabuller_KaynagiTamamenBosaltanTransferdeKabullerHedefteIzlenir()
    {
        using var o = new Ortam(); var app = o.App;
        var t = TemelKur(app);
        var kid = KabulEt(app, t);
        var hedef = Silo(app, "B");
        // The whole 20.000 kg is moved, which empties the source silo.
        Rp.Transfer(app, t.Silo, hedef, 20000);

        // Deliveries are traced through the transfer, so the target silo reports the delivery that
        // first filled the source.
        Assert.Equal(new[] { kid }, Rp.SiloKaynakKabuller(app, hedef, Tr.Simdi()));
    }
}
