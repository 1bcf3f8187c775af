/*
 * Builds the silo dashboard page. It reads the selected silo from the page parameters, loads every
 * silo record sorted by order and code, and totals grain-silo stock overall and per quality group
 * for the summary statistics. Silos are drawn as clickable tubes in two type groups, and clicking
 * a tube sets the "silo" parameter and redraws. For a selected silo it adds details and recent
 * receipts, plus transfer and count forms when the role check passes. The count form round-trips
 * through parameters: the gap height is stored as "bosluk", the redraw shows an estimate, and
 * confirming writes a correction and clears it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CY.Veri;
using CY.Arayuz;

namespace RandimanPro
{
    /// <summary>
    /// Silo panosu: özet + depo planı şematiği + hububat-karantina-emanet grubu +
    /// bunker/mamul grubu + seçili silonun ayrıntı/transfer/sayım paneli.
    /// </summary>
    public static class SiloPanosuSayfasi
    {
        public static object Ciz(Uygulama app, SayfaBaglami b)
        {
            // A numeric "silo" parameter wins over the page's entity id. A missing or non-numeric
            // value gives 0, which means nothing is selected, and only then can a "silo" entity id
            // fill the selection in.
            long secili = Cevir.SayisalMi(b.Al("silo")) ? Cevir.Tam(b.Al("silo")) : 0;
            if (secili == 0 && b.Varlik == "silo" && b.Id.HasValue) secili = b.Id.Value;

            // This result only decides whether the forms are drawn; the transfer click and the
            // correction repeat their own role checks when they run.
            bool yetkili = Rp.Rol(app, "uretim");
            var stokButon = Ui.Buton("Stok defteri", "hayalet", "liste", () => Gezgin.Liste("stok_hareket"));

            var silolar = app.Listele("silo", new Kosul(), "sira ASC, kod ASC");
            // With no silos the page shows only an empty state, with no statistics. Its add button
            // reloads the page only when a new record comes back.
            if (silolar.Count == 0)
            {
                var bos = Ui.Kart(Ui.Bos("Silo tanımlı değil.", "depo",
                    Ui.Buton("Silo ekle", "ana", "ekle", () => { if (Gezgin.YeniKayit("silo") != null) b.Yenile(); })));
                return new SayfaIcerigi(bos) { Aksiyonlar = { stokButon } };
            }

            // Hububat stoğu ve kalite dağılımı
            decimal hububatToplam = 0;
            // Counts locked silos of every type, while the stock total and the quality groups use
            // grain silos only.
            int fumigeli = 0;
            // A list of tuples keeps the groups in first-seen order. For example, silos A
            // (premium, 100000 kg), B (blank group, 50000 kg) and C (premium, 20000 kg) give
            // [(premium, 120000), (karisik, 50000)].
            var grup = new List<(string kalite, decimal kg)>();
            foreach (var s in silolar)
            {
                if (s.Metin("tip") == "hububat_silosu")
                {
                    hububatToplam += s.Ondalik("stok_kg");
                    string kaliteGrubu = s.Metin("kalite_grubu");
                    if (kaliteGrubu.Length == 0) kaliteGrubu = "karisik";
                    int idx = grup.FindIndex(x => x.kalite == kaliteGrubu);
                    // Tuples are values, so the summed entry has to be written back at its index
                    // to update it.
                    if (idx < 0) grup.Add((kaliteGrubu, s.Ondalik("stok_kg"))); else grup[idx] = (kaliteGrubu, grup[idx].kg + s.Ondalik("stok_kg"));
                }
                if (Rp.FumigasyonKilitli(s)) fumigeli++;
            }

            // Falls back to 250 tonnes a day when the setting is absent.
            decimal ogutme = Rp.Ayar(app, "gunluk_ogutme_ton", 250m);
            string dagilim = string.Join(" · ", grup.Select(g =>
            {
                // Uses the field's display name for the group key and falls back to the raw key
                // when that is empty. Weights are shown in whole tonnes, so 120000 kg reads "120
                // t".
                string ad = app.Goster("silo", "kalite_grubu", g.kalite);
                return (ad.Length > 0 ? ad : g.kalite) + " " + Tr.SayiKisa(g.kg / 1000m, 0) + " t";
            }));

            // Days of milling = stock in tonnes divided by the daily rate; 500000 kg at 250 t/day
            // gives 2.0 days. A zero or negative rate shows 0 instead of dividing.
            var icerik = Ui.Dikey(16,
                Ui.DengeliIzgara(new UIElement[]
                {
                    Ui.Istatistik("Hububat stoğu", Rp.Ton(hububatToplam, 1), "bugday", "mavi"),
                    Ui.Istatistik("Öğütmeye yeter",
                        Tr.SayiKisa(ogutme > 0 ? (hububatToplam / 1000m) / ogutme : 0, 1) + " gün", "takvim", "yesil",
                        "Günlük " + Tr.SayiKisa(ogutme, 0) + " t"),
                    Ui.Istatistik("Fumigasyon kilitli", fumigeli.ToString(Bicim.Kultur), "kilit", fumigeli > 0 ? "kirmizi" : "gri"),
                    KaliteDagilimi(grup.Count, dagilim)
                }, 4, 16, 220));

            // Depo planı: hububat ve bunker/mamul için iki panel.
            var gruplar = new[]
            {
                ("Hububat, karantina ve emanet", new[] { "hububat_silosu", "karantina", "emanet_bolumu" }),
                ("Bunker ve mamul ambarları", new[] { "un_bunkeri", "kepek_bunkeri", "bulgur_silosu", "mamul_ambar" })
            };
            // Each group becomes one card, listing the silos whose type is in that group's list; a
            // group with no such silo is skipped at the continue below.
            foreach (var (baslik, tipler) in gruplar)
            {
                var sira = new WrapPanel();
                foreach (var s in Enumerable.Where(silolar, s => tipler.Contains(s.Metin("tip"))))
                {
                    long sid = s.Id;
                    // The closure captures sid, so each tube selects its own silo. A tube is
                    // highlighted when its id matches the current selection.
                    sira.Children.Add(RpArayuz.SiloTupu(s, () => b.Parametre("silo", sid).Yenile(), sid == secili));
                }
                if (sira.Children.Count == 0) continue;
                var kart = Ui.Dikey(8);
                // The quality distribution line appears only on the grain group's card, and only
                // when at least one grain silo exists.
                if (tipler.Contains("hububat_silosu") && dagilim.Length > 0)
                    kart.Children.Add(Ui.ZenginYazi(("Hububat kalite dağılımı: ", true), dagilim));
                kart.Children.Add(sira);
                kart.Children.Add(RpArayuz.Lejant());
                icerik.Children.Add(Ui.Kart(kart, baslik));
            }

            // A stale or unknown id makes the lookup return null, and the page then falls back to
            // the selection hint.
            var secilen = secili != 0 ? app.Bul("silo", secili) : null;
            if (secilen == null)
                icerik.Children.Add(Ui.Uyari("Ayrıntı, transfer ve sayım için bir silo seçin.", "bilgi"));
            else
            {
                var (ayrinti, sutun) = RpArayuz.SiloDetayParcalari(app, secilen, true);
                icerik.Children.Add(ayrinti);
                icerik.Children.Add(sutun);

                // Takes the last ten ids the call returns, in reverse order. Ids whose receipt
                // record cannot be found are dropped, so the table can have fewer than ten rows.
                var kabuller = Rp.SiloKaynakKabuller(app, secilen.Id, Tr.Simdi()).AsEnumerable()
                    .Reverse().Take(10).Select(kid => app.Bul("kabul", kid))
                    .Where(k => k != null).ToList();
                if (kabuller.Count > 0)
                {
                    var satirlar = kabuller.Select(k =>
                    {
                        // Copied into a local so that each row's link opens its own receipt.
                        long kid = k.Id;
                        return new object[] { Ui.Baglanti(k.Metin("no"), () => Gezgin.Ac("kabul", kid)), Tr.TarihBicim(Rp.Gun(k["tarih_saat"])),
                            app.GorunumAdi("cari", k.Tam("cari_id")), k.Metin("mensei_koy"), Tr.SayiBicim(k.Ondalik("net_urun_kg"), 0),
                            "P " + Tr.SayiKisa(k.Ondalik("protein"), 2) + " · HL " + Tr.SayiKisa(k.Ondalik("hektolitre"), 1) +
                            " · FN " + Tr.SayiKisa(k.Ondalik("dusme_sayisi"), 0) };
                    }).ToList();
                    icerik.Children.Add(Ui.Kart(Ui.GenisTablo(Ui.Tablo(new[]
                    {
                        new TabloSutunu("Kabul"), new TabloSutunu("Tarih"), new TabloSutunu("Teslim eden", false, "2*"), new TabloSutunu("Köy", false, "*"),
                        new TabloSutunu("Kg", true), new TabloSutunu("Analiz")
                    }, satirlar), 820),
                        "Silodaki malın son kabulleri (silo en son boşaldığından beri)"));
                }

                if (yetkili)
                {
                    icerik.Children.Add(Ui.Kart(TransferFormu(app, b, secilen, silolar), "Silolar arası transfer"));
                    icerik.Children.Add(Ui.Kart(SayimFormu(app, b, secilen), "Yükseklik ölçümüyle sayım"));
                }
            }

            return new SayfaIcerigi(icerik) { Aksiyonlar = { stokButon } };
        }

        static UIElement KaliteDagilimi(int adet, string dagilim)
        {
            var kart = Ui.Istatistik("Kalite dağılımı", adet > 0 ? adet.ToString() + " kalite grubu" : "—", "pasta", "mor",
                dagilim.Length > 0 ? dagilim : null);
            if (dagilim.Length > 0) kart.ToolTip = dagilim;
            return kart;
        }

        static UIElement TransferFormu(Uygulama app, SayfaBaglami b, Kayit secili, List<Kayit> silolar)
        {
            // The target list leaves out the selected silo and offers only grain and quarantine
            // silos. Each label shows that silo's free capacity in tonnes.
            var hedef = Ui.Secim("Hedef silo", silolar.Where(s => s.Id != secili.Id && (
                s.Metin("tip") == "hububat_silosu" || s.Metin("tip") == "karantina"))
                .Select(s => new SecimOgesi(s.Id.ToString(Bicim.Kultur), s.Metin("kod") + " " + s.Metin("ad") + " (" + Rp.Ton(Rp.SiloBosKg(s), 0) + " boş)")));
            var miktar = Ui.Sayi("Miktar (kg)", null, 0, "kg");
            var aciklama = Ui.Metin("Açıklama");
            long siloId = secili.Id;
            var uygula = Ui.Buton("Transfer et", "ana", "ileri", () =>
            {
                // An empty amount box becomes 0 and is passed on to the transfer call unchanged.
                decimal miktarDeger = miktar.Deger ?? 0;
                if (KayitIslemleri.Dene(app, () =>
                {
                    // The role check runs again at click time, inside the guarded call, so a
                    // failure is reported through the same path as a transfer error.
                    if (!Rp.Rol(app, "uretim")) throw new Hata("Transfer ve sayım için üretim şefi ya da yönetici yetkisi gerekir.");
                    Rp.Transfer(app, siloId, Cevir.Tam(hedef.SeciliDeger), miktarDeger, Rp.Metin(aciklama.Deger));
                }))
                {
                    // The notices and change broadcasts happen only when the guarded call
                    // succeeds.
                    app.Bildir("basari", Tr.SayiBicim(miktarDeger, 0) + " kg transfer edildi; hedef silonun ortalamaları yeniden hesaplandı.");
                    KayitIslemleri.Duyur("silo", 0);
                    KayitIslemleri.Duyur("stok_hareket", 0);
                }
                // The page redraws whether or not the transfer succeeded, which also rebuilds the
                // form.
                b.Yenile();
            });
            return Ui.Dikey(12,
                Ui.Form((hedef, AlanGenisligi.Genis), (miktar, AlanGenisligi.Genis), (aciklama, AlanGenisligi.Genis)),
                Ui.Yatay(8, uygula),
                Ui.Ipucu("İki stok hareketi yazılır; hedef silonun ağırlıklı ortalamaları ve maliyeti kaynak silonun değerleriyle yeniden hesaplanır. Fumigasyon kilitli silodan çıkış yapılamaz."));
        }

        static UIElement SayimFormu(Uygulama app, SayfaBaglami b, Kayit secili)
        {
            // The gap height is read from the page parameters, so it survives the redraw that the
            // calculate button triggers.
            decimal? bosluk = Rp.Sayi(b.Al("bosluk"));
            var kutu = Ui.Sayi("Ölçülen boşluk yüksekliği (m)", bosluk, 2, "m");
            kutu.SabitBasamak = false;
            long siloId = secili.Id;
            var hesapla = Ui.Buton("Tahmini tonu hesapla", "ikincil", "olcu", () =>
            {
                // Writing the silo id into the parameters keeps this silo selected after the
                // redraw, even when the selection first came from the entity id.
                b.Parametreler["silo"] = siloId.ToString(Bicim.Kultur);
                // A cleared box stores null, so the next draw shows only the form without an
                // estimate.
                b.Parametreler["bosluk"] = kutu.Deger.HasValue ? Cevir.Metin(kutu.Deger.Value) : null;
                b.Yenile();
            });
            var govde = Ui.Dikey(12, Ui.Form((kutu, AlanGenisligi.Genis)), Ui.Yatay(8, hesapla));
            if (bosluk == null) return govde;
            var tahmin = Rp.SayimTahmin(app, secili, bosluk.Value);
            // A null estimate stops here with a warning, and no correction can be offered.
            if (tahmin == null)
            {
                govde.Children.Add(Ui.Uyari("Silo geometrisi (iç çap, silindir yüksekliği) ve ortalama hektolitre gerekli.", "uyari"));
                return govde;
            }
            // Compares the absolute percentage with the threshold; a difference of -3.2% against a
            // 2% threshold counts as exceeded.
            bool esikAsildi = Math.Abs(tahmin.FarkYuzde) > tahmin.Esik;
            govde.Children.Add(Ui.TanimListesi(
                ("Tahmini hacim", Tr.SayiKisa(tahmin.Hacim, 1) + " m³"),
                ("Tahmini stok", Tr.SayiBicim(tahmin.TahminiKg, 0) + " kg"),
                ("Kitap stoğu", Tr.SayiBicim(secili.Ondalik("stok_kg"), 0) + " kg"),
                ("Fark", Ui.Rozet(Tr.SayiBicim(tahmin.FarkKg, 0) + " kg (%" + Tr.SayiKisa(tahmin.FarkYuzde, 2) + ")",
                    esikAsildi ? "kirmizi" : "yesil", true))));
            // Only managers get the write button; other users see the threshold warning instead.
            // Within the threshold no action is offered at all.
            if (esikAsildi && Rp.Yonetici(app))
            {
                // Copies the gap height into a local that the button's closure captures.
                decimal deger = bosluk.Value;
                govde.Children.Add(Ui.Yatay(8, Ui.Buton("Sayım düzeltmesini onayla ve yaz", "tehlike", "onay", () => SayimYaz(app, b, siloId, deger))));
            }
            else if (esikAsildi)
                govde.Children.Add(Ui.Uyari("Fark sayım eşiğini (%" + Tr.SayiKisa(tahmin.Esik, 2) + ") aşıyor; düzeltmeyi yönetici onaylar.", "uyari"));
            return govde;
        }

        /// <summary>Sayım düzeltmesini stok defterine yazar.</summary>
        public static decimal SayimDuzelt(Uygulama app, long siloId, decimal bosluk)
        {
            // Both checks run before any lookup, so a user without permission gets an error before
            // anything is read or written.
            if (!Rp.Rol(app, "uretim")) throw new Hata("Transfer ve sayım için üretim şefi ya da yönetici yetkisi gerekir.");
            if (!Rp.Yonetici(app)) throw new Hata("Sayım düzeltmesini yalnızca yönetici onaylayabilir.");
            var silo = app.Bul("silo", siloId);
            var tahmin = silo == null ? null : Rp.SayimTahmin(app, silo, bosluk);
            // A missing silo and a missing estimate raise the same error.
            if (silo == null || tahmin == null) throw new Hata("Silo geometrisi (çap, yükseklik) ve ortalama hektolitre olmadan sayım yapılamaz.");
            // Writes one movement of type sayim_duzeltme whose amount is the estimated difference
            // rounded to whole kilograms. The source document is stamped "SY-" plus the current
            // time to the minute.
            Rp.HareketYaz(app, new Kayit { ["silo_id"] = siloId, ["urun_id"] = silo["urun_id"], ["tur"] = "sayim_duzeltme",
                ["miktar_kg"] = Rp.Yuvarla(tahmin.FarkKg, 0), ["kaynak_belge"] = "SY-" + Saat.Simdi.ToString("yyMMdd-HHmm", Bicim.Kultur),
                ["aciklama"] = "Yükseklik ölçümüyle sayım: boşluk " + Tr.SayiKisa(bosluk, 2) + " m, tahmini " + Tr.SayiBicim(tahmin.TahminiKg, 0) + " kg" });
            // Returns the unrounded difference, while the written movement holds the rounded
            // value.
            return tahmin.FarkKg;
        }

        static void SayimYaz(Uygulama app, SayfaBaglami b, long siloId, decimal bosluk)
        {
            // Cancelling returns before anything is written and leaves the gap parameter in place.
            if (!Ileti.Sor("Sayım düzeltmesi stok defterine yazılacak ve silo stoğu tahmini değere çekilecek. Emin misiniz?",
                "Sayım düzeltmesi", "Düzeltmeyi yaz", "Vazgeç")) return;
            decimal fark = 0;
            // The result is assigned inside the guarded lambda, so fark stays 0 when the call
            // fails.
            if (KayitIslemleri.Dene(app, () => fark = SayimDuzelt(app, siloId, bosluk)))
            {
                app.Bildir("basari", "Sayım düzeltmesi yazıldı: " + Tr.SayiBicim(fark, 0) + " kg.");
                KayitIslemleri.Duyur("silo", 0);
                KayitIslemleri.Duyur("stok_hareket", 0);
            }
            // The gap parameter is removed whatever the outcome, so the redraw shows an empty
            // count form.
            b.Parametreler.Remove("bosluk");
            b.Yenile();
        }
    }
}
