// Stand-in for the missing CY platform (CY.Arayuz, the types without WPF): only the members RandimanPro calls.
using CY.Veri;

namespace CY.Arayuz;

/// <summary>Masaüstü kabuğunun sektörü: giriş ekranı metinleri ve ekran senaryoları.</summary>
public abstract class ArayuzSektoru : Sektor
{
    public virtual string GirisBasligi => "";
    public virtual string FirmaEtiketi => "Firma";
    public virtual string FirmaOrnegi => "";
    public virtual IEnumerable<EkranSenaryosu> EkranSenaryolari(Uygulama app) { yield break; }
}

/// <summary>Hedef "s:sayfa", "r:rapor" ya da "v:tablo"; parametreler adsız nesne ya da kayıt kimliği.</summary>
public sealed record EkranSenaryosu(string Ad, string Hedef, object? Parametreler = null);

public sealed record SecimOgesi(string Deger, string Metin);

/// <summary>Tablo sütunu: başlık, sağa yaslı, genişlik ("*", "2*", "Auto", piksel), en az genişlik, kaydırma.</summary>
public sealed class TabloSutunu
{
    public TabloSutunu(string baslik, bool sagaYasli = false, string genislik = "*", double minGenislik = 0, bool sar = false)
    {
        Baslik = baslik; SagaYasli = sagaYasli; Genislik = genislik; MinGenislik = minGenislik; Sar = sar;
    }

    public string Baslik { get; }
    public bool SagaYasli { get; }
    public string Genislik { get; }
    public double MinGenislik { get; }
    public bool Sar { get; }

    public static implicit operator TabloSutunu(string baslik) => new(baslik);
}

/// <summary>12 sütunlu form ızgarasında bir alanın kapladığı sütun sayısı.</summary>
public readonly struct AlanGenisligi
{
    public AlanGenisligi(int kolon) { Kolon = kolon; }
    public int Kolon { get; }
    public static AlanGenisligi Ceyrek => new(3);
    public static AlanGenisligi Yarim => new(6);
    public static AlanGenisligi Genis => new(12);
    public static implicit operator AlanGenisligi(int kolon) => new(kolon);
}

public static partial class DisaAktar
{
    /// <summary>Noktalı virgülle ayrılmış CSV; ilk satır başlıktır. Ayırıcı, tırnak ya da satır sonu içeren hücre tırnaklanır.</summary>
    public static string Csv(IEnumerable<IEnumerable<object?>> satirlar)
        => string.Concat(satirlar.Select(s => string.Join(";", s.Select(Hucre)) + "\r\n"));

    private static string Hucre(object? deger)
    {
        var m = deger is decimal or double ? Convert.ToString(deger, Bicim.Kultur) ?? "" : Cevir.Metin(deger);
        return m.IndexOfAny(new[] { ';', '"', '\r', '\n' }) >= 0 ? "\"" + m.Replace("\"", "\"\"") + "\"" : m;
    }
}
