/*
 * Holds the grain-intake business rules as static methods: weighbridge acceptance pricing, silo
 * stock, blend (paçal) planning, production lots, farmer settlements and shipments. Each document
 * has a ...Once method that validates and fills derived fields before save, a ...Sonra method that
 * writes dependent stok_hareket and cari_hareket rows after save, and a ...SilOnce guard for
 * deletion. Every stock change made in this class goes through HareketYaz into the stok_hareket
 * ledger, and SiloYenile rebuilds a silo's stock, average quality and cost by replaying that
 * ledger. Shared tables (Analiz, Kalite, Hedefler, Kesintiler) and the converters Sayi, Metin,
 * Zaman and Yuvarla tie the sections together.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CY.Veri;

namespace RandimanPro;

/// <summary>
/// Rp — Randıman Pro çekirdek iş kuralları: kabul fiyatlaması, silo stoğu, paçal, üretim, hakediş ve sevkiyat.
/// </summary>
public static class Rp
{
    #region Ayarlar

    /// <summary>Sektör ayarını sayı olarak okur; okunamazsa varsayılanı döner.</summary>
    public static decimal Ayar(Uygulama app, string anahtar, decimal varsayilan)
        => Sayi(app.SektorAyar(anahtar, varsayilan)) ?? varsayilan;

    #endregion

    #region Kabul fiyatlama hesabı

    /// <summary>
    /// Kabul fişinin otomatik alanları: net kg, fiyat seçimi, elle fiyat, kalite grubu, uyarılar. Kaydetmez.
    /// </summary>
    public static KabulHesabi KabulHesapla(Uygulama app, Kayit k)
    {
        // Net weight is full minus empty only when an empty weighing exists and is smaller; e.g.
        // 25,000 − 10,000 = 15,000 kg, while a missing empty weighing leaves 0.
        var doluTarti = k.Ondalik("dolu_tarti_kg");
        var bosTarti = k.Ondalik("bos_tarti_kg");
        var net = bosTarti > 0 && doluTarti > bosTarti ? doluTarti - bosTarti : 0m;
        // A caller-supplied _net_kg wins over the weighings and is clamped at zero.
        if (k.Var("_net_kg")) net = Math.Max(k.Ondalik("_net_kg"), 0m);
        // Sack tare comes off next: 15,000 kg with 20 sacks × 0.5 kg gives 14,990 kg. The result
        // never goes below zero, and this sack-net figure feeds the scale deductions, freight and
        // cost.
        var netUrun = Math.Max(net - k.Tam("cuval_adedi") * k.Ondalik("cuval_dara_kg"), 0m);

        // Without a product no price can be looked up and no default scale chosen, so the intake
        // ends in 'fiyat_bekliyor' unless a manual price is given.
        var urun = Cevir.Bos(k["urun_id"]) ? null : app.Bul("urun", k.Tam("urun_id"));
        var kaynak = Metin(k["kaynak_tur"]);
        // A blank source is treated as a farmer purchase.
        if (kaynak.Length == 0) kaynak = "ciftci";
        var zaman = Zaman(k["tarih_saat"]);

        // Kayıtlı fiyat varsa o kullanılır; yoksa kabul anında yürürlükteki fiyat aranır.
        var fiyat = Cevir.Bos(k["alim_fiyati_id"]) ? null : app.Bul("alim_fiyati", k.Tam("alim_fiyati_id"));
        // Deposit ('emanet') intakes look up the farmer price so that its quality scale still
        // applies; the price itself is zeroed a few lines below.
        if (fiyat is null && urun is not null) fiyat = FiyatBul(app, urun.Id, kaynak == "emanet" ? "ciftci" : kaynak, zaman);
        // Scale precedence: the scale linked to the price, then the product's default scale; 0
        // means no bands, so SkalaUygula returns an empty result.
        var skalaId = fiyat?.Tam("kalite_skala_id") ?? (urun is null ? 0L : VarsayilanSkala(app, urun));
        // Band deductions are computed on the sack-net weight, not on the gross net.
        var skala = SkalaUygula(app, skalaId, k, netUrun);

        // Moisture and hectolitre are the minimum analysis; if either does not parse as a number
        // the suggestion becomes 'analiz_bekliyor' whatever the bands say.
        var analizEksik = Sayi(k["nem"]) is null || Sayi(k["hektolitre"]) is null;
        var karantinada = skala.Karantina.Count > 0;
        var emanet      = kaynak == "emanet";                                           // emanet alımda fiyat yok
        // A manual price counts only when the flag is set and the price is positive; a flag with a
        // zero price falls back to the price list.
        var elle        = !Cevir.Bos(k["elle_fiyat"]) && k.Ondalik("elle_birim_fiyat") > 0;
        var bazFiyat    = fiyat is not null && !emanet ? fiyat.Ondalik("baz_fiyat_ton") : 0m;

        // Birim fiyat: elle fiyat ya da baz fiyat + prim − kesinti ± yüzde etki.
        var fiyatVar = !emanet && (elle || fiyat is not null);
        // Example: base 10,000/t, premium 200, deduction 50 and a −2 % effect give 10,000 + 200 −
        // 50 − 200 = 9,950/t. The percentage applies to the base only, and the result is floored
        // at 0.
        var birimFiyat  = elle ? k.Ondalik("elle_birim_fiyat")
                               : fiyatVar ? Math.Max(bazFiyat + skala.Prim - skala.Kesinti
                                                     + bazFiyat * skala.Yuzde / 100, 0m) : 0m;
        // A manual price on a deposit intake still reaches birimFiyat through the first branch
        // above; this resets it to 0.
        if (!fiyatVar) birimFiyat = 0;

        // Ödenecek kg: net − nem − yabancı − diğer düşümler.
        var toplamDusum = skala.NemDusum + skala.YabanciDusum + skala.DigerDusum;
        // Example: 14,990 kg with 225 kg moisture and 65 kg foreign-matter deductions pays 14,700
        // kg; heavier deductions stop at zero.
        var odenecekKg  = Math.Max(netUrun - toplamDusum, 0m);

        // Fabrika aracıyla taşınan malın nakliyesi ton ücreti üzerinden kesilir.
        var nakliyeKesinti = !Cevir.Bos(k["fabrika_araci"]) && fiyat is not null && fiyatVar
            ? Yuvarla(netUrun / 1000m * fiyat.Ondalik("nakliye_tl_ton"), 2) : 0m;
        // With the factory-truck flag, freight is 15 t × 150/t = 2,250, taken from 14.7 t × 9,950
        // = 146,265 to give 144,015. Freight uses sack-net tons while payment uses payable tons,
        // and a negative result becomes 0.
        var tutar = fiyatVar ? Math.Max(Yuvarla(odenecekKg / 1000m * birimFiyat - nakliyeKesinti, 2), 0m) : 0m;

        // Stok maliyeti: tutar / net kg + alım gideri (ton başına).
        var gider = Ayar(app, "alim_gideri_tl_ton", 75m);
        // Deposits carry no cost. Priced intakes spread the amount over sack-net kg and add the
        // overhead setting (75/t default): 144,000 over 15,000 kg → 9,600 + 75 = 9,675. Zero net
        // kg falls back to unit price + overhead, and unpriced intakes take GeciciMaliyet.
        var maliyet = emanet ? 0m
            : fiyatVar
                ? netUrun > 0 ? Yuvarla(tutar / netUrun * 1000m + gider, 2) : Yuvarla(birimFiyat + gider, 2)
                : urun is null ? 0m : GeciciMaliyet(app, urun.Id);

        // Priority: missing analysis, then any reject band, then deposit, then priced acceptance.
        // A reject band wins even when a price exists, while quarantine bands only steer the
        // quality group and silo type.
        var oneri = analizEksik ? "analiz_bekliyor"
                  : skala.Ret.Count > 0 ? "ret"
                  : emanet ? "emanete_alindi"
                  : fiyatVar ? "kabul" : "fiyat_bekliyor";

        // The breakdown lines are joined with newlines into fiyat_dokumu, so the order they are
        // added here is the order a user reads them.
        var hesap = new List<string>();
        if (emanet) hesap.Add("Emanet alım: fiyat uygulanmaz, ödenecek kg emanet bakiyesine yazılır.");
        else if (fiyat is not null) hesap.Add($"Baz fiyat: {Tr.ParaBicim(bazFiyat, "₺")}/ton ({FiyatAdi(app, fiyat)})");
        else hesap.Add("Baz fiyat: kabul anında yürürlükte fiyat yok — fiyat sonra belirlenecek.");
        // One line per analysis value that matched a band, in the Analiz order that SkalaUygula
        // follows.
        foreach (var s in skala.Satirlar)
            hesap.Add($"{s.Ad} {Tr.SayiKisa(s.Deger, 2)}{(s.Birim.Length > 0 ? " " + s.Birim : string.Empty)} → {s.Bant} → {s.Metin}");
        hesap.Add($"Net ürün {Tr.SayiBicim(netUrun, 0)} kg − düşüm {Tr.SayiBicim(toplamDusum, 0)} kg = ödenecek {Tr.SayiBicim(odenecekKg, 0)} kg");
        if (elle)
            hesap.Add($"Elle fiyat: {Tr.ParaBicim(birimFiyat, "₺")}/ton ({Metin(k["elle_fiyat_gerekce"])})");
        if (fiyatVar)
            hesap.Add($"Birim fiyat {Tr.ParaBicim(birimFiyat, "₺")}/ton{(nakliyeKesinti > 0 ? $" − nakliye {Tr.ParaBicim(nakliyeKesinti, "₺")}" : string.Empty)} → tutar {Tr.ParaBicim(tutar, "₺")}");

        // Only net and price figures are rounded here; deduction kg come already rounded from
        // SkalaUygula, and a scale id of 0 is stored as null.
        return new KabulHesabi
        {
            NetKg           = net,
            NetUrunKg       = netUrun,
            AlimFiyatiId    = fiyat?.Id,
            KaliteSkalaId   = skalaId == 0 ? null : skalaId,
            BazFiyatTon     = bazFiyat,
            PrimTlTon       = Yuvarla(skala.Prim, 2),
            KesintiTlTon    = Yuvarla(skala.Kesinti, 2),
            YuzdeEtki       = Yuvarla(skala.Yuzde, 2),
            NemDusumKg      = skala.NemDusum,
            YabanciDusumKg  = skala.YabanciDusum,
            DigerDusumKg    = skala.DigerDusum,
            OdenecekKg      = odenecekKg,
            BirimFiyatTon   = Yuvarla(birimFiyat, 2),
            NakliyeKesinti  = nakliyeKesinti,
            Tutar           = tutar,
            BirimMaliyetTon = maliyet,
            FiyatDokumu     = string.Join("\n", hesap),
            KaliteGrubu     = KaliteGrubu(Sayi(k["protein"]), urun, karantinada, kaynak),
            Oneri           = oneri,
            Ret             = skala.Ret,
            Karantina       = karantinada,
            KarantinaNeden  = skala.Karantina,
            Uyari           = skala.Uyari,
            Satirlar        = skala.Satirlar,
            FiyatVar        = fiyatVar,
            Urun            = urun,
        };
    }

    /// <summary>Kabul fişi kaydedilmeden önce tüm kural kontrolleri: tartım, elle fiyat, şartlı kabul, ret, silo.</summary>
    public static Kayit KabulOnce(Kayit k, Kayit? eski, Uygulama app)
    {
        // A record without a status is treated as still on the weighbridge ('kantarda').
        var durum = k.MetinVeyaNull("durum") ?? "kantarda";
        var eskiDurum = eski?.MetinVeyaNull("durum");

        // Tartımlar kantar bölüntüsünün katına yuvarlanır.
        var bolunti = (long)Ayar(app, "kantar_bolunti_kg", 10);
        // Both weighings snap to the nearest multiple of the division setting (default 10 kg):
        // 12,347 → 1,234.7 → 1,235 → 12,350. A division of 1 or less leaves them unchanged.
        foreach (var alan in new[] { "dolu_tarti_kg", "bos_tarti_kg" })
        {
            var deger = Sayi(k[alan]);
            // Midpoints round away from zero through Yuvarla, so 12,345 becomes 12,350, and the
            // stored value is a whole number.
            if (deger is not null && bolunti > 1) k[alan] = (long)(Yuvarla(deger.Value / bolunti) * bolunti);
        }
        var dolu = Sayi(k["dolu_tarti_kg"]);
        var bos = Sayi(k["bos_tarti_kg"]);
        // The order check runs only once the empty weighing is positive: an empty of 10,000 with a
        // full of 9,990 or no full weighing fails, while a record with only the full weighing
        // passes.
        if (bos is > 0 && (dolu is null || bos >= dolu)) throw new Hata("Boş tartım dolu tartımdan küçük olmalı (dolu > boş > 0).");
        // A plain 'kantar' user (admins never match RolMu) must leave every Analiz field equal to
        // the stored record; on a new record eski is null, so entering any analysis value counts
        // as a change.
        if (RolMu(app, "kantar"))
            foreach (var (alan, _, _) in Analiz)
            {
                var yeni = Sayi(k[alan]);
                var onceki = Sayi(eski?[alan]);
                // Live-insect flags compare as integers with null read as 0, so blank versus 0 is
                // no change; other fields compare parsed decimals, where null differs from any
                // number.
                var degisti = alan == "canli_bocek"
                    ? (long)yeni.GetValueOrDefault() != (long)onceki.GetValueOrDefault()
                    : yeni != onceki;
                if (degisti)
                    throw new Hata("Analiz değerlerini laboratuvar girer; kantar operatörü değiştiremez.");
            }

        // With the manual-price flag set, a non-admin may save only if the stored record already
        // had the same manual price, which lets them edit other fields without touching it.
        if (!Cevir.Bos(k["elle_fiyat"]))
        {
            // Elle fiyatı yalnızca yönetici verir ya da değiştirir.
            if (!Yonetici(app) && (eski is null || Cevir.Bos(eski["elle_fiyat"]) || eski.Ondalik("elle_birim_fiyat") != k.Ondalik("elle_birim_fiyat")))
                throw new Hata("Elle fiyatı yalnızca yönetici verebilir.");
            // A positive price and a written reason are required for admins too.
            if (k.Ondalik("elle_birim_fiyat") <= 0 || Metin(k["elle_fiyat_gerekce"]).Length == 0)
                throw new Hata("Elle fiyat için birim fiyat ve gerekçe zorunludur.");
        }

        // Computed fields are copied onto the record before the decision logic, so karar, the silo
        // checks and the payment status below read the fresh net_urun_kg, kalite_grubu and prices.
        var hesap = KabulHesapla(app, k);
        foreach (var (alan, deger) in hesap.Alanlar()) k[alan] = deger;
        // net_kg is overwritten as a whole number after the copy, replacing the decimal value
        // Alanlar wrote.
        k["net_kg"] = (long)Yuvarla(hesap.NetKg);

        // Only 'sartli_kabul' and 'ret' can be chosen by the user; any other requested value is
        // replaced by the computed suggestion.
        var istenen = k.MetinVeyaNull("karar");
        var gerekce = Metin(k["karar_gerekcesi"]);
        string karar;
        if (istenen == "sartli_kabul")
        {
            // Conditional acceptance needs analysis, an authorised role for a new decision (a
            // record already in this state can be re-saved by anyone), a reason, and a price
            // unless it is a deposit.
            if (hesap.Oneri == "analiz_bekliyor") throw new Hata("Analiz girilmeden şartlı kabul yapılamaz.");
            if (eski?.MetinVeyaNull("karar") != "sartli_kabul" && !Rol(app, "alim")) throw new Hata("Şartlı kabul kararını yalnızca alım sorumlusu ya da yönetici verebilir.");
            if (gerekce.Length == 0) throw new Hata("Şartlı kabul için gerekçe yazın.");
            if (!hesap.FiyatVar && k.Metin("kaynak_tur") != "emanet")
                throw new Hata("Şartlı kabul için geçerli alım fiyatı ya da elle fiyat gerekir.");
            karar = "sartli_kabul";
        }
        else if (istenen == "ret")
        {
            // A manual reject needs a reason only when no reject band triggered it; with a band
            // the reason is filled automatically below.
            if (hesap.Oneri != "ret" && gerekce.Length == 0) throw new Hata("Ret gerekçesi yazın.");
            karar = "ret";
        }
        else karar = hesap.Oneri;

        k["karar"] = karar;
        // Example auto reason: reject bands on moisture and süne give 'Ret bandı: Nem, Süne
        // emgisi'.
        if (karar == "ret" && gerekce.Length == 0 && hesap.Ret.Count > 0)
            k["karar_gerekcesi"] = "Ret bandı: " + string.Join(", ", hesap.Ret);
        // The deciding user is stored once; KullaniciId gives null for a save without a logged-in
        // user.
        if (karar == "sartli_kabul" && Cevir.Bos(k["karar_veren"])) k["karar_veren"] = KullaniciId(app);

        // A rejected record never counts as completed for locking and stock, in either the old or
        // the new state.
        var eskiTamamlandi = eskiDurum == "tamamlandi" && eski?.Metin("karar") != "ret";
        var simdiTamamlanacak = durum == "tamamlandi" && karar != "ret";
        // Once stock has been written, weight (beyond 0.1 kg), silo, product and source stay
        // frozen while the record remains completed; changing them means cancelling first.
        if (eskiTamamlandi && simdiTamamlanacak && eski is not null &&
            (Math.Abs(k.Ondalik("net_urun_kg") - eski.Ondalik("net_urun_kg")) > 0.1m
             || k.Tam("silo_id") != eski.Tam("silo_id") || k.Tam("urun_id") != eski.Tam("urun_id")
             || k.Metin("kaynak_tur") != eski.Metin("kaynak_tur")))
            throw new Hata("Tamamlanmış kabulde tartım, ürün, kaynak ve silo değiştirilemez; kabulü iptal edip yeniden girin.");
        // Hakedişe ya da faturaya bağlanmış kabul iptal edilemez.
        if (eskiTamamlandi && !simdiTamamlanacak && eski?.Metin("odeme_durumu") is "hakediste" or "odendi" or "fatura_eslesti")
            throw new Hata("Hakedişe ya da alış faturasına bağlanmış kabul iptal edilemez; önce hakedişi iptal edin.");
        // Completion needs both weighings and the analysis, and a valid silo for a non-rejected
        // record that was not already completed.
        if (durum == "tamamlandi")
        {
            // A null or zero weighing blocks completion even though the earlier order check let a
            // missing empty weighing through.
            if (dolu is null or 0m || bos is null or 0m) throw new Hata("Boş tartım alınmadan fiş tamamlanamaz.");
            if (karar == "analiz_bekliyor") throw new Hata("Analiz sonucu girilmeden fiş tamamlanamaz.");
            // Records that were already completed skip the silo checks, so re-saving an earlier
            // intake into a now-full silo does not fail on capacity.
            if (karar != "ret" && !eskiTamamlandi)
            {
                // Silo seçilmemişse en uygun silo atanır.
                if (Cevir.Bos(k["silo_id"]))
                {
                    // The best-ranked silo from SiloOneriler is assigned; it has already passed
                    // SiloUygun for this record.
                    var oneriler = SiloOneriler(app, k, 1);
                    if (oneriler.Count == 0) throw new Hata("Bu kabul için uygun silo bulunamadı (tip, ürün, kalite grubu, boş kapasite ve fumigasyon durumu). Silo seçin.");
                    k["silo_id"] = oneriler[0].Silo.Id;
                }
                else
                {
                    // A chosen silo must exist and pass SiloUygun; the first failing rule's
                    // message becomes the error.
                    var silo = app.Bul("silo", k.Tam("silo_id"));
                    var sorun = silo is not null ? SiloUygun(silo, k) : "Silo bulunamadı.";
                    if (sorun is not null) throw new Hata(sorun);
                }
            }
        }

        // Payment status: deposits are always 'emanet'; trader and 'tmo' intakes depend only on
        // whether an invoice number is entered; farmer intakes keep a stored 'hakediste' or
        // 'odendi' and otherwise return to 'bekliyor'.
        var odeme = eski?.MetinVeyaNull("odeme_durumu") ?? "bekliyor";
        var kaynakTur = k.MetinVeyaNull("kaynak_tur") ?? "ciftci";
        if (kaynakTur == "emanet") odeme = "emanet";
        else if (kaynakTur is "tuccar" or "tmo") odeme = Metin(k["alis_fatura_no"]).Length > 0 ? "fatura_eslesti" : "fatura_bekleniyor";
        else if (odeme is not ("hakediste" or "odendi")) odeme = "bekliyor";
        k["odeme_durumu"] = odeme;
        return k;
    }

    /// <summary>Kabulden stoğa yazılmış net miktar (giriş + iptaller).</summary>
    public static decimal KabulStokta(Uygulama app, long kabulId)
        => app.Db.DegerOndalik("SELECT COALESCE(SUM(`miktar_kg`),0) FROM `stok_hareket` WHERE `kabul_id` = ? AND `tur` IN ('kabul_giris','emanet_giris','kabul_iptal')", kabulId);

    /// <summary>Kabul kaydedildikten sonra: silo stok hareketi + cari 'hububat_alis' satırı (ters işlemler dahil).</summary>
    public static void KabulSonra(Kayit k, Kayit? eski, Uygulama app)
    {
        // Reads the saved row so stock and account entries use post-save values; the in-memory k
        // is used only when the lookup returns nothing.
        var id = k.Id;
        var kayit = app.Bul("kabul", id) ?? k;
        // Stok hareketinin izlenebilirlik alanları: ürün, kabul, kaynak belge, cari.
        Kayit Ortak() => new() { ["urun_id"] = kayit["urun_id"], ["kabul_id"] = id,
            ["kaynak_belge"] = kayit["no"], ["cari_id"] = kayit["cari_id"] };

        // The sample number is the document number with '-N1' appended, written only while the
        // sample field is empty.
        if (Metin(kayit["numune_no"]).Length == 0 && Metin(kayit["no"]).Length > 0)
            app.Db.Guncelle("kabul", new Kayit { ["numune_no"] = kayit.Metin("no") + "-N1" }, id);   // numune barkodu

        // Stock may exist only for a completed, non-rejected intake; in every other state the
        // ledger for this intake must net to zero.
        var tam = kayit.Metin("durum") == "tamamlandi" && kayit.Metin("karar") != "ret";
        // Because cancellations are summed in, a cancelled intake reads as about 0, so completing
        // it again writes a fresh entry instead of being skipped.
        var stokta = KabulStokta(app, id);
        var netUrun = kayit.Ondalik("net_urun_kg");

        // Entry branch: writes the full sack-net weight once; a later save finds stokta above 0.1
        // and does not repeat it, and a zero net weight writes nothing.
        if (tam && stokta <= 0.1m && netUrun > 0)
        {
            var h = Ortak();
            h["tarih_saat"] = Zaman(kayit["tarih_saat"]);
            h["silo_id"] = kayit["silo_id"];
            // Deposit intakes use their own movement type, which KabulStokta still counts.
            h["tur"] = kayit.Metin("kaynak_tur") == "emanet" ? "emanet_giris" : "kabul_giris";
            h["miktar_kg"] = netUrun;
            h["birim_maliyet_ton"] = kayit["birim_maliyet_ton"];
            h["lot_no"] = kayit["no"];
            // Quality values travel with the movement so SiloYenile can blend them into the silo
            // averages.
            foreach (var a in Kalite) h[a] = kayit[a];
            HareketYaz(app, h);
        }
        else if (!tam && stokta > 0.1m)
        {
            // Kabul iptal/ret: girişin yapıldığı silodan ters hareket yazılır.
            var siloId = app.Db.DegerTam("SELECT `silo_id` FROM `stok_hareket` WHERE `kabul_id` = ? AND `tur` IN ('kabul_giris','emanet_giris') ORDER BY `id` DESC LIMIT 1", id);
            // The reversal goes to the silo of the latest entry movement, not to the record's
            // current silo_id, so a silo change after stock-in still reverses the right place.
            var h = Ortak();
            h["silo_id"] = siloId;
            // The whole stocked amount is reversed; HareketYaz refuses it if the silo no longer
            // holds that much.
            h["tur"] = "kabul_iptal"; h["miktar_kg"] = -stokta; h["aciklama"] = "Kabul iptal / ret";
            HareketYaz(app, h);
        }
        else if (tam && eski is not null && Math.Abs(kayit.Ondalik("birim_maliyet_ton") - eski.Ondalik("birim_maliyet_ton")) > 0.009m)
        {
            // Sonradan fiyat düzeltmesi: miktar değişmez, yalnızca maliyet farkı yazılır.
            var h = Ortak();
            // Cost-correction branch: runs when a completed record's unit cost moved by more than
            // 0.009 per ton, e.g. after its price is set later.
            h["silo_id"] = kayit["silo_id"];
            h["tur"] = "maliyet_duzeltme"; h["miktar_kg"] = 0m;
            h["referans_kg"] = netUrun;
            // Example: cost 9,600 → 9,675 writes +75/t with referans_kg equal to the net kg;
            // SiloYenile spreads it over the part of that quantity still in the silo.
            h["birim_maliyet_ton"] = Yuvarla(kayit.Ondalik("birim_maliyet_ton") - eski.Ondalik("birim_maliyet_ton"), 2);
            h["aciklama"] = "Fiyatlama farkı";
            HareketYaz(app, h);
        }

        // Hububat alışı cari hareketi yalnızca tüccar ve TMO alımlarında yazılır.
        app.Db.Sorgu("DELETE FROM `cari_hareket` WHERE `kabul_id` = ? AND `tur` = 'hububat_alis'", id);
        // The delete above runs on every save, so at most one purchase row remains and it always
        // carries the current tutar; farmer intakes are settled through settlements instead.
        if (tam && kayit.Metin("kaynak_tur") is "tuccar" or "tmo" && kayit.Ondalik("tutar") > 0)
            app.Kaydet("cari_hareket", new Kayit
            {
                ["tarih"] = Gun(Zaman(kayit["tarih_saat"])), ["cari_id"] = kayit["cari_id"],
                ["tur"] = "hububat_alis", ["tutar"] = kayit["tutar"],
                ["kabul_id"] = id, ["kaynak_belge"] = kayit["no"], ["aciklama"] = "Hububat alışı " + kayit.Metin("no"),
            }, null, null, KaydetSecenek.SessizSecenek);
    }

    /// <summary>Stoğa yazılmış ya da hakedişe bağlanmış kabul silinmez.</summary>
    public static void KabulSilOnce(Kayit k, Uygulama app)
    {
        // A record with more than 0.1 kg in stock or any settlement line is kept; cancelling
        // through status reverses the stock instead.
        if (KabulStokta(app, k.Id) > 0.1m || app.Db.DegerTam("SELECT COUNT(*) FROM `makbuz_kalem` WHERE `kabul_id` = ?", k.Id) > 0)
            throw new Hata("Stoğa girmiş ya da hakedişe bağlanmış kabul silinemez; durumunu \"İptal\" yapın.");
        // Account rows tied to the intake are removed before the delete goes ahead.
        app.Db.Sorgu("DELETE FROM `cari_hareket` WHERE `kabul_id` = ?", k.Id);
    }

    #endregion

    #region Silo seçimi

    /// <summary>Silo şu anda fumigasyon kilidinde mi?</summary>
    public static bool FumigasyonKilitli(Kayit silo)
        => !Cevir.Bos(silo["fumigasyon_bitis"]) && string.CompareOrdinal(Zaman(silo["fumigasyon_bitis"]), Tr.Simdi()) > 0;

    /// <summary>Silonun boş kapasitesi (kg).</summary>
    public static decimal SiloBosKg(Kayit silo)
        => Math.Max(silo.Ondalik("kapasite_ton") * 1000m - silo.Ondalik("stok_kg"), 0m);

    /// <summary>Silonun kabule uygunluğu: durum, fumigasyon, tip, ürün ayrımı ve boş kapasite. Uygunsa null.</summary>
    public static string? SiloUygun(Kayit silo, Kayit k)
    {
        // Checks run in order and the first failure's message is returned; null means the silo
        // accepts this record.
        var kod = silo.Metin("kod");
        // A silo without a status counts as active.
        if ((silo.MetinVeyaNull("durum") ?? "aktif") == "bakimda") return kod + " bakımda.";
        if (FumigasyonKilitli(silo)) return kod + " fumigasyonda; bekleme süresi " + Tr.TarihSaatBicim(silo["fumigasyon_bitis"]) + " tarihinde bitiyor.";
        // Required silo type: quarantine group → quarantine silo, deposit source → deposit
        // section, anything else → grain silo.
        var tip = k.MetinVeyaNull("kalite_grubu") == "karantina" ? "karantina"
                : k.Metin("kaynak_tur") == "emanet" ? "emanet_bolumu" : "hububat_silosu";
        if (silo.Metin("tip") != tip)
            return tip switch { "karantina" => "Karantina gerektiren mal yalnızca karantina silosuna alınabilir.",
                "emanet_bolumu" => "Emanet buğday yalnızca emanet bölümüne alınır.", _ => kod + " hububat silosu değil." };
        // Product separation applies only to grain silos, and only when both the silo and the
        // intake name a product.
        if (!Cevir.Bos(silo["urun_id"]) && !Cevir.Bos(k["urun_id"]) && silo.Tam("urun_id") != k.Tam("urun_id")
            && tip == "hububat_silosu") return kod + " başka bir ürüne ayrılmış.";
        // 0.1 kg tolerance: a silo with 4,999.95 kg free still takes 5,000 kg, while 4,999.8 kg
        // free does not.
        if (SiloBosKg(silo) + 0.1m < k.Ondalik("net_urun_kg")) return kod + " silosunda yeterli boş kapasite yok (" + Tr.SayiBicim(SiloBosKg(silo), 0) + " kg boş).";
        return null;
    }

    /// <summary>Kabul için uygun siloları sıralar: grup uyumu → protein yakınlığı → boş kapasite.</summary>
    public static List<SiloOnerisi> SiloOneriler(Uygulama app, Kayit k, int adet = 3)
    {
        var sonuc = new List<SiloOnerisi>();
        var protein = Sayi(k["protein"]);
        // The listing order (sira, then kod) becomes the final tie-breaker, because OrderBy and
        // ThenBy are stable sorts.
        foreach (var silo in app.Listele("silo", new Kosul { ["tip"] = new[] { "hububat_silosu", "karantina", "emanet_bolumu" } }, "sira ASC, kod ASC"))
        {
            // Silos failing any SiloUygun rule are never suggested.
            if (SiloUygun(silo, k) is not null) continue;
            var grup = k.MetinVeyaNull("kalite_grubu");
            // Quarantine and deposit silos always count as matching; a grain silo matches only
            // when the intake has a quality group equal to the silo's.
            var uyumlu = silo.Metin("tip") != "hububat_silosu"                               // karantina/emanet: tip yeterli
                      || (!string.IsNullOrEmpty(grup) && silo.Metin("kalite_grubu") == grup);
            // A non-matching grain silo is still offered, ranked after matching ones, only when
            // its group is 'karisik' or blank.
            if (!uyumlu && silo.Metin("kalite_grubu") is not ("karisik" or "")) continue;
            // Protein distance needs both values and a non-empty silo; otherwise 50 is used, which
            // ranks the silo behind those with a real gap under 50.
            var fark = protein is not null && Sayi(silo["ort_protein"]) is not null && silo.Ondalik("stok_kg") > 0
                       ? Math.Abs(silo.Ondalik("ort_protein") - protein.Value) : 50m;
            sonuc.Add(new SiloOnerisi(silo, SiloBosKg(silo), uyumlu ? 0 : 1, fark));
        }
        // Sort: matching group (0) before others (1), then smaller protein gap, then smaller free
        // space so partly filled silos come first; two matching silos with gaps 0.4 and 1.2 rank
        // the 0.4 one first.
        return sonuc.OrderBy(z => z.GrupSira).ThenBy(z => z.Fark).ThenBy(z => z.BosKg).Take(adet).ToList();
    }

    #endregion

    #region Paçal (harman) hesabı

    /// <summary>Paçal kalemlerinden oran ağırlıklı tahmini kalite ve maliyet; düşme sayısı likefaksiyon sayısıyla karıştırılır.</summary>
    public static PacalTahmini PacalTahmin(Uygulama app, IEnumerable<Kayit> kalemler)
    {
        // FN at or below 60 is flagged because Ln clamps fn − 50 to at least 10, so every value up
        // to 60 maps to the same Ln of 600.
        const int fnEsik = 60;
        var toplam = Kalite.ToDictionary(p => p, _ => 0m);
        var agirlik = Kalite.ToDictionary(p => p, _ => 0m);
        decimal lnToplam = 0, lnAgirlik = 0, maliyet = 0, oranToplam = 0;
        var uyari = new List<string>();
        foreach (var k in kalemler)
        {
            var oran = k.Ondalik("oran_yuzde");
            var silo = Cevir.Bos(k["silo_id"]) ? null : app.Bul("silo", k.Tam("silo_id"));
            // Lines without a silo or with a non-positive ratio contribute nothing, not even to
            // the ratio total.
            if (silo is null || oran <= 0) continue;
            oranToplam += oran;
            // Cost is weighted by ratio and divided by the ratio total at the end, so ratios need
            // not add up to 100 here.
            maliyet += oran * silo.Ondalik("ort_maliyet_ton");
            foreach (var p in Kalite)
            {
                var deger = Sayi(silo["ort_" + p]);
                if (deger is null) continue;
                // Falling number is averaged on the Ln scale: 50 % of FN 350 (Ln 20) and 50 % of
                // FN 250 (Ln 30) give Ln 25, i.e. FN 6000/25 + 50 = 290, not the plain mean 300.
                if (p == "dusme_sayisi")
                {
                    if (deger <= fnEsik) uyari.Add(silo.Metin("kod") + " FN " + Tr.SayiKisa(deger, 0) + " (60 ve altı, sıvılaşma hesabı güvenilmez)");
                    lnToplam += oran * Ln(deger.Value);
                    lnAgirlik += oran;
                }
                else
                {
                    // Each parameter keeps its own weight total, so a silo missing a value is left
                    // out of that parameter's average only.
                    toplam[p] += oran * deger.Value;
                    agirlik[p] += oran;
                }
            }
        }
        var sonuc = new PacalTahmini
        {
            ToplamOran = Yuvarla(oranToplam, 2),
            Uyari = uyari,
            MaliyetTon = oranToplam > 0 ? Yuvarla(maliyet / oranToplam, 2) : 0m,
        };
        // Parameters with no contributing silo stay null; FN is rounded to whole seconds and the
        // others to two decimals.
        foreach (var p in Kalite)
            sonuc.Degerler[p] = p == "dusme_sayisi"
                ? lnAgirlik > 0 ? Yuvarla(Fn(lnToplam / lnAgirlik), 0) : (decimal?)null
                : agirlik[p] > 0 ? Yuvarla(toplam[p] / agirlik[p], 2) : (decimal?)null;
        return sonuc;
    }

    /// <summary>Tahmin değerlerinin ürün hedeflerinden sapmaları ve toplam göreli ihlal.</summary>
    public static (List<string> Sapma, decimal Ihlal) HedefSapmalari(Func<string, decimal?> t, Kayit? urun)
    {
        var sapma = new List<string>();
        decimal ihlal = 0;
        // Without a product there are no targets, so every blend counts as compliant with zero
        // violation.
        if (urun is null) return (sapma, 0m);
        foreach (var (param, minAlan, maxAlan, ad) in Hedefler)
        {
            var deger = t(param);
            // A parameter the blend cannot estimate is not treated as a deviation.
            if (deger is null) continue;
            var min = minAlan is null ? null : Sayi(urun[minAlan]);
            var max = maxAlan is null ? null : Sayi(urun[maxAlan]);
            // Eps keeps values equal to the limit from failing on decimal noise.
            if (min is not null && deger < min - Eps)
            {
                sapma.Add(ad + " " + Tr.SayiKisa(deger, 2) + " < " + Tr.SayiKisa(min, 2));
                // Violation is relative to the limit: protein 12.0 against a minimum of 12.5 adds
                // 0.5/12.5 = 0.04; the denominator is at least 0.01, so a zero limit does not
                // divide by zero.
                ihlal += (min.Value - deger.Value) / Math.Max(Math.Abs(min.Value), 0.01m);
            }
            if (max is not null && deger > max + Eps)
            {
                sapma.Add(ad + " " + Tr.SayiKisa(deger, 2) + " > " + Tr.SayiKisa(max, 2));
                ihlal += (deger.Value - max.Value) / Math.Max(Math.Abs(max.Value), 0.01m);
            }
        }
        // Ihlal sums all relative shortfalls and excesses, giving EnUcuzPacal one number for
        // choosing the nearest non-compliant blend.
        return (sapma, ihlal);
    }

    /// <summary>
    /// En ucuz paçal araması: en çok 5 hububat silosu için %5 adımlı tüm oran birleşimleri taranır,
    /// stoğu yetmeyen birleşimler atlanır; hedefe uyanlar maliyete göre, uymayanlardan en az ihlalli olan döner.
    /// </summary>
    public static PacalAramasi EnUcuzPacal(Uygulama app, IEnumerable<long> siloIdler, decimal toplamKg, Kayit? urun, int adet = 3)
    {
        var silolar = new List<Kayit>();
        // Only the first five distinct ids, in the order given, are read; later ids are ignored.
        foreach (var id in siloIdler.Distinct().Take(5))
        {
            var s = app.Bul("silo", id);
            // Silos are dropped unless they are grain silos, outside a fumigation lock and holding
            // stock.
            if (s is not null && s.Metin("tip") == "hububat_silosu" && !FumigasyonKilitli(s) && s.Ondalik("stok_kg") > 0) silolar.Add(s);
        }
        var n = silolar.Count;
        // With no usable silo or no quantity, the result carries only the silo list and Taranan
        // stays 0.
        if (n == 0 || toplamKg <= 0) return new PacalAramasi { Silolar = silolar };

        // Quality, the Ln of FN, average cost and stock are read once per silo, since every
        // combination reuses them.
        var veri = silolar.Select(s =>
        {
            var kalite = Kalite.ToDictionary(p => p, p => Sayi(s["ort_" + p]));
            var ln = kalite["dusme_sayisi"] is { } fn ? Ln(fn) : (decimal?)null;
            return (Kalite: kalite, Ln: ln, Maliyet: s.Ondalik("ort_maliyet_ton"), Stok: s.Ondalik("stok_kg"));
        }).ToList();

        var uygun = new List<PacalAdayi>();
        PacalAdayi? enYakin = null;
        var taranan = 0;
        // Protein surplus is measured above the product's minimum; without a product it is
        // measured from 0.
        var hedefMin = urun?.Ondalik("hedef_protein_min") ?? 0m;

        // Evaluates one ratio vector in 5 % steps, adding compliant blends to uygun and otherwise
        // keeping the least-violating one in enYakin.
        void Degerlendir(int[] adimlar)
        {
            // Every generated vector is counted, including those rejected for lack of stock.
            taranan++;
            decimal maliyet = 0, lnToplam = 0, lnAgirlik = 0;
            var toplam = Kalite.ToDictionary(p => p, _ => 0m);
            var agirlik = Kalite.ToDictionary(p => p, _ => 0m);
            for (var i = 0; i < n; i++)
            {
                var oran = adimlar[i] * 5m;
                if (oran <= 0) continue;
                // A silo that cannot supply its share ends the evaluation: 30,000 kg at 40 % needs
                // 12,000 kg, so a silo with 11,000 kg rules the vector out.
                if (toplamKg * oran / 100m > veri[i].Stok + 0.1m) return;
                // Cost is already per ton of blend because the step ratios always add up to 100.
                maliyet += oran * veri[i].Maliyet / 100m;
                foreach (var p in Kalite)
                    if (p != "dusme_sayisi" && veri[i].Kalite[p] is { } d)
                    {
                        toplam[p] += oran * d;
                        agirlik[p] += oran;
                    }
                if (veri[i].Ln is { } ln)
                {
                    lnToplam += oran * ln;
                    lnAgirlik += oran;
                }
            }
            // The estimate repeats PacalTahmin's weighting without rounding, so candidates are
            // compared on unrounded values.
            var tahmin = new Dictionary<string, decimal?>();
            foreach (var p in Kalite)
                tahmin[p] = p == "dusme_sayisi"
                    ? lnAgirlik > 0 ? Fn(lnToplam / lnAgirlik) : (decimal?)null
                    : agirlik[p] > 0 ? toplam[p] / agirlik[p] : (decimal?)null;
            var (sapma, ihlal) = HedefSapmalari(p => tahmin.TryGetValue(p, out var v) ? v : null, urun);
            var aday = new PacalAdayi
            {
                Oranlar = adimlar.Select(x => x * 5).ToList(), Tahmin = tahmin, MaliyetTon = maliyet, Sapma = sapma, Ihlal = ihlal,
            };
            // A blend without deviation is compliant; its sort keys are rounded to 4 decimals, so
            // near-equal costs then compare on protein surplus.
            if (sapma.Count == 0)
            {
                aday.SiraMaliyet = Yuvarla(maliyet, 4);
                // A missing protein estimate counts as 0 for the surplus.
                aday.SiraFazla = Yuvarla(tahmin["protein"].GetValueOrDefault() - hedefMin, 4);
                uygun.Add(aday);
                // Beyond 60 compliant blends only the 10 cheapest are kept, which bounds the list;
                // the final answer needs at most adet of them.
                if (uygun.Count > 60) uygun = Sirala(uygun).Take(10).ToList();
            }
            else if (enYakin is null || ihlal < enYakin.Ihlal) enYakin = aday;
        }

        // Generates every split of kalan steps over the remaining silos; the last silo takes what
        // is left, so each vector sums to 20 steps (100 %).
        void Uret(int i, int kalan, int[] adimlar)
        {
            // For n silos this gives C(19 + n, n − 1) vectors: 1 for one silo, 21 for two, 231 for
            // three, 1,771 for four and 10,626 for five.
            if (i == n - 1)
            {
                adimlar[i] = kalan;
                Degerlendir(adimlar);
                return;
            }
            for (var adim = 0; adim <= kalan; adim++)
            {
                adimlar[i] = adim;
                Uret(i + 1, kalan - adim, adimlar);
            }
        }

        Uret(0, 20, new int[n]);
        var sirali = Sirala(uygun).ToList();
        // EnYakin is returned only when nothing complied, so a caller gets either compliant
        // candidates or the closest miss.
        return new PacalAramasi
        {
            Uygun = sirali.Take(adet).ToList(), EnYakin = sirali.Count > 0 ? null : enYakin, Taranan = taranan, Silolar = silolar,
        };
    }

    /// <summary>Aday sırası: önce maliyet, sonra hedefin üzerindeki protein fazlası.</summary>
    private static IEnumerable<PacalAdayi> Sirala(IEnumerable<PacalAdayi> l)
        => l.OrderBy(a => a.SiraMaliyet).ThenBy(a => a.SiraFazla);

    /// <summary>Tavlama suyu (kg): nemi hedef neme çıkarmak için gereken su.</summary>
    public static decimal TavSuyu(decimal kg, decimal? nem, decimal? hedef)
        => hedef is > 0 and < 100 && nem is not null && nem < hedef
            ? Yuvarla(kg * (hedef.Value - nem.Value) / (100m - hedef.Value), 1) : 0m;

    /// <summary>Paçal kaydedilmeden önce: durum geçişleri, silo ve stok kontrolleri, tahmin, hedef kontrolü, tav suyu.</summary>
    public static Kayit PacalOnce(Kayit p, Kayit? eski, Uygulama app, List<Kayit>? gelen)
    {
        // Signature of the lines as 'silo:ratio' pairs in list order, used to spot any change to
        // an applied blend, including a reordering.
        static string Imza(IEnumerable<Kayit> k) => string.Join("|", k.Select(x => x.Tam("silo_id") + ":" + Cevir.Metin(Yuvarla(x.Ondalik("oran_yuzde"), 2))));
        var eskiId = eski?.Id ?? 0L;
        // Lines sent with the save take precedence; otherwise the stored lines are used.
        var kalemler = gelen ?? (eskiId != 0 ? app.Kalemler("pacal", eskiId) : new List<Kayit>());
        var durum = p.MetinVeyaNull("durum") ?? "taslak";
        var eskiDurum = eski?.MetinVeyaNull("durum");

        var toplam = p.Ondalik("toplam_kg");
        // A cancelled blend stays cancelled.
        if (eskiDurum == "iptal" && durum != "iptal") throw new Hata("İptal edilmiş paçal yeniden açılamaz; yeni paçal hazırlayın.");
        // An applied blend may move only to cancelled; returning to draft or approved is refused.
        if (eskiDurum == "uygulandi" && durum != "uygulandi" && durum != "iptal")
            throw new Hata("Uygulanmış paçal ancak iptal edilerek (ters hareketle) geri alınabilir.");
        // For an applied blend the computed fields are restored from the stored record and the
        // method returns early, so no estimate, approval or water recalculation runs.
        if (eskiDurum == "uygulandi" && eski is not null)
        {
            if (Imza(app.Kalemler("pacal", eskiId)) != Imza(kalemler) || Math.Abs(toplam - eski.Ondalik("toplam_kg")) > 0.1m)
                throw new Hata("Uygulanmış paçalın siloları, oranları ve miktarı değiştirilemez.");
            // Uygulanmış paçalın hesaplanan alanları sabit kalır.
            foreach (var alan in new[] { "tahmini_protein", "tahmini_gluten", "tahmini_sedim", "tahmini_fn", "tahmini_hl", "tahmini_sune",
                         "tahmini_nem", "tahmini_maliyet_ton", "hedef_uyum", "sapma_notu", "tav_suyu_kg", "tav_bitis", "uygulama_zamani", "onaylayan" })
                p[alan] = eski[alan];
            // Cancelling is refused while any production batch whose status is not 'red' uses this
            // blend.
            if (durum == "iptal" && app.Db.DegerTam("SELECT COUNT(*) FROM `uretim_partisi` WHERE `pacal_id` = ? AND `durum` != 'red'", eskiId) > 0)
                throw new Hata("Bu paçala bağlı üretim partisi var; paçal geri alınamaz.");
            return p;
        }

        // Silo ve stok kontrolü: stoğu yetersiz siloyla paçal uygulanamaz.
        decimal toplamOran = 0;
        // Each line's silo must be a grain silo and, unless cancelling, outside a fumigation lock;
        // lines without a silo are skipped and do not count toward the ratio total.
        foreach (var k in kalemler)
        {
            var s = Cevir.Bos(k["silo_id"]) ? null : app.Bul("silo", k.Tam("silo_id"));
            if (s is null) continue;
            if (s.Metin("tip") != "hububat_silosu") throw new Hata(s.Metin("kod") + " paçala eklenemez (yalnızca hububat siloları; karantina ve emanet hariç).");
            if (durum != "iptal" && FumigasyonKilitli(s)) throw new Hata(s.Metin("kod") + " fumigasyon kilidinde; paçala eklenemez.");
            toplamOran += k.Ondalik("oran_yuzde");
            // Stock is checked only when applying: 20,000 kg × 35 % = 7,000 kg must be in the
            // silo, within 0.1 kg.
            if (durum == "uygulandi" && toplam * k.Ondalik("oran_yuzde") / 100m > s.Ondalik("stok_kg") + 0.1m)
                throw new Hata($"{s.Metin("kod")} stoğu yetersiz: {Tr.SayiBicim(toplam * k.Ondalik("oran_yuzde") / 100m, 0)} kg gerekli, {Tr.SayiBicim(s.Ondalik("stok_kg"), 0)} kg var.");
        }
        // Approval and application need the ratios to total 100 within 0.01; 99.99 passes and
        // 99.98 fails.
        if (durum is "onaylandi" or "uygulandi" && Math.Abs(toplamOran - 100m) > 0.01m)
            throw new Hata("Paçal oranlarının toplamı %100 olmalı (şu an %" + Tr.SayiKisa(toplamOran, 2) + ").");

        // Tahmini analiz: oran ağırlıklı ortalama.
        var tahmin = PacalTahmin(app, kalemler);
        // Estimates are stored as PacalTahmin rounded them, with FN as a whole number.
        p["toplam_oran"] = tahmin.ToplamOran;
        p["tahmini_protein"] = tahmin["protein"];
        p["tahmini_gluten"] = tahmin["yas_gluten"];
        p["tahmini_sedim"] = tahmin["sedimantasyon"];
        p["tahmini_fn"] = tahmin["dusme_sayisi"] is { } fn ? (long)fn : null;
        p["tahmini_hl"] = tahmin["hektolitre"];
        p["tahmini_sune"] = tahmin["sune"];
        p["tahmini_nem"] = tahmin["nem"];
        p["tahmini_maliyet_ton"] = tahmin.MaliyetTon;

        var urun = Cevir.Bos(p["hedef_urun_id"]) ? null : app.Bul("urun", p.Tam("hedef_urun_id"));
        // Deviation from the target product's ranges decides hedef_uyum; PacalTahmin's low-FN
        // warnings go into the note but do not affect it.
        var sapmalar = HedefSapmalari(t => tahmin[t], urun).Item1;
        p["hedef_uyum"] = sapmalar.Count > 0 ? "sapma_var" : "uygun";
        p["sapma_notu"] = sapmalar.Count > 0 || tahmin.Uyari.Count > 0
            ? string.Join("; ", sapmalar.Concat(tahmin.Uyari)) : null;

        // Only the move into approved/applied is checked: a non-admin cannot approve an
        // out-of-target blend, and the approver is stamped.
        if ((durum is "onaylandi" or "uygulandi") && eskiDurum is not ("onaylandi" or "uygulandi"))
        {
            if (sapmalar.Count > 0 && !Yonetici(app))
                throw new Hata("Tahmini kalite hedef dışında (" + string.Join("; ", sapmalar) + "); bu paçalı yalnızca yönetici onaylayabilir.");
            p["onaylayan"] = KullaniciId(app) ?? p.TamVeyaNull("onaylayan");
        }
        // Conditioning water per TavSuyu: 10,000 kg at 12 % moisture raised to 16 % needs 10,000 ×
        // 4 / 84 ≈ 476.2 kg; no target, a target outside 0–100 or moisture already at target gives
        // 0.
        p["tav_suyu_kg"] = TavSuyu(toplam, Sayi(p["tahmini_nem"]), Sayi(p["tav_hedef_nem"]));
        // Zaman fills a blank application time with the current time, so applying stamps it once
        // and later saves keep it.
        if (durum == "uygulandi") p["uygulama_zamani"] = Zaman(p["uygulama_zamani"]);
        // Conditioning ends tav_bekleme_saat hours after application, converted to seconds (24 h →
        // 86,400 s); without an application time it is cleared.
        p["tav_bitis"] = !Cevir.Bos(p["uygulama_zamani"])
            ? ZamanEkle(Zaman(p["uygulama_zamani"]), (long)Yuvarla(p.Ondalik("tav_bekleme_saat") * 3600))
            : null;
        return p;
    }

    /// <summary>Paçal kaydedildikten sonra: kalem kalitelerini siloya göre yazar, uygulamada tüketim, iptalde iade hareketi.</summary>
    public static void PacalSonra(Kayit p, Kayit? eski, Uygulama app)
    {
        var id = p.Id;
        // The stored row is used so totals reflect the saved state.
        var kayit = app.Bul("pacal", id) ?? p;
        var durum = kayit.MetinVeyaNull("durum") ?? "taslak";
        var eskiDurum = eski?.MetinVeyaNull("durum");
        var toplam = kayit.Ondalik("toplam_kg");
        var kalemler = app.Kalemler("pacal", id);

        // Until the blend is applied, each line is refreshed with its kg share and the silo's
        // current averages; after that these snapshots stay fixed and later serve the cancel
        // return.
        if (eskiDurum != "uygulandi")
            foreach (var k in kalemler)
            {
                var silo = app.Bul("silo", k.Tam("silo_id"));
                if (silo is null) continue;
                app.Db.Guncelle("pacal_kalem", new Kayit
                {
                    ["kg"] = Yuvarla(toplam * k.Ondalik("oran_yuzde") / 100m, 1),
                    ["protein"] = silo["ort_protein"], ["yas_gluten"] = silo["ort_yas_gluten"],
                    ["dusme_sayisi"] = silo["ort_dusme_sayisi"], ["hektolitre"] = silo["ort_hektolitre"],
                    ["nem"] = silo["ort_nem"], ["maliyet_ton"] = silo["ort_maliyet_ton"],
                }, k.Id);
            }

        // Consumption is written only on the move into applied, one negative movement per line at
        // the silo's average cost.
        if (durum == "uygulandi" && eskiDurum != "uygulandi")
            foreach (var k in kalemler)
            {
                var silo = app.Bul("silo", k.Tam("silo_id"));
                // Line kg is rounded to 0.1 kg: 20,000 × 33.33 % = 6,666 kg.
                var kg = Yuvarla(toplam * k.Ondalik("oran_yuzde") / 100m, 1);
                if (silo is null || kg <= 0) continue;
                HareketYaz(app, new Kayit
                {
                    ["tarih_saat"] = kayit["uygulama_zamani"], ["silo_id"] = silo.Id, ["urun_id"] = silo["urun_id"],
                    ["tur"] = "pacal_tuketim", ["miktar_kg"] = -kg, ["birim_maliyet_ton"] = silo["ort_maliyet_ton"],
                    ["pacal_id"] = id, ["kaynak_belge"] = kayit["no"], ["aciklama"] = "Paçal " + kayit.Metin("ad"),
                });
            }

        // Cancelling an applied blend gives each silo back what is still net consumed, with the
        // line's snapshot quality and cost.
        if (eskiDurum == "uygulandi" && durum == "iptal")
            foreach (var k in app.Kalemler("pacal", id))
            {
                // Net consumed is minus the sum of consumption and returns, so a second cancel
                // save finds about 0 and writes nothing; lines sharing a silo see the same total,
                // and the first return brings it to 0.
                var tuketilen = app.Db.DegerOndalik("SELECT COALESCE(-SUM(`miktar_kg`),0) FROM `stok_hareket` WHERE `pacal_id` = ? AND `silo_id` = ? AND `tur` IN ('pacal_tuketim','pacal_iade')", id, k.Tam("silo_id"));
                if (tuketilen <= 0.1m) continue;
                HareketYaz(app, new Kayit
                {
                    ["silo_id"] = k["silo_id"], ["tur"] = "pacal_iade", ["miktar_kg"] = tuketilen, ["birim_maliyet_ton"] = k["maliyet_ton"],
                    ["protein"] = k["protein"], ["yas_gluten"] = k["yas_gluten"], ["dusme_sayisi"] = k["dusme_sayisi"],
                    ["hektolitre"] = k["hektolitre"], ["nem"] = k["nem"],
                    ["pacal_id"] = id, ["kaynak_belge"] = kayit["no"], ["aciklama"] = "Paçal iptali",
                });
            }
    }

    /// <summary>Uygulanmış paçal silinmez.</summary>
    public static void PacalSilOnce(Kayit p)
    {
        // Only applied blends are protected here; drafts, approved and cancelled blends may be
        // deleted.
        if (p.Metin("durum") == "uygulandi")
            throw new Hata("Uygulanmış paçal silinemez; durumunu \"İptal\" yaparak ters hareketle geri alın.");
    }

    #endregion

    #region Köy bazında kalite

    /// <summary>Menşe (il/ilçe/köy) bazında bu yıl ve geçen yılın kg ağırlıklı kalite birikimleri.</summary>
    public static List<KoyKaliteSatiri> KoyKalite(Uygulama app, int yil)
    {
        // The window covers the previous and the requested calendar year, compared as text against
        // 'yyyy-01-01' bounds.
        var satirlar = app.Db.Satirlar("SELECT `mensei_il`, `mensei_ilce`, `mensei_koy`, `net_urun_kg`, `protein`, `hektolitre`, `nem`, `sune`, `yas_gluten`, `tarih_saat` FROM `kabul` WHERE `durum` = 'tamamlandi' AND `tarih_saat` >= ? AND `tarih_saat` < ?",
            (yil - 1).ToString(Inv) + "-01-01", (yil + 1).ToString(Inv) + "-01-01");
        var gruplar = new List<(string Yer, Dictionary<string, KaliteBirikimi> Donemler)>();
        foreach (var d in satirlar)
        {
            // Location key joins province, district and village; Trim strips outer spaces and
            // slashes, so a record with only a province gives just that name and an all-blank
            // origin gives an empty key.
            var anahtar = (d.Metin("mensei_il") + " / " + d.Metin("mensei_ilce") + " / " + d.Metin("mensei_koy")).Trim(' ', '/');
            if (anahtar.Length == 0) anahtar = "Belirtilmemiş";
            // Rows whose date text starts with the requested year are this year; every other row
            // in the window is last year.
            var donem = d.Metin("tarih_saat").StartsWith(yil.ToString(Inv), StringComparison.Ordinal) ? "bu" : "gecen";
            var kg = d.Ondalik("net_urun_kg");
            // Groups are found by linear search, so they keep first-seen order until the final
            // sort.
            var i = gruplar.FindIndex(x => x.Yer == anahtar);
            if (i < 0)
            {
                gruplar.Add((anahtar, new Dictionary<string, KaliteBirikimi>()));
                i = gruplar.Count - 1;
            }
            var donemler = gruplar[i].Donemler;
            // A period's accumulator is created the first time a row falls into it.
            if (!donemler.TryGetValue(donem, out var birikim)) donemler[donem] = birikim = new KaliteBirikimi();
            birikim.Kg += kg;
            birikim.Adet++;
            // Each parameter keeps its own (kg × value, kg) totals only for rows where it parses,
            // so averages ignore rows with missing values.
            foreach (var p in new[] { "protein", "hektolitre", "nem", "sune", "yas_gluten" })
                if (Sayi(d[p]) is { } deger)
                {
                    var onceki = birikim.Param.TryGetValue(p, out var o) ? o : (0m, 0m);
                    birikim.Param[p] = (onceki.Item1 + kg * deger, onceki.Item2 + kg);
                }
        }
        // Sorted by this year's kg; places with no this-year data count as 0 and come last.
        return gruplar
            .Select(x => new KoyKaliteSatiri(x.Yer, x.Donemler.GetValueOrDefault("bu"), x.Donemler.GetValueOrDefault("gecen")))
            .OrderByDescending(x => x.Bu?.Kg ?? 0m)
            .ToList();
    }

    #endregion

    #region Lot izleme — geriye: üretim lotundan tüketilen paçalın kabulleri; ileriye: sevkiyat izi

    /// <summary>Lot izleme için kayıtlı üretim lotu numaraları (son 200, fire hariç).</summary>
    public static List<string> LotNumaralari(Uygulama app)
        => app.Db.Satirlar("SELECT `lot_no` FROM `uretim_kalem` WHERE `lot_no` IS NOT NULL AND `cikti_tur` != 'fire' ORDER BY `id` DESC LIMIT 200")
            .Select(r => r.Metin("lot_no")).Distinct().ToList();

    /// <summary>Lot izleme sonucu: üretim çıktı satırı, partisi, paçalı, kaynak kabuller (geri) ve sevkiyat hareketleri (ileri).</summary>
    public static LotIzlemeSonucu? LotIzleme(Uygulama app, string lotNo)
    {
        // En son üretilen çıktı — yeniden üretimde aynı lot numarası tekrar edebilir.
        var kalem = app.Db.Satir("SELECT * FROM `uretim_kalem` WHERE `lot_no` = ? ORDER BY `id` DESC LIMIT 1", lotNo);
        // An unknown lot number returns null rather than an empty result.
        if (kalem is null) return null;
        var parti = app.Bul("uretim_partisi", kalem.Tam("uretim_partisi_id"));
        // The blend is followed only when the batch names one.
        var pacal = parti is not null && !Cevir.Bos(parti["pacal_id"]) ? app.Bul("pacal", parti.Tam("pacal_id")) : null;
        var sonuc = new LotIzlemeSonucu { Kalem = kalem, Parti = parti, Pacal = pacal };

        // Geriye: paçalın harcandığı silolar → her silonun o andaki kaynak kabulleri.
        if (pacal is not null)
            foreach (var pk in app.Kalemler("pacal", pacal.Id))
            {
                var silo = app.Bul("silo", pk.Tam("silo_id"));
                // Source intakes are resolved at the blend's application time; a blank time makes
                // Zaman use the current time.
                foreach (var kid in SiloKaynakKabuller(app, pk.Tam("silo_id"), Zaman(pacal["uygulama_zamani"])))
                {
                    var kabul = app.Bul("kabul", kid);
                    // Pairs are added only for intakes that are found; each pair repeats the silo
                    // record for display.
                    if (kabul is not null) sonuc.Geri.Add((silo!, kabul));
                }
            }

        // İleriye: bu lottan giden sevkiyatlar (iptaller hariç).
        foreach (var r in app.Db.Satirlar("""
            SELECT sk.`miktar_kg`, sk.`cuval_adedi`, s.`id` AS sid, s.`no`, s.`tarih_saat`, s.`cari_id`, s.`plaka`
            FROM `sevkiyat_kalem` sk JOIN `sevkiyat` s ON s.`id` = sk.`sevkiyat_id` JOIN `uretim_kalem` uk ON uk.`id` = sk.`uretim_kalem_id`
            WHERE uk.`lot_no` = ? AND s.`durum` = 'sevk_edildi' ORDER BY s.`tarih_saat` ASC
        """, lotNo))
        {
            // IleriToplam sums the shipped kg of the listed shipments, which come in date order.
            sonuc.IleriToplam += r.Ondalik("miktar_kg");
            sonuc.Ileri.Add((r, app.Bul("cari", r.Tam("cari_id"))!));
        }
        return sonuc;
    }

    #endregion

    #region Hakediş — çiftçiye ödeme belgesi: brüt − kesintiler − avans mahsubu = net

    /// <summary>
    /// Statutory deductions: field prefix, default percentage and settings key. On a gross of
    /// 100,000 they give 2,000, 1,000 and 200, each only when the account is subject to it.
    /// </summary>
    private static readonly (string Alan, decimal Varsayilan, string Ayar)[] Kesintiler =
    {
        ("stopaj", 2m, "stopaj_orani"), ("bagkur", 1m, "bagkur_orani"), ("borsa", 0.2m, "borsa_tescil_orani"),
    };

    /// <summary>Müstahsil makbuzu kaydından önce: kabul kontrolleri, brüt, yasal kesintiler, avans mahsubu ve net.</summary>
    public static Kayit MakbuzOnce(Kayit m, Kayit? eski, Uygulama app, List<Kayit>? gelen)
    {
        var eskiId = eski?.Id ?? 0L;
        // Lines sent with the save take precedence over the stored ones.
        var kalemler = gelen ?? (eskiId != 0 ? app.Kalemler("mustahsil_makbuz", eskiId) : new List<Kayit>());
        var cari = !Cevir.Bos(m["cari_id"]) ? app.Bul("cari", m.Tam("cari_id")) : null;
        // The farmer account is mandatory even for a draft.
        if (cari is null) throw new Hata("Çiftçi seçin.");
        // Hakediş yalnızca çiftçi alımları içindir; tüccar ve TMO alımları alış faturasıyla ödenir.
        var durum = m.MetinVeyaNull("durum") ?? "taslak";
        var eskiDurum = eski?.MetinVeyaNull("durum");
        decimal brut = 0;
        string? donemBas = null, donemBit = null;
        // Each line's intake is checked and summed; lines whose intake is not found are skipped
        // and add nothing.
        foreach (var k in kalemler)
        {
            var kabul = !Cevir.Bos(k["kabul_id"]) ? app.Bul("kabul", k.Tam("kabul_id")) : null;
            if (kabul is null) continue;
            var no = kabul.Metin("no");
            // Every intake must belong to this settlement's account and come from a farmer.
            if (kabul.Tam("cari_id") != cari.Id) throw new Hata(no + " başka bir çiftçiye ait.");
            if (kabul.Metin("kaynak_tur") != "ciftci") throw new Hata(no + " çiftçi alımı değil; tüccar ve TMO alımlarında müstahsil makbuzu değil alış faturası düzenlenir.");
            // Outside cancellation an intake must be completed, accepted (plainly or
            // conditionally) and priced.
            if (durum != "iptal" && (kabul.Metin("durum") != "tamamlandi"
                || kabul.Metin("karar") is not ("kabul" or "sartli_kabul") || kabul.Ondalik("tutar") <= 0)) throw new Hata(no + " hakedişe alınamaz (tamamlanmış, kabul edilmiş ve fiyatı belli olmalı).");
            // An intake may sit in only one non-cancelled settlement; this record's own id is
            // excluded, so re-saving it does not clash with itself.
            if (durum != "iptal" && app.Db.DegerTam("SELECT COUNT(*) FROM `makbuz_kalem` mk JOIN `mustahsil_makbuz` m ON m.`id` = mk.`mustahsil_makbuz_id` WHERE mk.`kabul_id` = ? AND m.`durum` != 'iptal' AND m.`id` != ?",
                kabul.Id, eskiId) > 0) throw new Hata(no + " başka bir hakedişte.");
            brut += kabul.Ondalik("tutar");
            var t = Gun(kabul["tarih_saat"]);
            // The period runs from the earliest to the latest intake day, compared as 'yyyy-MM-dd'
            // text.
            if (donemBas is null || string.CompareOrdinal(t, donemBas) < 0) donemBas = t;
            if (donemBit is null || string.CompareOrdinal(t, donemBit) > 0) donemBit = t;
        }
        brut = Yuvarla(brut, 2);
        // Approved or paid settlements keep their gross: a change above 0.01 means the lines
        // changed, and that is refused.
        if ((eskiDurum is "onaylandi" or "odendi") && durum != "iptal" && eski is not null &&
            Math.Abs(brut - eski.Ondalik("brut_tutar")) > 0.01m)
            throw new Hata("Onaylanmış hakedişin kalemleri değiştirilemez; iptal edip yeniden hazırlayın.");

        m["brut_tutar"] = brut;
        // Period dates are filled only while blank, so a manually entered period is kept.
        if (Cevir.Bos(m["donem_bas"])) m["donem_bas"] = donemBas;
        if (Cevir.Bos(m["donem_bit"])) m["donem_bit"] = donemBit;
        // Kesintiler: oran belgede yoksa ayardan gelir; cari ilgili kesintiye tabi değilse tutar sıfırdır.
        var kesintiler = new Dictionary<string, decimal>();
        foreach (var (alan, varsayilan, ayar) in Kesintiler)
        {
            // A rate on the document wins; otherwise the setting or its default is used, and the
            // rate is written back so the document keeps it.
            var oran = Sayi(m[alan + "_orani"]) ?? Ayar(app, ayar, varsayilan);
            m[alan + "_orani"] = oran;
            var tabi = !Cevir.Bos(cari[alan + "_tabi"]);
            // Example: gross 100,000 for an account subject to stopaj and borsa but not bagkur
            // gives 2,000, 0 and 200.
            kesintiler[alan] = tabi ? Yuvarla(brut * oran / 100m, 2) : 0m;
            m[alan + "_tutar"] = kesintiler[alan];
        }
        var mahsup = Yuvarla(m.Ondalik("avans_mahsup"), 2);
        // The open advance excludes this settlement's own earlier offset, so editing it does not
        // count its own amount twice.
        var acik = AcikAvans(app, cari.Id, eskiId);
        // The offset may exceed the open advance by at most 0.01.
        if (mahsup > acik + 0.01m) throw new Hata($"Avans mahsubu açık avanstan ({Tr.ParaBicim(acik, "₺")}) büyük olamaz.");
        // Net = gross − three deductions − offset − other deduction: 100,000 − 2,000 − 1,000 − 200
        // − 5,000 − 0 = 91,800.
        var net = Yuvarla(brut - kesintiler["stopaj"] - kesintiler["bagkur"] - kesintiler["borsa"] - mahsup - m.Ondalik("diger_kesinti"), 2);
        // Rounding noise under half a kuruş is tolerated; any larger negative net is refused.
        if (net < -0.005m) throw new Hata("Net ödenecek tutar eksi olamaz; avans mahsubunu ya da diğer kesintiyi azaltın.");
        m["net_odenecek"] = net;
        // The payment due date defaults to the document date plus the setting (15 days by
        // default), only while blank.
        if (Cevir.Bos(m["odeme_vadesi"]) && !Cevir.Bos(m["tarih"]))
            m["odeme_vadesi"] = Tr.TarihEkle(Gun(m["tarih"]), (int)Ayar(app, "mustahsil_odeme_gun", 15), "day");
        // The IBAN is taken from the account only when the document has none.
        if (Metin(m["iban"]).Length == 0 && !Cevir.Bos(cari["iban"])) m["iban"] = cari["iban"];

        // Approval is checked on entering approved or paid; once there, later saves do not
        // re-check the role.
        if ((durum is "onaylandi" or "odendi") && eskiDurum is not ("onaylandi" or "odendi"))
        {
            if (!Yonetici(app)) throw new Hata("Hakedişi yalnızca yönetici onaylayabilir; muhasebe taslak hazırlar.");
            m["onaylayan"] = KullaniciId(app) ?? m.TamVeyaNull("onaylayan");
        }
        // A paid settlement without payment date gets today.
        if (durum == "odendi" && Cevir.Bos(m["odeme_tarihi"])) m["odeme_tarihi"] = Tr.Bugun();
        // e-müstahsil status: cancelled first, then an entered document number means issued, then
        // approved or paid means ready, otherwise draft.
        m["e_mustahsil_durum"] = durum == "iptal" ? "iptal"
            : Metin(m["e_mustahsil_no"]).Length > 0 ? "duzenlendi"
            : durum is "onaylandi" or "odendi" ? "hazir" : "taslak";
        return m;
    }

    /// <summary>Müstahsil makbuzu kaydından sonra: kabullerin ödeme durumu + cari hareketleri (hakediş, kesinti, ödeme).</summary>
    public static void MakbuzSonra(Kayit m, Uygulama app)
    {
        var id = m.Id;
        // The saved row is read so the account rows use post-save totals.
        var kayit = app.Bul("mustahsil_makbuz", id) ?? m;
        Kayit Ortak() => new() { ["cari_id"] = kayit["cari_id"], ["mustahsil_makbuz_id"] = id, ["kaynak_belge"] = kayit["no"] };
        var durum = kayit.MetinVeyaNull("durum") ?? "taslak";

        // Intake payment status follows the settlement: draft or approved → 'hakediste', paid →
        // 'odendi', cancelled or anything else → 'bekliyor'.
        var odemeDurumu = durum switch { "taslak" => "hakediste", "onaylandi" => "hakediste", "odendi" => "odendi", _ => "bekliyor" };
        // Every line's intake is updated, whatever the settlement's state.
        foreach (var k in app.Kalemler("mustahsil_makbuz", id))
            if (!Cevir.Bos(k["kabul_id"]))
                app.Db.Guncelle("kabul", new Kayit { ["odeme_durumu"] = odemeDurumu }, k.Tam("kabul_id"));
        // Hakedişten çıkarılan kabuller yeniden beklemeye alınır.
        app.Db.Sorgu("UPDATE `kabul` SET `odeme_durumu` = 'bekliyor' WHERE `kaynak_tur` = 'ciftci' AND `odeme_durumu` IN ('hakediste','odendi') AND `id` NOT IN "
            + "(SELECT mk.`kabul_id` FROM `makbuz_kalem` mk JOIN `mustahsil_makbuz` m ON m.`id` = mk.`mustahsil_makbuz_id` WHERE m.`durum` != 'iptal' AND mk.`kabul_id` IS NOT NULL)");

        // Account rows are deleted and rewritten on each save, so drafts and cancelled settlements
        // end with none.
        app.Db.Sorgu("DELETE FROM `cari_hareket` WHERE `mustahsil_makbuz_id` = ?", id);
        if (durum is not ("onaylandi" or "odendi")) return;

        // Gross is booked as 'mustahsil_hakedis', which CariOnce puts on the credit side.
        var hakedis = Ortak();
        hakedis["tarih"] = kayit["tarih"];
        hakedis["tur"] = "mustahsil_hakedis";
        hakedis["tutar"] = kayit["brut_tutar"];
        hakedis["aciklama"] = "Müstahsil hakedişi " + kayit.Metin("no");
        app.Kaydet("cari_hareket", hakedis, null, null, KaydetSecenek.SessizSecenek);

        // Statutory and other deductions go into one 'yasal_kesinti' row on the debit side; a zero
        // total writes nothing.
        var kesinti = Yuvarla(kayit.Ondalik("stopaj_tutar") + kayit.Ondalik("bagkur_tutar") + kayit.Ondalik("borsa_tutar") + kayit.Ondalik("diger_kesinti"), 2);
        if (kesinti > 0)
        {
            var k = Ortak();
            k["tarih"] = kayit["tarih"];
            k["tur"] = "yasal_kesinti";
            k["tutar"] = kesinti;
            k["aciklama"] = "Stopaj, Bağ-Kur, borsa tescil ve diğer kesintiler";
            app.Kaydet("cari_hareket", k, null, null, KaydetSecenek.SessizSecenek);
        }

        // A payment row appears only for paid settlements with a positive net.
        if (durum == "odendi" && kayit.Ondalik("net_odenecek") > 0)
        {
            var o = Ortak();
            // A paid settlement without a payment date books the payment today.
            o["tarih"] = Cevir.Bos(kayit["odeme_tarihi"]) ? Tr.Bugun() : kayit["odeme_tarihi"];
            o["tur"] = "odeme"; o["tutar"] = kayit["net_odenecek"];
            // Any payment method other than 'nakit' is booked as 'havale_eft'.
            o["odeme_sekli"] = kayit.Metin("odeme_sekli") == "nakit" ? "nakit" : "havale_eft";
            o["aciklama"] = "Hakediş ödemesi " + kayit.Metin("no");
            app.Kaydet("cari_hareket", o, null, null, KaydetSecenek.SessizSecenek);
        }
    }

    /// <summary>Müstahsil makbuzu silmeden önce: yalnız taslak silinir; kabuller yeniden ödenmemiş sayılır.</summary>
    public static void MakbuzSilOnce(Kayit m, Uygulama app)
    {
        // Only drafts can be deleted; approved or paid settlements go through cancellation.
        if (m.Metin("durum") != "taslak")
            throw new Hata("Yalnızca taslak hakediş silinebilir; onaylanmış hakedişi iptal edin.");
        // Every intake on this settlement's lines returns to 'bekliyor' before the delete.
        app.Db.Sorgu("UPDATE `kabul` SET `odeme_durumu` = 'bekliyor' WHERE `id` IN (SELECT `kabul_id` FROM `makbuz_kalem` WHERE `mustahsil_makbuz_id` = ?)", m.Id);
    }

    /// <summary>Hakediş önizlemesi: seçilen kabullerden brüt, kesintiler, mahsup edilebilir avans ve net.</summary>
    public static HakedisOnizleme HakedisHesapla(Uygulama app, long cariId, IReadOnlyCollection<Kayit> kabuller)
    {
        var cari = app.Bul("cari", cariId);
        // Gross is the sum of the given intakes' amounts; they are not checked here the way
        // MakbuzOnce checks them.
        var brut = kabuller.Sum(k => k.Ondalik("tutar"));
        var kesinti = new Dictionary<string, decimal>();
        foreach (var (alan, varsayilan, ayar) in Kesintiler)
            kesinti[alan] = cari is not null && !Cevir.Bos(cari[alan + "_tabi"])
                ? Yuvarla(brut * Ayar(app, ayar, varsayilan) / 100m, 2) : 0m;
        // The offset is the smaller of the open advance and what is left after deductions: an open
        // 10,000 against 96,800 gives 10,000; an open 120,000 gives 96,800.
        var avans = Math.Min(AcikAvans(app, cariId), Math.Max(brut - kesinti.Values.Sum(), 0m));
        // Rates here always come from settings or defaults, never from a document.
        return new HakedisOnizleme(brut, kesinti["stopaj"], kesinti["bagkur"], kesinti["borsa"], avans,
            brut - kesinti.Values.Sum() - avans, kabuller.Sum(k => k.Ondalik("odenecek_kg")));
    }

    /// <summary>Verilen kabullerden taslak hakediş oluşturur ve kaydeder; id döner.</summary>
    public static long HakedisOlustur(Uygulama app, long cariId, IEnumerable<Kayit> kabuller, string? tarih = null)
    {
        var kalemler = new List<Kayit>(); decimal brut = 0;
        foreach (var k in kabuller)
        {
            // Lines copy each intake's payable kg, unit price and amount as they stand now.
            kalemler.Add(new Kayit { ["kabul_id"] = k.Id, ["odenecek_kg"] = k["odenecek_kg"], ["birim_fiyat_ton"] = k["birim_fiyat_ton"], ["tutar"] = k["tutar"] });
            brut += k.Ondalik("tutar");
        }
        var cari = app.Bul("cari", cariId);
        decimal kesinti = 0;
        // Deductions are summed with the same per-deduction rounding as MakbuzOnce, so the offset
        // fits the net that method computes.
        foreach (var (alan, varsayilan, ayar) in Kesintiler)
            if (cari is not null && !Cevir.Bos(cari[alan + "_tabi"]))
                kesinti += Yuvarla(brut * Ayar(app, ayar, varsayilan) / 100m, 2);
        // Mahsup, kesintiler sonrası kalan tutarı (kuruşa aşağı yuvarlanmış) ve açık avansı aşmaz.
        var avans = Math.Min(AcikAvans(app, cariId), Math.Max(Math.Floor((brut - kesinti) * 100m) / 100m, 0m));
        // The draft carries only account, date (today by default), offset, method and status;
        // deduction rates and totals are left to the save.
        var makbuz = new Kayit { ["cari_id"] = cariId, ["tarih"] = tarih ?? Tr.Bugun(), ["avans_mahsup"] = avans, ["odeme_sekli"] = "havale_eft", ["durum"] = "taslak" };
        return app.Kaydet("mustahsil_makbuz", makbuz, null, kalemler, KaydetSecenek.SessizSecenek);
    }

    #endregion

    #region Sevkiyat — satış: stoktan düş + cari borçlandır; limit, maliyet altı fiyat ve tartı farkı kontrolü

    /// <summary>Sevkiyat kaydından önce: matrah, KDV, genel toplam, tartı farkı, lot kontrolleri ve yönetici onayı gerektiren durumlar.</summary>
    public static Kayit SevkiyatOnce(Kayit s, Kayit? eski, Uygulama app, List<Kayit>? gelen)
    {
        // Sets a check field to 'uygun' when clear; when it trips, an earlier 'onaylandi' is kept
        // so an approved exception is not asked for again, otherwise the problem code is written.
        void Kontrol(string alan, bool ihlal, string kod)
        {
            s[alan] = ihlal ? (eski?.MetinVeyaNull(alan) == "onaylandi" ? "onaylandi" : kod) : "uygun";
        }
        var eskiId = eski?.Id ?? 0L;
        var kalemler = gelen ?? (eskiId != 0 ? app.Kalemler("sevkiyat", eskiId) : new List<Kayit>());
        // A shipment without status is still being prepared.
        var durum = s.MetinVeyaNull("durum") ?? "hazirlaniyor";
        // Whether the stored record had already shipped; lot checks and approval are skipped for
        // such records and the risk sum does not add them again.
        var eskiSevk = eski?.Metin("durum") == "sevk_edildi";

        decimal matrah = 0, toplamKg = 0, teorikKg = 0m;
        var sorunluFiyatlar = new List<string>();
        foreach (var k in kalemler)
        {
            // Line kg is sacks × package kg plus bulk kg (KalemKg).
            var kg = KalemKg(k);
            // Discount applies to the ton price: 12,000/t with 5 % → 11,400/t.
            var iskontoluFiyat = k.Ondalik("birim_fiyat_ton") * (1 - k.Ondalik("iskonto_yuzde") / 100m);
            // The tax base sums per-line amounts rounded to kuruş: 24,500 kg at 11,400/t →
            // 279,300.
            matrah += Yuvarla(kg / 1000m * iskontoluFiyat, 2);
            toplamKg += kg;
            var lot = Cevir.Bos(k["uretim_kalem_id"]) ? null : app.Db.Satir("SELECT * FROM `uretim_kalem` WHERE `id` = ?", k.Tam("uretim_kalem_id"));
            // The product comes from the lot when one is linked, otherwise from the line.
            var uid = lot is not null ? lot.Tam("urun_id") : k.Tam("urun_id");
            var u = uid != 0 ? app.Bul("urun", uid) : null;
            // Expected weight adds empty packaging tare per sack: 500 sacks of 50 kg with 0.1 kg
            // tare → 25,000 + 50 = 25,050 kg.
            teorikKg += kg + k.Tam("cuval_adedi") * (u?.Ondalik("bos_ambalaj_dara_kg") ?? 0);
            // Lot checks run only while the record has not already shipped and is not being
            // cancelled.
            if (lot is not null && durum != "iptal" && !eskiSevk)
            {
                if (lot.Metin("lot_durum") != "serbest") throw new Hata("Lot " + lot.Metin("lot_no") + " serbest bırakılmamış (karantinada ya da reddedilmiş); sevkiyata eklenemez.");
                // Quantity of this lot already on other shipped shipments; the current shipment is
                // excluded, so re-saving does not count itself.
                var kalan = app.Db.DegerOndalik("""
                    SELECT COALESCE(SUM(sk.`miktar_kg`),0) FROM `sevkiyat_kalem` sk JOIN `sevkiyat` s ON s.`id` = sk.`sevkiyat_id`
                    WHERE sk.`uretim_kalem_id` = ? AND s.`durum` = 'sevk_edildi' AND s.`id` != ?
                """, lot.Id, eskiId);
                // A 5,000 kg lot with 4,200 kg shipped elsewhere can take at most 800.1 kg on this
                // line.
                if (kg > lot.Ondalik("miktar_kg") - kalan + 0.1m)
                    throw new Hata("Lot " + lot.Metin("lot_no") + " kalanı yetersiz: " + Tr.SayiBicim(lot.Ondalik("miktar_kg") - kalan, 0) + " kg kaldı.");
            }
            // A line is below cost when its discounted price is under the product's unit cost by
            // more than half a kuruş; zero prices and products without a cost are not flagged.
            if (u is not null && u.Ondalik("birim_maliyet_ton") > 0 && iskontoluFiyat > 0 && iskontoluFiyat < u.Ondalik("birim_maliyet_ton") - 0.005m)
                sorunluFiyatlar.Add(u.Metin("ad") + " (" + Tr.ParaBicim(iskontoluFiyat, "₺") + " < " + Tr.ParaBicim(u["birim_maliyet_ton"], "₺") + ")");
        }
        s["matrah"] = Yuvarla(matrah, 2);
        // The VAT rate defaults to the setting (1 % if unset) and is written back onto the record.
        var oran = Sayi(s["kdv_orani"]) ?? Ayar(app, "satis_kdv", 1m); s["kdv_orani"] = oran;
        var kdv = Yuvarla(matrah * oran / 100m, 2); s["kdv_tutar"] = kdv;
        // Grand total = base + VAT, e.g. 279,300 + 1 % (2,793) = 282,093.
        var genelToplam = Yuvarla(Yuvarla(matrah, 2) + kdv, 2); s["genel_toplam"] = genelToplam;
        s["toplam_kg"] = toplamKg;
        s["teorik_kg"] = Yuvarla(teorikKg, 1);
        var doluTarti = s.Ondalik("dolu_tarti_kg"); var bosTarti = s.Ondalik("bos_tarti_kg");
        // Weighings are compared only when both are present; a missing one skips the check and
        // leaves vehicle net at 0.
        if (doluTarti > 0 && bosTarti > 0 && doluTarti < bosTarti)
            throw new Hata("Dolu tartım boş tartımdan küçük olamaz.");
        var aracNet = doluTarti > bosTarti && bosTarti > 0 ? doluTarti - bosTarti : 0m;
        s["arac_net_kg"] = (long)Yuvarla(aracNet, 0);
        // Difference against expected weight: 25,150 − 25,050 = 100 kg, i.e. 0.40 %; without a
        // vehicle net both stay 0.
        var tartFarki = aracNet > 0 ? Yuvarla(aracNet - teorikKg, 1) : 0;
        var tartYuzde = aracNet > 0 && teorikKg > 0 ? Yuvarla((aracNet - teorikKg) / teorikKg * 100m, 2) : 0;
        s["tarti_farki_kg"] = tartFarki;
        s["tarti_farki_yuzde"] = tartYuzde;
        // Kredi limiti: cari bakiye + bekleyen sevkiyatlar + bu sevkiyat. Limit 0 ya da boş = sınırsız.
        var cari = !Cevir.Bos(s["cari_id"]) ? app.Bul("cari", s.Tam("cari_id")) : null;
        // A missing account or a limit of 0 turns the risk check off.
        var limit = cari?.Ondalik("kredi_limiti") ?? 0;
        decimal toplamAlinacak = 0m;
        if (cari is not null && limit > 0)
        {
            // Other shipments of the account still being prepared are added, excluding this one.
            var beklemede = app.Db.DegerOndalik("SELECT COALESCE(SUM(`genel_toplam`),0) FROM `sevkiyat` WHERE `cari_id` = ? AND `durum` = 'hazirlaniyor' AND `id` != ?", cari.Id, eskiId);
            // Risk = account balance + pending shipments + this grand total; an already shipped
            // record is not added again, since its sale row from SevkiyatSonra is part of the
            // balance.
            toplamAlinacak = CariBakiye(app, cari.Id) + beklemede + (eskiSevk ? 0m : genelToplam);
        }
        Kontrol("risk_kontrol", limit > 0 && toplamAlinacak > limit + 0.005m, "limit_asimi");
        Kontrol("fiyat_kontrol", sorunluFiyatlar.Count > 0, "maliyet_alti");
        // Tolerance defaults to 0.5 %; the 0.40 % example passes while 0.60 % would set
        // 'tolerans_disi'.
        Kontrol("tarti_onay", aracNet > 0 && teorikKg > 0 && Math.Abs(tartYuzde) > Ayar(app, "sevk_tolerans_yuzde", 0.5m),
            "tolerans_disi");
        // Approval is demanded only when the shipment moves into shipped.
        if (durum == "sevk_edildi" && !eskiSevk)
        {
            var onayGereken = new List<string>();
            // Each tripped check adds its reason; checks kept as 'onaylandi' from an earlier
            // approval are not listed.
            if (s.Metin("risk_kontrol") == "limit_asimi") onayGereken.Add("kredi limiti aşımı (risk " + Tr.ParaBicim(toplamAlinacak, "₺") + " > " + Tr.ParaBicim(limit, "₺") + ")");
            if (s.Metin("fiyat_kontrol") == "maliyet_alti") onayGereken.Add("maliyet altı fiyat: " + string.Join(", ", sorunluFiyatlar));
            if (s.Metin("tarti_onay") == "tolerans_disi") onayGereken.Add("tartı farkı %" + Tr.SayiKisa(tartYuzde, 2));
            if (onayGereken.Count > 0)
            {
                // Only an admin may ship with open exceptions, and must give a reason; the tripped
                // checks are then marked 'onaylandi'.
                if (!Yonetici(app)) throw new Hata("Sevkiyat yönetici onayı bekliyor: " + string.Join("; ", onayGereken) + ".");
                if (Metin(s["onay_gerekcesi"]).Length == 0) throw new Hata("Onay gerektiren durum var (" + string.Join("; ", onayGereken) + "); onay gerekçesini yazın.");
                foreach (var (alan, kod) in new[] { ("risk_kontrol", "limit_asimi"), ("fiyat_kontrol", "maliyet_alti"), ("tarti_onay", "tolerans_disi") })
                    if (s.Metin(alan) == kod) s[alan] = "onaylandi";
                // The approving user is stamped, keeping any earlier value for a save without a
                // user.
                s["onaylayan"] = KullaniciId(app) ?? s.TamVeyaNull("onaylayan");
            }
            // A shipment cannot ship without lines; this is checked after approval, so it holds
            // for admins too.
            if (kalemler.Count == 0) throw new Hata("Sevkiyatta en az bir lot olmalı.");
        }
        // Sevk edilen kayıt faturaya hazırdır; fatura numarası girilince faturalanmış sayılır.
        if (durum == "sevk_edildi" && (s.MetinVeyaNull("fatura_durum") ?? "taslak") == "taslak") s["fatura_durum"] = "hazir";
        // An invoice number on a shipped record marks it invoiced, overriding the 'hazir' set just
        // above.
        if (Metin(s["fatura_no"]).Length > 0 && durum == "sevk_edildi") s["fatura_durum"] = "faturalandi";
        // Invoiced shipments cannot be cancelled.
        if (eskiSevk && durum == "iptal" && eski?.Metin("fatura_durum") == "faturalandi")
            throw new Hata("Faturalanmış sevkiyat iptal edilemez; iade belgesiyle düzeltin.");
        // A shipped record cannot return to preparation; only cancellation reverses it.
        if (eskiSevk && durum == "hazirlaniyor") throw new Hata("Sevk edilmiş kayıt yeniden hazırlanıyor durumuna alınamaz; gerekirse iptal edin.");
        return s;
    }

    /// <summary>Sevkiyat kaydından sonra: kalem miktar/tutarları, stok çıkışı ya da iptal iadesi, cari satış hareketi.</summary>
    public static void SevkiyatSonra(Kayit s, Uygulama app)
    {
        var id = s.Id;
        var kayit = app.Bul("sevkiyat", id) ?? s;
        var durum = kayit.Metin("durum");
        // Net stock effect of this shipment so far: negative after shipping, about 0 before
        // shipping or after a full return.
        var stokta = app.Db.DegerOndalik("SELECT COALESCE(SUM(`miktar_kg`),0) FROM `stok_hareket` WHERE `sevkiyat_id` = ?", id);
        var kalemler = new List<Kayit>();
        // Each line's kg, amount and lot product are recalculated and saved, and the in-memory
        // copy is updated so the movements below use them.
        foreach (var k in app.Kalemler("sevkiyat", id))
        {
            var kg = KalemKg(k);
            // The line amount uses the same discount formula as the tax base in SevkiyatOnce.
            var tutar = Yuvarla(kg / 1000m * k.Ondalik("birim_fiyat_ton") * (1 - k.Ondalik("iskonto_yuzde") / 100m), 2);
            var urunId = !Cevir.Bos(k["uretim_kalem_id"]) ? app.Db.DegerTam("SELECT `urun_id` FROM `uretim_kalem` WHERE `id` = ?", k.Tam("uretim_kalem_id")) : 0L;
            var guncel = new Kayit { ["miktar_kg"] = kg, ["tutar"] = tutar };
            if (urunId != 0) guncel["urun_id"] = urunId;
            app.Db.Guncelle("sevkiyat_kalem", guncel, k.Id);
            if (urunId != 0) k["urun_id"] = urunId;
            k["miktar_kg"] = kg;
            kalemler.Add(k);
        }

        // Stock leaves only once: when the shipment has shipped and nothing is out yet (net above
        // −0.1 kg).
        if (durum == "sevk_edildi" && stokta > -0.1m)
        {
            foreach (var k in kalemler)
            {
                // Lines without a production lot write no movement; stock leaves from the lot's
                // silo.
                var lot = app.Db.Satir("SELECT * FROM `uretim_kalem` WHERE `id` = ?", k.Tam("uretim_kalem_id"));
                if (lot is null) continue;
                HareketYaz(app, new Kayit
                {
                    ["tarih_saat"] = kayit["tarih_saat"], ["silo_id"] = lot["silo_id"], ["urun_id"] = k["urun_id"],
                    ["tur"] = "sevk_cikis", ["miktar_kg"] = -k.Ondalik("miktar_kg"), ["lot_no"] = lot["lot_no"],
                    ["sevkiyat_id"] = id, ["cari_id"] = kayit["cari_id"], ["kaynak_belge"] = kayit["no"],
                });
            }
        }
        else if (durum == "iptal" && stokta < -0.1m)
        {
            // Cancellation returns what is still out, grouped by silo, product and lot as recorded
            // in the ledger, not as the lines read now.
            foreach (var r in app.Db.Satirlar("SELECT `silo_id`, `urun_id`, `lot_no`, SUM(`miktar_kg`) AS kg FROM `stok_hareket` WHERE `sevkiyat_id` = ? GROUP BY `silo_id`, `urun_id`, `lot_no`", id))
            {
                // Groups already netted to about 0 are skipped.
                if (r.Ondalik("kg") >= -0.1m) continue;
                HareketYaz(app, new Kayit
                {
                    ["silo_id"] = r["silo_id"], ["urun_id"] = r["urun_id"], ["tur"] = "sevk_iade", ["miktar_kg"] = -r.Ondalik("kg"),
                    ["lot_no"] = r["lot_no"], ["sevkiyat_id"] = id, ["kaynak_belge"] = kayit["no"], ["aciklama"] = "Sevkiyat iptali",
                });
            }
        }

        // The sale row is deleted and rewritten on each save, so cancelled or unshipped records
        // end without one.
        app.Db.Sorgu("DELETE FROM `cari_hareket` WHERE `sevkiyat_id` = ?", id);
        if (durum == "sevk_edildi" && kayit.Ondalik("genel_toplam") > 0)
            app.Kaydet("cari_hareket", new Kayit
            {
                ["tarih"] = Gun(Zaman(kayit["tarih_saat"])), ["cari_id"] = kayit["cari_id"], ["tur"] = "satis",
                ["tutar"] = kayit["genel_toplam"], ["sevkiyat_id"] = id, ["kaynak_belge"] = kayit["no"],
                ["aciklama"] = "Satış " + kayit.Metin("no"),
            }, null, null, KaydetSecenek.SessizSecenek);
    }

    /// <summary>Sevk edilmiş kayıt silinmez.</summary>
    public static void SevkiyatSilOnce(Kayit s)
    {
        // Only shipped records are protected; cancelled ones, whose stock has been returned, can
        // be deleted.
        if (s.Metin("durum") == "sevk_edildi")
            throw new Hata("Sevk edilmiş kayıt silinemez; durumunu \"İptal\" yapın (stok ve cari ters kayıtla düzelir).");
    }

    /// <summary>İlk son kullanma tarihli, kalanı olan serbest lotlar (FEFO).</summary>
    public static List<Kayit> FefoLotlar(Uygulama app, long? urunId = null, int adet = 8)
    {
        var urunVar = urunId is > 0;
        // Released lots are read earliest expiry first, with id as tie-breaker; the product filter
        // is added only for a positive id.
        var sql = "SELECT * FROM `uretim_kalem` WHERE `lot_durum` = 'serbest'" + (urunVar ? " AND `urun_id` = ?" : string.Empty) + " ORDER BY `son_kullanma` ASC, `id` ASC";
        var satirlar = urunVar ? app.Db.Satirlar(sql, urunId!.Value) : app.Db.Satirlar(sql);
        var sonuc = new List<Kayit>();
        foreach (var lot in satirlar)
        {
            // Each lot's remaining kg comes from LotKalan and is attached as kalan_kg; lots at or
            // under 0.1 kg are skipped.
            var kalan = LotKalan(app, lot.Id);
            if (kalan > 0.1m)
            {
                lot["kalan_kg"] = kalan;
                sonuc.Add(lot);
            }
            // The scan stops after adet results, so only as many lots as needed are costed.
            if (sonuc.Count >= adet) break;
        }
        return sonuc;
    }

    #endregion

    #region Tesis bakımı ve fumigasyon

    /// <summary>Tesis kaydından önce: fumigasyon zorunlu alanları ve periyodik bakımda sonraki tarih.</summary>
    public static Kayit TesisOnce(Kayit k, Kayit? eski)
    {
        // Fumigation records need a silo and a positive waiting time, because TesisSonra derives
        // the silo lock from them.
        if (k.Metin("konu") == "silo_fumigasyon")
        {
            if (Cevir.Bos(k["silo_id"])) throw new Hata("Fumigasyon kaydında silo seçin.");
            if (k.Ondalik("bekleme_saat") <= 0) throw new Hata("Fumigasyon bekleme süresini (saat) girin; süre bitene kadar silodan çıkış kilitlenir.");
        }
        // The done date is reduced to its day part; a blank one stays null.
        var yapilma = !Cevir.Bos(k["yapilma_tarihi"]) ? Gun(Zaman(k["yapilma_tarihi"])) : null;
        // Sonraki tarih daha önce otomatik hesaplanmışsa ve elle değiştirilmemişse yeniden hesaplanır.
        var otomatikti = eski is not null && !Cevir.Bos(eski["periyot_gun"]) && !Cevir.Bos(eski["yapilma_tarihi"])
            && eski.MetinVeyaNull("sonraki_tarih") == Tr.TarihEkle(Gun(Zaman(eski["yapilma_tarihi"])), (int)eski.Tam("periyot_gun"), "day");
        // The next date is recomputed when blank, or when the stored one was exactly done date +
        // period and the user left it unchanged; a manually set date is kept. Done on day D with
        // period 30 → D + 30.
        if (yapilma is not null && !Cevir.Bos(k["periyot_gun"])
            && (Cevir.Bos(k["sonraki_tarih"]) || otomatikti && k.MetinVeyaNull("sonraki_tarih") == eski?.MetinVeyaNull("sonraki_tarih")))
            k["sonraki_tarih"] = Tr.TarihEkle(yapilma, (int)k.Tam("periyot_gun"), "day");
        return k;
    }

    /// <summary>Fumigasyon kaydından sonra silonun kilit bitişi yazılır.</summary>
    public static void TesisSonra(Kayit k, Uygulama app)
    {
        // Only fumigation records that name a silo touch the silo.
        if (k.Metin("konu") != "silo_fumigasyon" || Cevir.Bos(k["silo_id"])) return;
        // Lock end = done time + waiting hours, e.g. 72 h → 259,200 s; a blank done time starts
        // from now through Zaman.
        var bitis = ZamanEkle(Zaman(k["yapilma_tarihi"]), (long)Yuvarla(k.Ondalik("bekleme_saat") * 3600));
        // The lock end is overwritten on each save, so the last saved fumigation record for a silo
        // sets its lock.
        app.Db.Guncelle("silo", new Kayit { ["fumigasyon_bitis"] = bitis }, k.Tam("silo_id"));
    }

    #endregion

    #region Stok hareketi — tüm silo/ambar stoğu buradan geçer

    /// <summary>Düşme sayısından likefaksiyon sayısı (karışım hesabı için).</summary>
    public static decimal Ln(decimal fn) => 6000m / Math.Max(fn - 50m, 10m);

    /// <summary>Likefaksiyon sayısından düşme sayısı.</summary>
    public static decimal Fn(decimal ln) => ln > 0 ? 6000m / ln + 50m : 0m;

    /// <summary>Silonun stok, ortalama kalite, ortalama maliyet ve son giriş/çıkış alanlarını hareketlerden yeniden hesaplar.</summary>
    public static void SiloYenile(Uygulama app, long siloId)
    {
        // Non-positive ids are ignored, so callers may pass an unset silo.
        if (siloId <= 0) return;
        decimal stok = 0, maliyet = 0;
        var ort = Kalite.ToDictionary(p => p, _ => (decimal?)null);
        decimal? lnOrt = null;
        object? sonGiris = null, sonCikis = null;
        // Replays the silo's ledger in time order (id breaks ties), rebuilding stock, weighted
        // quality, weighted cost and the last in/out times.
        foreach (var h in app.Db.Satirlar("SELECT * FROM `stok_hareket` WHERE `silo_id` = ? ORDER BY `tarih_saat` ASC, `id` ASC", siloId))
        {
            var kg = h.Ondalik("miktar_kg");
            // Cost corrections move no quantity; they shift the average cost by the share of the
            // referenced quantity still held.
            if (h.Metin("tur") == "maliyet_duzeltme")
            {
                // Example: +100/t on 8,000 kg with 10,000 kg in stock adds 80/t; with only 5,000
                // kg left the share caps at 1 and adds 100/t; an empty silo ignores it.
                if (stok > 0) maliyet += h.Ondalik("birim_maliyet_ton") * Math.Min(h.Ondalik("referans_kg"), stok) / stok;
            }
            else if (kg > 0)
            {
                // Inflows blend their quality into running averages: 10,000 kg at protein 12 plus
                // 5,000 kg at 13 → 185,000 / 15,000 ≈ 12.33; a parameter missing on the movement
                // leaves its average unchanged.
                foreach (var p in Kalite)
                {
                    if (Sayi(h[p]) is not { } deger) continue;
                    if (p == "dusme_sayisi")
                    {
                        var ln = Ln(deger);
                        // FN is averaged on the Ln scale as in PacalTahmin; an empty silo or no
                        // prior value restarts from the incoming value.
                        lnOrt = lnOrt is null || stok <= 0 ? ln : (stok * lnOrt.Value + kg * ln) / (stok + kg);
                    }
                    else ort[p] = ort[p] is { } o && stok > 0 ? (stok * o + kg * deger) / (stok + kg) : deger;
                }
                var birimMaliyet = h.Ondalik("birim_maliyet_ton");
                // Cost is kg-weighted: 10,000 kg at 9,600 plus 5,000 kg at 9,900 → 9,700.
                maliyet = stok > 0 ? (stok * maliyet + kg * birimMaliyet) / (stok + kg) : birimMaliyet;
                stok += kg;
                sonGiris = h["tarih_saat"];
            }
            else if (kg < 0)
            {
                // Outflows lower stock but leave averages alone, since the remaining grain keeps
                // the same mix.
                stok += kg;
                sonCikis = h["tarih_saat"];
                // Falling to 0.1 kg or less empties the silo: stock, averages and cost reset, so
                // the next inflow starts fresh.
                if (stok <= 0.1m)
                {
                    // Silo boşaldı: ortalamalar sıfırlanır.
                    stok = 0;
                    foreach (var p in Kalite) ort[p] = null;
                    lnOrt = null;
                    maliyet = 0;
                }
            }
        }
        // Results are rounded (stock 0.1 kg, cost 2 decimals, FN whole) and written to the silo;
        // last in/out stay null when none occurred.
        var silo = new Kayit
        {
            ["stok_kg"] = Yuvarla(stok, 1), ["ort_maliyet_ton"] = Yuvarla(maliyet, 2), ["son_giris"] = sonGiris, ["son_cikis"] = sonCikis,
            ["ort_dusme_sayisi"] = lnOrt is null ? null : (long)Yuvarla(Fn(lnOrt.Value)),
        };
        foreach (var p in Kalite)
            if (p != "dusme_sayisi") silo["ort_" + p] = ort[p] is { } o ? Yuvarla(o, 2) : null;
        app.Db.Guncelle("silo", silo, siloId);
    }

    /// <summary>Stok hareketini deftere işler: fumigasyon kilidi, yetersiz stok ve kapasite kontrolleriyle.</summary>
    public static long HareketYaz(Uygulama app, Kayit h)
    {
        // The silo must exist; its stored stock, capacity and lock drive the checks below.
        var silo = app.Bul("silo", h.Tam("silo_id")) ?? throw new Hata("Stok hareketi için silo / ambar bulunamadı.");
        var kg = h.Ondalik("miktar_kg");
        var tur = h.Metin("tur");
        var kod = silo.Metin("kod");
        // Only blend consumption, transfer out and shipment out are blocked during fumigation;
        // entries and cancellation returns still pass.
        if (CikisKilitli.Contains(tur) && FumigasyonKilitli(silo))
            throw new Hata(kod + " fumigasyon kilidinde: bekleme süresi " + Tr.TarihSaatBicim(silo["fumigasyon_bitis"]) + " tarihinde bitene kadar silodan çıkış yapılamaz.");
        // Withdrawals may overdraw by at most 0.1 kg: 1,000 kg in stock allows −1,000.1 kg but not
        // −1,000.2 kg.
        if (kg < 0 && silo.Ondalik("stok_kg") + kg < -0.1m)
            throw new Hata(kod + " stoğu yetersiz: mevcut " + Tr.SayiBicim(silo.Ondalik("stok_kg"), 0) + " kg, çekilmek istenen " + Tr.SayiBicim(-kg, 0) + " kg.");
        // Capacity is enforced for every inflow except opening and count adjustments; a 50 t silo
        // holding 49,000 kg refuses a 1,100 kg entry.
        if (kg > 0 && tur is not ("acilis" or "sayim_duzeltme") && silo.Ondalik("stok_kg") + kg > silo.Ondalik("kapasite_ton") * 1000m + 0.1m)
            throw new Hata(kod + " kapasitesi aşılıyor (boş: " + Tr.SayiBicim(SiloBosKg(silo), 0) + " kg).");
        // A blank time becomes now, and every value is normalised to 'yyyy-MM-dd HH:mm:ss' so the
        // ledger sorts correctly as text.
        h["tarih_saat"] = Zaman(h["tarih_saat"]);
        // The recording user is filled only when the caller set none.
        if (h["kaydeden"] is null) h["kaydeden"] = KullaniciId(app);
        return app.Kaydet("stok_hareket", h, null, null, KaydetSecenek.SessizSecenek);
    }

    /// <summary>İki silo arasında transfer: çıkış ve giriş hareketi tek işlemde, kalite ve maliyet kaynaktan taşınır.</summary>
    public static void Transfer(Uygulama app, long kaynakId, long hedefId, decimal kg, string aciklama = "")
    {
        // The same silo twice or a non-positive quantity is refused before any lookup.
        if (kaynakId == hedefId || kg <= 0) throw new Hata("Farklı iki silo ve sıfırdan büyük miktar seçin.");
        var kaynak = app.Bul("silo", kaynakId);
        var hedef = app.Bul("silo", hedefId);
        if (kaynak is null || hedef is null) throw new Hata("Silo bulunamadı.");
        // Only the target's lock is checked here; the source's lock is caught by HareketYaz
        // because 'transfer_cikis' is in CikisKilitli.
        if (FumigasyonKilitli(hedef)) throw new Hata(hedef.Metin("kod") + " fumigasyonda; transfer alınamaz.");
        // Both movements are written inside app.Db.Islem; the outflow goes first, so the source
        // stock check runs before the target capacity check.
        app.Db.Islem(() =>
        {
            // Both movements share one timestamp and one document code, which links the pair.
            var zaman = Tr.Simdi();
            // The document code is 'TR-' plus the time to the second, so two transfers in the same
            // second share a code.
            var belge = "TR-" + Saat.Simdi.ToString("yyMMdd-HHmmss", Inv);
            HareketYaz(app, new Kayit
            {
                ["tarih_saat"] = zaman, ["silo_id"] = kaynak.Id, ["karsi_silo_id"] = hedef.Id, ["urun_id"] = kaynak["urun_id"],
                ["tur"] = "transfer_cikis", ["miktar_kg"] = -kg, ["birim_maliyet_ton"] = kaynak["ort_maliyet_ton"],
                ["kaynak_belge"] = belge, ["aciklama"] = aciklama,
            });
            // The inflow carries the source's average cost and, below, its average quality, so the
            // target's averages blend in the moved grain.
            var giris = new Kayit
            {
                ["tarih_saat"] = zaman, ["silo_id"] = hedef.Id, ["karsi_silo_id"] = kaynak.Id, ["urun_id"] = kaynak["urun_id"],
                ["tur"] = "transfer_giris", ["miktar_kg"] = kg, ["birim_maliyet_ton"] = kaynak["ort_maliyet_ton"],
                ["kaynak_belge"] = belge, ["aciklama"] = aciklama,
            };
            foreach (var a in Kalite) giris[a] = kaynak["ort_" + a];
            HareketYaz(app, giris);
        });
    }

    /// <summary>Silo ölçüsünden hacim ve tahmini stok; kayıtlı stokla fark.</summary>
    public static SayimTahmini? SayimTahmin(Uygulama app, Kayit silo, decimal bosluk)
    {
        var cap = silo.Ondalik("cap_m");
        var yukseklik = silo.Ondalik("silindir_yukseklik_m");
        var hektolitre = silo.Ondalik("ort_hektolitre");
        // Without diameter, cylinder height or hectolitre weight no estimate is possible and null
        // is returned.
        if (cap <= 0 || yukseklik <= 0 || hektolitre <= 0) return null;
        // bosluk is the empty headroom measured from the top; it is clamped so the filled height
        // never goes negative.
        var doluYukseklik = Math.Max(yukseklik - bosluk, 0m);
        // Volume = π r² h + cone volume: a 6 m diameter filled 16 m gives π × 9 × 16 ≈ 452.4 m³
        // plus the cone.
        var hacim = 3.14159265358979m * (cap / 2) * (cap / 2) * doluYukseklik + silo.Ondalik("koni_hacim_m3");
        // Hectolitre weight × 10 gives kg per m³, times the packing factor (1.03 default): 452.4 ×
        // 780 × 1.03 ≈ 363,450 kg, rounded to whole kg.
        var tahmini = Yuvarla(hacim * hektolitre * 10m * Ayar(app, "sikisma_katsayisi", 1.03m));
        var stok = silo.Ondalik("stok_kg");
        var fark = tahmini - stok;
        // The difference is relative to recorded stock; an empty record reports 100 %. The
        // threshold setting (2 % default) is returned for the caller to compare.
        return new SayimTahmini(hacim, tahmini, fark, stok > 0 ? fark / stok * 100m : 100m, Ayar(app, "sayim_esik_yuzde", 2m));
    }

    /// <summary>Stok defterinde hareketi olan silo silinmez.</summary>
    public static void SiloSilOnce(Kayit k, Uygulama app)
    {
        // Any ledger movement, even ones netting to zero, blocks deletion.
        if (app.Db.DegerTam("SELECT COUNT(*) FROM `stok_hareket` WHERE `silo_id` = ?", k.Id) > 0)
            throw new Hata("Stok defterinde hareketi olan silo silinemez; durumunu \"Bakımda\" yapın.");
    }

    /// <summary>Verilen anda silodaki malın geldiği kabuller; transfer girişleri en çok 3 düzey geriye izlenir, silo boşaldığında liste sıfırlanır.</summary>
    public static List<long> SiloKaynakKabuller(Uygulama app, long siloId, string zaman, int derinlik = 0)
    {
        var sonuc = new List<long>();
        decimal bakiye = 0;
        // Replays the silo's movements up to and including the given time, keeping a running
        // balance.
        foreach (var h in app.Db.Satirlar("SELECT * FROM `stok_hareket` WHERE `silo_id` = ? AND `tarih_saat` <= ? ORDER BY `tarih_saat` ASC, `id` ASC", siloId, zaman))
        {
            var kg = h.Ondalik("miktar_kg");
            // Cost corrections carry no quantity and are skipped.
            if (h.Metin("tur") == "maliyet_duzeltme") continue;
            bakiye += kg;
            if (kg > 0)
            {
                // Any inflow with an intake id (intake or deposit entries) adds that intake once.
                if (!Cevir.Bos(h["kabul_id"]))
                {
                    var kabulId = h.Tam("kabul_id");
                    if (!sonuc.Contains(kabulId)) sonuc.Add(kabulId);
                }
                else if (h.Metin("tur") == "transfer_giris" && !Cevir.Bos(h["karsi_silo_id"]) && derinlik < 3)
                {
                    // Transfer inflows pull in the source silo's intakes as of the transfer time,
                    // up to three hops from the starting silo; deeper transfers contribute
                    // nothing.
                    foreach (var kabulId in SiloKaynakKabuller(app, h.Tam("karsi_silo_id"), h.Metin("tarih_saat"), derinlik + 1))
                        if (!sonuc.Contains(kabulId)) sonuc.Add(kabulId);
                }
            }
            else if (bakiye <= 0.1m && string.CompareOrdinal(h.Metin("tarih_saat"), zaman) < 0)
            {
                // Bakiye 0,1 kg'a kadar düştüğünde silo boşalmış sayılır. O ana kadarki kabuller
                // artık silodaki malın kaynağı değildir. İzlenen anın kendi çıkışı (paçal tüketimi,
                // transfer çıkışı) siloyu boşaltsa da kaynaklar korunur.
                sonuc.Clear();
                // The balance restarts from zero after emptying.
                bakiye = 0;
            }
        }
        return sonuc;
    }

    #endregion

    #region Yardımcılar

    /// <summary>
    /// Unknown parameters return the code itself, because FirstOrDefault on the tuple array yields
    /// a tuple whose name is null.
    /// </summary>
    public static string AnalizAdi(string p) => Analiz.FirstOrDefault(a => a.Alan == p).Ad ?? p;

    /// <summary>
    /// Unknown parameters give an empty unit for the same reason.
    /// </summary>
    public static string AnalizBirimi(string p) => Analiz.FirstOrDefault(a => a.Alan == p).Birim ?? string.Empty;

    /// <summary>
    /// Midpoints round away from zero: 2.5 → 3, −2.5 → −3, and 2.345 at two places → 2.35.
    /// </summary>
    public static decimal Yuvarla(decimal x, int basamak = 0) => Math.Round(x, basamak, MidpointRounding.AwayFromZero);

    /// <summary>Tarih-saat metninin gün kısmı (yyyy-MM-dd).</summary>
    public static string Gun(object? s)
    {
        var metin = Cevir.Metin(s);
        // Texts shorter than 10 characters are returned as they are.
        return metin.Length < 10 ? metin : metin.Substring(0, 10);
    }

    /// <summary>
    /// Null, records and non-string collections give an empty string; anything else is converted
    /// and trimmed.
    /// </summary>
    public static string Metin(object? x)
        => x is null or Kayit || (x is IEnumerable && x is not string) ? string.Empty : Cevir.Metin(x).Trim();

    /// <summary>Değeri sayıya çevirir; metinde virgül ondalık ayıracı kabul edilir. Sayı değilse null.</summary>
    public static decimal? Sayi(object? x)
    {
        // Booleans are not numbers here, so a true flag never parses as 1.
        if (x is null or DBNull or bool) return null;
        if (x is string s)
        {
            // Comma is read as the decimal separator: '12,5' → 12.5. A text with both separators
            // such as '1.234,5' becomes '1.234.5' and returns null.
            s = s.Trim().Replace(',', '.');
            if (s.Length == 0) return null;
            if (decimal.TryParse(s, NumberStyles.Float, Inv, out var d)) return d;
            // Text outside decimal's range, such as '1e30', falls back to a double parse.
            return double.TryParse(s, NumberStyles.Float, Inv, out var f) ? Cevir.DoubleOndalik(f) : null;
        }
        // Other collections are not numbers.
        if (x is IEnumerable) return null;
        return Cevir.SayisalMi(x) ? Cevir.Ondalik(x) : null;
    }

    /// <summary>Değeri "yyyy-MM-dd HH:mm:ss" biçimine çevirir; boşsa şimdiki zaman.</summary>
    public static string Zaman(object? x)
    {
        // A blank or unparseable value gives the current time, so callers always get a timestamp,
        // even from empty fields.
        var metin = Metin(x);
        var tarih = metin.Length > 0 ? Cevir.Tarih(metin) : null;
        return (tarih ?? Saat.Simdi).ToString("yyyy-MM-dd HH:mm:ss", Inv);
    }

    /// <summary>
    /// Adds seconds to a time text; an unparseable text starts from now.
    /// </summary>
    public static string ZamanEkle(string zaman, long saniye)
        => (Cevir.Tarih(zaman) ?? Saat.Simdi).AddSeconds(saniye).ToString("yyyy-MM-dd HH:mm:ss", Inv);

    /// <summary>Oturum yoksa (sistem işlemi) ya da kullanıcı yöneticiyse true.</summary>
    public static bool Yonetici(Uygulama app) => app.Kimlik.Kullanici is null || app.Kimlik.Yonetici;

    /// <summary>
    /// Admins and saves without a logged-in user (via Yonetici) pass every role check.
    /// </summary>
    public static bool Rol(Uygulama app, params string[] roller) => Yonetici(app) || app.Kimlik.RolIzinli(roller);

    /// <summary>
    /// Exact-role check that is false for admins and for saves without a user, used to restrict the
    /// plain weighbridge role.
    /// </summary>
    public static bool RolMu(Uygulama app, string rol)
        => app.Kimlik.Kullanici is not null && !app.Kimlik.Yonetici && app.Kimlik.Rol == rol;

    /// <summary>
    /// Null when no user is logged in, so stamped user fields stay empty or keep their earlier
    /// value.
    /// </summary>
    public static long? KullaniciId(Uygulama app) => app.Kimlik.Kullanici is not null ? app.Kimlik.KullaniciId : null;

    /// <summary>
    /// Money is shown to purchasing and accounting roles and, through Rol, to admins.
    /// </summary>
    public static bool ParaGorur(Uygulama app) => Rol(app, "alim", "muhasebe");

    /// <summary>Kaydı okur, değişikliği birleştirip yeniden kaydeder.</summary>
    public static long Guncelle(Uygulama app, string varlik, long id, Kayit degisiklik, List<Kayit>? kalemler = null)
    {
        // A missing record raises an error instead of creating one.
        var kayit = app.Bul(varlik, id) ?? throw new Hata("Kayıt bulunamadı.");
        // Identity and audit fields are removed so the merged record is saved under the given id
        // without carrying them along.
        foreach (var alan in new[] { "id", "olusturma", "guncelleme", "olusturan_id" }) kayit.Remove(alan);
        return app.Kaydet(varlik, kayit.Birlestir(degisiklik), id, kalemler, KaydetSecenek.SessizSecenek);
    }

    /// <summary>
    /// Validation errors show their joined messages; other exceptions show their message.
    /// </summary>
    public static string HataMetni(Exception e)
        => e is DogrulamaHatasi d && d.Hatalar.Count > 0 ? string.Join(" ", d.Hatalar.Values) : e.Message;

    /// <summary>
    /// Converts kg to tons with one decimal by default: 12,345 kg → 12.3 t.
    /// </summary>
    public static string Ton(decimal kg, int basamak = 1) => Tr.SayiBicim(kg / 1000m, basamak) + " t";

    #endregion

    #region Cari

    /// <summary>
    /// Balance = total debits − total credits over all account rows, rounded to kuruş; positive
    /// when debits exceed credits.
    /// </summary>
    public static decimal CariBakiye(Uygulama app, long cariId)
        => Yuvarla(app.Db.DegerOndalik("SELECT COALESCE(SUM(COALESCE(`borc`,0) - COALESCE(`alacak`,0)),0) FROM `cari_hareket` WHERE `cari_id` = ?", cariId), 2);

    /// <summary>
    /// Deposit balance in kg: payable kg of completed deposit intakes; nothing in this sum
    /// subtracts withdrawals.
    /// </summary>
    public static decimal EmanetKg(Uygulama app, long cariId)
        => app.Db.DegerOndalik("SELECT COALESCE(SUM(`odenecek_kg`),0) FROM `kabul` WHERE `cari_id` = ? AND `kaynak_tur` = 'emanet' AND `durum` = 'tamamlandi' AND `karar` = 'emanete_alindi'", cariId);

    /// <summary>Verilen avanslardan hakedişlerde mahsup edilmemiş kısım.</summary>
    public static decimal AcikAvans(Uygulama app, long cariId, long haricMakbuz = 0L)
    {
        // Advances given are the debit side of 'avans' rows.
        var verilen = app.Db.DegerOndalik("SELECT COALESCE(SUM(`borc`),0) FROM `cari_hareket` WHERE `cari_id` = ? AND `tur` = 'avans'", cariId);
        // Offsets already used by non-cancelled settlements, optionally excluding the one being
        // edited.
        var mahsup = app.Db.DegerOndalik("SELECT COALESCE(SUM(`avans_mahsup`),0) FROM `mustahsil_makbuz` WHERE `cari_id` = ? AND `durum` != 'iptal' AND `id` != ?", cariId, haricMakbuz);
        // Never below 0: 10,000 given and 12,000 offset gives 0.
        return Yuvarla(Math.Max(verilen - mahsup, 0m), 2);
    }

    /// <summary>Cari hareketinde tutar türe göre borç ya da alacağa yazılır; belgeden gelen türler elle girilemez.</summary>
    public static Kayit CariOnce(Kayit h)
    {
        // Types posted to the debit side; every other type, including purchases and settlements,
        // goes to credit.
        var borcTurleri = new[] { "odeme", "avans", "satis", "yasal_kesinti", "devir_borc" };
        var tutar = Yuvarla(h.Ondalik("tutar"), 2);
        var tur = h.Metin("tur");
        if (borcTurleri.Contains(tur))
        {
            h["borc"] = tutar;
            h["alacak"] = 0m;
        }
        else
        {
            h["borc"] = 0m;
            h["alacak"] = tutar;
        }
        // Document-generated types need a link to an intake, settlement or shipment; rows written
        // by KabulSonra, MakbuzSonra and SevkiyatSonra carry that link.
        if (tur is "hububat_alis" or "mustahsil_hakedis" or "yasal_kesinti" or "satis"
            && Cevir.Bos(h["kabul_id"]) && Cevir.Bos(h["mustahsil_makbuz_id"]) && Cevir.Bos(h["sevkiyat_id"]))
            throw new Hata("Bu hareket türü kabul, hakediş ya da sevkiyattan otomatik yazılır; elle girilemez.");
        return h;
    }

    #endregion

    #region Alım fiyatı

    /// <summary>Verilen anda geçerli alım fiyatı: önce kaynağa özel, yoksa "tümü" kaynaklı fiyat.</summary>
    public static Kayit? FiyatBul(Uygulama app, long urunId, string kaynak, string zaman)
    {
        Kayit? genel = null;
        // Candidates: prices of the product that are in force or closed and started at or before
        // the moment, newest start first, at most 60.
        var kosul = new Kosul
        {
            ["urun_id"] = urunId,
            ["durum"] = new[] { "yururlukte", "kapandi" },
            ["gecerlilik_bas <="] = zaman,
        };
        foreach (var f in app.Listele("alim_fiyati", kosul, "gecerlilik_bas DESC", 60))
        {
            // A price whose end is at or before the moment is skipped, so the end time is
            // exclusive.
            if (!Cevir.Bos(f["gecerlilik_bit"]) && string.CompareOrdinal(Zaman(f["gecerlilik_bit"]), zaman) <= 0) continue;
            // A source-specific price wins as soon as it is met, even when a newer 'tumu' price
            // came first.
            if (f.Metin("kaynak_tur") == kaynak) return f;
            // The newest valid 'tumu' price is kept as the fallback.
            if (f.Metin("kaynak_tur") == "tumu" && genel is null) genel = f;
        }
        return genel;
    }

    /// <summary>Fiyatı belli olmayan kabul için geçici maliyet: son baz fiyat + alım gideri.</summary>
    public static decimal GeciciMaliyet(Uygulama app, long urunId)
    {
        // Takes the newest price by start date, whatever its source or validity window.
        var liste = app.Listele("alim_fiyati", new Kosul { ["urun_id"] = urunId, ["durum"] = new[] { "yururlukte", "kapandi" } }, "gecerlilik_bas DESC", 1);
        // No price at all gives a cost of 0.
        return liste.Count > 0 ? Yuvarla(liste[0].Ondalik("baz_fiyat_ton") + Ayar(app, "alim_gideri_tl_ton", 75m), 2) : 0m;
    }

    /// <summary>Ürünün hububat cinsine ait son aktif skala; yoksa son aktif skala.</summary>
    public static long VarsayilanSkala(Uygulama app, Kayit urun)
    {
        // Picks the newest active scale (highest id) for the product's grain kind, else the newest
        // active scale of any kind, else 0.
        var liste = app.Listele("kalite_skala", new Kosul { ["hububat_cinsi"] = urun.Metin("hububat_cinsi"), ["aktif"] = 1 }, "id DESC", 1);
        if (liste.Count == 0) liste = app.Listele("kalite_skala", new Kosul { ["aktif"] = 1 }, "id DESC", 1);
        return liste.Count > 0 ? liste[0].Id : 0L;
    }

    /// <summary>Fiyatı yürürlüğe yalnızca yönetici alır; bitiş başlangıçtan önce olamaz.</summary>
    public static Kayit FiyatOnce(Kayit f, Kayit? eski, Uygulama app)
    {
        // Putting a price into force needs an admin on that transition only; the approver is
        // stamped.
        if (f.Metin("durum") == "yururlukte" && eski?.Metin("durum") != "yururlukte")
        {
            if (!Yonetici(app)) throw new Hata("Alım fiyatını yürürlüğe yalnızca yönetici alabilir; taslak olarak kaydedin.");
            f["onaylayan"] = KullaniciId(app) ?? f.TamVeyaNull("onaylayan");
        }
        // An end before the start is refused; equal times pass.
        if (!Cevir.Bos(f["gecerlilik_bit"]) && !Cevir.Bos(f["gecerlilik_bas"])
            && string.CompareOrdinal(Zaman(f["gecerlilik_bit"]), Zaman(f["gecerlilik_bas"])) < 0)
            throw new Hata("Geçerlilik bitişi başlangıçtan sonra olmalı.");
        return f;
    }

    /// <summary>Yeni fiyat yürürlüğe girince aynı ürün ve kaynaktaki önceki açık fiyatlar kapanır.</summary>
    public static void FiyatSonra(Kayit f, Uygulama app)
    {
        // Only prices in force close older ones.
        if (f.Metin("durum") != "yururlukte") return;
        var bas = Zaman(f["gecerlilik_bas"]);
        // Older prices of the same product and source with an earlier start and no end get this
        // price's start as their end and are closed; a 'tumu' price closes only 'tumu' prices.
        var kosul = new Kosul
        {
            ["urun_id"] = f.Tam("urun_id"),
            ["kaynak_tur"] = f.Metin("kaynak_tur"),
            ["durum"] = "yururlukte",
            ["gecerlilik_bas <"] = bas,
        };
        foreach (var d in app.Listele("alim_fiyati", kosul, null))
            if (d.Id != f.Id && Cevir.Bos(d["gecerlilik_bit"]))
                app.Db.Guncelle("alim_fiyati", new Kayit { ["gecerlilik_bit"] = bas, ["durum"] = "kapandi" }, d.Id);
    }

    /// <summary>
    /// Unknown codes are shown as they are.
    /// </summary>
    public static string KaynakAdi(string kaynak) => kaynak switch
    {
        "tumu" => "Tümü",
        "ciftci" => "Çiftçi",
        "tuccar" => "Tüccar",
        "tmo" => "TMO",
        _ => kaynak,
    };

    public static string FiyatAdi(Uygulama app, Kayit f)
        => app.GorunumAdi("urun", f.Tam("urun_id")) + " · " + KaynakAdi(f.Metin("kaynak_tur")) + " · " + Tr.TarihSaatBicim(f["gecerlilik_bas"]);

    #endregion

    #region Kalite skalası: analiz + skaladan prim/kesinti/düşüm/ret/karantina

    /// <summary>
    /// Bands are half-open [alt, üst); a missing bound shows as infinity.
    /// </summary>
    public static string BantMetin(Kayit b)
    {
        var alt = Sayi(b["alt_sinir"]);
        var ust = Sayi(b["ust_sinir"]);
        return "[" + (alt is null ? "−∞" : Tr.SayiKisa(alt, 2)) + " – " + (ust is null ? "+∞" : Tr.SayiKisa(ust, 2)) + ")";
    }

    /// <summary>Her analiz değeri için skaladaki ilk uyan bant [alt, üst) uygulanır.</summary>
    public static SkalaSonucu SkalaUygula(Uygulama app, long skalaId, Kayit analiz, decimal netKg)
    {
        var sonuc = new SkalaSonucu();
        // Bands are tried in sira order, then by id, and the first match wins for each parameter.
        var bantlar = (skalaId != 0 ? app.Kalemler("kalite_skala", skalaId) : new List<Kayit>())
            .OrderBy(x => x.Tam("sira")).ThenBy(x => x.Id).ToList();
        // Parameters go in Analiz order; values that do not parse are skipped.
        foreach (var (alan, ad, birim) in Analiz)
        {
            if (Sayi(analiz[alan]) is not { } deger) continue;
            Kayit? bant = null;
            foreach (var b in bantlar)
            {
                if (b.Metin("parametre") != alan) continue;
                var alt = Sayi(b["alt_sinir"]);
                var ust = Sayi(b["ust_sinir"]);
                // Lower bound inclusive, upper exclusive: with bands [12, 14) and [14, 16), the
                // value 14 falls in the second.
                if (alt is not null && !(deger >= alt - Eps)) continue;
                if (ust is not null && !(deger < ust - Eps)) continue;
                bant = b;
                break;
            }
            // A value without a matching band has no effect and no breakdown line.
            if (bant is null) continue;

            var etki = bant.Metin("etki");
            var birimDeger = bant.Ondalik("deger");
            var baz = Sayi(bant["baz_deger"]);
            var adim = Sayi(bant["adim"]);
            // By default the band's value applies once, as a flat amount.
            var tutar = birimDeger;
            var adimMetni = string.Empty;
            // Adımlı bant: baz değerden her adım için birim değer uygulanır.
            if (adim is > 0 && baz is not null && etki is "prim_tl_ton" or "kesinti_tl_ton" or "fiyat_yuzde")
            {
                // Steps = |value − base| / step, first rounded to 6 decimals: moisture 13.7
                // against base 12 with step 0.5 is 3.4 steps; 'taban' (default) gives 3, 'tavan'
                // 4, 'oransal' 3.4, so 30/t per step yields 90, 120 or 102.
                var adimSayisi = Yuvarla(Math.Abs(deger - baz.Value) / adim.Value, 6);
                adimSayisi = (bant.MetinVeyaNull("yuvarlama") ?? "taban") switch
                {
                    "tavan" => Math.Ceiling(adimSayisi),
                    "oransal" => adimSayisi,
                    _ => Math.Floor(adimSayisi),
                };
                tutar = adimSayisi * birimDeger;
                adimMetni = " (" + Tr.SayiKisa(adimSayisi, 2) + " adım × " + Tr.SayiKisa(birimDeger, 2) + ")";
            }

            var satir = new SkalaSatiri { Parametre = alan, Ad = ad, Deger = deger, Birim = birim, Bant = BantMetin(bant), Etki = etki };
            switch (etki)
            {
                // Premiums and deductions add up across parameters; TlTon stores deductions as
                // negative for display.
                case "prim_tl_ton":
                    sonuc.Prim += tutar;
                    satir.TlTon = tutar;
                    satir.Metin = "+" + Tr.ParaBicim(tutar, "₺") + "/ton prim" + adimMetni;
                    break;
                case "kesinti_tl_ton":
                    sonuc.Kesinti += tutar;
                    satir.TlTon = -tutar;
                    satir.Metin = "−" + Tr.ParaBicim(tutar, "₺") + "/ton kesinti" + adimMetni;
                    break;
                // Percentage effects add up; KabulHesapla applies their sum to the base price
                // only.
                case "fiyat_yuzde":
                    sonuc.Yuzde += tutar;
                    satir.Metin = (tutar >= 0 ? "+" : string.Empty) + Tr.SayiKisa(tutar, 2) + "% fiyat etkisi" + adimMetni;
                    break;
                case "kg_dusum":
                {
                    // For kg deductions the base value is the tolerance; values at or under it
                    // deduct nothing.
                    var tolerans = baz ?? 0m;
                    var kuruMadde = bant.Metin("dusum_yontemi") == "kuru_madde";
                    var dusum = 0m;
                    // 'birebir' deducts (value − tolerance) % of net: 15,000 kg at 14.5 % moisture
                    // with tolerance 13 → 225 kg; 'kuru_madde' divides by (100 − tolerance)
                    // instead → 15,000 × 1.5 / 87 ≈ 259 kg.
                    if (deger > tolerans && netKg > 0)
                        dusum = kuruMadde
                            ? Yuvarla(netKg * (deger - tolerans) / Math.Max(100m - tolerans, 1m))
                            : Yuvarla(netKg * (deger - tolerans) / 100m);
                    // Moisture and foreign-matter deductions are kept apart; any other parameter
                    // goes to DigerDusum.
                    if (alan == "nem") sonuc.NemDusum += dusum;
                    else if (alan == "yabanci_madde") sonuc.YabanciDusum += dusum;
                    else sonuc.DigerDusum += dusum;
                    satir.Kg = dusum;
                    satir.Metin = Tr.SayiBicim(dusum, 0) + " kg düşüm (" + (kuruMadde ? "kuru madde" : "birebir") + ", tolerans " + Tr.SayiKisa(tolerans, 2) + ")";
                    break;
                }
                // Reject and quarantine record the parameter's display name, later used in reasons
                // and silo routing.
                case "ret":
                    sonuc.Ret.Add(ad);
                    satir.Metin = "RET bandı";
                    break;
                case "karantina":
                    sonuc.Karantina.Add(ad);
                    satir.Metin = "Karantina silosuna";
                    break;
                // Any other effect, including 'uyari', only produces a warning.
                default:
                    sonuc.Uyari.Add(ad);
                    satir.Metin = "Uyarı" + (Cevir.Bos(bant["aciklama"]) ? string.Empty : ": " + bant.Metin("aciklama"));
                    break;
            }
            sonuc.Satirlar.Add(satir);
        }
        // A live-insect value of 1 forces quarantine even without a matching band; the Contains
        // check stops a duplicate when a band already added it.
        if (Cevir.Tam(analiz["canli_bocek"]) == 1 && !sonuc.Karantina.Contains("Canlı böcek"))
            sonuc.Karantina.Add("Canlı böcek");
        return sonuc;
    }

    /// <summary>Kalite grubu: karantina, emanet, durum ya da proteine göre yüksek/orta/düşük.</summary>
    public static string? KaliteGrubu(decimal? protein, Kayit? urun, bool karantina, string kaynak)
    {
        // Order matters: quarantine beats deposit, deposit beats durum wheat, and only then does
        // protein decide.
        if (karantina) return "karantina";
        if (kaynak == "emanet") return "emanet";
        if (urun?.Metin("hububat_cinsi") == "makarnalik_durum") return "durum";
        if (protein is null) return null;
        // Protein 13 or more is high, 11.5 up to under 13 is medium, lower is low; no protein
        // gives no group.
        return protein >= 13 ? "yuksek" : protein >= 11.5m ? "orta" : "dusuk";
    }

    #endregion

    #region Üretim partisi — hammadde (paçal) → çıktılar

    /// <summary>Sevkiyat ya da üretim satırının miktarı: çuval × ambalaj kg + dökme kg.</summary>
    private static decimal KalemKg(Kayit k)
        => k.Tam("cuval_adedi") * k.Ondalik("ambalaj_kg") + k.Ondalik("dokme_kg");

    /// <summary>Partinin randıman, kayıp, enerji ve maliyet hesabı.</summary>
    public static UretimHesabi UretimHesapla(Uygulama app, Kayit u, IEnumerable<Kayit> kalemler)
    {
        var pacal = Cevir.Bos(u["pacal_id"]) ? null : app.Bul("pacal", u.Tam("pacal_id"));
        var girdi = u.Ondalik("girdi_kirli_kg");
        // Input defaults to the blend's total when none is entered.
        if (girdi <= 0 && pacal is not null) girdi = pacal.Ondalik("toplam_kg");
        var tavSuyu = Sayi(u["tav_suyu_kg"]);
        // Water defaults to the blend's planned water scaled by input: 476 kg planned for 10,000
        // kg becomes 238 kg for 5,000 kg.
        if (tavSuyu is null && pacal is not null && pacal.Ondalik("toplam_kg") > 0)
            tavSuyu = Yuvarla(pacal.Ondalik("tav_suyu_kg") * girdi / pacal.Ondalik("toplam_kg"));
        var tav = tavSuyu ?? 0m;
        var fire = u.Ondalik("temizleme_fire_kg");
        // Clean wheat = input − cleaning loss, never negative; conditioned wheat = clean + water.
        var temiz = Math.Max(girdi - fire, 0m);
        var tavli = temiz + tav;

        decimal ana = 0, yan = 0, cikti = 0, yanDeger = 0, ambalaj = 0;
        var anaUrunler = new List<(long UrunId, decimal Kg)>();
        // Outputs split by type: main products drive yield, by-products add credit value, and
        // every line adds to total output and packaging cost.
        foreach (var k in kalemler)
        {
            var urun = Cevir.Bos(k["urun_id"]) ? null : app.Bul("urun", k.Tam("urun_id"));
            var kg = KalemKg(k);
            cikti += kg;
            // A line without a type counts as main product.
            var tur = k.MetinVeyaNull("cikti_tur") ?? "ana_urun";
            if (tur == "ana_urun")
            {
                ana += kg;
                var uid = k.Tam("urun_id");
                var i = anaUrunler.FindIndex(x => x.UrunId == uid);
                if (i < 0) anaUrunler.Add((uid, kg));
                else anaUrunler[i] = (uid, anaUrunler[i].Kg + kg);
            }
            else if (tur == "yan_urun")
            {
                yan += kg;
                // By-products are valued at list price and later subtracted from cost.
                yanDeger += kg / 1000m * (urun?.Ondalik("liste_fiyat_ton") ?? 0m);
            }
            ambalaj += k.Tam("cuval_adedi") * (urun?.Ondalik("ambalaj_birim_maliyet") ?? 0m);
        }

        // Ana kart: en çok üretilen ana ürün.
        var anaId = anaUrunler.OrderByDescending(x => x.Kg).Select(x => x.UrunId).FirstOrDefault();
        var anaKart = anaId != 0 ? app.Bul("urun", anaId) : null;
        // Energy is the meter difference, never negative.
        var kwh = Math.Max(u.Ondalik("elektrik_son") - u.Ondalik("elektrik_ilk"), 0m);
        // Raw-material cost is the blend's estimated cost per ton times input tons.
        var hammadde = pacal is not null ? pacal.Ondalik("tahmini_maliyet_ton") * girdi / 1000m : 0m;
        var enerji = kwh * Ayar(app, "kwh_fiyat", 4.2m);
        // Fixed cost is per ton of clean wheat, 350 by default.
        var sabit = Ayar(app, "sabit_gider_tl_ton", 350m) * temiz / 1000m;
        // Yield = main output / clean wheat: 74,000 kg from 98,000 kg → 75.51 %.
        var randiman = temiz > 0 ? ana / temiz * 100m : 0m;
        var hedef = Sayi(anaKart?["hedef_randiman"]);
        // Invisible loss = conditioned − total output: 99,500 − 98,900 = 600 kg, 0.60 %; a
        // negative value means more came out than went in.
        var kayip = tavli - cikti;
        var kayipOrani = tavli > 0 ? kayip / tavli * 100m : 0m;

        // Unit cost per ton of main product = (raw material − by-product value + energy +
        // packaging + fixed) / main tons; the loss warning fires only for the 'un_degirmeni' line
        // (the default) with output, when |loss %| exceeds the threshold (1.5 % default).
        return new UretimHesabi
        {
            GirdiKirliKg = girdi,
            TavSuyuKg = tav,
            TemizBugdayKg = temiz,
            TavliBugdayKg = tavli,
            AnaUrunKg = ana,
            YanUrunKg = yan,
            CiktiToplamKg = cikti,
            GorunmeyenKayipKg = Yuvarla(kayip, 1),
            KayipOrani = Yuvarla(kayipOrani, 2),
            Randiman = Yuvarla(randiman, 2),
            KepekOrani = temiz > 0 ? Yuvarla(yan / temiz * 100m, 2) : 0m,
            HedefRandiman = hedef,
            RandimanSapma = hedef is not null && ana > 0 ? Yuvarla(randiman - hedef.Value, 2) : null,
            ElektrikKwh = kwh,
            KwhTon = temiz > 0 ? Yuvarla(kwh / (temiz / 1000m), 2) : 0m,
            HammaddeMaliyet = Yuvarla(hammadde, 2),
            YanUrunDegeri = Yuvarla(yanDeger, 2),
            EnerjiMaliyet = Yuvarla(enerji, 2),
            AmbalajMaliyet = Yuvarla(ambalaj, 2),
            SabitGider = Yuvarla(sabit, 2),
            BirimMaliyetTon = ana > 0 ? Yuvarla((hammadde - yanDeger + enerji + ambalaj + sabit) / (ana / 1000m), 2) : 0m,
            KayipUyari = (u.MetinVeyaNull("hat") ?? "un_degirmeni") == "un_degirmeni" && cikti > 0
                         && Math.Abs(kayipOrani) > Ayar(app, "kayip_esik_yuzde", 1.5m) ? 1 : 0,
            AnaKart = anaKart,
        };
    }

    /// <summary>Ürün bazında çıktı kg özeti (değişiklik karşılaştırması için).</summary>
    private static SortedDictionary<long, decimal> CiktiOzeti(IEnumerable<Kayit> l)
    {
        // Totals kg per product id, rounding each running sum to 0.1 kg; the sorted dictionary
        // keeps a fixed key order for comparing two summaries.
        var ozet = new SortedDictionary<long, decimal>();
        foreach (var k in l)
        {
            var urunId = k.Tam("urun_id");
            ozet[urunId] = Yuvarla((ozet.TryGetValue(urunId, out var kg) ? kg : 0m) + KalemKg(k), 1);
        }
        return ozet;
    }

    /// <summary>Üretim partisi kaydından önce: durum geçişleri, hesap, ambar seçimi ve lot serbest bırakma kontrolleri.</summary>
    public static Kayit UretimOnce(Kayit u, Kayit? eski, Uygulama app, List<Kayit>? gelen)
    {
        var eskiId = eski?.Id ?? 0L;
        var kalemler = gelen ?? (eskiId != 0 ? app.Kalemler("uretim_partisi", eskiId) : new List<Kayit>());
        // A batch without a status is in progress ('devam').
        var durum = u.MetinVeyaNull("durum") ?? "devam";
        var eskiDurum = eski?.MetinVeyaNull("durum");
        // Once a batch has left 'devam', going back is refused and per-product output kg must
        // equal the stored lines exactly after 0.1 kg rounding, since their stock has been
        // written.
        if (!string.IsNullOrEmpty(eskiDurum) && eskiDurum != "devam")
        {
            if (durum == "devam") throw new Hata("Tamamlanmış parti yeniden üretime alınamaz.");
            var yeni = CiktiOzeti(kalemler);
            var kayitli = CiktiOzeti(app.Kalemler("uretim_partisi", eskiId));
            if (yeni.Count != kayitli.Count || yeni.Any(kv => !kayitli.TryGetValue(kv.Key, out var x) || x != kv.Value))
                throw new Hata("Tamamlanmış partinin çıktıları stoğa girdi; çıktı miktarları değiştirilemez.");
        }

        var pacal = Cevir.Bos(u["pacal_id"]) ? null : app.Bul("pacal", u.Tam("pacal_id"));
        // Finishing needs an applied blend when one is linked; a batch without a blend skips this.
        if (pacal is not null && pacal.Metin("durum") != "uygulandi" && durum != "devam")
            throw new Hata("Bağlı paçal henüz uygulanmamış; önce paçalı uygulayın.");

        // Computed fields are written onto the record before the finishing checks read them.
        var hesap = UretimHesapla(app, u, kalemler);
        hesap.Yaz(u);
        if (durum != "devam")
        {
            // Finishing needs main output and a silo for every non-waste line, since UretimSonra
            // writes stock into those silos.
            if (hesap.AnaUrunKg <= 0) throw new Hata("Tamamlanan partide en az bir ana ürün çıktısı olmalı.");
            foreach (var k in kalemler)
                if (k.Metin("cikti_tur") != "fire" && Cevir.Bos(k["silo_id"]))
                    throw new Hata("Stoğa girecek her çıktı için ambar / bunker seçin.");
            // The end time is stamped with now when blank.
            u["bitis"] = Zaman(u["bitis"]);
        }

        // Release checks run only on the move into 'serbest'.
        if (durum == "serbest" && eskiDurum != "serbest")
        {
            // Lot serbest bırakma: mamul analizi ürün kartındaki aralıkta olmalı.
            var kart = hesap.AnaKart;
            var nem = Sayi(u["mamul_nem"]);
            var kul = Sayi(u["mamul_kul"]);
            var sorunlar = new List<string>();
            // The lab result must be 'uygun', and ash and moisture must be entered and inside the
            // main product card's limits wherever the card defines them.
            if (u.Metin("analiz_sonuc") != "uygun") sorunlar.Add("mamul analiz sonucu \"uygun\" değil");
            // Eps keeps values equal to a limit from failing.
            if (kart is not null && Sayi(kart["kul_min"]) is { } kulMin && (kul is null || kul < kulMin - Eps))
                sorunlar.Add("kül " + (kul is null ? "girilmemiş" : Tr.SayiKisa(kul, 3) + " < " + Tr.SayiKisa(kulMin, 3)));
            if (kart is not null && Sayi(kart["kul_max"]) is { } kulMax && (kul is null || kul > kulMax + Eps))
                sorunlar.Add("kül " + (kul is null ? "girilmemiş" : Tr.SayiKisa(kul, 3) + " > " + Tr.SayiKisa(kulMax, 3)));
            if (kart is not null && Sayi(kart["nem_max"]) is { } nemMax && (nem is null || nem > nemMax + Eps))
                sorunlar.Add("nem " + (nem is null ? "girilmemiş" : Tr.SayiKisa(nem, 2) + " > " + Tr.SayiKisa(nemMax, 2)));
            // Distinct removes the repeated 'kül girilmemiş' when both ash limits exist.
            if (sorunlar.Count > 0)
                throw new Hata("Lot serbest bırakılamaz: " + string.Join(", ", sorunlar.Distinct()) + ". Ürün tipini değiştirmeden aralık dışı lot serbest bırakılamaz.");
            // The role is checked after the analysis, so a non-lab user sees analysis problems
            // first; admins also pass.
            if (!Rol(app, "laborant")) throw new Hata("Lotu yalnızca laborant ya da yönetici serbest bırakabilir.");
            // The analyst is stamped only when not already set.
            if (u["analist"] is null) u["analist"] = KullaniciId(app);
        }
        return u;
    }

    /// <summary>Üretim partisi kaydından sonra: lot numarası, son kullanma, lot durumu; tamamlanınca çıktı stok hareketleri.</summary>
    public static void UretimSonra(Kayit u, Kayit? eski, Uygulama app)
    {
        var id = u.Id;
        var parti = app.Bul("uretim_partisi", id) ?? u;
        var durum = parti.MetinVeyaNull("durum") ?? "devam";
        // Lot status mirrors the batch status, with 'devam' shown as 'uretimde'; waste lines
        // always get 'fire'.
        var lotDurum = durum == "devam" ? "uretimde" : durum;
        // The production day is the end date, or the start date while no end is set; expiry counts
        // from it.
        var gun = Gun(Zaman(!Cevir.Bos(parti["bitis"]) ? parti["bitis"] : parti["baslangic"]));
        // Whether output stock was already written, so finishing again never doubles it.
        var stokta = app.Db.DegerTam("SELECT COUNT(*) FROM `stok_hareket` WHERE `uretim_partisi_id` = ? AND `tur` = 'uretim_cikti'", id) > 0;
        foreach (var k in app.Kalemler("uretim_partisi", id))
        {
            var urun = app.Bul("urun", k.Tam("urun_id"));
            var kg = KalemKg(k);
            // Lot number = batch number + '-' + product code, or the product id when no code
            // exists.
            var lotNo = parti.Metin("parti_no") + "-" + (urun?.MetinVeyaNull("kod") ?? k.Metin("urun_id"));
            // Expiry = production day + shelf-life days; null without a shelf life.
            var sonKullanma = urun is not null && !Cevir.Bos(urun["raf_omru_gun"])
                ? Tr.TarihEkle(gun, (int)urun.Tam("raf_omru_gun"), "day") : null;
            var fire = k.Metin("cikti_tur") == "fire";
            // Lot fields and kg are refreshed on every save.
            app.Db.Guncelle("uretim_kalem", new Kayit
            {
                ["lot_no"] = lotNo, ["son_kullanma"] = sonKullanma, ["lot_durum"] = fire ? "fire" : lotDurum, ["miktar_kg"] = kg,
            }, k.Id);

            // Output stock enters once, after the batch leaves 'devam', for non-waste lines with
            // positive kg.
            if (durum != "devam" && !stokta && !fire && kg > 0)
            {
                // Main products enter at the batch's unit cost; by-products at their list price,
                // or 0 without a product.
                var maliyet = k.Metin("cikti_tur") == "ana_urun" ? parti.Ondalik("birim_maliyet_ton") : urun?.Ondalik("liste_fiyat_ton") ?? 0m;
                HareketYaz(app, new Kayit
                {
                    ["tarih_saat"] = parti["bitis"], ["silo_id"] = k["silo_id"], ["urun_id"] = k["urun_id"],
                    ["tur"] = "uretim_cikti", ["miktar_kg"] = kg, ["birim_maliyet_ton"] = maliyet, ["lot_no"] = lotNo,
                    ["uretim_partisi_id"] = id, ["kaynak_belge"] = parti["parti_no"],
                });
            }
            // Parti ilk kez tamamlanınca ana ürünün birim maliyeti güncellenir.
            if (durum != "devam" && (eski?.MetinVeyaNull("durum") ?? "devam") == "devam"
                && k.Metin("cikti_tur") == "ana_urun" && parti.Ondalik("birim_maliyet_ton") > 0)
                app.Db.Guncelle("urun", new Kayit { ["birim_maliyet_ton"] = parti["birim_maliyet_ton"] }, k.Tam("urun_id"));
        }
    }

    /// <summary>Çıktıları stoğa girmiş parti silinmez.</summary>
    public static void UretimSilOnce(Kayit u)
    {
        // Only batches still in progress can be deleted.
        if ((u.MetinVeyaNull("durum") ?? "devam") != "devam")
            throw new Hata("Çıktıları stoğa girmiş parti silinemez.");
    }

    /// <summary>Hattın son 30 günlük ortalama randımanı.</summary>
    public static decimal? RandimanOrt30(Uygulama app, string hat, long haric = 0L)
    {
        // Average yield of the line's finished batches ending in the last 30 days, optionally
        // excluding one batch; null when there are none.
        var deger = app.Db.Deger("SELECT AVG(`randiman`) FROM `uretim_partisi` WHERE `hat` = ? AND `durum` != 'devam' AND `id` != ? AND `bitis` >= ?",
            hat, haric, Saat.Simdi.AddDays(-30).ToString("yyyy-MM-dd HH:mm:ss", Inv));
        return Cevir.NullVeyaBos(deger) ? null : Cevir.Ondalik(deger);
    }

    public static string SapmaRenk(decimal? sapma)
    {
        if (sapma is null) return "gri";
        var mutlak = Math.Abs(sapma.Value);
        // Colour by absolute deviation: 2.5 → red, −1.2 → yellow, 0.3 → green; no value gives
        // grey.
        return mutlak >= 2 ? "kirmizi" : mutlak >= 1 ? "sari" : "yesil";
    }

    /// <summary>Lotun sevk edilmemiş kalanı (kg).</summary>
    public static decimal LotKalan(Uygulama app, long kalemId)
    {
        var uretilen = app.Db.DegerOndalik("SELECT COALESCE(`miktar_kg`,0) FROM `uretim_kalem` WHERE `id` = ?", kalemId);
        var sevk = app.Db.DegerOndalik("SELECT COALESCE(SUM(sk.`miktar_kg`),0) FROM `sevkiyat_kalem` sk JOIN `sevkiyat` s ON s.`id` = sk.`sevkiyat_id` WHERE sk.`uretim_kalem_id` = ? AND s.`durum` = 'sevk_edildi'", kalemId);
        // Remaining = produced kg − kg on shipped shipments, rounded to 0.1 kg; lines on shipments
        // still being prepared do not reduce it.
        return Yuvarla(uretilen - sevk, 1);
    }

    #endregion

    #region Sabitler

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Tolerance for comparisons against band limits and targets.
    /// </summary>
    private const decimal Eps = 0.000000001m;

    /// <summary>
    /// Analysis parameters in the order SkalaUygula and the price breakdown follow, with display
    /// name and unit.
    /// </summary>
    public static readonly (string Alan, string Ad, string Birim)[] Analiz =
    {
        ("nem", "Nem", "%"),
        ("hektolitre", "Hektolitre", "kg/hl"),
        ("protein", "Protein (KM)", "%"),
        ("yas_gluten", "Yaş gluten", "%"),
        ("sedimantasyon", "Sedimantasyon", "ml"),
        ("dusme_sayisi", "Düşme sayısı (FN)", "sn"),
        ("sune", "Süne emgisi", "%"),
        ("yabanci_madde", "Yabancı madde", "%"),
        ("kirik_tane", "Kırık tane", "%"),
        ("ciliz_tane", "Cılız tane", "%"),
        ("canli_bocek", "Canlı böcek", ""),
    };

    /// <summary>
    /// Parameters carried on stock movements and averaged per silo; FN among them is always
    /// averaged on the Ln scale.
    /// </summary>
    public static readonly string[] Kalite = { "nem", "hektolitre", "protein", "yas_gluten", "sedimantasyon", "dusme_sayisi", "sune" };

    /// <summary>
    /// Band effect codes SkalaUygula acts on; the labels are for display.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> Etki = new Dictionary<string, string>
    {
        ["prim_tl_ton"] = "Prim (TL/ton)",
        ["kesinti_tl_ton"] = "Kesinti (TL/ton)",
        ["fiyat_yuzde"] = "Fiyata yüzde etki (±)",
        ["kg_dusum"] = "Kg düşümü",
        ["ret"] = "Ret",
        ["karantina"] = "Karantina silosu",
        ["uyari"] = "Yalnızca uyarı",
    };

    public static readonly IReadOnlyDictionary<string, string> HububatCinsi = new Dictionary<string, string>
    {
        ["ekmeklik_kirmizi_sert"] = "Ekmeklik kırmızı sert",
        ["ekmeklik_beyaz_sert"] = "Ekmeklik beyaz sert",
        ["ekmeklik_kirmizi_yumusak"] = "Ekmeklik kırmızı yumuşak",
        ["ekmeklik_beyaz_yumusak"] = "Ekmeklik beyaz yumuşak",
        ["makarnalik_durum"] = "Makarnalık (durum)",
        ["arpa"] = "Arpa",
        ["diger"] = "Diğer",
    };

    /// <summary>
    /// Ledger movement types; the sign of miktar_kg, not the type, decides in SiloYenile whether
    /// stock rises or falls.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> HareketTur = new Dictionary<string, string>
    {
        ["acilis"] = "Açılış stoğu",
        ["kabul_giris"] = "Kabul girişi",
        ["emanet_giris"] = "Emanet girişi",
        ["kabul_iptal"] = "Kabul iptali (ters)",
        ["maliyet_duzeltme"] = "Maliyet düzeltmesi",
        ["transfer_cikis"] = "Transfer çıkışı",
        ["transfer_giris"] = "Transfer girişi",
        ["pacal_tuketim"] = "Paçal tüketimi",
        ["pacal_iade"] = "Paçal iadesi (ters)",
        ["uretim_cikti"] = "Üretim çıktısı",
        ["sevk_cikis"] = "Sevkiyat çıkışı",
        ["sevk_iade"] = "Sevkiyat iptali (ters)",
        ["sayim_duzeltme"] = "Sayım düzeltmesi",
    };

    /// <summary>Fumigasyon kilidinde yapılamayan çıkış türleri.</summary>
    public static readonly string[] CikisKilitli = { "pacal_tuketim", "transfer_cikis", "sevk_cikis" };

    /// <summary>Ürün hedefleri: parametre, alt sınır alanı, üst sınır alanı, görünen ad.</summary>
    public static readonly (string Param, string? MinAlan, string? MaxAlan, string Ad)[] Hedefler =
    {
        ("protein", "hedef_protein_min", null, "Protein"),
        ("yas_gluten", "hedef_gluten_min", null, "Yaş gluten"),
        ("sedimantasyon", "hedef_sedim_min", null, "Sedimantasyon"),
        ("dusme_sayisi", "hedef_fn_min", "hedef_fn_max", "FN"),
        ("sune", null, "hedef_sune_max", "Süne"),
        ("hektolitre", "hedef_hl_min", null, "Hektolitre"),
    };

    #endregion

    #region Tipler

    /// <summary>
    /// Result of KabulHesapla; Alanlar copies the stored subset onto the intake, while the lists
    /// and flags feed the decision in KabulOnce.
    /// </summary>
    public sealed class KabulHesabi
    {
        public decimal NetKg { get; init; }
        public decimal NetUrunKg { get; init; }
        public long? AlimFiyatiId { get; init; }
        public long? KaliteSkalaId { get; init; }
        public decimal BazFiyatTon { get; init; }
        public decimal PrimTlTon { get; init; }
        public decimal KesintiTlTon { get; init; }
        public decimal YuzdeEtki { get; init; }
        public decimal NemDusumKg { get; init; }
        public decimal YabanciDusumKg { get; init; }
        public decimal DigerDusumKg { get; init; }
        public decimal OdenecekKg { get; init; }
        public decimal BirimFiyatTon { get; init; }
        public decimal NakliyeKesinti { get; init; }
        public decimal Tutar { get; init; }
        public decimal BirimMaliyetTon { get; init; }
        public string? KaliteGrubu { get; init; }
        public bool Karantina { get; init; }
        public bool FiyatVar { get; init; }
        public Kayit? Urun { get; init; }
        public string FiyatDokumu { get; init; } = string.Empty;
        public string Oneri { get; init; } = string.Empty;
        public List<string> Ret { get; init; } = new();
        public List<string> KarantinaNeden { get; init; } = new();
        public List<string> Uyari { get; init; } = new();
        public List<SkalaSatiri> Satirlar { get; init; } = new();

        /// <summary>
        /// Sum of the three deduction kinds.
        /// </summary>
        public decimal ToplamDusum => NemDusumKg + YabanciDusumKg + DigerDusumKg;

        /// <summary>Kabul kaydına yazılacak hesaplanmış alanlar.</summary>
        public Kayit Alanlar() => new()
        {
            ["net_kg"] = NetKg,
            ["net_urun_kg"] = NetUrunKg,
            ["alim_fiyati_id"] = AlimFiyatiId,
            ["kalite_skala_id"] = KaliteSkalaId,
            ["baz_fiyat_ton"] = BazFiyatTon,
            ["prim_tl_ton"] = PrimTlTon,
            ["kesinti_tl_ton"] = KesintiTlTon,
            ["yuzde_etki"] = YuzdeEtki,
            ["nem_dusum_kg"] = NemDusumKg,
            ["yabanci_dusum_kg"] = YabanciDusumKg,
            ["diger_dusum_kg"] = DigerDusumKg,
            ["odenecek_kg"] = OdenecekKg,
            ["birim_fiyat_ton"] = BirimFiyatTon,
            ["nakliye_kesinti"] = NakliyeKesinti,
            ["tutar"] = Tutar,
            ["birim_maliyet_ton"] = BirimMaliyetTon,
            ["fiyat_dokumu"] = FiyatDokumu,
            ["kalite_grubu"] = KaliteGrubu,
        };
    }

    /// <summary>
    /// Silo suggestion with its ranking keys: group order 0 or 1, protein gap and free kg.
    /// </summary>
    public sealed record SiloOnerisi(Kayit Silo, decimal BosKg, int GrupSira, decimal Fark);

    /// <summary>
    /// Blend estimate; the indexer returns null for parameters without a value.
    /// </summary>
    public sealed class PacalTahmini
    {
        public decimal ToplamOran { get; init; }
        public decimal MaliyetTon { get; set; }
        public Dictionary<string, decimal?> Degerler { get; } = new();
        public List<string> Uyari { get; init; } = new();

        public decimal? this[string p] => Degerler.TryGetValue(p, out var deger) ? deger : null;
    }

    /// <summary>
    /// Candidate blend; Oranlar are percentages per silo in the order of PacalAramasi.Silolar, and
    /// the Sira values are set only for compliant candidates.
    /// </summary>
    public sealed class PacalAdayi
    {
        public decimal MaliyetTon { get; init; }
        public decimal Ihlal { get; init; }
        public decimal SiraMaliyet { get; set; }
        public decimal SiraFazla { get; set; }
        public List<int> Oranlar { get; init; } = new();
        public Dictionary<string, decimal?> Tahmin { get; init; } = new();
        public List<string> Sapma { get; init; } = new();

        public decimal? this[string p] => Tahmin.TryGetValue(p, out var deger) ? deger : null;
    }

    /// <summary>
    /// EnYakin is set only when no candidate complied; Taranan counts the evaluated vectors.
    /// </summary>
    public sealed class PacalAramasi
    {
        public PacalAdayi? EnYakin { get; init; }
        public int Taranan { get; init; }
        public List<PacalAdayi> Uygun { get; init; } = new();
        public List<Kayit> Silolar { get; init; } = new();
    }

    /// <summary>
    /// Running totals for one place and period; Ort gives a dash when a parameter has no kg.
    /// </summary>
    public sealed class KaliteBirikimi
    {
        public decimal Kg { get; set; }
        public int Adet { get; set; }

        /// <summary>Parametre başına (kg × değer toplamı, kg toplamı).</summary>
        public Dictionary<string, (decimal, decimal)> Param { get; } = new();

        public string Ort(string p, int basamak = 2)
            => Param.TryGetValue(p, out var t) && t.Item2 != 0 ? Tr.SayiKisa(t.Item1 / t.Item2, basamak) : "—";
    }

    public sealed record KoyKaliteSatiri(string Yer, KaliteBirikimi? Bu, KaliteBirikimi? Gecen);

    /// <summary>
    /// Geri pairs source silos with intakes; Ileri pairs shipment rows with the customer account.
    /// </summary>
    public sealed class LotIzlemeSonucu
    {
        public Kayit? Parti { get; init; }
        public Kayit? Pacal { get; init; }
        public decimal IleriToplam { get; set; }
        public Kayit Kalem { get; init; } = new();
        public List<(Kayit silo, Kayit kabul)> Geri { get; } = new();
        public List<(Kayit sevkiyat, Kayit musteri)> Ileri { get; } = new();
    }

    /// <summary>
    /// Settlement preview: gross, three deductions, offset, net and total payable kg.
    /// </summary>
    public sealed record HakedisOnizleme(decimal Brut, decimal Stopaj, decimal Bagkur, decimal Borsa, decimal Avans, decimal Net, decimal OdenecekKg);

    public sealed record SayimTahmini(decimal Hacim, decimal TahminiKg, decimal FarkKg, decimal FarkYuzde, decimal Esik);

    /// <summary>
    /// One breakdown line per matched band; TlTon is set for premiums and deductions, Kg for weight
    /// deductions.
    /// </summary>
    public sealed class SkalaSatiri
    {
        public decimal Deger { get; init; }
        public decimal TlTon { get; set; }
        public decimal Kg { get; set; }
        public string Parametre { get; init; } = string.Empty;
        public string Ad { get; init; } = string.Empty;
        public string Birim { get; init; } = string.Empty;
        public string Bant { get; init; } = string.Empty;
        public string Etki { get; init; } = string.Empty;
        public string Metin { get; set; } = string.Empty;
    }

    /// <summary>
    /// Totals gathered across bands; the list fields hold parameter display names.
    /// </summary>
    public sealed class SkalaSonucu
    {
        public decimal Prim { get; set; }
        public decimal Kesinti { get; set; }
        public decimal Yuzde { get; set; }
        public decimal NemDusum { get; set; }
        public decimal YabanciDusum { get; set; }
        public decimal DigerDusum { get; set; }
        public List<SkalaSatiri> Satirlar { get; } = new();
        public List<string> Ret { get; } = new();
        public List<string> Karantina { get; } = new();
        public List<string> Uyari { get; } = new();
    }

    public sealed class UretimHesabi
    {
        public decimal GirdiKirliKg { get; init; }
        public decimal TavSuyuKg { get; init; }
        public decimal TemizBugdayKg { get; init; }
        public decimal TavliBugdayKg { get; init; }
        public decimal AnaUrunKg { get; init; }
        public decimal YanUrunKg { get; init; }
        public decimal CiktiToplamKg { get; init; }
        public decimal GorunmeyenKayipKg { get; init; }
        public decimal KayipOrani { get; init; }
        public decimal Randiman { get; init; }
        public decimal KepekOrani { get; init; }
        public decimal? HedefRandiman { get; init; }
        public decimal? RandimanSapma { get; init; }
        public decimal ElektrikKwh { get; init; }
        public decimal KwhTon { get; init; }
        public decimal HammaddeMaliyet { get; init; }
        public decimal YanUrunDegeri { get; init; }
        public decimal EnerjiMaliyet { get; init; }
        public decimal AmbalajMaliyet { get; init; }
        public decimal SabitGider { get; init; }
        public decimal BirimMaliyetTon { get; init; }
        public long KayipUyari { get; init; }
        public Kayit? AnaKart { get; init; }

        /// <summary>Hesaplanan alanları üretim partisi kaydına yazar.</summary>
        public void Yaz(Kayit u)
        {
            u["girdi_kirli_kg"] = GirdiKirliKg;
            u["tav_suyu_kg"] = TavSuyuKg;
            u["temiz_bugday_kg"] = TemizBugdayKg;
            u["tavli_bugday_kg"] = TavliBugdayKg;
            u["ana_urun_kg"] = AnaUrunKg;
            u["yan_urun_kg"] = YanUrunKg;
            u["cikti_toplam_kg"] = CiktiToplamKg;
            u["gorunmeyen_kayip_kg"] = GorunmeyenKayipKg;
            u["kayip_orani"] = KayipOrani;
            u["randiman"] = Randiman;
            u["kepek_orani"] = KepekOrani;
            u["hedef_randiman"] = HedefRandiman;
            u["randiman_sapma"] = RandimanSapma;
            u["elektrik_kwh"] = ElektrikKwh;
            u["kwh_ton"] = KwhTon;
            u["hammadde_maliyet"] = HammaddeMaliyet;
            u["yan_urun_degeri"] = YanUrunDegeri;
            u["enerji_maliyet"] = EnerjiMaliyet;
            u["ambalaj_maliyet"] = AmbalajMaliyet;
            u["birim_maliyet_ton"] = BirimMaliyetTon;
            u["kayip_uyari"] = KayipUyari;
        }
    }

    #endregion
}
