// Stand-in for the missing CY platform (CY.Veri): only the members RandimanPro calls.
using System.Globalization;
using System.IO;
using System.Security.Cryptography;

namespace CY.Veri;

/// <summary>Bir sektörün tek veritabanı dosyası üzerindeki uygulaması: şema, kancalar, oturum, ayarlar.</summary>
public partial class Uygulama : IDisposable
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private static readonly string[] DenetimAlanlari = { "id", "olusturma", "guncelleme", "olusturan_id" };

    public Uygulama(Sektor sektor, string dosya)
    {
        Sektor = sektor;
        Sema = Sema.Yukle(sektor.GetType().Assembly);
        Db = new Veritabani(dosya);
        Kimlik = new Kimlik(this);
        TablolariKur();
        sektor.Davranislar(Davranis);
    }

    public Sektor Sektor { get; }
    public Sema Sema { get; }
    public Davranis Davranis { get; } = new();
    public Veritabani Db { get; }
    public Kimlik Kimlik { get; }

    /// <summary>Bildir ile gelen iletiler (tür: basari, uyari, hata); kabuk gösterir.</summary>
    public event Action<string, string>? Bildirildi;
    /// <summary>Sessiz olmayan her kayıt ve silmeden sonra: tablo, kimlik.</summary>
    public event Action<string, long>? Degisti;

    public void Dispose() => Db.Dispose();

    private void TablolariKur()
    {
        Db.Sorgu("CREATE TABLE IF NOT EXISTS `ayar` (`anahtar` TEXT PRIMARY KEY, `deger` TEXT)");
        Db.Sorgu("CREATE TABLE IF NOT EXISTS `kullanici` (`id` INTEGER PRIMARY KEY AUTOINCREMENT, `ad` TEXT, `eposta` TEXT UNIQUE, "
                 + "`sifre` TEXT, `rol` TEXT, `olusturma` TEXT)");
        foreach (var v in Sema.Varliklar.Values)
        {
            var sutunlar = v.Sirali.Where(a => !DenetimAlanlari.Contains(a.Ad)).Select(a => "`" + a.Ad + "` " + a.SqlTuru).ToList();
            if (v.UstTablo is { } ust && !v.Alanlar.ContainsKey(ust + "_id")) sutunlar.Add("`" + ust + "_id` INTEGER");
            Db.Sorgu("CREATE TABLE IF NOT EXISTS `" + v.Ad + "` (`id` INTEGER PRIMARY KEY AUTOINCREMENT, `olusturma` TEXT, "
                     + "`guncelleme` TEXT, `olusturan_id` INTEGER" + string.Concat(sutunlar.Select(s => ", " + s)) + ")");
        }
    }

    public Varlik Varlik(string ad) => Sema.Varliklar.TryGetValue(ad, out var v) ? v : throw new Hata("Tanımsız tablo: " + ad);

    // === Kayıt okuma ===

    public Kayit? Bul(string varlik, long id)
        => Db.Satir("SELECT * FROM `" + Varlik(varlik).Ad + "` WHERE `id` = ?", id);

    public List<Kayit> Listele(string varlik, Kosul? kosul = null, string? sira = null, int? limit = null)
    {
        var args = new List<object?>();
        var sql = "SELECT * FROM `" + Varlik(varlik).Ad + "`" + (kosul?.Sql(args) ?? "")
                  + " ORDER BY " + (string.IsNullOrWhiteSpace(sira) ? "`id` ASC" : sira);
        if (limit is { } l) { sql += " LIMIT ?"; args.Add(l); }
        return Db.Satirlar(sql, args.ToArray());
    }

    public int Say(string varlik, Kosul? kosul = null)
    {
        var args = new List<object?>();
        return (int)Db.DegerTam("SELECT COUNT(*) FROM `" + Varlik(varlik).Ad + "`" + (kosul?.Sql(args) ?? ""), args.ToArray());
    }

    public decimal Topla(string varlik, string alan, Kosul? kosul = null)
    {
        var args = new List<object?>();
        if (!Varlik(varlik).Alanlar.ContainsKey(alan)) throw new Hata("Tanımsız alan: " + alan);
        return Db.DegerOndalik("SELECT COALESCE(SUM(`" + alan + "`), 0) FROM `" + varlik + "`" + (kosul?.Sql(args) ?? ""), args.ToArray());
    }

    /// <summary>Başlık kaydının kalemleri, eklenme sırasıyla.</summary>
    public List<Kayit> Kalemler(string varlik, long id)
    {
        var kt = Varlik(varlik).KalemTablosu ?? throw new Hata(varlik + " tablosunun kalemi yok.");
        return Db.Satirlar("SELECT * FROM `" + kt + "` WHERE `" + varlik + "_id` = ? ORDER BY `id` ASC", id);
    }

    /// <summary>Kaydın görünen adı (şemanın görünüm alanları); kayıt yoksa boş metin.</summary>
    public string GorunumAdi(string varlik, long id)
    {
        var k = id == 0 ? null : Bul(varlik, id);
        return k is null ? "" : GorunumAdi(varlik, k);
    }

    /// <summary>Elde olan kaydın görünen adı; seçim listeleri her kaydı yeniden okumaz.</summary>
    public string GorunumAdi(string varlik, Kayit k)
    {
        var v = Varlik(varlik);
        var ad = string.Join(" ", v.Gorunum.Select(k.Metin).Where(s => s.Length > 0));
        return ad.Length > 0 ? ad : v.Etiket + " #" + k.Id;
    }

    /// <summary>Seçim alanındaki kodun etiketi; etiket yoksa boş metin.</summary>
    public string Goster(string varlik, string alan, object? deger)
    {
        var kod = Cevir.Metin(deger);
        return Varlik(varlik).Alanlar.TryGetValue(alan, out var a)
            ? a.Secenekler.FirstOrDefault(s => s.Kod == kod)?.Etiket ?? "" : "";
    }

    // === Kaydetme ve silme ===

    /// <summary>
    /// Tek işlemde: yeni kayda varsayılanlar → KaydetOnce (döndürdüğü kayıt yazılır) → eklemede boş numara →
    /// INSERT/UPDATE → verilen kalemler değiştirilir → KaydetSonra. Bir hata her şeyi geri alır.
    /// </summary>
    public long Kaydet(string varlik, Kayit kayit, long? id = null, IEnumerable<Kayit>? kalemler = null, KaydetSecenek? opsiyon = null)
    {
        var v = Varlik(varlik);
        var d = Davranis;
        long sonuc = 0;
        Db.Islem(() =>
        {
            var eski = id is { } i ? Bul(varlik, i) ?? throw new Hata("Kayıt bulunamadı: " + varlik + " #" + i) : null;
            var yeni = kayit.Kopya();
            var liste = kalemler?.Select(k => k.Kopya()).ToList();
            if (eski is null)
            {
                foreach (var a in v.Sirali.Where(a => a.Varsayilan is not null && Cevir.NullVeyaBos(yeni[a.Ad])))
                    yeni[a.Ad] = a.Varsayilan;
                foreach (var (alan, deger) in d.Varsayilanlar.GetValueOrDefault(varlik) ?? new())
                    if (Cevir.NullVeyaBos(yeni[alan])) yeni[alan] = deger(this);
            }
            foreach (var once in d.KaydetOnceler.GetValueOrDefault(varlik) ?? new())
                yeni = once(yeni, eski, this, liste);
            if (eski is null && v.NumaraAlani is { } na && Cevir.NullVeyaBos(yeni[na]))
                yeni[na] = YeniNumara(v);
            AlanlariDenetle(v, yeni);
            var simdi = Tr.Simdi();
            if (eski is null)
            {
                yeni["olusturma"] = simdi;
                yeni["guncelleme"] = simdi;
                yeni["olusturan_id"] = Kimlik.KullaniciId;
                sonuc = Ekle(v, yeni);
            }
            else
            {
                sonuc = eski.Id;
                var degisen = new Kayit();
                foreach (var (alan, deger) in yeni)
                    if (v.Alanlar.ContainsKey(alan) && !DenetimAlanlari.Contains(alan)) degisen[alan] = deger;
                degisen["guncelleme"] = simdi;
                Db.Guncelle(varlik, degisen, sonuc);
            }
            yeni["id"] = sonuc;
            if (liste is not null)
            {
                var kv = Varlik(v.KalemTablosu ?? throw new Hata(varlik + " tablosunun kalemi yok."));
                Db.Sorgu("DELETE FROM `" + kv.Ad + "` WHERE `" + varlik + "_id` = ?", sonuc);
                foreach (var k in liste)
                {
                    foreach (var a in kv.Sirali.Where(a => a.Varsayilan is not null && Cevir.NullVeyaBos(k[a.Ad])))
                        k[a.Ad] = a.Varsayilan;
                    k[varlik + "_id"] = sonuc;
                    k["olusturma"] = simdi;
                    k["guncelleme"] = simdi;
                    k["olusturan_id"] = Kimlik.KullaniciId;
                    AlanlariDenetle(kv, k);
                    k["id"] = Ekle(kv, k);
                }
            }
            foreach (var sonra in d.KaydetSonralar.GetValueOrDefault(varlik) ?? new())
                sonra(yeni, eski, this, liste);
        });
        if (opsiyon?.Sessiz != true) Degisti?.Invoke(varlik, sonuc);
        return sonuc;
    }

    private long Ekle(Varlik v, Kayit k)
    {
        var alanlar = k.Keys.Where(a => a != "id" && (v.Alanlar.ContainsKey(a) || DenetimAlanlari.Contains(a)
                                                      || (v.UstTablo is { } u && a == u + "_id"))).ToList();
        Db.Sorgu("INSERT INTO `" + v.Ad + "` (" + string.Join(", ", alanlar.Select(a => "`" + a + "`")) + ") VALUES ("
                 + string.Join(", ", alanlar.Select(_ => "?")) + ")", alanlar.Select(a => k[a]).ToArray());
        return Db.DegerTam("SELECT last_insert_rowid()");
    }

    /// <summary>Sayısal alanlara sayı, tarih alanlarına çözülebilen tarih, seçim alanlarına tanımlı kod yazılır.</summary>
    private static void AlanlariDenetle(Varlik v, Kayit k)
    {
        var hatalar = new Dictionary<string, string>();
        foreach (var (alan, deger) in k)
        {
            if (!v.Alanlar.TryGetValue(alan, out var a) || Cevir.NullVeyaBos(deger)) continue;
            if (a.Sayisal && !Cevir.SayisalMi(deger)) hatalar[alan] = a.Etiket + " sayı olmalı.";
            else if (a.Tur is "tarih" or "tarih_saat" && Cevir.Tarih(deger) is null) hatalar[alan] = a.Etiket + " geçerli bir tarih olmalı.";
            else if (a.Tur == "secim" && a.Secenekler.All(s => s.Kod != Cevir.Metin(deger)))
                hatalar[alan] = a.Etiket + " için tanımsız değer: " + Cevir.Metin(deger) + ".";
        }
        if (hatalar.Count > 0) throw new DogrulamaHatasi(hatalar);
    }

    /// <summary>ÖNEK-yyyy-00000: önek ve yıl başına sıradaki numara.</summary>
    private string YeniNumara(Varlik v)
    {
        var on = v.NumaraOneki + "-" + Saat.Simdi.Year.ToString(Inv) + "-";
        var son = Db.DegerMetin("SELECT `" + v.NumaraAlani + "` FROM `" + v.Ad + "` WHERE `" + v.NumaraAlani + "` LIKE ? "
                                + "ORDER BY `" + v.NumaraAlani + "` DESC LIMIT 1", on + "%");
        var sira = son is not null && long.TryParse(son[on.Length..], NumberStyles.None, Inv, out var s) ? s + 1 : 1;
        return on + sira.ToString("00000", Inv);
    }

    /// <summary>SilOnce kancaları (hata fırlatarak reddeder) → kalemler ve kayıt silinir, tek işlemde.</summary>
    public void Sil(string varlik, long id)
    {
        var v = Varlik(varlik);
        Db.Islem(() =>
        {
            var k = Bul(varlik, id) ?? throw new Hata("Kayıt bulunamadı: " + varlik + " #" + id);
            foreach (var kontrol in Davranis.SilOnceler.GetValueOrDefault(varlik) ?? new()) kontrol(k, this);
            if (v.KalemTablosu is { } kt) Db.Sorgu("DELETE FROM `" + kt + "` WHERE `" + varlik + "_id` = ?", id);
            Db.Sorgu("DELETE FROM `" + varlik + "` WHERE `id` = ?", id);
        });
        Degisti?.Invoke(varlik, id);
    }

    // === Liste verisi, demo ve testler (kabuk ve testler birlikte kullanır) ===

    /// <summary>Bir tablonun liste satırları: sanal sütunlar eklenmiş kayıt ve satır rengi.</summary>
    public List<(Kayit Kayit, string? Renk)> ListeVerisi(string varlik, Kosul? kosul = null, string? sira = null, int? limit = null)
    {
        var sanallar = Davranis.Sanallar.GetValueOrDefault(varlik) ?? new();
        var renk = Davranis.Renkler.GetValueOrDefault(varlik);
        return Listele(varlik, kosul, sira, limit).Select(k =>
        {
            foreach (var (alan, hesapla) in sanallar) k[alan] = hesapla(k, this);
            return (k, renk?.Invoke(k, this));
        }).ToList();
    }

    public IReadOnlyList<string> SanalSutunlar(string varlik)
        => (Davranis.Sanallar.GetValueOrDefault(varlik) ?? new()).Select(s => s.Alan).ToList();

    /// <summary>Sektörün demo verisini tek işlemde yükler.</summary>
    public void DemoYukle()
    {
        var yukle = Davranis.DemoYukleyici ?? throw new Hata("Bu sektörün demo verisi yok.");
        Db.Islem(() => yukle(this));
    }

    public bool DemoVar => Davranis.DemoYukleyici is not null;

    /// <summary>Sektörün testleri: demo verisi yüklü tek geçici veritabanında, oturumsuz (sistem olarak).</summary>
    public static List<TestSonucu> TestleriCalistir(Sektor sektor)
    {
        var dosya = Path.Combine(Path.GetTempPath(), "cy-test-" + Guid.NewGuid().ToString("N") + ".db");
        var sonuclar = new List<TestSonucu>();
        try
        {
            using var app = new Uygulama(sektor, dosya);
            app.DemoYukle();
            foreach (var (ad, test) in app.Davranis.Testler)
            {
                try { test(app); sonuclar.Add(new TestSonucu(ad, true, "")); }
                catch (Exception e) { sonuclar.Add(new TestSonucu(ad, false, e.Message)); }
            }
        }
        finally
        {
            foreach (var f in new[] { dosya, dosya + "-wal", dosya + "-shm" }) File.Delete(f);
        }
        return sonuclar;
    }

    /// <summary>Test doğrulaması: koşul tutmazsa testi düşürür (Hata değildir, kurallar yakalamaz).</summary>
    public void Dogrula(bool kosul, string mesaj)
    {
        if (!kosul) throw new InvalidOperationException(mesaj);
    }

    public void Bildir(string tur, string mesaj) => Bildirildi?.Invoke(tur, mesaj);

    // === Ayarlar ===

    public string Ayar(string anahtar, string varsayilan = "")
        => Db.DegerMetin("SELECT `deger` FROM `ayar` WHERE `anahtar` = ?", anahtar) is { Length: > 0 } d ? d : varsayilan;

    public void AyarYaz(string anahtar, string? deger)
        => Db.Sorgu("INSERT INTO `ayar` (`anahtar`, `deger`) VALUES (?, ?) ON CONFLICT(`anahtar`) DO UPDATE SET `deger` = excluded.`deger`", anahtar, deger);

    /// <summary>Sektör ayarı: kayıtlı değer ya da çağıranın varsayılanı.</summary>
    public object? SektorAyar(string anahtar, object? varsayilan = null)
        => Ayar("sektor." + anahtar) is { Length: > 0 } d ? d : varsayilan;

    public void SektorAyarYaz(string anahtar, string? deger) => AyarYaz("sektor." + anahtar, deger);

    /// <summary>Firma adı girilmemişse ilk kurulum gerekir.</summary>
    public bool KurulumGerekli => Ayar("firma_adi").Length == 0;

    // === Kullanıcılar ===

    public long KullaniciOlustur(string ad, string eposta, string sifre, string rol)
    {
        if (string.IsNullOrWhiteSpace(eposta) || sifre.Length < 6) throw new Hata("E-posta ve en az 6 karakterli parola gerekir.");
        if (Db.DegerTam("SELECT COUNT(*) FROM `kullanici` WHERE `eposta` = ?", eposta.Trim().ToLowerInvariant()) > 0)
            throw new Hata("Bu e-posta ile bir kullanıcı var.");
        Db.Sorgu("INSERT INTO `kullanici` (`ad`, `eposta`, `sifre`, `rol`, `olusturma`) VALUES (?, ?, ?, ?, ?)",
            ad, eposta.Trim().ToLowerInvariant(), SifreOzeti(sifre, RandomNumberGenerator.GetBytes(16)), rol, Tr.Simdi());
        return Db.DegerTam("SELECT last_insert_rowid()");
    }

    /// <summary>E-posta ve parolayla oturum açar; Kimlik o kullanıcıyı izler.</summary>
    public bool GirisYap(string eposta, string sifre)
    {
        var k = Db.Satir("SELECT * FROM `kullanici` WHERE `eposta` = ?", eposta.Trim().ToLowerInvariant());
        var kayitli = k?.Metin("sifre") ?? "";
        var tuz = kayitli.Split(':')[0];
        if (k is null || tuz.Length != 32 || !CryptographicOperations.FixedTimeEquals(
                System.Text.Encoding.ASCII.GetBytes(SifreOzeti(sifre, Convert.FromHexString(tuz))), System.Text.Encoding.ASCII.GetBytes(kayitli)))
            return false;
        Kimlik.Kullanici = k;
        return true;
    }

    public void CikisYap() => Kimlik.Kullanici = null;

    private static string SifreOzeti(string sifre, byte[] tuz)
        => Convert.ToHexString(tuz) + ":" + Convert.ToHexString(Rfc2898DeriveBytes.Pbkdf2(sifre, tuz, 100_000, HashAlgorithmName.SHA256, 32));
}

public sealed record TestSonucu(string Ad, bool Basarili, string Mesaj);

/// <summary>Oturumdaki kullanıcı. Oturum yoksa sistem işlemidir.</summary>
public class Kimlik
{
    private readonly Uygulama app;
    internal Kimlik(Uygulama app) { this.app = app; }

    /// <summary>Oturumdaki kullanıcının kaydı; null sistem işlemi demektir.</summary>
    public Kayit? Kullanici { get; internal set; }
    public long? KullaniciId => Kullanici?.Id;
    public string? Rol => Kullanici?.MetinVeyaNull("rol");
    public bool Yonetici => Rol == "yonetici";

    public bool RolIzinli(params string[] roller) => Rol is { } r && roller.Contains(r);

    /// <summary>Tabloya yazma izni şemanın yazma rollerinden; yönetici ve sistem her şeyi yapar.</summary>
    public bool Izin(string varlik, string islem)
        => Kullanici is null || Yonetici || islem != "yaz" || app.Varlik(varlik).YazmaRolleri.Contains(Rol ?? "");
}
