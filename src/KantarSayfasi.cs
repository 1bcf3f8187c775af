/*
 * Builds the weighbridge page, where trucks are weighed in and out and a price can be previewed.
 * Kuyruk loads the receipts in "kantarda" state together with their calculation, wait time and
 * silo suggestion, and Ciz turns them into statistics and a table. BosTartim is the per-row
 * completion step, and YeniAracFormu saves the first (full) weighing. The simulator round-trips
 * its inputs through the page parameters: the Hesapla button writes them and refreshes, then
 * SimulasyonGirdisi reads them back on the next Ciz without saving anything.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using CY.Arayuz;
using CY.Veri;

namespace RandimanPro;

/// <summary>
/// Kantar ekranı: dolu tartım alma, analiz girişi, fiyat önizleme (simülasyon).
/// Gerçek tartı okuma yol haritasındadır; bugün dolu/boş tartım elle girilir ve
/// "tartı kaynağı" manuel olarak işaretlenir — ticari şeffaflık.
/// </summary>
public static class KantarSayfasi
{
    /// <summary>(kabul, hesap, bekleme_dk, silo_onerisi)</summary>
    public sealed record KuyrukSatiri(Kayit Kabul, Rp.KabulHesabi Hesap, int Dakika, string? SiloOnerisi);

    /// <summary>
    /// Takes at most 50 receipts in "kantarda" state, oldest first, so the longest-waiting truck
    /// heads the table.
    /// </summary>
    public static List<KuyrukSatiri> Kuyruk(Uygulama app)
    {
        var liste = new List<KuyrukSatiri>();
        foreach (var k in app.Listele("kabul", new Kosul { ["durum"] = "kantarda" }, "tarih_saat ASC", 50))
        {
            var hesap = Rp.KabulHesapla(app, k);
            // Bekleme süresi kabul anından hesaplanır.
            var an = Cevir.Tarih(k["tarih_saat"]) ?? Saat.Simdi;
            // Seconds are turned into minutes rounded away from zero: 90 s gives 1.5, which
            // becomes 2, and 149 s becomes 2.
            var dk = (int)Math.Round((Saat.Simdi - an).TotalSeconds / 60, MidpointRounding.AwayFromZero);
            string? onerilen = null;
            // Receipts whose suggested decision is "ret" get no silo suggestion.
            if (hesap.Oneri != "ret")
            {
                // Works on a copy so the listed record keeps its stored values. The net weight is
                // estimated as the full weight minus 15,000, floored at zero: 40,000 kg gives
                // 25,000 and 12,000 kg gives 0. Only one suggestion is asked for.
                var oneriler = Rp.SiloOneriler(app,
                    k.Kopya().Birlestir(new Kayit { ["kalite_grubu"] = hesap.KaliteGrubu, ["net_urun_kg"] = Math.Max((k.Ondalik("dolu_tarti_kg")) - 15_000m, 0m) }),
                    1);
                onerilen = oneriler.Count > 0 ? oneriler[0].Silo.Metin("kod") : null;
            }
            liste.Add(new KuyrukSatiri(k, hesap, dk, onerilen));
        }
        return liste;
    }

    /// <summary>
    /// Active products in the "hububat" group, sorted by name. These feed both the simulator's
    /// default product and its dropdown.
    /// </summary>
    public static List<Kayit> Hububatlar(Uygulama app) =>
        app.Listele("urun", new Kosul { ["grup"] = "hububat", ["aktif"] = 1 }, "ad ASC");

    /// <summary>
    /// Builds an unsaved receipt from page parameters. A missing or non-numeric "urun" falls back
    /// to the first grain, or to 0 when there is none, which Simulator shows as its empty state.
    /// </summary>
    public static Kayit SimulasyonGirdisi(Uygulama app, SayfaBaglami b)
    {
        var urunId = Cevir.SayisalMi(b.Al("urun")) ? Cevir.Tam(b.Al("urun")) : 0;
        if (urunId == 0) urunId = Hububatlar(app).FirstOrDefault()?.Id ?? 0;
        // An empty "kaynak" parameter also falls back to "ciftci" two lines below.
        var kaynak = Rp.Metin(b.Al("kaynak", "ciftci"));
        var k = new Kayit
        {
            ["urun_id"] = urunId,
            ["kaynak_tur"] = kaynak.Length > 0 ? kaynak : "ciftci",
            ["_net_kg"] = Rp.Sayi(b.Al("net")) ?? 25_000m,
            ["tarih_saat"] = Tr.Simdi()
        };
        // Any analysis value that is missing or unreadable takes its default from
        // SimulasyonOrnekleri.
        foreach (var (alan, varsayilan) in SimulasyonOrnekleri)
            k[alan] = Rp.Sayi(b.Al(alan)) ?? varsayilan;
        return k;
    }

    public static object Ciz(Uygulama app, SayfaBaglami b)
    {
        var para = Rp.ParaGorur(app);
        var yaz = app.Kimlik.Izin("kabul", "yaz");
        // Today's midnight string, compared with ">=" so each daily figure counts only records
        // dated today.
        var bugun = Tr.Bugun() + " 00:00:00";

        var kuyruk = Kuyruk(app);
        var bugunTamam = app.Say("kabul", new Kosul { ["tarih_saat >="] = bugun, ["durum"] = "tamamlandi" });
        // Today's tonnage leaves out rejected receipts, while the "Bugün ret" count below filters
        // only on the decision, whatever the state.
        var bugunTon = app.Topla("kabul", "net_urun_kg", new Kosul
        {
            ["tarih_saat >="] = bugun, ["durum"] = "tamamlandi", ["karar !="] = "ret"
        });

        var istatistik = Ui.DengeliIzgara(new[]
        {
            Ui.Istatistik("Kuyrukta", kuyruk.Count.ToString(Bicim.Kultur), "saat", "sari", "Dolu tartıldı, analiz / boş tartım bekliyor"),
            Ui.Istatistik("Bugün tamamlanan", bugunTamam.ToString(Bicim.Kultur), "kamyon", "yesil"),
            Ui.Istatistik("Bugün alınan", Rp.Ton(bugunTon), "bugday", "mavi"),
            Ui.Istatistik("Bugün ret", app.Say("kabul", new Kosul { ["tarih_saat >="] = bugun, ["karar"] = "ret" }).ToString(Bicim.Kultur), "uyari", "kirmizi")
        }, kolon: 4);

        // --- Kantarda bekleyenler (boş tartım girilebilir) --------------------
        var satirlar = new List<object[]>();
        foreach (var (k, hesap, dk, onerilen) in kuyruk)
        {
            // Copied into a local so each row's button lambdas keep their own receipt id.
            var id = k.Id;
            var fis = Ui.Dikey(0,
                Ui.Baglanti(k.Metin("no"), () => Gezgin.Ac("kabul", id)),
                Ui.Yazi(k.Metin("numune_no"), kucuk: true));
            var karar = Ui.Dikey(2, Ui.SecimRozeti(app, "kabul", "karar", hesap.Oneri));
            // The unit price appears only for users allowed to see money and only when the
            // calculation found a price.
            if (para && hesap.FiyatVar)
                karar.Children.Add(Ui.Yazi(Tr.ParaBicim(hesap.BirimFiyatTon, "₺") + "/t", kucuk: true));

            // Stays null for users without write permission, so that row's last cell is empty; the
            // "!" only silences the nullability check.
            UIElement? eylem = null;
            if (yaz)
            {
                // Pre-filled with any empty weight already stored. The Tamamla lambda reads
                // bos.Deger at click time, not at build time.
                var bos = Ui.Sayi(null, k.OndalikVeyaNull("bos_tarti_kg"), 0);
                bos.Width = 100;
                bos.Kutu.ToolTip = "Boş tartım (kg)";
                eylem = Ui.Yatay(6, bos,
                    Ui.Buton("Tamamla", "basari", "tik", () => BosTartim(app, b, id, bos.Deger)),
                    Ui.Buton("Analiz", "hayalet", "laboratuvar", () =>
                    {
                        // The page refreshes only when the edit dialog reports a change.
                        if (Gezgin.Duzenle("kabul", id)) b.Yenile();
                    }));
            }
            satirlar.Add(new object[]
            {
                fis,
                k.Metin("plaka"),
                Ui.IkiSatir(app.GorunumAdi("cari", k.Tam("cari_id")), app.GorunumAdi("urun", k.Tam("urun_id"))),
                Tr.SayiBicim(k.Ondalik("dolu_tarti_kg"), 0),
                Ui.Rozet(dk + " dk", dk > 60 ? "kirmizi" : dk > 30 ? "sari" : "gri", true),
                karar,
                onerilen ?? "—",
                eylem!
            });
        }
        var tablo = Ui.Tablo(new[]
        {
            new TabloSutunu("Fiş / numune"), new TabloSutunu("Plaka"),
            new TabloSutunu("Teslim eden / ürün", false, "2*", 170d), new TabloSutunu("Dolu kg", true),
            new TabloSutunu("Bekleme"), new TabloSutunu("Analiz / fiyat"),
            new TabloSutunu("Silo önerisi"), new TabloSutunu("Boş tartım")
        }, satirlar, null, null, "Kantarda bekleyen araç yok.");

        var icerik = Ui.Dikey(16,
            istatistik,
            Ui.Kart(Ui.GenisTablo(tablo), "Araç kuyruğu"));

        if (yaz) icerik.Children.Add(Ui.Kart(YeniAracFormu(app, b), "Yeni araç — dolu tartım"));

        icerik.Children.Add(Ui.Kart(Simulator(app, b, para),
            "Fiyat simülatörü — analiz değerlerinin fiyata etkisi (kayıt açmaz)"));

        var sayfa = new SayfaIcerigi(icerik);
        sayfa.Aksiyonlar.Add(Ui.Buton("Tüm kabuller", "hayalet", "liste",
            () => Gezgin.Liste("kabul")));
        return sayfa;
    }

    /// <summary>
    /// Tries to store the empty weight and close the receipt in a single update, then rereads the
    /// record to report net kg, silo and amount, which this method does not compute itself.
    /// </summary>
    private static void BosTartim(Uygulama app, SayfaBaglami b, long id, decimal? bos)
    {
        var para = Rp.ParaGorur(app);
        try
        {
            Rp.Guncelle(app, "kabul", id, new Kayit { ["bos_tarti_kg"] = bos, ["durum"] = "tamamlandi" });
            var k = app.Bul("kabul", id);
            app.Bildir("basari", k?.Metin("no") + " tamamlandı: " +
                Tr.SayiBicim(k?.Ondalik("net_urun_kg") ?? 0, 0) + " kg → " +
                app.GorunumAdi("silo", k?.Tam("silo_id") ?? 0) + (para ? ", tutar " + Tr.ParaBicim(k?["tutar"], "₺") : "") + ".");
        }
        catch (Hata h)
        {
            // Fiş tamamlanamazsa boş tartım yine yazılır, kayıt "kantarda" kalır.
            try
            {
                // Fallback after a failure: only the weight is stored, so the entry is not lost
                // and the receipt stays in the queue. A second failure is reported as an error.
                Rp.Guncelle(app, "kabul", id, new Kayit { ["bos_tarti_kg"] = bos });
                app.Bildir("uyari", "Boş tartım kaydedildi ama fiş tamamlanamadı: " + Rp.HataMetni(h));
            }
            catch (Hata h2) { app.Bildir("hata", Rp.HataMetni(h2)); }
        }
        // Announced and refreshed on every path, so other views pick up whatever partial write
        // happened.
        KayitIslemleri.Duyur("kabul", id);
        KayitIslemleri.Duyur("silo");
        b.Yenile();
    }

    /// <summary>
    /// Form for the full weighing. Field values are read only when the button is clicked.
    /// </summary>
    private static UIElement YeniAracFormu(Uygulama app, SayfaBaglami b)
    {
        var v = app.Varlik("kabul");
        var plaka = Ui.Metin("Plaka", null, "70 AB 123");
        var cari = Ui.AlanGirdisi(app, v.Alanlar["cari_id"], null);
        var kaynak = Ui.AlanGirdisi(app, v.Alanlar["kaynak_tur"], "ciftci");
        var urun = Ui.AlanGirdisi(app, v.Alanlar["urun_id"], null);
        var dolu = Ui.Sayi("Dolu tartım (kg)", null, 0, "kg");
        var tarti = Ui.AlanGirdisi(app, v.Alanlar["tarti_kaynak"], "elle");
        var sofor = Ui.Metin("Şoför");

        var form = Ui.Form((plaka, 4), (cari.Girdi, 4), (kaynak.Girdi, 4),
            (urun.Girdi, 4), (dolu, 4), (tarti.Girdi, 4), (sofor, 4));

        var kaydet = Ui.Buton("Dolu tartımı kaydet ve numune no ver", "ana", "kaydet", () =>
        {
            if (KayitIslemleri.Dene(app, () =>
            {
                var kaynakTur = Rp.Metin(kaynak.Deger);
                var tartiKaynak = Rp.Metin(tarti.Deger);
                // An id of 0, meaning nothing was chosen, is stored as null. Empty source fields
                // default to "ciftci" and "elle".
                var carid = Cevir.Tam(cari.Deger);
                var urunid = Cevir.Tam(urun.Deger);
                var id = app.Kaydet("kabul", new Kayit
                {
                    ["tarih_saat"] = Tr.Simdi(),
                    ["plaka"] = Rp.Metin(plaka.Deger),
                    ["cari_id"] = carid != 0 ? carid : null,
                    ["kaynak_tur"] = kaynakTur.Length > 0 ? kaynakTur : "ciftci",
                    ["urun_id"] = urunid != 0 ? urunid : null,
                    ["dolu_tarti_kg"] = dolu.Deger,
                    ["tarti_kaynak"] = tartiKaynak.Length > 0 ? tartiKaynak : "elle",
                    ["sofor_ad"] = Rp.Metin(sofor.Deger),
                    ["durum"] = "kantarda"
                });
                // The record is reread after saving because its "no" and "numune_no" are not set
                // in this code.
                var kabul = app.Bul("kabul", id);
                app.Bildir("basari", "Dolu tartım alındı: " + kabul?.Metin("no") + " · numune no " + kabul?.Metin("numune_no") +
                    ". Numune laboratuvara.");
                KayitIslemleri.Duyur("kabul", id);
            })) b.Yenile();
        });

        // The hint states that the weight is typed in by hand, which matches the "elle" default
        // for tarti_kaynak.
        return Ui.Dikey(12, form,
            Ui.Yatay(8, kaydet),
            Ui.Ipucu("Kantar göstergesi bağlantısı (seri port) yol haritasındadır; değer göstergeden okunup elle yazılır, fişte \"elle giriş\" olarak işaretlenir."));
    }

    /// <summary>
    /// Both the order of the simulator inputs and their page-parameter keys come from this list.
    /// SimulasyonGirdisi and Simulator must use the same field names.
    /// </summary>
    public static readonly (string Alan, decimal Varsayilan)[] SimulasyonOrnekleri =
    {
        ("nem", 14.5m), ("hektolitre", 75.4m), ("protein", 13.3m), ("yas_gluten", 29m),
        ("dusme_sayisi", 320m), ("sune", 1.2m), ("yabanci_madde", 1.5m)
    };

    /// <summary>
    /// Nothing is saved here: the calculation runs on the record built from the parameters, and the
    /// inputs survive only through b.Parametreler.
    /// </summary>
    private static UIElement Simulator(Uygulama app, SayfaBaglami b, bool para)
    {
        var giris = SimulasyonGirdisi(app, b);
        var hububatlar = Hububatlar(app);
        var urunSec = Ui.Secim("Hububat", hububatlar.Select(u => new SecimOgesi(u.Id.ToString(Bicim.Kultur), u.Metin("ad"))),
            giris.Tam("urun_id") == 0 ? null : giris.Tam("urun_id").ToString(Bicim.Kultur));
        var kaynakSec = Ui.Secim("Kaynak", new[]
        {
            new SecimOgesi("ciftci", "Çiftçi"), new SecimOgesi("tuccar", "Tüccar"),
            new SecimOgesi("tmo", "TMO")
        }, giris.Metin("kaynak_tur"));
        var net = Ui.Sayi("Net ürün (kg)", giris.Ondalik("_net_kg"), 0, "kg");

        var secimler = new List<(UIElement, AlanGenisligi)> { (urunSec, 6), (kaynakSec, 3), (net, 3) };
        var kutular = new Dictionary<string, SayiAlani>();
        foreach (var (alan, varsayilan) in SimulasyonOrnekleri)
        {
            var sayi = Ui.Sayi(Rp.AnalizAdi(alan) + (string.IsNullOrEmpty(Rp.AnalizBirimi(alan)) ? "" : " (" + Rp.AnalizBirimi(alan) + ")"),
                giris.Ondalik(alan), 2);
            // Turned off so typed analysis values keep the digits the user entered.
            sayi.SabitBasamak = false;
            kutular[alan] = sayi;
            secimler.Add((sayi, 3));
        }

        var hesaplaDugme = Ui.Buton("Hesapla", "ikincil", "hesap", () =>
        {
            // Every input is copied into the parameters before refreshing, because Ciz rebuilds
            // the whole page from them.
            b.Parametreler["urun"] = urunSec.SeciliDeger;
            b.Parametreler["kaynak"] = kaynakSec.SeciliDeger;
            b.Parametreler["net"] = Cevir.Metin(net.Deger);
            foreach (var (alan, kutu) in kutular) b.Parametreler[alan] = Cevir.Metin(kutu.Deger);
            b.Yenile();
        });

        var gorunum = Ui.Dikey(12, Ui.Form(secimler.ToArray()), Ui.Yatay(8, hesaplaDugme));
        // With no product there is nothing to price, so only the inputs and an empty notice are
        // returned.
        if (giris.Tam("urun_id") == 0)
        {
            gorunum.Children.Add(Ui.Bos("Aktif hububat ürün kartı yok.", "bugday"));
            return gorunum;
        }

        var hesap = Rp.KabulHesapla(app, giris);
        // One table row per calculation line: name, value with its unit, matched band and effect
        // text.
        var satirlar = hesap.Satirlar.Select(r => new object[]
        {
            r.Ad, Tr.SayiKisa(r.Deger, 2) + " " + r.Birim, r.Bant, r.Metin
        }).ToList();
        gorunum.Children.Add(Ui.Tablo(new[]
        {
            new TabloSutunu("Parametre"), new TabloSutunu("Değer"),
            new TabloSutunu("Bant"), new TabloSutunu("Etki", false, "*", 0d, true)
        }, satirlar, null, null, "Eşleşen bant yok."));

        var ozet = new List<(string, object)>
        {
            ("Öneri", Ui.SecimRozeti(app, "kabul", "karar", hesap.Oneri)),
            ("Kalite grubu", hesap.KaliteGrubu == null ? "—" : Ui.SecimRozeti(app, "kabul", "kalite_grubu", hesap.KaliteGrubu))
        };
        ozet.Add(("Ödenecek kg", Tr.SayiBicim(hesap.OdenecekKg, 0) + " kg (düşüm " + Tr.SayiBicim(hesap.ToplamDusum, 0) + " kg)"));
        // Price breakdown and total amount are shown only to users who may see money; payable kg
        // and the deduction are shown to everyone.
        if (para)
        {
            ozet.Add(("Birim fiyat", Tr.ParaBicim(hesap.BirimFiyatTon, "₺") + "/ton (baz " + Tr.ParaBicim(hesap.BazFiyatTon, "₺") +
                ", prim " + Tr.ParaBicim(hesap.PrimTlTon, "₺") + ", kesinti " + Tr.ParaBicim(hesap.KesintiTlTon, "₺") + ")"));
            ozet.Add(("Tutar", Ui.Kalin(Tr.ParaBicim(hesap.Tutar, "₺"))));
        }
        gorunum.Children.Add(Ui.TanimListesi(ozet.ToArray()));
        return gorunum;
    }
}
