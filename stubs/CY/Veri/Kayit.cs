// Stand-in for the missing CY platform (CY.Veri): only the members RandimanPro calls.
using System.Collections;

namespace CY.Veri;

/// <summary>Bir kayıt: alan adı → değer. Olmayan alan null verir.</summary>
public class Kayit : Dictionary<string, object?>
{
    public new object? this[string alan]
    {
        get => TryGetValue(alan, out var v) ? v : null;
        set => base[alan] = value;
    }

    public long Id => Tam("id");
    public string Metin(string alan) => Cevir.Metin(this[alan]);
    public string? MetinVeyaNull(string alan) => Cevir.NullVeyaBos(this[alan]) ? null : Metin(alan);
    public decimal Ondalik(string alan) => Cevir.Ondalik(this[alan]);
    public decimal? OndalikVeyaNull(string alan) => Cevir.SayisalMi(this[alan]) ? Ondalik(alan) : null;
    public long Tam(string alan) => Cevir.Tam(this[alan]);
    public long? TamVeyaNull(string alan) => Cevir.SayisalMi(this[alan]) ? Tam(alan) : null;
    public bool Bool(string alan) => !Cevir.Bos(this[alan]);
    public bool Var(string alan) => this[alan] is not null and not DBNull;

    public Kayit Kopya()
    {
        var k = new Kayit();
        foreach (var (a, v) in this) k[a] = v;
        return k;
    }

    /// <summary>Diğer kaydın değerlerini bu kayda yazar ve bu kaydı döndürür.</summary>
    public Kayit Birlestir(Kayit diger)
    {
        foreach (var (a, v) in diger) this[a] = v;
        return this;
    }
}

/// <summary>Listele/Say/Topla süzgeci: "alan" eşitlik, "alan op" karşılaştırma, dizi IN, null IS NULL.</summary>
public class Kosul : Dictionary<string, object?>
{
    public static Kosul operator +(Kosul a, Kosul b)
    {
        var k = new Kosul();
        foreach (var (x, v) in a) k[x] = v;
        foreach (var (x, v) in b) k[x] = v;
        return k;
    }

    private static readonly string[] Islecler = { "=", "!=", "<", "<=", ">", ">=" };

    /// <summary>WHERE metnini ve parametrelerini üretir.</summary>
    internal string Sql(List<object?> args)
    {
        var parcalar = new List<string>();
        foreach (var (anahtar, deger) in this)
        {
            var p = anahtar.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            var alan = p[0];
            var op = p.Length > 1 ? p[1].Trim() : "=";
            if (!Islecler.Contains(op) || !Sema.AdGecerli(alan)) throw new Hata("Geçersiz koşul: " + anahtar);
            if (deger is null or DBNull)
                parcalar.Add("`" + alan + "` IS " + (op == "!=" ? "NOT " : "") + "NULL");
            else if (deger is IEnumerable liste and not string)
            {
                var ogeler = liste.Cast<object?>().ToList();
                if (ogeler.Count == 0) { parcalar.Add(op == "!=" ? "1 = 1" : "1 = 0"); continue; }
                args.AddRange(ogeler);
                parcalar.Add("`" + alan + "` " + (op == "!=" ? "NOT " : "") + "IN (" + string.Join(", ", ogeler.Select(_ => "?")) + ")");
            }
            else
            {
                args.Add(deger);
                parcalar.Add("`" + alan + "` " + op + " ?");
            }
        }
        return parcalar.Count == 0 ? "" : " WHERE " + string.Join(" AND ", parcalar);
    }
}

/// <summary>Kaydı ya da silmeyi durduran iş kuralı hatası.</summary>
public class Hata : Exception
{
    public Hata(string mesaj) : base(mesaj) { }
}

/// <summary>Alan değerleri şemaya uymadığında fırlatılır: alan → ileti.</summary>
public class DogrulamaHatasi : Hata
{
    public DogrulamaHatasi(IReadOnlyDictionary<string, string> hatalar) : base(string.Join(" ", hatalar.Values)) { Hatalar = hatalar; }
    public IReadOnlyDictionary<string, string> Hatalar { get; }
}

/// <summary>Kaydet seçenekleri. Sessiz kayıt kancaları çalıştırır, yalnızca değişiklik duyurusunu atlar.</summary>
public sealed class KaydetSecenek
{
    public static KaydetSecenek SessizSecenek { get; } = new() { Sessiz = true };
    public bool Sessiz { get; init; }
}
