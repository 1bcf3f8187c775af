/*
 * Backs a three-tab payment screen: pricing completed intake records whose price was left open,
 * grouping pending farmer intakes per account into draft payment statements, and exporting
 * approved statements as e-Müstahsil and bulk EFT tables while writing issued receipt numbers
 * back. Ciz reads the "sekme" parameter and hands off to one tab builder. Each tab builder reads
 * its filters from b.Parametreler, queries through the public static methods and builds the
 * controls. Buttons store their choices in b.Parametreler and call b.Yenile(), so the page is
 * redrawn from parameters and no state is kept in fields. TopluFiyatla and HakedisHazirla run
 * their whole loop inside one app.Db.Islem call.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using CY.Arayuz;
using CY.Veri;
using static CY.Arayuz.Ui;
using static RandimanPro.Rp;

namespace RandimanPro;

/// <summary>
/// Ödeme Merkezi: fiyatı sonra belirlenen kabulleri fiyatlama, kabul dönemine göre hakediş
/// (çiftçi ödemesi) hazırlama ve e-müstahsil / toplu EFT listeleri. Üç işlem de bu sayfada
/// toplanır.
/// </summary>
public static class OdemeMerkeziSayfasi
{
	/// <summary>
	/// Invariant culture gives a dot as the decimal separator; Tl and the unit price column then
	/// swap it for a comma.
	/// </summary>
	static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
	/// <summary>
	/// Converts to decimal, rounds to 2 places, prints with fixed two decimals and no thousands
	/// separator, then swaps the dot for a comma; for example 1234.567 becomes "1234,57".
	/// </summary>
	static string Tl(object? x) => Yuvarla(Cevir.Ondalik(x), 2).ToString("0.00", Inv).Replace('.', ',');

	// =================================================================
	//  SEKME: FİYATI BEKLEYENLER
	// =================================================================

	/// <summary>Fiyatı sonra belirlenen tamamlanmış kabuller.</summary>
	public static List<Kayit> FiyatBekleyenler(Uygulama app) =>
		app.Listele("kabul", new Kosul { ["karar"] = "fiyat_bekliyor", ["durum"] = "tamamlandi" },
			"tarih_saat ASC", 200);

	/// <summary>
	/// Returns at most 20 prices for the product that are in force or closed, newest validity start
	/// first. FiyatSekmesi preselects the first one.
	/// </summary>
	public static List<Kayit> UrunFiyatlari(Uygulama app, long urunId) =>
		app.Listele("alim_fiyati", new Kosul { ["urun_id"] = urunId, ["durum"] = new[] { "yururlukte", "kapandi" } },
			"gecerlilik_bas DESC", 20);

	/// <summary>Seçili alım fiyatı için önizleme: yeni hesap + maliyet farkı.</summary>
	public sealed record FiyatOnizlemeSatiri(Kayit Kabul, KabulHesabi? Yeni, decimal MaliyetFarki);

	/// <summary>
	/// Only sees the first 200 pending records, filtered here by product. Each record is
	/// recalculated with the chosen price id merged into k.Kopya() rather than into k itself. A
	/// fiyatId of 0 yields a null Yeni and a zero difference for every row.
	/// </summary>
	public static List<FiyatOnizlemeSatiri> FiyatOnizleme(Uygulama app, long urunId, long fiyatId)
	{
		var sonuc = new List<FiyatOnizlemeSatiri>();
		foreach (var k in FiyatBekleyenler(app))
		{
			if (k.Tam("urun_id") != urunId) continue;
			var yeni = fiyatId == 0 ? null : KabulHesapla(app, k.Kopya().Birlestir(new Kayit { ["alim_fiyati_id"] = fiyatId }));
			// Per-ton cost difference times net tons. For example, a new cost of 5200 against a
			// stored 5000 on 30000 kg gives 200 × 30000 / 1000 = 6000.
			var fark = yeni is null ? 0 : (yeni.BirimMaliyetTon - k.Ondalik("birim_maliyet_ton")) * k.Ondalik("net_urun_kg") / 1000;
			sonuc.Add(new(k, yeni, fark));
		}
		return sonuc;
	}

	/// <summary>Seçili kabulleri tek işlemde fiyatlar; silo maliyet farkları silo ortalamasına yansır.</summary>
	public static int TopluFiyatla(Uygulama app, long fiyatId, IReadOnlyCollection<long> secili)
	{
		// Refuses an unset price or an empty selection before anything is written.
		if (fiyatId == 0 || secili.Count == 0) throw new Hata("Alım fiyatı ve en az bir kabul seçin.");
		var n = 0;
		app.Db.Islem(() =>
		{
			foreach (var id in secili)
			{
				var k = app.Bul("kabul", id);
				// Each id is re-read inside the Islem call. Records that are missing or no longer
				// "fiyat_bekliyor" are skipped and not counted.
				if (k is null || k.Metin("karar") != "fiyat_bekliyor") continue;
				// Writes the price id and moves the decision to "kabul", which takes the record
				// out of the FiyatBekleyenler query.
				Guncelle(app, "kabul", id, new Kayit { ["alim_fiyati_id"] = fiyatId, ["karar"] = "kabul" });
				n++;
			}
		});
		// Can be lower than secili.Count when some ids were skipped.
		return n;
	}

	// =================================================================
	//  SEKME: HAKEDİŞ HAZIRLA
	// =================================================================

	static Kosul BekleyenKosulu(string bas, string bit) => new Kosul
	{
		["kaynak_tur"] = "ciftci",
		["durum"] = "tamamlandi",
		["karar"] = new[] { "kabul", "sartli_kabul" },
		["odeme_durumu"] = "bekliyor",
		["tutar >"] = 0,
		["tarih_saat >="] = bas + " 00:00:00",
		["tarih_saat <="] = bit + " 23:59:59"
	};

	/// <summary>
	/// One farmer account with its pending intakes and the HakedisHesapla result for them. Cari is
	/// null when the account record is not found.
	/// </summary>
	public sealed record HakedisGrubu(long CariId, Kayit? Cari, List<Kayit> Kabuller, HakedisOnizleme Hesap);

	/// <summary>
	/// Reads at most 500 intakes ordered by account and then time, and groups them by cari_id.
	/// GroupBy keeps first-seen order, so groups come in ascending account order with intakes in
	/// time order. HakedisHazirla re-queries each account without this cap.
	/// </summary>
	public static List<HakedisGrubu> HakedisGruplari(Uygulama app, string bas, string bit) =>
		app.Listele("kabul", BekleyenKosulu(bas, bit), "cari_id ASC, tarih_saat ASC", 500)
			.GroupBy(k => k.Tam("cari_id"))
			.Select(g =>
			{
				var cari = app.Bul("cari", g.Key);
				var kabuller = g.ToList();
				return new HakedisGrubu(g.Key, cari, kabuller, HakedisHesapla(app, g.Key, kabuller));
			})
			.ToList();

	/// <summary>
	/// Checks the role first, even though the button is already hidden without it. For each
	/// selected account it re-queries with the same pending conditions, so only intakes still
	/// pending at click time go into the statement. Accounts with nothing left are skipped and not
	/// counted.
	/// </summary>
	public static int HakedisHazirla(Uygulama app, IEnumerable<long> cariler, string bas, string bit)
	{
		if (!Rol(app, "muhasebe")) throw new Hata("Hakediş hazırlama ve makbuz numarası yazma muhasebe ya da yönetici yetkisindedir.");
		var n = 0;
		app.Db.Islem(() =>
		{
			foreach (var cid in cariler)
			{
				var kabuller = app.Listele("kabul",
					BekleyenKosulu(bas, bit) + new Kosul { ["cari_id"] = cid }, "tarih_saat ASC");
				if (kabuller.Count == 0) continue;
				HakedisOlustur(app, cid, kabuller);
				n++;
			}
		});
		return n;
	}

	// =================================================================
	//  SEKME: e-MÜSTAHSİL ve EFT DOSYALARI / MAKBUZ NUMARASI
	// =================================================================

	/// <summary>e-Müstahsil düzenlenecek onaylı hakedişler.</summary>
	public static List<Kayit> EMustahsilHazir(Uygulama app) =>
		app.Listele("mustahsil_makbuz", new Kosul { ["durum"] = new[] { "onaylandi", "odendi" }, ["e_mustahsil_durum"] = "hazir" },
			"tarih ASC, id ASC", 200);

	/// <summary>
	/// Approved statements ordered by payment due date. This list feeds both the EFT export and the
	/// count and total shown on the third tab.
	/// </summary>
	public static List<Kayit> OdenecekHakedisler(Uygulama app) =>
		app.Listele("mustahsil_makbuz", new Kosul { ["durum"] = "onaylandi" },
			"odeme_vadesi ASC, id ASC", 200);

	/// <summary>
	/// The order must match the 16 values built in EMustahsilSatirlari, because export pairs them
	/// by position.
	/// </summary>
	public static readonly string[] EMustahsilBasliklari =
	[
		"Hakediş no", "Düzenleme tarihi", "Çiftçi", "TCKN/VKN", "İl", "İlçe", "Köy",
		"Ürün", "Miktar (kg)", "Birim fiyat (TL/kg)", "Brüt tutar", "Stopaj oranı", "Stopaj",
		"Bağ-Kur", "Borsa tescil", "Net"
	];

	/// <summary>
	/// e-Müstahsil: RandımanPro GİB sistemine doğrudan bağlanmaz. Düzenlenmeyi
	/// bekleyen makbuzlar entegratöre/portaline elle yüklenebilecek bir dosyaya dönüştürülür;
	/// düzenlenen makbuzların numarası sisteme geri yazılır.
	/// </summary>
	public static List<IReadOnlyList<object?>> EMustahsilSatirlari(Uygulama app) =>
		EMustahsilHazir(app).Select(m =>
		{
			var cari = app.Bul("cari", m.Tam("cari_id"));
			// Quantity is the sum of odenecek_kg over the intakes linked through the statement's
			// items. A missing intake adds 0 and is looked up by product id 0.
			var kalemler = app.Kalemler("mustahsil_makbuz", m.Id);
			decimal miktar = 0;
			var urunler = new List<string>();
			foreach (var kalem in kalemler)
			{
				var kabul = app.Bul("kabul", kalem.Tam("kabul_id"));
				miktar += kabul?.Ondalik("odenecek_kg") ?? 0;
				var urunAdi = app.GorunumAdi("urun", kabul?.Tam("urun_id") ?? 0);
				// Product names are deduplicated in first-seen order and later joined with " + ".
				if (!urunler.Contains(urunAdi)) urunler.Add(urunAdi);
			}
			// Unit price is brut_tutar divided by quantity to 4 places, for example 150000 / 30000
			// gives "5,0000". A zero quantity prints "0" to avoid dividing by zero.
			return (IReadOnlyList<object?>)new object?[]
			{
				m.Metin("no"), Tr.TarihBicim(m["tarih"]), cari?.Metin("unvan"), cari?.Metin("tckn_vkn"),
				cari?.Metin("il"), cari?.Metin("ilce"), cari?.Metin("koy_mahalle"), string.Join(" + ", urunler),
				Yuvarla(miktar, 0).ToString("0", Inv),
				miktar > 0 ? Yuvarla(m.Ondalik("brut_tutar") / miktar, 4).ToString("0.0000", Inv).Replace('.', ',') : "0",
				Tl(m["brut_tutar"]), Tr.SayiKisa(m["stopaj_orani"], 2), Tl(m["stopaj_tutar"]),
				Tl(m["bagkur_tutar"]), Tl(m["borsa_tutar"]), Tl(m["net_odenecek"])
			};
		}).ToList();

	/// <summary>Banka toplu havale/EFT dosyası: onaylı ama henüz ödenmemiş hakedişler.</summary>
	public static readonly string[] EftBasliklari =
		["Alıcı", "TCKN/VKN", "IBAN", "Tutar", "Açıklama"];

	public static List<IReadOnlyList<object?>> EftSatirlari(Uygulama app) =>
		OdenecekHakedisler(app).Select(m =>
		{
			var cari = app.Bul("cari", m.Tam("cari_id"));
			// An IBAN stored on the statement wins over the account's; with neither, the field is
			// empty. Spaces are stripped for the bank file.
			var iban = !Cevir.Bos(m["iban"]) ? m.Metin("iban") : cari?.Metin("iban") ?? string.Empty;
			return (IReadOnlyList<object?>)new object?[]
			{
				cari?.Metin("unvan"), cari?.Metin("tckn_vkn"), iban.Replace(" ", string.Empty, StringComparison.Ordinal),
				Tl(m["net_odenecek"]), "Hububat hakedişi " + m.Metin("no")
			};
		}).ToList();

	/// <summary>
	/// Düzenlenen e-Müstahsil makbuz numaralarını geri yazar. Satır biçimi: "H-2026-00001;GIB2026000000123[;12.10.2026]".
	/// Giriş kutusunda her satıra bir hakediş + makbuz numarası çiftinin yapıştırılması yeterli.
	/// </summary>
	public static int MakbuzNoYaz(Uygulama app, string? metin)
	{
		if (!Rol(app, "muhasebe")) throw new Hata("Hakediş hazırlama ve makbuz numarası yazma muhasebe ya da yönetici yetkisindedir.");
		var n = 0;
		// Lines may end in CRLF, CR or LF. Fields are split on semicolon, tab or comma and
		// trimmed. Lines with fewer than two non-empty leading fields are ignored.
		foreach (var satir in System.Text.RegularExpressions.Regex.Split(metin ?? string.Empty, @"\r\n|\r|\n"))
		{
			var parcalar = System.Text.RegularExpressions.Regex.Split(satir, @"[;\t,]")
				.Select(x => x.Trim()).ToArray();
			if (parcalar.Length < 2 || parcalar[0].Length == 0 || parcalar[1].Length == 0) continue;
			// Looks up by statement number and takes only the first match.
			var m = app.Listele("mustahsil_makbuz", new Kosul { ["no"] = parcalar[0] }, null, 1).FirstOrDefault();
			// Only approved or paid statements accept a receipt number; any other status is
			// skipped silently and not counted.
			if (m is null || m.Metin("durum") is not ("onaylandi" or "odendi")) continue;
			// The third field is optional. When it is absent or Alan.TarihCoz returns null,
			// today's date is written.
			var tarih = (parcalar.Length > 2 ? Alan.TarihCoz(parcalar[2]) : null) ?? Tr.Bugun();
			Guncelle(app, "mustahsil_makbuz", m.Id, new Kayit { ["e_mustahsil_no"] = parcalar[1], ["e_mustahsil_tarihi"] = tarih });
			n++;
		}
		return n;
	}

	// =================================================================
	//  ÇİZİM
	// =================================================================

	public static object Ciz(Uygulama app, SayfaBaglami b)
	{
		var sekme = b.Al("sekme", "fiyat") ?? "fiyat";
		// Any unknown tab value falls back to the pricing tab.
		if (sekme is not ("fiyat" or "hakedis" or "emustahsil")) sekme = "fiyat";

		var segment = Segment(new[] { ("fiyat", "Fiyatı bekleyenler"), ("hakedis", "Hakediş hazırla"), ("emustahsil", "e-Müstahsil ve EFT") }
			.Select(x => (x.Item2, x.Item1 == sekme, new Action(() => { b.Parametreler.Clear(); b.Parametreler["sekme"] = x.Item1; b.Yenile(); }))));
		var govde = Dikey(16, segment);

		if (sekme == "fiyat") FiyatSekmesi(app, b, govde);
		else if (sekme == "hakedis") HakedisSekmesi(app, b, govde);
		else EMustahsilSekmesi(app, b, govde);

		return govde;
	}

	static void FiyatSekmesi(Uygulama app, SayfaBaglami b, Panel govde)
	{
		var bekleyen = FiyatBekleyenler(app);
		var urunler = new List<SecimOgesi>();
		foreach (var k in bekleyen)
		{
			// Product options are built from the pending records, one per product id in first-seen
			// order.
			var uid = k.Tam("urun_id").ToString(Inv);
			if (urunler.All(u => u.Deger != uid))
				urunler.Add(new(uid, app.GorunumAdi("urun", k.Tam("urun_id"))));
		}
		// A missing or non-numeric "urun" parameter selects the first listed product, and likewise
		// the newest price for "fiyat".
		var secUrunId = Cevir.SayisalMi(b.Al("urun")) ? Cevir.Tam(b.Al("urun")) : 0;
		if (secUrunId == 0 && urunler.Count > 0) secUrunId = Cevir.Tam(urunler[0].Deger);
		var fiyatlar = UrunFiyatlari(app, secUrunId);
		var fiyatId = Cevir.SayisalMi(b.Al("fiyat")) ? Cevir.Tam(b.Al("fiyat")) : 0;
		if (fiyatId == 0 && fiyatlar.Count > 0) fiyatId = fiyatlar[0].Id;

		var urunSec = Secim("Ürün", urunler, secUrunId == 0 ? null : secUrunId.ToString(Inv), "Ürün");
		var fiyatSec = Secim("Alım fiyatı", fiyatlar.Select(f => new SecimOgesi(f.Id.ToString(Inv),
			FiyatAdi(app, f) + " — " + Tr.ParaBicim(f["baz_fiyat_ton"]) + "/t")), fiyatId == 0 ? null : fiyatId.ToString(Inv), "Alım fiyatı seçin");
		urunSec.Width = 300; fiyatSec.Width = 460;
		// Changing the product drops the price parameter so the new product's newest price becomes
		// the default. Önizle stores both selections at once.
		urunSec.Degisti += (_, _) => { b.Parametreler["urun"] = urunSec.SeciliDeger; b.Parametreler.Remove("fiyat"); b.Yenile(); };
		var onizle = Buton("Önizle", "ikincil", "hesap", () => { b.Parametreler["urun"] = urunSec.SeciliDeger; b.Parametreler["fiyat"] = fiyatSec.SeciliDeger; b.Yenile(); });
		onizle.VerticalAlignment = VerticalAlignment.Bottom;
		govde.Children.Add(Kart(Yatay(10, urunSec, fiyatSec, onizle)));

		var onizleme = FiyatOnizleme(app, secUrunId, fiyatId);
		if (onizleme.Count == 0)
		{
			govde.Children.Add(Kart(Bos("Fiyatı bekleyen tamamlanmış kabul yok.", "etiket")));
			return;
		}

		// Every row starts checked. Each checkbox is paired with its record id so the apply button
		// can read the selection later.
		var secimler = new List<(long Id, CheckBox Cb)>();
		var satirlar = new List<object?[]>();
		decimal toplamTutar = 0, toplamFark = 0;
		foreach (var (k, yeni, fark) in onizleme)
		{
			toplamTutar += yeni?.Tutar ?? 0;
			toplamFark += fark;
			var cb = new CheckBox { IsChecked = true, ToolTip = "Seç" };
			secimler.Add((k.Id, cb));
			// Copied into a local so each link's lambda opens its own record.
			var kid = k.Id;
			satirlar.Add([cb, Baglanti(k.Metin("no"), () => Gezgin.Ac("kabul", kid)),
				Tr.TarihBicim(Gun(k["tarih_saat"])), app.GorunumAdi("cari", k.Tam("cari_id")),
				Tr.SayiBicim(k.Ondalik("odenecek_kg"), 0),
				yeni is null ? "—" : Tr.ParaBicim(yeni.BirimFiyatTon),
				Kalin(yeni is null ? "—" : Tr.ParaBicim(yeni.Tutar)),
				Tr.ParaBicim(k["birim_maliyet_ton"]) + " → " + (yeni is null ? "—" : Tr.ParaBicim(yeni.BirimMaliyetTon))]);
		}
		var tablo = Ui.Tablo([new(string.Empty, false, "34"), new("Kabul"), new("Tarih"), new("Teslim eden", false, "2*", 150),
			new("Ödenecek kg", true), new("Birim fiyat", true), new("Tutar", true), new("Silo maliyeti (geçici → yeni)")],
			satirlar, [null, null, null, null, null, Kalin("Toplam"), Kalin(Tr.ParaBicim(toplamTutar)), "Silo değer farkı " + Tr.ParaBicim(toplamFark)]);

		Button? uygula = null;
		// Applying needs both a chosen price and write permission on "kabul". Otherwise the card
		// shows the preview only.
		if (fiyatId != 0 && app.Kimlik.Izin("kabul", "yaz"))
		{
			var fid = fiyatId;
			uygula = Buton("Seçilenleri bu fiyatla fiyatla", "ana", "onay", () =>
			{
				var ids = secimler.Where(x => x.Cb.IsChecked == true).Select(x => x.Id).ToList();
				var n = 0;
				// Dene reports success, and n is set inside the lambda. The page refreshes whether
				// or not the call succeeded.
				if (KayitIslemleri.Dene(app, () => n = TopluFiyatla(app, fid, ids)))
				{
					app.Bildir("basari", $"{n} kabul fiyatlandı; silo maliyetleri farkla düzeltildi.");
					KayitIslemleri.Duyur("kabul"); KayitIslemleri.Duyur("silo");
				}
				b.Yenile();
			});
		}
		govde.Children.Add(Kart(GenisTablo(tablo, 1060), "Toplu fiyatlama önizlemesi", uygula));
		govde.Children.Add(Ipucu("Fiyatı sonra belirlenecek alımlar siloya geçici maliyetle (son yürürlükteki baz fiyat + alım gideri) girer. Fiyatlanınca skala prim/kesintileri yeni fiyat listesinin skalasıyla yeniden hesaplanır ve maliyet farkı, silodaki kalan stok oranında silo ortalamasına yansıtılır."));
	}

	static void HakedisSekmesi(Uygulama app, SayfaBaglami b, Panel govde)
	{
		// The period defaults to the last 120 days up to today. Dates stay as strings and
		// BekleyenKosulu adds the day's start and end times to them.
		var bas = Alan.TarihCoz(Rp.Metin(b.Al("bas"))) ?? Tr.TarihEkle(Tr.Bugun(), -120, "day");
		var bit = Alan.TarihCoz(Rp.Metin(b.Al("bit"))) ?? Tr.Bugun();
		var basKutu = Ui.Tarih("Kabul dönemi başı", Cevir.Tarih(bas));
		var bitKutu = Ui.Tarih("Kabul dönemi sonu", Cevir.Tarih(bit));
		basKutu.Width = 170; bitKutu.Width = 170;
		var filtre = Buton("Listele", "ikincil", "filtre", () =>
		{
			// A cleared date box stores null; the next draw then fails to parse it and uses the
			// default again.
			b.Parametreler["bas"] = basKutu.Deger?.ToString("yyyy-MM-dd", Inv);
			b.Parametreler["bit"] = bitKutu.Deger?.ToString("yyyy-MM-dd", Inv);
			b.Yenile();
		});
		filtre.VerticalAlignment = VerticalAlignment.Bottom;
		govde.Children.Add(Kart(Yatay(10, basKutu, bitKutu, filtre)));

		var gruplar = HakedisGruplari(app, bas, bit);
		if (gruplar.Count == 0)
		{
			govde.Children.Add(Kart(Bos("Bu dönemde hakediş bekleyen çiftçi kabulü yok.", "fis")));
			return;
		}

		var secimler = new List<(long CariId, CheckBox Cb)>();
		var satirlar = new List<object?[]>();
		decimal toplamNet = 0;
		foreach (var g in gruplar)
		{
			var cb = new CheckBox { IsChecked = true, ToolTip = "Seç" };
			secimler.Add((g.CariId, cb));
			// The footer total sums the Net of every listed group, not only the checked ones.
			toplamNet += g.Hesap.Net;
			var iban = g.Cari?.Metin("iban") ?? string.Empty;
			satirlar.Add([cb, g.Cari?.Metin("unvan"), g.Kabuller.Count.ToString(Inv),
				Tr.SayiBicim(g.Hesap.OdenecekKg, 0), Tr.ParaBicim(g.Hesap.Brut), Tr.ParaBicim(g.Hesap.Stopaj),
				Tr.ParaBicim(g.Hesap.Bagkur), Tr.ParaBicim(g.Hesap.Borsa), Tr.ParaBicim(g.Hesap.Avans), Kalin(Tr.ParaBicim(g.Hesap.Net)),
				iban.Length > 0 ? Tr.Kisalt(iban, 14) : (object)Rozet("IBAN yok", "kirmizi")]);
		}
		var tablo = Ui.Tablo([new(string.Empty, false, "34"), new("Çiftçi", false, "2*", 150), new("Kabul", true), new("Ödenecek kg", true),
				new("Brüt", true), new("Stopaj", true), new("Bağ-Kur", true), new("Borsa", true), new("Avans mahsubu", true),
				new("Net", true), new("IBAN")],
			satirlar, [null, null, null, null, null, null, null, null, Kalin("Toplam"), Kalin(Tr.ParaBicim(toplamNet)), null]);

		Button? hazirla = null;
		// Only users with the accounting role get the button, and HakedisHazirla checks the role
		// again.
		if (Rol(app, "muhasebe"))
			hazirla = Buton("Seçili çiftçiler için taslak hakediş hazırla", "ana", "fis", () =>
			{
				var cariler = secimler.Where(x => x.Cb.IsChecked == true).Select(x => x.CariId).ToList();
				var n = 0;
				// On success the page navigates to the draft statement list instead of refreshing.
				// On failure it redraws this tab.
				if (KayitIslemleri.Dene(app, () => n = HakedisHazirla(app, cariler, bas, bit)))
				{
					app.Bildir("basari", $"{n} çiftçi için taslak hakediş hazırlandı. Yönetici onayından sonra e-Müstahsil ve EFT listesine düşer.");
					KayitIslemleri.Duyur("mustahsil_makbuz"); KayitIslemleri.Duyur("kabul"); Gezgin.Liste("mustahsil_makbuz", new { durum = "taslak" });
				}
				else b.Yenile();
			});

		govde.Children.Add(Kart(GenisTablo(tablo, 1180), "Ödemesi bekleyen çiftçi kabulleri", hazirla));
		govde.Children.Add(Ipucu("Kesintiler çiftçi kartındaki tabiyete göre, ayarlardaki oranlarla hesaplanır (oranları mali müşavirinizle doğrulayın). Avans mahsubu açık avansla ve kesinti sonrası tutarla sınırlıdır. Tüccar ve TMO alımları burada görünmez; onlar için alış faturası no kabul kartına yazılır."));
	}

	static void EMustahsilSekmesi(Uygulama app, SayfaBaglami b, Panel govde)
	{
		// Two independent lists: statements waiting for an e-Müstahsil receipt, and approved
		// statements still to be paid.
		var hazirlar = EMustahsilHazir(app);
		var eft = OdenecekHakedisler(app);

		var satirlar = hazirlar.Select(m =>
		{
			var mid = m.Id;
			return new object?[] { Baglanti(m.Metin("no"), () => Gezgin.Ac("mustahsil_makbuz", mid)),
				Tr.TarihBicim(m["tarih"]), app.GorunumAdi("cari", m.Tam("cari_id")),
				Tr.ParaBicim(m["brut_tutar"]), Tr.ParaBicim(m["stopaj_tutar"]), Tr.ParaBicim(m["net_odenecek"]),
				SecimRozeti(app, "mustahsil_makbuz", "durum", m["durum"]) };
		}).ToList();
		var tablo = Ui.Tablo([new("Hakediş"), new("Tarih"), new("Çiftçi", false, "2*", 150), new("Brüt", true, "Auto"),
			new("Stopaj", true, "Auto"), new("Net", true, "Auto"), new("Durum", false, "120")],
			satirlar, null, null, "e-Müstahsil makbuzu düzenlenmeyi bekleyen onaylı hakediş yok.");

		// The export button rebuilds its rows at click time, so it can differ from the table if
		// data changed after drawing.
		govde.Children.Add(Kart(GenisTablo(tablo, 820),
			"e-Müstahsil makbuzu düzenlenecekler (" + hazirlar.Count + ")",
			Buton("e-Müstahsil dosyası (Excel / CSV)", "ikincil", "indir", () =>
				DisaAktar.Tablo(app, "e-mustahsil-" + Tr.Bugun(), "e-Müstahsil", EMustahsilBasliklari, EMustahsilSatirlari(app)))));

		// Toplu EFT: onaylı ama henüz ödenmemiş hakedişler banka dosyasına döner.
		var eftTutar = eft.Sum(m => m.Ondalik("net_odenecek"));
		// Count and total come from the same OdenecekHakedisler result, which is capped at 200
		// rows.
		govde.Children.Add(Kart(Ui.ZenginYazi("Onaylanmış, ödenmemiş ", (eft.Count.ToString(Inv), true),
				" hakediş · toplam ", (Tr.ParaBicim(eftTutar), true), ". Ödeme yapıldıktan sonra hakedişleri \"Ödendi\" yapın; cariye ödeme hareketi otomatik yazılır."),
			"Banka toplu EFT listesi",
			Buton("EFT listesi (Excel / CSV)", "ikincil", "indir", () =>
				DisaAktar.Tablo(app, "toplu-eft-" + Tr.Bugun(), "Toplu EFT", EftBasliklari, EftSatirlari(app)))));

		if (Rol(app, "muhasebe"))
		{
			var numara = UzunMetin("Her satıra: hakediş no;e-Müstahsil makbuz no;makbuz tarihi", null, "MM-2026-00003;GIB2026000000123;12.10.2026");
			var yaz = Buton("Makbuz numaralarını yaz", "ana", "kaydet", () =>
			{
				var n = 0;
				// A successful call with zero matches is shown as a warning with the expected
				// format. Both outcomes announce the change, and the page refreshes either way.
				if (KayitIslemleri.Dene(app, () => n = MakbuzNoYaz(app, numara.Deger)))
				{
					if (n > 0) app.Bildir("basari", $"{n} hakedişe e-Müstahsil makbuz numarası yazıldı.");
					else app.Bildir("uyari", "Eşleşen onaylı hakediş bulunamadı. Biçim: hakediş no;makbuz no;tarih");
					KayitIslemleri.Duyur("mustahsil_makbuz");
				}
				b.Yenile();
			});
			govde.Children.Add(Kart(Dikey(10, numara, Yatay(8, yaz)), "Makbuz numaralarını geri yaz"));
		}

		govde.Children.Add(Ipucu("RandımanPro GİB e-Müstahsil sistemine doğrudan bağlanmaz: hakediş satırlarından entegratör ya da GİB portalına yüklenmeye hazır dosya üretir; düzenlenen makbuz numaraları buradan geri yazılır."));
	}
}
