// Stand-in for the missing CY platform (CY.Arayuz shell, WPF): only the members RandimanPro calls.
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CY.Veri;

namespace CY.Arayuz;

public static class Baslat
{
    /// <summary>WPF uygulamasını tema, veritabanı ve giriş penceresiyle başlatır; çıkış kodunu döndürür.</summary>
    public static int Calistir(ArayuzSektoru sektor, string[] args)
    {
        var wpf = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        wpf.Resources.MergedDictionaries.Add(Tema.Sozluk());
        wpf.DispatcherUnhandledException += (_, e) =>
        {
            Kabuk.Mesaj(e.Exception.Message, "Beklenmeyen hata", MessageBoxButton.OK,
                e.Exception is Hata ? MessageBoxImage.Warning : MessageBoxImage.Error);
            e.Handled = true;
        };

        var ad = sektor.Marka.AsciiAd.Length > 0 ? sektor.Marka.AsciiAd : "CY";
        var dosya = args.Length > 0 && !string.IsNullOrWhiteSpace(args[0])
            ? Path.GetFullPath(args[0])
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), ad, ad + ".db");
        Uygulama app;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(dosya)!);
            app = new Uygulama(sektor, dosya);
        }
        catch (Exception e)
        {
            Kabuk.Mesaj("Veritabanı açılamadı: " + dosya + "\n" + e.Message, sektor.Marka.Ad, MessageBoxButton.OK, MessageBoxImage.Error);
            return 1;
        }

        using (app)
        {
            wpf.Startup += (_, _) => new GirisPenceresi(sektor, app).Show();
            return wpf.Run();
        }
    }
}

/// <summary>Çalışan kabuğun durumu ve pencerelerin ortak küçük yardımcıları.</summary>
internal static class Kabuk
{
    internal static AnaPencere? Etkin { get; set; }

    internal static AnaPencere Ana() => Etkin ?? throw new InvalidOperationException("Kabuk çalışmıyor: ana pencere açık değil.");

    /// <summary>İletilerin sahibi: etkin pencere, yoksa ana pencere.</summary>
    internal static Window? Sahip()
        => Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive)
           ?? (Etkin is { IsLoaded: true } a ? a : null);

    internal static MessageBoxResult Mesaj(string mesaj, string baslik, MessageBoxButton dugmeler, MessageBoxImage simge)
        => Sahip() is { } s
            ? MessageBox.Show(s, mesaj, baslik, dugmeler, simge, MessageBoxResult.None)
            : MessageBox.Show(mesaj, baslik, dugmeler, simge, MessageBoxResult.None);

    /// <summary>"silo-panosu" → "Silo panosu".</summary>
    internal static string Baslikla(string ad)
    {
        var m = ad.Replace('-', ' ').Replace('_', ' ').Trim();
        return m.Length == 0 ? ad : char.ToUpper(m[0], Bicim.Kultur) + m[1..];
    }

    /// <summary>Bir alan değerinin ekrandaki metni: kodun etiketi, bağlı kaydın adı, biçimli sayı ve tarih.</summary>
    internal static string Goruntu(Uygulama app, Alan? alan, object? deger, Dictionary<string, string>? onbellek = null)
    {
        if (Cevir.NullVeyaBos(deger)) return "";
        switch (alan?.Tur)
        {
            case "secim":
                var etiket = app.Goster(alan.Varlik, alan.Ad, deger);
                return etiket.Length > 0 ? etiket : Cevir.Metin(deger);
            case "ref" when alan.Tablo is { } tablo:
                var id = Cevir.Tam(deger);
                var anahtar = tablo + "#" + id.ToString(CultureInfo.InvariantCulture);
                if (onbellek is not null && onbellek.TryGetValue(anahtar, out var ad)) return ad;
                ad = app.Sema.Varliklar.ContainsKey(tablo) ? app.GorunumAdi(tablo, id)
                    : tablo == "kullanici" ? app.Db.DegerMetin("SELECT `ad` FROM `kullanici` WHERE `id` = ?", id) ?? "" : "";
                if (ad.Length == 0) ad = "#" + id.ToString(CultureInfo.InvariantCulture);
                if (onbellek is not null) onbellek[anahtar] = ad;
                return ad;
            case "bayrak":
                return Cevir.Bos(deger) ? "Hayır" : "Evet";
            case "tarih":
                return Tr.TarihBicim(deger) is { Length: > 0 } t ? t : Cevir.Metin(deger);
            case "tarih_saat":
                return Tr.TarihSaatBicim(deger) is { Length: > 0 } ts ? ts : Cevir.Metin(deger);
            case "ondalik":
                return Tr.SayiKisa(deger, 3);
            case "tam":
                return Tr.SayiKisa(deger, 0);
            default:
                return deger is decimal or double or float ? Tr.SayiKisa(deger, 3) : Cevir.Metin(deger);
        }
    }

    /// <summary>Satır rengi adından (sari, kirmizi, ...) açık zemin fırçası; renk yoksa null.</summary>
    internal static Brush? AcikFirca(string? renk) => string.IsNullOrEmpty(renk) ? null : Tema.Ton(renk, 56);

    /// <summary>Kabuğun yazısı: Ui.Yazi, 13 punto ve satır kaydırmalı.</summary>
    internal static TextBlock Yazi(string metin, double boyut = 13, bool kalin = false, bool gri = false, bool sar = true)
        => Ui.Yazi(metin, gri, boyut, kalin, sar);

    /// <summary>Platformun düğmesi (Ui.Buton); stil ana, ikincil, hayalet, tehlike.</summary>
    internal static Button Dugme(string metin, Action tikla, string stil = "ikincil")
    {
        var b = Ui.Buton(metin, stil, "", tikla);
        b.Margin = new Thickness(0, 0, 6, 0);
        return b;
    }

    /// <summary>Etiketli metin kutusu (giriş ve ayar formları için).</summary>
    internal static StackPanel Etiketli(string etiket, Control girdi, string? ipucu = null)
    {
        var p = new StackPanel { Margin = new Thickness(0, 0, 0, 10) };
        p.Children.Add(Yazi(etiket, 12, gri: true));
        girdi.Margin = new Thickness(0, 3, 0, 0);
        girdi.Padding = new Thickness(4, 3, 4, 3);
        p.Children.Add(girdi);
        if (!string.IsNullOrEmpty(ipucu)) p.Children.Add(Yazi(ipucu, 11, gri: true));
        return p;
    }

    internal static void Bekleterek(Action islem)
    {
        var once = System.Windows.Input.Mouse.OverrideCursor;
        System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
        try { islem(); }
        finally { System.Windows.Input.Mouse.OverrideCursor = once; }
    }
}

