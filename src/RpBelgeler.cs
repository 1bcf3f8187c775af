/*
 * Renders two printable documents onto a BelgeYazici: an intake receipt for one intake record, and
 * a settlement statement for a payment record. KabulFisi recomputes weights and prices through
 * KabulHesapla and looks up the counterparty with app.Bul. It then writes header boxes, a weighing
 * table, the analysis and a breakdown, followed by either totals or a rejection note.
 * HakedisDokumu reads stored amounts from the settlement record and from each intake linked
 * through its line items, then lists deductions down to the net payable. Free text is escaped
 * through K before it is written.
 */
using System.Collections.Generic;
using System.Linq;
using CY.Belge;
using CY.Veri;
using static RandimanPro.Rp;

namespace RandimanPro;

/// <summary>Kabul fişi ve hakediş dökümü üretimi.</summary>
public static class RpBelgeler
{
    /// <summary>
    /// Turns null into an empty string before escaping, so callers can pass cari?.Metin(...)
    /// directly when the counterparty lookup returned nothing.
    /// </summary>
    static string K(string s) => BelgeBicim.Kacis(s ?? string.Empty);

    /// <summary>Kabul fişi; ret kararında ret tutanağı olarak basılır.</summary>
    public static void KabulFisi(BelgeYazici b, Kayit k, Uygulama app)
    {
        // The net weights, breakdown rows and every total below are read from hs, not from stored
        // fields of k; only the raw scale readings, sack data and analysis values come from k.
        var hs = KabulHesapla(app, k);
        // cari may be null, so every use goes through ?. and then through K or Imza.
        var cari = app.Bul("cari", k.Tam("cari_id"));
        // Exact match on "ret"; any other value, including an empty one, takes the acceptance
        // path.
        bool ret = k.Metin("karar") == "ret";
        if (ret) b.Paragraf("**RET TUTANAĞI**", Hiza.Orta, ek: 14);

        b.IkiSutun(sol => sol.Kutu("Teslim eden", x => x.TanimTablosu(new[]
            {
                ("Ünvan", K(cari?.Metin("unvan"))),
                ("TCKN / VKN", K(cari?.Metin("tckn_vkn"))),
                ("Menşei", K((k.Metin("mensei_il") + " / " + k.Metin("mensei_ilce") + " / " + k.Metin("mensei_koy")).Trim(' ', '/'))),
                ("Kaynak", app.Goster("kabul", "kaynak_tur", k["kaynak_tur"])),
            })),
            sag => sag.Kutu("Fiş", x => x.TanimTablosu(new[]
            {
                ("Fiş no", "**" + K(k.Metin("no")) + "**"),
                ("Numune no", K(k.Metin("numune_no"))),
                ("Zaman", Tr.TarihSaatBicim(k["tarih_saat"])),
                ("Plaka / şoför", K(k.Metin("plaka") + " · " + k.Metin("sofor_ad"))),
                ("Ürün", K(app.GorunumAdi("urun", k.Tam("urun_id")))),
            })));

        // The index list covers the first five columns, which hold numbers; the text column Tartı
        // (index 5) is not in it.
        b.Kutu("Tartım", x => x.Tablo(new[] { "Dolu tartım", "Boş tartım", "Araç net", "Çuval (dara)", "Net ürün", "Tartı" },
            new[]
            {
                new[]
                {
                    Tr.SayiBicim(k.Ondalik("dolu_tarti_kg"), 0) + " kg",
                    Tr.SayiBicim(k.Ondalik("bos_tarti_kg"), 0) + " kg",
                    Tr.SayiBicim(hs.NetKg, 0) + " kg",
                    k.Tam("cuval_adedi") + " × " + Tr.SayiKisa(k.Ondalik("cuval_dara_kg"), 2),
                    "**" + Tr.SayiBicim(hs.NetUrunKg, 0) + " kg**",
                    k.Metin("tarti_kaynak") == "kantar" ? "Kantar göstergesi" : "Elle giriş",
                },
            }, new[] { 0, 1, 2, 3, 4 }));

        var analiz = new List<(string, string)>();
        // Analiz supplies (field, label, unit) triples; fields left empty on the record are
        // skipped, so only entered measurements are printed.
        foreach (var (alan, ad, birim) in Analiz)
        {
            var v = k[alan];
            if (Cevir.NullVeyaBos(v)) continue;
            // canli_bocek is treated as a flag, where nonzero prints "Var" and zero prints "Yok".
            // Every other field prints its value with at most two decimals, followed by its unit.
            analiz.Add((ad, alan == "canli_bocek" ? (Cevir.Tam(v) != 0 ? "Var" : "Yok") : Tr.SayiKisa(Cevir.Ondalik(v), 2) + " " + birim));
        }
        var dokum = hs.Satirlar.Select(r => new[] { r.Ad, Tr.SayiKisa(r.Deger, 2), r.Bant, r.Metin }).ToList();

        b.IkiSutun(
            sol => sol.Kutu("Analiz sonuçları", x => { if (analiz.Count > 0) x.TanimTablosu(analiz); else x.Paragraf("Analiz girilmedi."); }),
            sag => sag.Kutu("Prim / kesinti dökümü", x => { if (dokum.Count > 0) x.Tablo(new[] { "Parametre", "Değer", "Bant", "Etki" }, dokum, new[] { 1 }); else x.Paragraf("Eşleşen bant yok."); }));

        if (ret)
        {
            var gerekce = k.Metin("karar_gerekcesi");
            // A typed reason wins. If it is empty, the reasons collected in hs.Ret are joined with
            // commas instead.
            b.Not("**Ret gerekçesi:** " + K(gerekce.Length > 0 ? gerekce : string.Join(", ", hs.Ret)) +
                  ". Ret edilen mal için stok ve cari kaydı yapılmamıştır.");
        }
        else
        {
            var ozet = new List<(string, string)>
            {
                ("Net ürün", Tr.SayiBicim(hs.NetUrunKg, 0) + " kg"),
                ("Nem düşümü",       "− " + Tr.SayiBicim(hs.NemDusumKg, 0) + " kg"),
                ("Yabancı madde düşümü", "− " + Tr.SayiBicim(hs.YabanciDusumKg, 0) + " kg"),
            };
            // Moisture and foreign-matter deductions are always listed, even at zero; the other
            // deduction appears only when it is positive.
            if (hs.DigerDusumKg > 0m) ozet.Add(("Diğer düşüm", "− " + Tr.SayiBicim(hs.DigerDusumKg, 0) + " kg"));
            ozet.Add(("Ödenecek miktar", Tr.SayiBicim(hs.OdenecekKg, 0) + " kg"));
            // Without a price, no money rows are printed, and the closing note depends on whether
            // the intake is a deposit (emanet) or awaits a price list.
            if (hs.FiyatVar)
            {
                ozet.Add(("Baz fiyat", Tr.ParaBicim(hs.BazFiyatTon, "₺") + "/ton"));
                ozet.Add(("Prim / kesinti", "+" + Tr.ParaBicim(hs.PrimTlTon, "₺") + " / −" + Tr.ParaBicim(hs.KesintiTlTon, "₺") +
                    (hs.YuzdeEtki != 0m ? " / %" + Tr.SayiKisa(hs.YuzdeEtki, 2) : string.Empty)));
                ozet.Add(("Birim fiyat", Tr.ParaBicim(hs.BirimFiyatTon, "₺") + "/ton"));
                if (hs.NakliyeKesinti > 0m) ozet.Add(("Nakliye kesintisi", "− " + Tr.ParaBicim(hs.NakliyeKesinti, "₺")));
                ozet.Add(("Tutar", Tr.ParaBicim(hs.Tutar, "₺")));
                b.Toplamlar(ozet);
                // Repeats hs.Tutar in words after "Yalnız".
                b.Not("Yalnız " + Tr.Yaziyla(hs.Tutar) + ".");
            }
            else
            {
                b.Toplamlar(ozet);
                b.Not(k.Metin("kaynak_tur") == "emanet"
                    ? "**Emanet:** ödenecek miktar emanet buğday bakiyesine yazılmıştır."
                    : "**Fiyat:** fiyat sonra belirlenecek (fiyat listesi açıklanınca hesaplanır).");
            }

            // The silo name is shown only when silo_id is nonzero and a name is found; otherwise a
            // dash is printed.
            var silo = app.GorunumAdi("silo", k.Tam("silo_id"));
            b.Paragraf("Silo: **" + K(k.Tam("silo_id") != 0 && silo.Length > 0 ? silo : "—") + "** · Karar: " +
                       app.Goster("kabul", "karar", k["karar"]) +
                       (k.Metin("karar_gerekcesi").Length > 0 ? " (" + K(k.Metin("karar_gerekcesi")) + ")" : string.Empty));
        }

        // This note and the signature lines are printed for both rejected and accepted intakes.
        b.Not("Şahit numune " + K(k.Metin("numune_no")) + " numarasıyla saklanmaktadır; analize itirazda bu numune yeniden analiz edilir. Kişisel verileriniz KVKK aydınlatma metni kapsamında işlenir.");
        b.Imzalar(new Imza("Teslim eden", cari?.Metin("unvan")), new Imza("Teslim alan (kantar / alım)"));
    }

