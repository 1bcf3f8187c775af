/*
 * Builds the WPF pieces of the main module: silo cards with a fill gauge and quality-group colour,
 * a colour legend, two dashboard panels, and detail sections for counterparty, silo, intake,
 * blend, production batch and shipment records. Each builder reads a Kayit record plus Uygulama
 * queries and returns a finished element; several return null when they have nothing to show, and
 * callers must accept that. Brushes come in two ways: group colours are built as frozen brushes
 * from GrupRenkleri, and theme colours are bound with SetResourceReference so they follow theme
 * changes. Click handlers navigate through Gezgin using record ids captured in the handler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CY.Arayuz;
using CY.Belge;
using CY.Veri;

using static CY.Arayuz.Ui;

namespace RandimanPro;

/// <summary>Ana modülün arayüz parçaları: panolar ve kayıt detay bölümleri.</summary>
public static class RpArayuz
{
    /// <summary>Kalite grubu → fırça.</summary>
    public static readonly IReadOnlyDictionary<string, string> GrupRenkleri = new Dictionary<string, string>
    {
        ["yuksek"] = "#2e8b57", ["orta"] = "#3f7fbf", ["dusuk"] = "#d4a72c",
        ["durum"] = "#d9822b", ["karisik"] = "#9a8f80", ["karantina"] = "#c0392b",
        ["emanet"] = "#1aa39a", ["mamul"] = "#7d5ba6"
    };

    /// <summary>
    /// Every call creates a new brush. A null or unknown group falls back to the "karisik" colour,
    /// so the parse never sees a missing key. Freezing makes the brush immutable, which lets WPF
    /// share it without change tracking.
    /// </summary>
    public static SolidColorBrush GrupFircasi(string grup)
    {
        // The hex string comes from GrupRenkleri, so ColorConverter only ever parses one of the
        // eight colours listed there.
        var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(
            GrupRenkleri.TryGetValue(grup ?? "", out var r) ? r : GrupRenkleri["karisik"]));
        b.Freeze();
        return b;
    }

    /// <summary>
    /// The foreground is a resource reference rather than a fixed brush, so the text recolours when
    /// the theme dictionary swaps that key.
    /// </summary>
    private static TextBlock Renkli(string metin, string firca, double boyut = 12.5, bool kalin = false)
    {
        var yazi = Yazi(metin, false, boyut, kalin, true);
        yazi.SetResourceReference(TextBlock.ForegroundProperty, firca);
        return yazi;
    }

    /// <summary>Silo karta görünümü: kapasite dolum oranı ve kalite grup rengi.</summary>
    public static FrameworkElement SiloTupu(Kayit s, Action tikla = null, bool secili = false, bool kucuk = false)
    {
        // Shared by the three caption lines under the tube, so long codes or names are centred and
        // cut with an ellipsis instead of widening the card.
        static TextBlock Ortali(TextBlock p)
        {
            p.TextAlignment = TextAlignment.Center;
            p.HorizontalAlignment = HorizontalAlignment.Center;
            p.TextTrimming = TextTrimming.CharacterEllipsis;
            return p;
        }

        // Capacity in kg with a floor of 1 keeps the division safe. With kapasite_ton 50 and
        // stok_kg 30000 the fill is 30000/50000*100 = 60; a silo with zero capacity and any
        // positive stock reads as 100.
        var kapasiteKg = Math.Max(s.Ondalik("kapasite_ton") * 1000m, 1m);
        var dolum = Math.Min(100m, s.Ondalik("stok_kg") / kapasiteKg * 100m);
        var kilitli = Rp.FumigasyonKilitli(s);

        // Two size presets: the compact one is used by the dashboard strip. The header radius
        // baslik rounds the top of the tube.
        double en = kucuk ? 44 : 64, boy = kucuk ? 96 : 150, baslik = kucuk ? 18 : 26;
        // The inner grid is 4 units smaller than the outer border in each direction, matching the
        // border's 2-unit thickness on each side.
        var icerik = new Grid
        {
            Width = en - 4, Height = boy - 4
        };
        icerik.SetResourceReference(Panel.BackgroundProperty, "CardAltBrush");
        // Bottom-aligned bar whose height scales with fill: 60% of an inner height of 146 gives
        // 87.6. Math.Max stops a negative stock from producing a negative height.
        var dolu = new Border
        {
            VerticalAlignment = VerticalAlignment.Bottom,
            Height = Math.Max(0, (boy - 4) * (double)dolum / 100d),
            Background = GrupFircasi(s.MetinVeyaNull("kalite_grubu") ?? "karisik")
        };
        icerik.Children.Add(dolu);

        // Children are added in paint order: fill bar, then the optional hatch, then the
        // percentage badge, so the badge stays readable on top.
        if (kilitli)
        {
            // Çapraz çizgi doku
            icerik.Children.Add(new Border
            {
                Background = new LinearGradientBrush
                {
                    MappingMode = BrushMappingMode.Absolute,
                    StartPoint = new Point(0, 0), EndPoint = new Point(8, 8),
                    SpreadMethod = GradientSpreadMethod.Repeat,
                    GradientStops =
                    {
                        new GradientStop(Color.FromArgb(90, 200, 40, 40), 0), new GradientStop(Color.FromArgb(90, 200, 40, 40), 0.5),
                        new GradientStop(Colors.Transparent, 0.5), new GradientStop(Colors.Transparent, 1)
                    }
                }
            });
        }

        var yuzde = new Border
        {
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
            CornerRadius = new CornerRadius(6), Padding = new Thickness(4, 0, 4, 0),
            Child = Yazi("%" + Tr.SayiKisa(dolum, 0), false, kucuk ? 11 : 12, true, false)
        };
        yuzde.SetResourceReference(Border.BackgroundProperty, "CardBrush");
        icerik.Children.Add(yuzde);
        // The inner corners are 2 smaller than the outer border's top radius, which matches the
        // border thickness so the content follows the rounded outline.
        KoseleriKirp(icerik, new CornerRadius(baslik - 2, baslik - 2, 4, 4));

        var silo = new Border
        {
            Width = en, Height = boy, BorderThickness = new Thickness(2),
            CornerRadius = new CornerRadius(baslik, baslik, 6, 6),
            Child = icerik, Margin = new Thickness(0, 0, 0, 4), HorizontalAlignment = HorizontalAlignment.Center
        };
        // A locked silo gets the danger outline; together with the hatch this is what the legend
        // calls red-framed and hatched.
        silo.SetResourceReference(Border.BorderBrushProperty, kilitli ? "DangerBrush" : "LineStrongBrush");

        var yigin = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
        yigin.Children.Add(silo);
        yigin.ToolTip = s.Metin("kod") + " " + s.Metin("ad");
        yigin.Children.Add(Ortali(Yazi(s.Metin("kod"), false, 12.8, true)));
        yigin.Children.Add(Ortali(Yazi(s.Metin("ad"), true, 11.2)));
        yigin.Children.Add(Ortali(Yazi(Rp.Ton(s.Ondalik("stok_kg"))
            + " / " + Tr.SayiKisa(s["kapasite_ton"], 0) + " t", true, 11.2)));
        // The protein and hectolitre line appears only for a silo that holds stock and has an
        // average protein value.
        if (s.Ondalik("stok_kg") > 0 && s["ort_protein"] is not null)
            yigin.Children.Add(Ortali(Yazi("P " + Tr.SayiKisa(s["ort_protein"], 1)
                + " · HL " + Tr.SayiKisa(s.Ondalik("ort_hektolitre"), 1), true, 11.2)));
        if (kilitli)
            yigin.Children.Add(Ortali(Renkli("Fumigasyon · " + Tr.TarihSaatBicim(s["fumigasyon_bitis"]), "DangerBrush", 11.2, true)));

        // The card has a fixed size for each preset, so cards line up in a WrapPanel whatever
        // their text length.
        var kutu = new Border
        {
            Width = kucuk ? 100 : 132, Height = kucuk ? 210 : 266,
            Padding = new Thickness(6), CornerRadius = new CornerRadius(10),
            BorderThickness = new Thickness(1), Child = yigin,
            Margin = new Thickness(0, 0, 10, 10), VerticalAlignment = VerticalAlignment.Top
        };
        // Selection is shown by border and background resource keys, bound dynamically like the
        // rest of the theme colours.
        kutu.SetResourceReference(Border.BorderBrushProperty, secili ? "AccentBrush" : "LineBrush");
        kutu.SetResourceReference(Border.BackgroundProperty, secili ? "CardAltBrush" : "CardBrush");
        // Without a click action the card is display-only: no hover behaviour and no tooltip on
        // the card itself, only the one on the inner stack.
        if (tikla is not null)
        {
            Ui.Tiklanabilir(kutu, tikla, "AccentBrush");
            // Ui.Tiklanabilir swaps the border brush on hover; this
            // handler puts the accent border back on mouse leave, so the selected card stays
            // marked.
            if (secili) kutu.MouseLeave += (_, _) => kutu.SetResourceReference(Border.BorderBrushProperty, "AccentBrush");
            kutu.ToolTip = s.Metin("kod") + " " + s.Metin("ad");
        }
        return kutu;
    }

    /// <summary>
    /// Lists seven of the eight groups in GrupRenkleri; the fallback "karisik" colour has no legend
    /// entry.
    /// </summary>
    public static UIElement Lejant()
    {
        var satir = new WrapPanel { Margin = new Thickness(0, 4, 0, 0) };
        // The tuple array sets the display order and the Turkish labels; each entry becomes a
        // 10×10 swatch followed by its label.
        foreach (var (grup, ad) in new (string, string)[]
        {
            ("yuksek", "Yüksek protein"), ("orta", "Orta"), ("dusuk", "Düşük"), ("durum", "Durum"),
            ("karantina", "Karantina"), ("emanet", "Emanet"), ("mamul", "Mamul")
        })
        {
            var kare = new Border
            {
                Width = 10, Height = 10, CornerRadius = new CornerRadius(2),
                Background = GrupFircasi(grup), Margin = new Thickness(0, 0, 4, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            var oge = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 12, 0) };
            oge.Children.Add(kare);
            oge.Children.Add(Yazi(ad, true, 11.5));
            satir.Children.Add(oge);
        }
        // Closing note that explains the fumigation-lock styling drawn by SiloTupu.
        satir.Children.Add(Yazi("· kırmızı çerçeveli ve taralı: fumigasyon kilidi", true, 11.5));
        return satir;
    }

    /// <summary>Özet: hububat silo tupları ve günlük öğütme kapasitesiyle ömrü.</summary>
    public static UIElement PanoSilolar(Uygulama app)
    {
        // Fetches grain silos, quarantine silos and deposit sections together, ordered by sira and
        // then kod, so all three show in the strip.
        var silolar = app.Listele("silo", new Kosul { ["tip"] = new[] { "hububat_silosu", "karantina", "emanet_bolumu" } },
            "sira ASC, kod ASC");
        // With no silos the panel shows an empty-state message instead of a zero summary.
        if (silolar.Count == 0) return Ui.Bos("Silo tanımlı değil.", "depo");
        // Only grain silos count toward the day estimate; quarantine and deposit stock is shown as
        // tubes but left out of the total.
        var toplamHububat = silolar.Where(s => s.Metin("tip") == "hububat_silosu").Sum(s => s.Ondalik("stok_kg"));
        var tupler = new WrapPanel();
        foreach (var s in silolar)
        {
            // Each loop pass has its own s, so every card's click opens the silo dashboard for its
            // own id.
            tupler.Children.Add(SiloTupu(s, () => Gezgin.Sayfa("silo-panosu", new { silo = s.Id }), kucuk: true));
        }
        var gunluk = Rp.Ayar(app, "gunluk_ogutme_ton", 250m);
        // Days of milling left: 750000 kg is 750 t, and at 250 t per day that gives 3.0 days. A
        // daily setting of zero or less gives 0 instead of dividing by zero.
        var gunSayisi = gunluk > 0 ? toplamHububat / 1000m / gunluk : 0m;
        var baslik = ZenginYazi($"Hububat stoğu ", (Rp.Ton(toplamHububat), true),
            $" · günlük {Tr.SayiKisa(gunluk, 0)} t öğütmeyle yaklaşık ",
            (Tr.SayiKisa(gunSayisi, 1) + " gün", true));
        return Dikey(10, baslik,
            YatayKaydirici(tupler));
    }

    /// <summary>Son tamamlanan partilerin randıman ve kayıp tablosu.</summary>
    public static UIElement PanoRandiman(Uygulama app)
    {
        // The six most recent batches whose status is not "devam", newest end time first.
        var partiler = app.Listele("uretim_partisi", new Kosul { ["durum !="] = "devam" }, "bitis DESC", limit: 6);
        var satirlar = new List<object[]>();
        foreach (var p in partiler)
        {
            // The batch's own id is passed, which keeps it out of its line's 30-day
            // average.
            var ort = Rp.RandimanOrt30(app, p.Metin("hat"), p.Id);
            // Difference in points from that average; it stays null when no average is returned,
            // and the column then shows a dash.
            var fark = ort == null ? (decimal?)null : p.Ondalik("randiman") - ort.Value;
            var kayip = "%" + Tr.SayiKisa(p.Ondalik("kayip_orani"));
            satirlar.Add(new object[]
            {
                Ui.IkiSatir(p.Metin("parti_no"), Tr.TarihBicim(Rp.Gun(p["bitis"]))),
                Ui.Rozet("%" + Tr.SayiKisa(p.Ondalik("randiman")), Rp.SapmaRenk(Rp.Sayi(p["randiman_sapma"])), true),
                fark is decimal f ? (f >= 0 ? "+" : "") + Tr.SayiKisa(f) : "—",
                p.Bool("kayip_uyari") ? Ui.Rozet(kayip, "kirmizi", true) : kayip
            });
        }
        // Rows keep the order of partiler, so the selected row index i maps straight to the batch
        // it opens.
        return Ui.Tablo(new TabloSutunu[]
        {
            new("Parti / tarih", false, "*"), new("Randıman", false, "Auto"), new("30 gün farkı", true, "Auto"), new("Kayıp", false, "Auto")
        }, satirlar, onSec: i => Gezgin.Ac("uretim_partisi", partiler[i].Id), bosMetin: "Tamamlanmış parti yok.");
    }

    // ==================================================================
    // Detay — cari kartında özet bölümü
    // ==================================================================

    public static UIElement CariOzeti(Kayit k, Uygulama app)
    {
        var oge = new List<UIElement>();
        // All money figures, including balance, credit limit and open advance, appear only when
        // Rp.ParaGorur allows it.
        if (Rp.ParaGorur(app))
        {
            var bakiye = Rp.CariBakiye(app, k.Id);
            // Balance sign drives colour and caption: positive (counterparty owes) is orange,
            // negative means the business owes, and exactly zero reads as closed.
            oge.Add(Ui.Istatistik("Cari bakiye", Tr.ParaBicim(bakiye, "₺"), "para",
                bakiye > 0 ? "turuncu" : "yesil",
                bakiye > 0 ? "Cari bize borçlu" : bakiye < 0 ? "Biz cariye borçluyuz" : "Kapalı"));
            // The limit card appears only for a positive limit, and turns red once the balance is
            // above it.
            if (k.Ondalik("kredi_limiti") > 0)
                oge.Add(Ui.Istatistik("Kredi limiti", Tr.ParaBicim(k["kredi_limiti"], "₺"), "kalkan",
                    bakiye > k.Ondalik("kredi_limiti") ? "kirmizi" : "mavi"));
            var acik = Rp.AcikAvans(app, k.Id, 0);
            if (acik > 0) oge.Add(Ui.Istatistik("Mahsup edilmemiş avans", Tr.ParaBicim(acik, "₺"), "cuzdan", "mor"));
        }
        var emanet = Rp.EmanetKg(app, k.Id);
        if (emanet > 0)
            oge.Add(Ui.Istatistik("Emanet buğday", Tr.SayiBicim(emanet) + " kg", "depo", "turkuaz"));
        // Sums net product weight over completed intakes whose decision is not a rejection;
        // COALESCE returns 0 when none match, so the card is skipped.
        var teslim = app.Db.DegerOndalik("SELECT COALESCE(SUM(`net_urun_kg`),0) FROM `kabul` "
            + "WHERE `cari_id` = ? AND `durum` = 'tamamlandi' AND `karar` != 'ret'", k.Id);
        if (teslim > 0)
            oge.Add(Ui.Istatistik("Teslim ettiği hububat", Rp.Ton(teslim), "kamyon", "mavi"));
        // Returns null rather than an empty section when no card qualified, so callers must handle
        // a missing summary.
        return oge.Count == 0 ? null : Ui.Bolum("Özet", Ui.Izgara(oge, 2, 10, 0));
    }

    // ==================================================================
    // Detay — silo ve kabul
    // ==================================================================

    /// <summary>Silonun ağırlıklı kalite ortalaması ve son stok hareketleri;
    /// kartli ise iki kart, değilse iki bölüm olarak döner.</summary>
    public static (UIElement Sol, UIElement Sag) SiloDetayParcalari(Uygulama app, Kayit s, bool kartli)
    {
        // Stock is always the first card; cost and lock cards are added only when their role or
        // lock conditions hold.
        var oge = new List<UIElement>
        {
            Ui.Istatistik("Stok", Rp.Ton(s.Ondalik("stok_kg")), "depo", "mavi", "Boş: " + Rp.Ton(Rp.SiloBosKg(s))),
        };
        if (Rp.Rol(app, "alim", "muhasebe", "uretim"))
            oge.Add(Ui.Istatistik("Ortalama maliyet", Tr.ParaBicim(s["ort_maliyet_ton"], "₺") + "/t", "hesap", "turuncu"));
        if (Rp.FumigasyonKilitli(s))
            oge.Add(Ui.Istatistik("Fumigasyon kilidi", Tr.TarihSaatBicim(s["fumigasyon_bitis"]), "kilit", "kirmizi",
                "Bu zamana kadar çıkış yok"));
        // One name/value pair per parameter in Rp.Kalite, read from the matching "ort_" field; a
        // null average shows a dash instead of a number and unit.
        var kaliteTanim = Rp.Kalite.Select(p => (Rp.AnalizAdi(p), (object)(s["ort_" + p] is { } d
            ? Tr.SayiKisa(d, 2) + " " + Rp.AnalizBirimi(p) : "—"))).ToArray();
        // In card mode every statistic sits in one row, with columns equal to the card count; in
        // section mode they wrap two per row.
        var yigin = Dikey(12, Izgara(oge, kartli ? oge.Count : 2, 10), TanimListesi(kaliteTanim));
        // The last eight movements; id DESC breaks ties between movements with the same timestamp
        // so the order is stable.
        var hareketler = app.Listele("stok_hareket", new Kosul { ["silo_id"] = s.Id }, "tarih_saat DESC, id DESC", limit: 8);
        var sonHareketler = hareketler.Select(h => new object[]
        {
            Tr.TarihSaatBicim(h["tarih_saat"]),
            Ui.Rozet(Rp.HareketTur.TryGetValue(h.Metin("tur"), out var ad) ? ad : h.Metin("tur"),
                h.Ondalik("miktar_kg") >= 0 ? "yesil" : "turuncu"),
            Tr.SayiBicim(h.Ondalik("miktar_kg")), h.Metin("kaynak_belge")
        }).ToList();
        var sonHareketTablo = Ui.Tablo(new TabloSutunu[]
        {
            new("Zaman", false, "Auto"), new("Hareket", false, "Auto"), new("Kg", true, "Auto"), "Belge"
        }, sonHareketler, onSec: i => Gezgin.Ac("stok_hareket", hareketler[i].Id), bosMetin: "Hareket yok.",
            dolgu: !kartli);
        // The id is copied to a local so both button handlers capture a plain value.
        var id = s.Id;
        var panoDugmesi = Ui.Buton("Silo panosunda aç", "hayalet", "izgara", () => Gezgin.Sayfa("silo-panosu",
            new { silo = id }));
        // Card mode links to the filtered stock ledger; section mode puts the silo-dashboard
        // button under the table instead.
        if (kartli)
        {
            return (
                Ui.Kart(yigin, "Ağırlıklı kalite ortalaması — " + s.Metin("kod")),
                Ui.Kart(sonHareketTablo, "Son stok hareketleri",
                    Ui.Buton("Stok defteri", "hayalet", "liste",
                        () => Gezgin.Liste("stok_hareket", new { silo_id = id }))));
        }
        return (
            Ui.Bolum("Ağırlıklı kalite ortalaması", yigin),
            Ui.Bolum("Son stok hareketleri", Ui.Dikey(8, sonHareketTablo, panoDugmesi)));
    }

    /// <summary>Kalite ortalaması ve son stok hareketleri alt alta.</summary>
    public static UIElement SiloDetay(Kayit s, Uygulama app)
    {
        // Stacks the section-mode pair vertically with 16 units between them.
        var (sol, sag) = SiloDetayParcalari(app, s, kartli: false);
        return Dikey(16, sol, sag);
    }

    public static UIElement KabulDetay(Kayit k, Uygulama app)
    {
        // Every figure in this section, from table rows to totals, price and flags, comes from
        // this one calculation result.
        var sonuc = Rp.KabulHesapla(app, k);
        var paraGorur = Rp.ParaGorur(app);

        // Each scale row shows name, value, unit and band on the left, and the effect badge with
        // its explanation on the right.
        var satirlar = sonuc.Satirlar.Select(r => new object[]
        {
            Ui.IkiSatir(r.Ad, Tr.SayiKisa(r.Deger) + " " + r.Birim + " · " + r.Bant),
            Ui.Dikey(3, Ui.Rozet(
                    Rp.Etki.TryGetValue(r.Etki, out var ad) ? ad : r.Etki,
                    r.Etki == "ret" ? "kirmizi" : r.Etki == "karantina" ? "mor"
                    : r.TlTon > 0 ? "yesil" : r.TlTon < 0 || r.Kg > 0 ? "turuncu" : "gri"),
                Ui.Yazi(r.Metin, false, 12, false, true))
        }).ToList();
        var tablo = Ui.Tablo(new TabloSutunu[] { new("Parametre / bant", false, "1.1*"), new("Etki / sonuç", false, "1.4*", 0, true) }, satirlar,
            bosMetin: "Analiz değeri girilmemiş ya da skala bandı eşleşmedi.");

        // Weight cards are always shown; the price and amount cards are added only for users
        // allowed to see money.
        var ozet = new List<UIElement>
        {
            Ui.Istatistik("Net ürün", Tr.SayiBicim(sonuc.NetUrunKg) + " kg", "kamyon", "mavi"),
            Ui.Istatistik("Ödenecek", Tr.SayiBicim(sonuc.OdenecekKg) + " kg", "terazi", "mor",
                "Düşüm: " + Tr.SayiBicim(sonuc.ToplamDusum) + " kg"),
        };
        if (paraGorur)
        {
            ozet.Add(Ui.Istatistik("Birim fiyat", Tr.ParaBicim(sonuc.BirimFiyatTon, "₺") + "/t", "etiket", "turuncu",
                "Baz " + Tr.ParaBicim(sonuc.BazFiyatTon, "₺")));
            ozet.Add(Ui.Istatistik("Tutar", Tr.ParaBicim(sonuc.Tutar, "₺"), "para", "yesil"));
        }
        var yigin = Dikey(10, Izgara(ozet, 2, 10), tablo);

        // Silo suggestions are offered only while the intake is at the weighbridge and the
        // suggested outcome is not rejection.
        if (k.Metin("durum") == "kantarda" && sonuc.Oneri != "ret")
        {
            // Asks for at most three suggestions, using the record combined with the calculation's
            // fields; each shows the silo code and its free tonnage.
            var oneriler = Rp.SiloOneriler(app, k.Kopya().Birlestir(sonuc.Alanlar()), 3);
            yigin.Children.Add(ZenginYazi(("Silo önerisi: ", true),
                oneriler.Count == 0 ? "uygun silo yok"
                    : string.Join(" · ", oneriler.Select(x => x.Silo.Metin("kod") + " (" + Rp.Ton(x.BosKg, 0) + " boş)"))));
        }
        // Each matched rejection band is named in the warning, along with who may still accept it
        // conditionally.
        if (sonuc.Ret.Count > 0)
            yigin.Children.Add(Ui.Uyari("Ret bandı eşleşti: " + string.Join(", ", sonuc.Ret)
                + ". Şartlı kabul ancak alım sorumlusu ya da yönetici kararı ve gerekçeyle yapılabilir.", "hata"));
        if (sonuc.Karantina)
            yigin.Children.Add(Ui.Uyari("Karantina gerektiren bulgu: " + string.Join(", ", sonuc.KarantinaNeden)
                + ". Yalnızca karantina silosu seçilebilir.", "uyari"));

        // The counterparty is looked up only when cari_id is set; otherwise cari stays null and
        // the message button is skipped.
        var cari = !Cevir.Bos(k["cari_id"]) ? app.Bul("cari", k.Tam("cari_id")) : null;
        // The message button needs all five: money visibility, a found counterparty, its messaging
        // permission flag, a non-empty phone and a completed intake.
        if (paraGorur && cari is not null && cari.Bool("whatsapp_izin") && Rp.Metin(cari["telefon"]).Length > 0
            && k.Metin("durum") == "tamamlandi")
        {
            var mesaj = "Sayın " + cari.Metin("unvan") + ", " + k.Metin("no") + " nolu kabulünüz: net "
                + Tr.SayiBicim(sonuc.NetUrunKg) + " kg, ödenecek " + Tr.SayiBicim(sonuc.OdenecekKg)
                + " kg, birim fiyat " + Tr.ParaBicim(sonuc.BirimFiyatTon, "₺") + "/ton, tutar "
                + Tr.ParaBicim(sonuc.Tutar, "₺") + ". " + app.Ayar("firma_adi", "");
            // The summary text is escaped with Uri.EscapeDataString so spaces, commas and the
            // currency sign survive in the query string; the phone is used in the form
            // Tr.TelefonUluslararasi returns.
            var adres = "https://wa.me/" + Tr.TelefonUluslararasi(cari.Metin("telefon"))
                + "?text=" + Uri.EscapeDataString(mesaj);
            yigin.Children.Add(Ui.Buton("Çiftçiye WhatsApp ile özet gönder", "ikincil", "whatsapp", () => Ileti.Baglanti(adres)));
        }
        return Ui.Bolum("Parametre bazlı fiyat dökümü", yigin);
    }

    // ==================================================================
    // Detay — paçal ve öğütme partisi
    // ==================================================================

    public static UIElement PacalDetay(Kayit p, Uygulama app)
    {
        // The target product is loaded only when the blend names one; without it the min and max
        // lookups use a null record.
        var urun = !Cevir.Bos(p["hedef_urun_id"]) ? app.Bul("urun", p.Tam("hedef_urun_id")) : null;
        // Maps each analysis key in Rp.Hedefler to the blend's estimate field. Every analysis
        // listed there needs an entry here, or the indexer throws KeyNotFoundException.
        var analizAlan = new Dictionary<string, string>
        {
            ["protein"] = "tahmini_protein", ["yas_gluten"] = "tahmini_gluten",
            ["sedimantasyon"] = "tahmini_sedim", ["dusme_sayisi"] = "tahmini_fn",
            ["sune"] = "tahmini_sune", ["hektolitre"] = "tahmini_hl"
        };
        var satirlar = new List<object[]>();
        foreach (var (analiz, minAlan, maxAlan, hedef) in Rp.Hedefler)
        {
            var tahmin = Rp.Sayi(p[analizAlan[analiz]]);
            var min = minAlan is null ? null : Rp.Sayi(urun?[minAlan]);
            var max = maxAlan is null ? null : Rp.Sayi(urun?[maxAlan]);
            // A missing estimate counts as on-target. The 1e-9 slack absorbs rounding, so an
            // estimate of 12.4999999995 still passes a minimum of 12.5.
            var uygun = tahmin == null
                || ((min == null || tahmin >= min - 0.000000001m) && (max == null || tahmin <= max + 0.000000001m));
            // Builds "≥ min · ≤ max"; the separator appears only when both bounds exist, and with
            // no bounds the cell is empty.
            var aralik = (min is null ? "" : "≥ " + Tr.SayiKisa(min)) + (min != null && max != null ? " · " : "")
                + (max is null ? "" : "≤ " + Tr.SayiKisa(max));
            satirlar.Add(new object[]
            {
                hedef, tahmin == null ? "—" : Tr.SayiKisa(tahmin),
                aralik, uygun ? Ui.Rozet("Uygun", "yesil") : Ui.Rozet("Hedef dışı", "kirmizi")
            });
        }
        var yigin = Dikey(10, Ui.Tablo(new TabloSutunu[] { "Parametre", new("Tahmin", true, "Auto"), "Hedef", new("Durum", false, "Auto") }, satirlar));
        // Tempering water is stored in kg and shown as litres, which treats one kilogram of water
        // as one litre.
        if (p.Ondalik("tav_suyu_kg") > 0)
            yigin.Children.Add(ZenginYazi(("Tav talimatı: ", true), Tr.SayiBicim(p.Ondalik("tav_suyu_kg"), 0)
                + " litre su, " + Tr.SayiKisa(p.Ondalik("tav_bekleme_saat"), 0) + " saat bekleme"
                + (Cevir.Bos(p["tav_bitis"]) ? "" : ", tav bitişi " + Tr.TarihSaatBicim(p["tav_bitis"])) + "."));

        // Kalitenin cevabı: bu paçaldan üretilmiş partilerin mamul analizi
        var sonuc = app.Db.Satir("SELECT AVG(`mamul_protein`) AS p, AVG(`mamul_fn`) AS fn, COUNT(*) AS n "
            + "FROM `uretim_partisi` WHERE `pacal_id` = ? AND `mamul_protein` IS NOT NULL", p.Id);
        if (sonuc is not null && sonuc.Tam("n") > 0)
        {
            yigin.Children.Add(Ui.Ipucu("Bu paçaldan üretilen " + sonuc.Tam("n") + " partinin mamul analizi: protein "
                + Tr.SayiKisa(sonuc.Ondalik("p")) + " (tahmin " + Tr.SayiKisa(p.Ondalik("tahmini_protein")) + "), FN "
                + Tr.SayiKisa(sonuc.Ondalik("fn"), 0) + " (tahmin " + Tr.SayiKisa(p.Ondalik("tahmini_fn"), 0) + ")."));
        }
        return Ui.Bolum("Tahmini kalite ve hedef uyumu", yigin);
    }

    public static UIElement UretimDetay(Kayit u, Uygulama app)
    {
        // The batch's own id is passed here too, as in the dashboard table.
        var ort = Rp.RandimanOrt30(app, u.Metin("hat"), u.Id);
        // The difference is left null when there is no average or the batch yield is not positive,
        // which covers zero and missing yields.
        var fark = ort == null || !(u.Ondalik("randiman") > 0) ? null : (decimal?)(u.Ondalik("randiman") - ort.Value);
        var hedef = u["hedef_randiman"]; var sapma = u["randiman_sapma"];
        var metrikler = new List<UIElement>
        {
            Ui.Istatistik("Ana ürün randımanı", "%" + Tr.SayiKisa(u.Ondalik("randiman")), "yuzde",
                Rp.SapmaRenk(Rp.Sayi(sapma)), "Hedef " + (hedef != null ? "%" + Tr.SayiKisa(hedef) : "—")
                + " · sapma " + (sapma != null ? Tr.SayiKisa(sapma) : "—")),
            Ui.Istatistik("30 gün ortalamasına göre", fark is decimal f ? (f >= 0 ? "+" : "") + Tr.SayiKisa(f) + " puan" : "—",
                "grafik", Rp.SapmaRenk(fark), ort == null ? "Karşılaştırma verisi yok" : "Ortalama %" + Tr.SayiKisa(ort)),
            Ui.Istatistik("Görünmeyen kayıp", Tr.SayiBicim(u.Ondalik("gorunmeyen_kayip_kg")) + " kg", "uyari",
                u.Bool("kayip_uyari") ? "kirmizi" : "gri", "%" + Tr.SayiKisa(u.Ondalik("kayip_orani")) + " (tavlı buğdaya göre)"),
            Ui.Istatistik("Enerji", Tr.SayiKisa(u.Ondalik("kwh_ton"), 1) + " kWh/t", "simsek", "mavi"),
        };
        var yigin = Dikey(10, Ui.Izgara(metrikler, 2, 10));
        // The warning repeats the configured loss threshold, falling back to 1.5 when the setting
        // is absent.
        if (u.Bool("kayip_uyari"))
            yigin.Children.Add(Ui.Uyari("Görünmeyen kayıp eşiği (%" + Tr.SayiKisa(Rp.Ayar(app, "kayip_esik_yuzde", 1.5m)) + ") aşıldı: bunker sayımı yapın, vals ayarını ve kepeğe un kaçışını kontrol edin.", "uyari"));
        // The cost breakdown is limited to accounting and production roles; by-product value is
        // shown with a minus because it is deducted.
        if (Rp.Rol(app, "muhasebe", "uretim"))
        {
            yigin.Children.Add(Ui.TanimListesi(
                ("Hammadde (paçal maliyetiyle)", Tr.ParaBicim(u["hammadde_maliyet"], "₺")),
                ("Yan ürün değeri (düşülür)", "− " + Tr.ParaBicim(u["yan_urun_degeri"], "₺")),
                ("Enerji", Tr.ParaBicim(u["enerji_maliyet"], "₺")),
                ("Ambalaj", Tr.ParaBicim(u["ambalaj_maliyet"], "₺")),
                ("Ton ana ürün maliyeti", Ui.Kalin(Tr.ParaBicim(u["birim_maliyet_ton"], "₺")))));
        }
        // One row per output lot of this batch, with the produced quantity next to the remaining
        // quantity from Rp.LotKalan.
        var lotlar = app.Kalemler("uretim_partisi", u.Id).Select(k => new object[]
        {
            k.Metin("lot_no"), app.GorunumAdi("urun", k.Tam("urun_id")), Tr.SayiBicim(k.Ondalik("miktar_kg")),
            Tr.SayiBicim(Rp.LotKalan(app, k.Id)), Tr.TarihBicim(k["son_kullanma"]), Ui.SecimRozeti(app, "uretim_kalem", "lot_durum", k["lot_durum"])
        }).ToList();
        yigin.Children.Add(Ui.Tablo(new TabloSutunu[]
        {
            new("Lot", false, "Auto"), new("Ürün", false, "*", 120), new("Üretilen kg", true, "Auto"), new("Kalan kg", true, "Auto"),
            new("TETT", false, "Auto"), new("Durum", false, "Auto")
        }, lotlar, bosMetin: "Kayıt bulunamadı.", dolgu: true));
        return Ui.Bolum("Randıman, kayıp ve maliyet", yigin);
    }

    public static UIElement SevkiyatDetay(Kayit s, Uygulama app)
    {
        var yigin = Dikey(10);
        // Any of the three check fields holding any of the three blocking values marks that check
        // as needing approval; its label goes into the warning.
        var onaylanmamis = new[] { ("risk_kontrol", "Kredi limiti"), ("fiyat_kontrol", "Fiyat / maliyet"),
            ("tarti_onay", "Tartı farkı") }.Where(x => (s.Metin(x.Item1)) is "limit_asimi" or "maliyet_alti" or "tolerans_disi")
            .Select(x => x.Item2).ToList();
        var hazirlaniyor = s.Metin("durum") == "hazirlaniyor";
        if (onaylanmamis.Count > 0 && hazirlaniyor)
            yigin.Children.Add(Ui.Uyari("Yönetici onayı gerekli: " + string.Join(", ", onaylanmamis)
                + ". Yönetici \"Sevk edildi\" yaparken onay gerekçesini yazar.", "uyari"));
        // Outside the preparing state the method returns null, so nothing from this section is
        // shown.
        if (!hazirlaniyor) return null;
        // Up to eight lots from Rp.FefoLotlar with no product filter, listed with expiry and
        // remaining kg.
        var lotlar = Rp.FefoLotlar(app, null, 8).Select(l => new object[]
        {
            l.Metin("lot_no"), app.GorunumAdi("urun", l.Tam("urun_id")), Tr.TarihBicim(l["son_kullanma"]),
            Tr.SayiBicim(l.Ondalik("kalan_kg"))
        }).ToList();
        yigin.Children.Add(Ui.Bolum("FEFO lot önerisi (son tüketim tarihi en yakın)",
            Ui.Tablo(new TabloSutunu[] { new("Lot", false, "Auto"), new("Ürün", false, "*", 110), new("TETT", false, "Auto"), new("Kalan kg", true, "Auto") }, lotlar, bosMetin: "Serbest lot yok.", dolgu: true)));
        return yigin.Children.Count == 0 ? null : yigin;
    }
}
