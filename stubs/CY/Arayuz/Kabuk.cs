// Stand-in for the missing CY platform (CY.Arayuz shell, WPF): only the members RandimanPro calls.
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>Sayfanın döndürdüğü içerik ve sayfa başlığındaki düğmeler.</summary>
public class SayfaIcerigi
{
    public SayfaIcerigi(UIElement icerik) { Icerik = icerik; }
    public UIElement Icerik { get; }   // not called by the app; the page host reads it
    public List<UIElement> Aksiyonlar { get; } = new();
}

/// <summary>Çalışan kabukta gezinme: kayıt görünümü, düzenleme, yeni kayıt, liste, sayfa.</summary>
public static class Gezgin
{
    public static void Ac(string varlik, long id) => Kabuk.Ana().KayitAc(varlik, id, gecmiseEkle: true);

    /// <summary>Düzenleme penceresi; kaydedilirse true.</summary>
    public static bool Duzenle(string varlik, long id) => Kabuk.Ana().FormAc(varlik, id) is not null;

    /// <summary>Adsız nesne süzgeçtir: new { durum = "taslak" }.</summary>
    public static void Liste(string varlik, object? filtre = null)
        => Kabuk.Ana().ListeAc(varlik, SayfaBaglami.Nesneden(filtre), gecmiseEkle: true);

    public static void Sayfa(string ad, object? parametreler = null)
        => Kabuk.Ana().SayfaAc(ad, SayfaBaglami.Nesneden(parametreler), gecmiseEkle: true);

    /// <summary>Yeni kayıt penceresi; yalnızca kayıt oluşturulduysa kimliği.</summary>
    public static long? YeniKayit(string varlik) => Kabuk.Ana().FormAc(varlik, null);
}

public static class KayitIslemleri
{
    /// <summary>İşlemi çalıştırır; Hata iletisini bildirir ve false döner.</summary>
    public static bool Dene(Uygulama app, Action islem)
    {
        try
        {
            islem();
            return true;
        }
        catch (Hata h)
        {
            app.Bildir("hata", h.Message);
            return false;
        }
    }

    /// <summary>Tablonun açık listeleri yenilenir; id 0 "bu tablodan bir kayıt" demektir.</summary>
    public static void Duyur(string varlik, long id = 0) => Dinleyici?.Invoke(varlik);

    /// <summary>Açık ana pencerenin duyuru alıcısı (WPF türü taşımaz: Dene ve Duyur WPF'siz süreçte de çalışır).</summary>
    internal static Action<string>? Dinleyici { get; set; }
}

public static class Ileti
{
    public static bool Sor(string mesaj, string baslik, string evet, string hayir)
        => Kabuk.Mesaj(mesaj + "\n\n(Evet: " + evet + " · Hayır: " + hayir + ")", baslik,
            MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;

    /// <summary>Adresi (web adresi ya da dosya) varsayılan programla açar.</summary>
    public static void Baglanti(string adres)
    {
        try
        {
            Process.Start(new ProcessStartInfo(adres) { UseShellExecute = true });
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            Kabuk.Mesaj("Açılamadı: " + adres + "\n" + e.Message, "Bağlantı", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}

public static partial class DisaAktar
{
    /// <summary>Kaydetme penceresi, sonra başlık satırıyla CSV (UTF-8, BOM'lu).</summary>
    public static void Tablo(Uygulama app, string dosyaAdi, string baslik, IReadOnlyList<string> basliklar, IEnumerable<IReadOnlyList<object?>> satirlar)
    {
        var pencere = new Microsoft.Win32.SaveFileDialog
        {
            Title = baslik,
            FileName = dosyaAdi + ".csv",
            DefaultExt = ".csv",
            Filter = "CSV dosyası (*.csv)|*.csv|Tüm dosyalar (*.*)|*.*",
        };
        var sahip = Kabuk.Sahip();
        if ((sahip is null ? pencere.ShowDialog() : pencere.ShowDialog(sahip)) != true) return;
        try
        {
            File.WriteAllText(pencere.FileName, Csv(new IEnumerable<object?>[] { basliklar }.Concat(satirlar)), new UTF8Encoding(true));
            app.Bildir("basari", baslik + " dışa aktarıldı: " + pencere.FileName);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            app.Bildir("hata", baslik + " yazılamadı: " + e.Message);
        }
    }
}