    /// <summary>Hakediş dökümü (kesintileri, e-Müstahsil'in yerine geçmez).</summary>
    public static void HakedisDokumu(BelgeYazici b, Kayit m, Uygulama app)
    {
        // As in the receipt, cari may be null, so each field is guarded with ?. and an empty
        // fallback.
        var cari = app.Bul("cari", m.Tam("cari_id"));
        b.IkiSutun(
            sol => sol.Kutu("Çiftçi", x => x.TanimTablosu(new[]
            {
                ("Ad soyad", K(cari?.Metin("unvan"))),
                ("TCKN", K(cari?.Metin("tckn_vkn"))),
                ("ÇKS no", K(cari?.Metin("cks_no"))),
                ("Adres", K(((cari?.Metin("koy_mahalle") ?? string.Empty) + " " + (cari?.Metin("ilce") ?? string.Empty) + " / " + (cari?.Metin("il") ?? string.Empty)).Trim(' ', '/'))),
            })),
            sag => sag.Kutu("Hakediş", x => x.TanimTablosu(new[]
            {
                ("Hakediş no", "**" + K(m.Metin("no")) + "**"),
                ("Tarih", Tr.TarihBicim(m["tarih"])),
                ("Kabul dönemi", Tr.TarihBicim(m["donem_bas"]) + " – " + Tr.TarihBicim(m["donem_bit"])),
                ("e-Müstahsil", app.Goster("mustahsil_makbuz", "e_mustahsil_durum", m["e_mustahsil_durum"]) +
                                (Cevir.Bos(m["e_mustahsil_no"]) ? string.Empty : " · " + K(m.Metin("e_mustahsil_no")))),
            })));

        decimal toplam = 0m;
        var satirlar = new List<IReadOnlyList<string>>();
        // Each line item points to an intake through kabul_id. Items whose intake cannot be found
        // are skipped, so they add neither a row nor kilograms to the total.
        foreach (var kalem in app.Kalemler("mustahsil_makbuz", m.Id))
        {
            var k = app.Bul("kabul", kalem.Tam("kabul_id"));
            if (k is null) continue;
            // The kilogram total is summed here from each intake's stored odenecek_kg. The money
            // rows below instead come straight from fields on m, so the two are never reconciled
            // in this method.
            toplam += k.Ondalik("odenecek_kg");
            satirlar.Add(new[]
            {
                K(k.Metin("no")), Tr.TarihBicim(Gun(k["tarih_saat"])), K(app.GorunumAdi("urun", k.Tam("urun_id"))),
                Tr.SayiBicim(k.Ondalik("net_urun_kg"), 0), Tr.SayiBicim(k.Ondalik("odenecek_kg"), 0),
                Tr.ParaBicim(k["birim_fiyat_ton"], "₺"), Tr.ParaBicim(k["tutar"], "₺"),
            });
        }
        b.Tablo(new[] { "Kabul", "Tarih", "Ürün", "Net kg", "Ödenecek kg", "TL/ton", "Tutar" }, satirlar, new[] { 3, 4, 5, 6 });

        // Rates and amounts are printed as stored on m; no deduction is computed here.
        var ozet = new List<(string, string)>
        {
            ("Toplam ödenecek", Tr.SayiBicim(toplam, 0) + " kg"),
            ("Brüt tutar", Tr.ParaBicim(m["brut_tutar"], "₺")),
            ("Stopaj (%" + Tr.SayiKisa(m.Ondalik("stopaj_orani"), 2) + ")", "− " + Tr.ParaBicim(m["stopaj_tutar"], "₺")),
            ("Bağ-Kur (%" + Tr.SayiKisa(m.Ondalik("bagkur_orani"), 2) + ")", "− " + Tr.ParaBicim(m["bagkur_tutar"], "₺")),
            ("Borsa tescil (%" + Tr.SayiKisa(m.Ondalik("borsa_orani"), 2) + ")", "− " + Tr.ParaBicim(m["borsa_tutar"], "₺")),
        };
        // Advance offset and other deduction rows appear only when their amounts are positive; the
        // other deduction's label includes its escaped description.
        if (m.Ondalik("avans_mahsup") > 0m) ozet.Add(("Avans mahsubu", "− " + Tr.ParaBicim(m["avans_mahsup"], "₺")));
        if (m.Ondalik("diger_kesinti") > 0m) ozet.Add(("Diğer: " + K(m.Metin("diger_kesinti_aciklama")), "− " + Tr.ParaBicim(m["diger_kesinti"], "₺")));
        ozet.Add(("Net ödenecek", Tr.ParaBicim(m["net_odenecek"], "₺")));
        b.Toplamlar(ozet);
        b.Not("Yalnız " + Tr.Yaziyla(m["net_odenecek"]) + ".");
        // The IBAN is appended only when the field is not empty.
        b.Paragraf("Ödeme: " + app.Goster("mustahsil_makbuz", "odeme_sekli", m["odeme_sekli"]) + " · vade " + Tr.TarihBicim(m["odeme_vadesi"]) +
                   (Cevir.Bos(m["iban"]) ? string.Empty : " · IBAN " + K(m.Metin("iban"))));
        b.Not("Kesinti oranları firma ayarlarındaki parametrelerdir; yasal oranlar değiştiğinde mali müşavir onayıyla güncellenir. Bu döküm e-Müstahsil makbuzunun yerine geçmez.");
        b.Imzalar(new Imza("Çiftçi", cari?.Metin("unvan")), new Imza("Muhasebe / onay"));
    }
}