/// <summary>Başlangıç penceresi: marka metinleri; ilk kurulum (firma, yönetici, isteğe bağlı demo) ya da oturum açma.</summary>
internal sealed class GirisPenceresi : Window
{
    private readonly ArayuzSektoru sektor;
    private readonly Uygulama app;
    private readonly TextBlock hata = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10), Visibility = Visibility.Collapsed };
    private bool acildi;

    public GirisPenceresi(ArayuzSektoru sektor, Uygulama app)
    {
        this.sektor = sektor;
        this.app = app;
        var m = sektor.Marka;
        Title = m.Ad + (m.Surum.Length > 0 ? " " + m.Surum : "");
        Width = 920;
        Height = 600;
        MinWidth = 700;
        MinHeight = 480;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        hata.Foreground = Tema.Renk("kirmizi");

        var izgara = new Grid();
        izgara.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        izgara.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(380) });
        var marka = MarkaPaneli(m);
        izgara.Children.Add(marka);
        var form = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = app.KurulumGerekli ? KurulumFormu() : GirisFormu(),
        };
        form.SetResourceReference(BackgroundProperty, "CardBrush");
        Grid.SetColumn(form, 1);
        izgara.Children.Add(form);
        Content = izgara;
        Closed += (_, _) => { if (!acildi) Application.Current.Shutdown(0); };
    }

    private UIElement MarkaPaneli(Marka m)
    {
        var p = new StackPanel { Margin = new Thickness(40, 40, 32, 32) };
        var zemin = new Border { Child = new ScrollViewer { Content = p, VerticalScrollBarVisibility = ScrollBarVisibility.Auto } };
        try { zemin.Background = (Brush)new BrushConverter().ConvertFromInvariantString(m.Renk)!; }
        catch (Exception e) when (e is FormatException or NotSupportedException or ArgumentException) { zemin.Background = Tema.Renk("turuncu"); }
        System.Windows.Documents.TextElement.SetForeground(zemin, Brushes.White);
        p.Children.Add(Kabuk.Yazi(m.Ad, 30, kalin: true));
        if (m.Slogan.Length > 0) p.Children.Add(Bosluklu(Kabuk.Yazi(m.Slogan, 15), 6));
        if (sektor.GirisBasligi.Length > 0) p.Children.Add(Bosluklu(Kabuk.Yazi(sektor.GirisBasligi, 17, kalin: true), 28));
        foreach (var madde in m.GirisMaddeleri)
        {
            var metin = madde.Contains('|') ? madde[(madde.IndexOf('|') + 1)..] : madde;
            p.Children.Add(Bosluklu(Kabuk.Yazi("•  " + metin, 13), 10));
        }
        if (m.Surum.Length > 0) p.Children.Add(Bosluklu(Kabuk.Yazi("Sürüm " + m.Surum, 11, gri: true), 28));
        return zemin;
    }

    private static FrameworkElement Bosluklu(FrameworkElement e, double ust)
    {
        e.Margin = new Thickness(0, ust, 0, 0);
        return e;
    }

    private StackPanel FormKutusu(string baslik)
    {
        var p = new StackPanel { Margin = new Thickness(28, 36, 28, 28) };
        p.Children.Add(Kabuk.Yazi(baslik, 20, kalin: true));
        p.Children.Add(new Border { Height = 16 });
        p.Children.Add(hata);
        return p;
    }

    private UIElement KurulumFormu()
    {
        var p = FormKutusu("İlk kurulum");
        var firma = new TextBox();
        var ad = new TextBox();
        var eposta = new TextBox();
        var sifre = new PasswordBox();
        p.Children.Add(Kabuk.Etiketli(sektor.FirmaEtiketi, firma, sektor.FirmaOrnegi));
        p.Children.Add(Kabuk.Yazi("Yönetici hesabı", 14, kalin: true));
        p.Children.Add(new Border { Height = 6 });
        p.Children.Add(Kabuk.Etiketli("Ad soyad", ad));
        p.Children.Add(Kabuk.Etiketli("E-posta", eposta));
        p.Children.Add(Kabuk.Etiketli("Parola (en az 6 karakter)", sifre));

        var kur = Kabuk.Dugme("Kur ve başla", () => Kur(firma.Text.Trim(), ad.Text, eposta.Text, sifre.Password, demo: false), "ana");
        kur.IsDefault = true;
        var dugmeler = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        dugmeler.Children.Add(kur);
        if (app.DemoVar)
        {
            dugmeler.Children.Add(Kabuk.Dugme("Demo verisiyle başla", () => Kur(sektor.DemoFirmaAdi, ad.Text, eposta.Text, sifre.Password, demo: true)));
            p.Children.Add(dugmeler);
            p.Children.Add(Bosluklu(Kabuk.Yazi("Demo verisiyle başlarsanız " + sektor.FirmaEtiketi.ToLower(Bicim.Kultur)
                + " adı \"" + sektor.DemoFirmaAdi + "\" olur; yukarıdaki yönetici hesabı yine açılır.", 11, gri: true), 10));
        }
        else p.Children.Add(dugmeler);
        return p;
    }

    private void Kur(string firma, string ad, string eposta, string sifre, bool demo)
    {
        if (firma.Length == 0 && !demo) { Hata(sektor.FirmaEtiketi + " adı gerekli."); return; }
        if (string.IsNullOrWhiteSpace(ad)) { Hata("Yöneticinin adı gerekli."); return; }
        try
        {
            Kabuk.Bekleterek(() => app.Db.Islem(() =>
            {
                app.KullaniciOlustur(ad.Trim(), eposta, sifre, "yonetici");
                if (demo) app.DemoYukle();
                if (firma.Length > 0) app.AyarYaz("firma_adi", firma);
            }));
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            Hata(e.Message);
            return;
        }
        if (!app.GirisYap(eposta, sifre)) { Hata("Oturum açılamadı."); return; }
        AnaPencereyeGec();
    }

    private UIElement GirisFormu()
    {
        var p = FormKutusu("Oturum aç");
        var firma = app.Ayar("firma_adi", "");
        if (firma.Length > 0)
        {
            p.Children.Add(Kabuk.Yazi(firma, 13, gri: true));
            p.Children.Add(new Border { Height = 14 });
        }
        var eposta = new TextBox();
        var sifre = new PasswordBox();
        p.Children.Add(Kabuk.Etiketli("E-posta", eposta));
        p.Children.Add(Kabuk.Etiketli("Parola", sifre));
        var gir = Kabuk.Dugme("Giriş", () =>
        {
            if (app.GirisYap(eposta.Text, sifre.Password)) AnaPencereyeGec();
            else { sifre.Clear(); Hata("E-posta ya da parola yanlış."); }
        }, "ana");
        gir.IsDefault = true;
        p.Children.Add(gir);
        Loaded += (_, _) => eposta.Focus();
        return p;
    }

    private void Hata(string mesaj)
    {
        hata.Text = mesaj;
        hata.Visibility = Visibility.Visible;
    }

    private void AnaPencereyeGec()
    {
        acildi = true;
        new AnaPencere(sektor, app).Show();
        Close();
    }
}
