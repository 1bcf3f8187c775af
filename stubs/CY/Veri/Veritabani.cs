// Stand-in for the missing CY platform (CY.Veri): only the members RandimanPro calls.
using System.Globalization;
using System.Text;
using Microsoft.Data.Sqlite;

namespace CY.Veri;

/// <summary>Tek SQLite dosyası üzerinde ham SQL. Konumsal ? parametreleri @p1, @p2 … olarak bağlanır.</summary>
public sealed class Veritabani : IDisposable
{
    private readonly SqliteConnection baglanti;
    private int derinlik;

    internal Veritabani(string dosya)
    {
        baglanti = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = dosya, Pooling = false }.ToString());
        baglanti.Open();
        Sorgu("PRAGMA journal_mode = WAL");
    }

    public void Dispose() => baglanti.Dispose();

    /// <summary>Tırnak ve ters tırnak dışındaki her ? işaretini adlı parametreye çevirir.</summary>
    private SqliteCommand Komut(string sql, object?[] args)
    {
        var sb = new StringBuilder();
        char? tirnak = null;
        int n = 0;
        foreach (var c in sql)
        {
            if (tirnak is null && c is '\'' or '"' or '`') tirnak = c;
            else if (c == tirnak) tirnak = null;
            if (c == '?' && tirnak is null) sb.Append("@p").Append(++n);
            else sb.Append(c);
        }
        if (n != args.Length) throw new ArgumentException($"SQL {n} parametre bekliyor, {args.Length} verildi: {sql}");
        var k = baglanti.CreateCommand();
        k.CommandText = sb.ToString();
        for (int i = 0; i < args.Length; i++) k.Parameters.AddWithValue("@p" + (i + 1), Sql(args[i]));
        return k;
    }

    /// <summary>Değeri SQLite'ın sakladığı biçime getirir: ondalık REAL, bayrak 0/1, tarih metin.</summary>
    internal static object Sql(object? v) => v switch
    {
        null => DBNull.Value,
        decimal m => (double)m,
        bool b => b ? 1L : 0L,
        DateTime t => t.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
        Enum e => e.ToString(),
        _ => v,
    };

    public object? Deger(string sql, params object?[] args)
    {
        using var k = Komut(sql, args);
        var v = k.ExecuteScalar();
        return v is DBNull ? null : v;
    }

    public decimal DegerOndalik(string sql, params object?[] args) => Cevir.Ondalik(Deger(sql, args));
    public long DegerTam(string sql, params object?[] args) => Cevir.Tam(Deger(sql, args));
    public string? DegerMetin(string sql, params object?[] args) => Deger(sql, args) is { } v ? Cevir.Metin(v) : null;
    public Kayit? Satir(string sql, params object?[] args) => Satirlar(sql, args).FirstOrDefault();

    public List<Kayit> Satirlar(string sql, params object?[] args)
    {
        using var k = Komut(sql, args);
        using var r = k.ExecuteReader();
        var liste = new List<Kayit>();
        while (r.Read())
        {
            var kayit = new Kayit();
            for (int i = 0; i < r.FieldCount; i++) kayit[r.GetName(i)] = r.IsDBNull(i) ? null : r.GetValue(i);
            liste.Add(kayit);
        }
        return liste;
    }

    public int Sorgu(string sql, params object?[] args)
    {
        using var k = Komut(sql, args);
        return k.ExecuteNonQuery();
    }

    /// <summary>Kimliğe göre ham UPDATE: kanca ve doğrulama yok.</summary>
    public void Guncelle(string tablo, Kayit degerler, long id)
    {
        if (degerler.Count == 0) return;
        if (!Sema.AdGecerli(tablo) || degerler.Keys.Any(a => !Sema.AdGecerli(a))) throw new Hata("Geçersiz tablo ya da alan adı.");
        var args = degerler.Values.Append(id).ToArray();
        Sorgu("UPDATE `" + tablo + "` SET " + string.Join(", ", degerler.Keys.Select(a => "`" + a + "` = ?")) + " WHERE `id` = ?", args);
    }

    /// <summary>İç içe geçebilen işlem: başarıda kalıcı, hatada geri alınıp hata yeniden fırlatılır.</summary>
    public void Islem(Action islem)
    {
        var ad = "k" + derinlik++;
        Sorgu("SAVEPOINT " + ad);
        try
        {
            islem();
            Sorgu("RELEASE " + ad);
        }
        catch
        {
            Sorgu("ROLLBACK TO " + ad);
            Sorgu("RELEASE " + ad);
            throw;
        }
        finally { derinlik--; }
    }
}
