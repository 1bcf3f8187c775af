// Stand-in for the missing CY platform (CY.Arayuz, WPF): only the members RandimanPro calls.
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>Sayfaların kullandığı WPF öğelerini kuran yardımcılar. İkon adları kabul edilir, çizilmez.</summary>
public static class Ui
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    // === Yerleşim ===

    public static Yigin Dikey(double bosluk, params UIElement[] ogeler) => Dizi(Orientation.Vertical, bosluk, ogeler);

    public static Panel Yatay(double bosluk, params UIElement[] ogeler) => Dizi(Orientation.Horizontal, bosluk, ogeler);

    private static Yigin Dizi(Orientation yon, double bosluk, UIElement[] ogeler)
    {
        var yigin = new Yigin { Orientation = yon, Bosluk = bosluk };
        foreach (var oge in ogeler)
            if (oge is not null) yigin.Children.Add(oge);
        return yigin;
    }

    /// <summary>Çerçeveli kart: isteğe bağlı başlık ve sağda başlık eylemi, altında içerik.</summary>
    public static FrameworkElement Kart(UIElement icerik, string? baslik = null, UIElement? aksiyon = null)
    {
        var govde = new DockPanel();
        if (baslik is not null || aksiyon is not null)
        {
            var ust = new DockPanel { Margin = new Thickness(0, 0, 0, 12) };
            if (aksiyon is not null)
            {
                var sag = new Border { Child = aksiyon, Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
                DockPanel.SetDock(sag, Dock.Right);
                ust.Children.Add(sag);
            }
            var yazi = Yazi(baslik ?? "", boyut: 14.5, kalin: true, sar: true);
            yazi.VerticalAlignment = VerticalAlignment.Center;
            ust.Children.Add(yazi);
            DockPanel.SetDock(ust, Dock.Top);
            govde.Children.Add(ust);
        }
        govde.Children.Add(icerik);
        return Cerceve(govde, new Thickness(16));
    }

    /// <summary>Başlıklı bölüm (kayıt ayrıntısında): ince çizgili başlık, altında içerik.</summary>
    public static FrameworkElement Bolum(string baslik, UIElement icerik)
    {
        var ust = new Border { Child = Yazi(baslik, boyut: 14, kalin: true, sar: true), Padding = new Thickness(0, 0, 0, 6),
            Margin = new Thickness(0, 0, 0, 10), BorderThickness = new Thickness(0, 0, 0, 1) };
        ust.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
        DockPanel.SetDock(ust, Dock.Top);
        var govde = new DockPanel();
        govde.Children.Add(ust);
        govde.Children.Add(icerik);
        return govde;
    }

    /// <summary>Satırda en çok <paramref name="kolon"/> öğe; dar alanda öğe en az minGenislik kalacak kadar sütun.</summary>
    public static FrameworkElement Izgara(IEnumerable<UIElement> ogeler, int kolon, double bosluk = 0, double minGenislik = 0)
        => IzgaraKur(ogeler, kolon, bosluk, minGenislik, dengeli: false);

    /// <summary>Izgara gibi; sütun azalınca satırlar eşit doldurulur (4 öğe: 4, 2 ya da 1 sütun).</summary>
    public static FrameworkElement DengeliIzgara(IEnumerable<UIElement> ogeler, int kolon, double bosluk = 0, double minGenislik = 0)
        => IzgaraKur(ogeler, kolon, bosluk, minGenislik, dengeli: true);

    private static FrameworkElement IzgaraKur(IEnumerable<UIElement> ogeler, int kolon, double bosluk, double minGenislik, bool dengeli)
    {
        var liste = ogeler.ToList();
        kolon = Math.Max(1, kolon);
        int Sutun(int sigan)
        {
            var c = Math.Max(1, Math.Min(kolon, sigan));
            if (!dengeli || liste.Count == 0) return c;
            var satir = (liste.Count + c - 1) / c;
            return (liste.Count + satir - 1) / satir;
        }
        // Hücrelerin sağ/alt boşluğu, ızgaranın eksi kenar payıyla dışarıda kalır.
        var izgara = new UniformGrid { Columns = Sutun(kolon), Margin = new Thickness(0, 0, -bosluk, -bosluk) };
        foreach (var oge in liste)
            izgara.Children.Add(new Border { Child = oge, Margin = new Thickness(0, 0, bosluk, bosluk) });
        if (minGenislik > 0)
            izgara.SizeChanged += (_, _) =>
            {
                var c = Sutun((int)(izgara.ActualWidth / (minGenislik + bosluk)));
                if (izgara.Columns != c) izgara.Columns = c;
            };
        return izgara;
    }

    public static FrameworkElement YatayKaydirici(UIElement icerik) => new YatayKaydirma { Content = icerik };

    /// <summary>Yatay kaydırmalı tablo: alan dar ise tablo en az minGenislik (ve sütun en azları) genişlikte kalır.</summary>
    public static FrameworkElement GenisTablo(UIElement tablo, double minGenislik = 0)
    {
        var kaydirici = new YatayKaydirma { Content = tablo };
        // Tablo alanı doldurur; alan en az genişlikten darsa kaydırılır.
        if (tablo is FrameworkElement fe)
            kaydirici.SizeChanged += (_, _) =>
                fe.Width = Math.Max(Math.Max(minGenislik, (tablo as TabloGorunumu)?.EnAzGenislik ?? 0), kaydirici.ActualWidth);
        return kaydirici;
    }

    // === Yazı ===

    /// <summary>Düz yazı; gri soluk renk, kucuk küçük punto, sar satır kaydırma.</summary>
    public static TextBlock Yazi(string metin, bool gri = false, double? boyut = null, bool kalin = false, bool sar = false, bool italik = false, bool kucuk = false)
    {
        var yazi = new TextBlock { Text = metin, TextWrapping = sar ? TextWrapping.Wrap : TextWrapping.NoWrap };
        if (boyut is { } b) yazi.FontSize = b;
        else if (kucuk) yazi.FontSize = 11.5;
        if (kalin) yazi.FontWeight = FontWeights.SemiBold;
        if (italik) yazi.FontStyle = FontStyles.Italic;
        if (gri) yazi.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
        return yazi;
    }

    public static TextBlock Kalin(string metin) => Yazi(metin, kalin: true);

    /// <summary>Parçalı yazı: string düz, (string, bool) true ise kalın.</summary>
    public static TextBlock ZenginYazi(params object[] parcalar)
    {
        var yazi = new TextBlock { TextWrapping = TextWrapping.Wrap };
        foreach (var parca in parcalar)
        {
            var (metin, kalin) = parca is ValueTuple<string, bool> t ? t : (parca as string ?? Cevir.Metin(parca), false);
            yazi.Inlines.Add(new Run(metin ?? "") { FontWeight = kalin ? FontWeights.SemiBold : FontWeights.Normal });
        }
        return yazi;
    }

    public static FrameworkElement IkiSatir(string ust, string alt)
        => Dikey(1, Yazi(ust, kalin: true), Yazi(alt, gri: true, kucuk: true));

    public static FrameworkElement Ipucu(string metin) => Yazi(metin, gri: true, kucuk: true, sar: true);

    /// <summary>Renkli uyarı kutusu; tur "hata", "uyari" ya da "bilgi".</summary>
    public static FrameworkElement Uyari(string metin, string tur = "uyari")
    {
        var renk = tur switch { "hata" => "kirmizi", "bilgi" => "mavi", _ => "turuncu" };
        return new Border
        {
            Child = Yazi(metin, sar: true), Padding = new Thickness(12, 8, 12, 8), CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(1), BorderBrush = Tema.Ton(renk, 0x66), Background = Tema.Ton(renk),
        };
    }

    /// <summary>Boş durum: ortalı soluk ileti, altında isteğe bağlı eylem.</summary>
    public static FrameworkElement Bos(string metin, string ikon, UIElement? aksiyon = null)
    {
        var yazi = Yazi(metin, gri: true, sar: true);
        yazi.TextAlignment = TextAlignment.Center;
        var yigin = Dikey(12, yazi);
        yigin.Margin = new Thickness(16, 24, 16, 24);
        if (aksiyon is not null) yigin.Children.Add(new Border { Child = aksiyon, HorizontalAlignment = HorizontalAlignment.Center });
        return yigin;
    }

    // === Göstergeler ===

    /// <summary>İstatistik kutusu: renkli ikon yeri, başlık, büyük değer, isteğe bağlı not.</summary>
    public static FrameworkElement Istatistik(string baslik, string deger, string ikon, string renk, string? alt = null)
    {
        var ikonYeri = new Border { Width = 34, Height = 34, CornerRadius = new CornerRadius(8), Background = Tema.Ton(renk, 0x33),
            Margin = new Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Top };
        var buyuk = Yazi(deger, boyut: 20, kalin: true);
        buyuk.TextTrimming = TextTrimming.CharacterEllipsis;
        var metinler = Dikey(2, Yazi(baslik, gri: true, kucuk: true), buyuk);
        if (!string.IsNullOrEmpty(alt)) metinler.Children.Add(Yazi(alt, gri: true, kucuk: true, sar: true));
        var govde = new DockPanel();
        govde.Children.Add(ikonYeri);
        govde.Children.Add(metinler);
        return Cerceve(govde, new Thickness(14, 12, 14, 12));
    }

    /// <summary>Rozet; dolu iken renkli zemin üstünde beyaz kalın yazı, değilse açık zemin üstünde renkli yazı.</summary>
    public static FrameworkElement Rozet(string metin, string renk, bool dolu = false)
    {
        var yazi = Yazi(metin, boyut: 11.5, kalin: dolu);
        yazi.Foreground = dolu ? Brushes.White : Tema.Renk(renk);
        return new Border
        {
            Child = yazi, Background = dolu ? Tema.Renk(renk) : Tema.Ton(renk), CornerRadius = new CornerRadius(10),
            Padding = new Thickness(8, 2, 8, 2), HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center,
        };
    }

    /// <summary>Seçim alanındaki kodun şemadaki etiketi ve rengiyle rozeti; bilinmeyen kod kendisi, gri.</summary>
    public static FrameworkElement SecimRozeti(Uygulama app, string varlik, string alan, object? deger)
    {
        var kod = Cevir.Metin(deger);
        var secenek = app.Varlik(varlik).Alanlar.TryGetValue(alan, out var a) ? a.Secenekler.FirstOrDefault(s => s.Kod == kod) : null;
        return secenek is null ? Rozet(kod.Length > 0 ? kod : "—", "gri") : Rozet(secenek.Etiket, secenek.Renk ?? "gri");
    }

    public static FrameworkElement Baglanti(string metin, Action alTiklandi)
    {
        var baglanti = new Hyperlink(new Run(metin)) { TextDecorations = null, Cursor = Cursors.Hand };
        baglanti.SetResourceReference(TextElement.ForegroundProperty, "AccentBrush");
        baglanti.Click += (_, _) => alTiklandi();
        baglanti.MouseEnter += (_, _) => baglanti.TextDecorations = TextDecorations.Underline;
        baglanti.MouseLeave += (_, _) => baglanti.TextDecorations = null;
        return new TextBlock(baglanti);
    }

    // === Girdiler ===

    /// <summary>Düğme; stil "ana", "ikincil", "hayalet", "basari" ya da "tehlike".</summary>
    public static Button Buton(string metin, string stil, string ikon, Action tikla)
    {
        var dugme = new Button { Content = metin, Style = Tema.DugmeStili, Padding = new Thickness(14, 7, 14, 7), BorderThickness = new Thickness(1),
            Cursor = Cursors.Hand, HorizontalAlignment = HorizontalAlignment.Left };
        switch (stil)
        {
            case "ana": Boya(dugme, "AccentBrush"); break;
            case "tehlike": Boya(dugme, "DangerBrush"); break;
            case "basari":
                dugme.Background = dugme.BorderBrush = Tema.Renk("yesil");
                dugme.Foreground = Brushes.White;
                break;
            case "hayalet":
                dugme.Background = dugme.BorderBrush = Brushes.Transparent;
                dugme.SetResourceReference(Control.ForegroundProperty, "AccentBrush");
                break;
            default:
                dugme.SetResourceReference(Control.BackgroundProperty, "CardBrush");
                dugme.SetResourceReference(Control.BorderBrushProperty, "LineStrongBrush");
                dugme.SetResourceReference(Control.ForegroundProperty, "TextBrush");
                break;
        }
        dugme.Click += (_, _) => tikla();
        return dugme;
    }

    private static void Boya(Button dugme, string firca)
    {
        dugme.SetResourceReference(Control.BackgroundProperty, firca);
        dugme.SetResourceReference(Control.BorderBrushProperty, firca);
        dugme.Foreground = Brushes.White;
    }

    /// <summary>Sekme düğmeleri; seçili olan vurgulu.</summary>
    public static FrameworkElement Segment(IEnumerable<(string Metin, bool Secili, Action Tikla)> secenekler)
    {
        var cubuk = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var (metin, secili, tikla) in secenekler)
        {
            var dugme = new Button { Content = metin, Style = Tema.DugmeStili, Padding = new Thickness(14, 6, 14, 6), BorderThickness = new Thickness(0),
                Cursor = Cursors.Hand, Background = Brushes.Transparent };
            if (secili)
            {
                dugme.SetResourceReference(Control.BackgroundProperty, "CardBrush");
                dugme.SetResourceReference(Control.ForegroundProperty, "AccentBrush");
                dugme.FontWeight = FontWeights.SemiBold;
            }
            else dugme.SetResourceReference(Control.ForegroundProperty, "MutedBrush");
            dugme.Click += (_, _) => tikla();
            cubuk.Children.Add(dugme);
        }
        var cerceve = new Border { Child = cubuk, Padding = new Thickness(3), CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(1),
            HorizontalAlignment = HorizontalAlignment.Left };
        cerceve.SetResourceReference(Border.BackgroundProperty, "CardAltBrush");
        cerceve.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
        return cerceve;
    }

    /// <summary>
    /// Tablo: hücreler string, UIElement ya da null. onSec verilen satırın sırasını alır (satırlar yeniden sıralanmaz);
    /// satır yoksa bosMetin gösterilir; dolgu iken tablo bulunduğu yüksekliği doldurur.
    /// </summary>
    public static TabloGorunumu Tablo(IReadOnlyList<TabloSutunu> sutunlar, IEnumerable<IReadOnlyList<object?>> satirlar, IReadOnlyList<object?>? toplamSatiri = null, Action<int>? onSec = null, string? bosMetin = null, bool dolgu = false)
    {
        var tablo = new TabloGorunumu { Secildi = onSec, Background = Brushes.Transparent,
            VerticalAlignment = dolgu ? VerticalAlignment.Stretch : VerticalAlignment.Top };
        var cevirici = new GridLengthConverter();
        foreach (var s in sutunlar)
        {
            var genislik = (GridLength)cevirici.ConvertFromInvariantString(s.Genislik)!;
            tablo.ColumnDefinitions.Add(new ColumnDefinition { Width = genislik, MinWidth = s.MinGenislik });
            tablo.TabanEnAz.Add(s.MinGenislik);
        }

        Satir(tablo, sutunlar, sutunlar.Select(s => (object?)s.Baslik).ToList(), "baslik");
        foreach (var satir in satirlar) tablo.Zeminler.Add(Satir(tablo, sutunlar, satir, null));
        if (tablo.Zeminler.Count == 0 && bosMetin is not null)
        {
            var bos = Yazi(bosMetin, gri: true, sar: true);
            bos.Margin = new Thickness(10, 12, 10, 12);
            tablo.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Grid.SetRow(bos, tablo.RowDefinitions.Count - 1);
            Grid.SetColumnSpan(bos, Math.Max(1, sutunlar.Count));
            tablo.Children.Add(bos);
        }
        if (toplamSatiri is not null) Satir(tablo, sutunlar, toplamSatiri, "toplam");
        if (dolgu) tablo.RowDefinitions.Add(new RowDefinition());
        return tablo;
    }

    // Bir ızgara satırı: tüm sütunlara yayılan zemin (çizgi, vurgu) ve üstünde hücreler.
    private static Border Satir(TabloGorunumu tablo, IReadOnlyList<TabloSutunu> sutunlar, IReadOnlyList<object?> hucreler, string? tur)
    {
        var r = tablo.RowDefinitions.Count;
        tablo.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var zemin = new Border { Background = Brushes.Transparent, BorderThickness = tur == "toplam" ? new Thickness(0, 1, 0, 0) : new Thickness(0, 0, 0, 1) };
        zemin.SetResourceReference(Border.BorderBrushProperty, tur is null ? "LineBrush" : "LineStrongBrush");
        if (tur == "toplam") zemin.SetResourceReference(Border.BackgroundProperty, "CardAltBrush");
        Grid.SetRow(zemin, r);
        Grid.SetColumnSpan(zemin, Math.Max(1, sutunlar.Count));
        tablo.Children.Add(zemin);

        for (var c = 0; c < sutunlar.Count && c < hucreler.Count; c++)
        {
            var sutun = sutunlar[c];
            FrameworkElement hucre;
            switch (hucreler[c])
            {
                case null: continue;
                case UIElement oge:
                    hucre = new Border { Child = oge, Padding = new Thickness(10, 5, 10, 5), VerticalAlignment = VerticalAlignment.Center,
                        HorizontalAlignment = sutun.SagaYasli ? HorizontalAlignment.Right : HorizontalAlignment.Stretch };
                    break;
                case var deger:
                    var yazi = Yazi(deger as string ?? Cevir.Metin(deger), gri: tur == "baslik", kucuk: tur == "baslik", kalin: tur is not null, sar: sutun.Sar);
                    yazi.Margin = new Thickness(10, 7, 10, 7);
                    yazi.VerticalAlignment = VerticalAlignment.Center;
                    yazi.TextAlignment = sutun.SagaYasli ? TextAlignment.Right : TextAlignment.Left;
                    if (!sutun.Sar) yazi.TextTrimming = TextTrimming.CharacterEllipsis;
                    hucre = yazi;
                    break;
            }
            Grid.SetRow(hucre, r);
            Grid.SetColumn(hucre, c);
            tablo.Children.Add(hucre);
            var w = tablo.ColumnDefinitions[c].Width;
            if (!sutun.Sar && !w.IsAbsolute && (w.IsAuto || hucreler[c] is UIElement)) tablo.Olculecekler.Add((c, hucre));
        }
        return zemin;
    }

    /// <summary>Etiket / değer listesi (tek sütun); değer string ya da UIElement.</summary>
    public static FrameworkElement TanimListesi(params (string Etiket, object? Deger)[] satirlar) => Tanimlar(satirlar, 1);

    /// <summary>Etiket / değer listesi; satırda <paramref name="kolon"/> çift.</summary>
    public static FrameworkElement TanimListesi(IEnumerable<KeyValuePair<string, object?>> satirlar, int kolon)
        => Tanimlar(satirlar.Select(p => (p.Key, p.Value)), kolon);

    private static FrameworkElement Tanimlar(IEnumerable<(string Etiket, object? Deger)> satirlar, int kolon)
    {
        kolon = Math.Max(1, kolon);
        var izgara = new Grid();
        for (var k = 0; k < kolon; k++)
        {
            izgara.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            izgara.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        }
        var i = 0;
        foreach (var (etiket, deger) in satirlar)
        {
            int r = i / kolon, c = i % kolon * 2;
            i++;
            if (c == 0) izgara.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var ad = Yazi(etiket, gri: true);
            ad.Margin = new Thickness(c == 0 ? 0 : 20, 4, 14, 4);
            ad.VerticalAlignment = VerticalAlignment.Center;
            var deg = new Border { Child = deger as UIElement ?? Yazi(deger as string ?? Cevir.Metin(deger), sar: true),
                Margin = new Thickness(0, 4, 0, 4), VerticalAlignment = VerticalAlignment.Center };
            Grid.SetRow(ad, r); Grid.SetColumn(ad, c);
            Grid.SetRow(deg, r); Grid.SetColumn(deg, c + 1);
            izgara.Children.Add(ad);
            izgara.Children.Add(deg);
        }
        return izgara;
    }

    /// <summary>12 sütunlu form ızgarası: her alan Genislik.Kolon sütun kaplar, satır dolunca alta geçer.</summary>
    public static FrameworkElement Form(params (UIElement Girdi, AlanGenisligi Genislik)[] alanlar)
    {
        const double yatayBosluk = 12, dikeyBosluk = 10;
        var izgara = new Grid { Margin = new Thickness(0, 0, -yatayBosluk, -dikeyBosluk) };
        for (var k = 0; k < 12; k++) izgara.ColumnDefinitions.Add(new ColumnDefinition());
        int satir = -1, kolon = 12;
        foreach (var (girdi, genislik) in alanlar)
        {
            var n = Math.Clamp(genislik.Kolon, 1, 12);
            if (kolon + n > 12)
            {
                izgara.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                satir++;
                kolon = 0;
            }
            var hucre = new Border { Child = girdi, Margin = new Thickness(0, 0, yatayBosluk, dikeyBosluk), VerticalAlignment = VerticalAlignment.Bottom };
            Grid.SetRow(hucre, satir);
            Grid.SetColumn(hucre, kolon);
            Grid.SetColumnSpan(hucre, n);
            izgara.Children.Add(hucre);
            kolon += n;
        }
        return izgara;
    }

    /// <summary>Sayı kutusu; etiket null olabilir, birim kutunun sağında yazar.</summary>
    public static SayiAlani Sayi(string? etiket, decimal? deger, int basamak, string? birim = null)
    {
        var alan = new SayiAlani { Basamak = basamak };
        Etiketle(alan, etiket);
        var satir = new DockPanel();
        if (!string.IsNullOrEmpty(birim))
        {
            var b = Yazi(birim, gri: true);
            b.Margin = new Thickness(6, 0, 0, 0);
            b.VerticalAlignment = VerticalAlignment.Center;
            DockPanel.SetDock(b, Dock.Right);
            satir.Children.Add(b);
        }
        satir.Children.Add(alan.Kutu);
        alan.Children.Add(satir);
        alan.Deger = deger;
        return alan;
    }

    /// <summary>Tek satırlık metin kutusu; ipucu boşken soluk gösterilen örnektir, değer değildir.</summary>
    public static MetinAlani Metin(string etiket, string? deger = null, string? ipucu = null) => MetinKur(etiket, deger, ipucu, uzun: false);

    public static MetinAlani UzunMetin(string etiket, string? deger = null, string? ipucu = null) => MetinKur(etiket, deger, ipucu, uzun: true);

    private static MetinAlani MetinKur(string etiket, string? deger, string? ipucu, bool uzun)
    {
        var alan = new MetinAlani();
        if (uzun)
        {
            alan.Kutu.AcceptsReturn = true;
            alan.Kutu.TextWrapping = TextWrapping.Wrap;
            alan.Kutu.MinHeight = 90;
            alan.Kutu.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        }
        Etiketle(alan, etiket);
        alan.Deger = deger;
        alan.Children.Add(IpucuKatmani(alan.Kutu, ipucu, () => alan.Kutu.Text.Length == 0));
        return alan;
    }

    public static TarihAlani Tarih(string etiket, DateTime? deger = null)
    {
        var alan = new TarihAlani();
        Etiketle(alan, etiket);
        alan.Children.Add(alan.Secici);
        alan.Deger = deger;
        return alan;
    }

    /// <summary>Açılır seçim; ipucu seçim yokken soluk gösterilir.</summary>
    public static SecimAlani Secim(string etiket, IEnumerable<SecimOgesi> ogeler, string? secili = null, string? ipucu = null)
    {
        var alan = new SecimAlani();
        Etiketle(alan, etiket);
        foreach (var oge in ogeler) alan.Kutu.Items.Add(oge);
        alan.SeciliDeger = secili;
        alan.Children.Add(IpucuKatmani(alan.Kutu, ipucu, () => alan.Kutu.SelectedItem is null));
        return alan;
    }

    /// <summary>
    /// Alanın türüne göre girdi: ref → kayıt seçimi (Deger long kimlik), secim → seçenek (Deger kod),
    /// ikisinde de boş ilk seçenek null verir; ondalik/tam → sayı, tarih → tarih, tarih_saat → "gg.aa.yyyy ss:dd"
    /// metni (Deger metin), bayrak → onay kutusu (1/0), diğerleri metin.
    /// </summary>
    public static AlanGirdisi AlanGirdisi(Uygulama app, Alan alan, object? deger = null)
    {
        var g = new AlanGirdisi();
        UIElement girdi;
        switch (alan.Tur)
        {
            case "ref":
                var tablo = alan.Tablo ?? "";
                var kayitlar = tablo.Length == 0 ? new List<Kayit>() : app.Listele(tablo);
                var kayitSec = Secim(alan.Etiket, kayitlar
                    .Select(k => new SecimOgesi(k.Id.ToString(Inv), app.GorunumAdi(tablo, k)))
                    .OrderBy(o => o.Metin, StringComparer.Create(Bicim.Kultur, true)).Prepend(new SecimOgesi("", "")));
                g.Oku = () => kayitSec.SeciliDeger is { Length: > 0 } v ? long.Parse(v, Inv) : null;
                g.Yaz = v => kayitSec.SeciliDeger = Cevir.Bos(v) ? "" : Cevir.Tam(v).ToString(Inv);
                girdi = kayitSec;
                break;
            case "secim":
                var secenekSec = Secim(alan.Etiket, alan.Secenekler.Select(s => new SecimOgesi(s.Kod, s.Etiket)).Prepend(new SecimOgesi("", "")));
                g.Oku = () => secenekSec.SeciliDeger is { Length: > 0 } v ? v : null;
                g.Yaz = v => secenekSec.SeciliDeger = Cevir.Metin(v);
                girdi = secenekSec;
                break;
            case "ondalik" or "tam":
                var tam = alan.Tur == "tam";
                var sayi = Sayi(alan.Etiket, null, tam ? 0 : 4);
                sayi.SabitBasamak = tam;
                g.Oku = () => tam && sayi.Deger is { } d ? (long)Math.Round(d) : sayi.Deger;
                g.Yaz = v => sayi.Deger = Cevir.NullVeyaBos(v) ? null : Cevir.Ondalik(v);
                girdi = sayi;
                break;
            case "tarih":
                var tarih = Tarih(alan.Etiket);
                g.Oku = () => tarih.Deger?.ToString("yyyy-MM-dd", Inv);
                g.Yaz = v => tarih.Deger = Cevir.Tarih(v);
                girdi = tarih;
                break;
            case "tarih_saat":
                // Değiştirilmeyen metin ilk değeri saniyesiyle verir; tarih olmayan metin denetime olduğu gibi gider.
                var tarihSaat = Metin(alan.Etiket, null, "gg.aa.yyyy ss:dd");
                object? ilk = null;
                g.Oku = () => tarihSaat.Deger == Tr.TarihSaatBicim(ilk) ? ilk
                    : Cevir.Tarih(tarihSaat.Deger)?.ToString("yyyy-MM-dd HH:mm:ss", Inv) ?? tarihSaat.Deger;
                g.Yaz = v => tarihSaat.Deger = Tr.TarihSaatBicim(ilk = v);
                girdi = tarihSaat;
                break;
            case "bayrak":
                var kutu = new CheckBox { Content = alan.Etiket, Margin = new Thickness(0, 4, 0, 6) };
                g.Oku = () => kutu.IsChecked == true ? 1L : 0L;
                g.Yaz = v => kutu.IsChecked = !Cevir.Bos(v);
                girdi = kutu;
                break;
            default:
                var metin = alan.Tur == "uzun_metin" ? UzunMetin(alan.Etiket) : Metin(alan.Etiket);
                g.Oku = () => metin.Deger;
                g.Yaz = v => metin.Deger = Cevir.Metin(v);
                girdi = metin;
                break;
        }
        ((Panel)g.Girdi).Children.Add(girdi);
        g.Deger = deger;
        return g;
    }

    private static void Etiketle(Panel alan, string? etiket)
    {
        if (string.IsNullOrEmpty(etiket)) return;
        var yazi = Yazi(etiket, gri: true, kucuk: true);
        yazi.Margin = new Thickness(0, 0, 0, 4);
        alan.Children.Add(yazi);
    }

    // Kutu boşken üstüne soluk örnek yazı bindirir.
    private static UIElement IpucuKatmani(Control kutu, string? ipucu, Func<bool> bosMu)
    {
        if (string.IsNullOrEmpty(ipucu)) return kutu;
        var yazi = Yazi(ipucu, gri: true, italik: true);
        yazi.IsHitTestVisible = false;
        yazi.Margin = new Thickness(9, 5, 24, 5);
        yazi.VerticalAlignment = kutu is TextBox { AcceptsReturn: true } ? VerticalAlignment.Top : VerticalAlignment.Center;
        void Guncelle() => yazi.Visibility = bosMu() ? Visibility.Visible : Visibility.Collapsed;
        if (kutu is TextBox t) t.TextChanged += (_, _) => Guncelle();
        else if (kutu is Selector s) s.SelectionChanged += (_, _) => Guncelle();
        Guncelle();
        var katman = new Grid();
        katman.Children.Add(kutu);
        katman.Children.Add(yazi);
        return katman;
    }

    // === Davranışlar ===

    /// <summary>Tıklanınca eylem; fare üstündeyken çerçeve verilen fırça anahtarına döner, çıkınca eski fırçaya.</summary>
    public static void Tiklanabilir(Border hedef, Action tikla, string vurguFircasi)
    {
        Brush? onceki = null;
        var basili = false;
        hedef.Cursor = Cursors.Hand;
        hedef.MouseEnter += (_, _) =>
        {
            onceki = hedef.BorderBrush;
            hedef.SetResourceReference(Border.BorderBrushProperty, vurguFircasi);
        };
        hedef.MouseLeave += (_, _) => { hedef.BorderBrush = onceki; basili = false; };
        hedef.MouseLeftButtonDown += (_, _) => basili = true;
        hedef.MouseLeftButtonUp += (_, e) =>
        {
            if (!basili) return;
            basili = false;
            e.Handled = true;
            tikla();
        };
    }

    /// <summary>Öğeyi köşeleri yuvarlatılmış dikdörtgenle kırpar; boyut değişince kırpma yenilenir.</summary>
    public static void KoseleriKirp(FrameworkElement hedef, CornerRadius kose)
    {
        void Kirp()
        {
            double w = hedef.ActualWidth, h = hedef.ActualHeight, m = Math.Min(w, h) / 2;
            double su = Math.Min(kose.TopLeft, m), sa = Math.Min(kose.TopRight, m), aa = Math.Min(kose.BottomRight, m), ua = Math.Min(kose.BottomLeft, m);
            var sekil = new StreamGeometry();
            using (var c = sekil.Open())
            {
                c.BeginFigure(new Point(su, 0), true, true);
                c.LineTo(new Point(w - sa, 0), false, false);
                c.ArcTo(new Point(w, sa), new Size(sa, sa), 0, false, SweepDirection.Clockwise, false, false);
                c.LineTo(new Point(w, h - aa), false, false);
                c.ArcTo(new Point(w - aa, h), new Size(aa, aa), 0, false, SweepDirection.Clockwise, false, false);
                c.LineTo(new Point(ua, h), false, false);
                c.ArcTo(new Point(0, h - ua), new Size(ua, ua), 0, false, SweepDirection.Clockwise, false, false);
                c.LineTo(new Point(0, su), false, false);
                c.ArcTo(new Point(su, 0), new Size(su, su), 0, false, SweepDirection.Clockwise, false, false);
            }
            sekil.Freeze();
            hedef.Clip = sekil;
        }
        hedef.SizeChanged += (_, _) => Kirp();
        if (hedef.ActualWidth > 0) Kirp();
    }

    // Kart ve istatistik kutusunun ortak çerçevesi.
    private static Border Cerceve(UIElement icerik, Thickness dolgu)
    {
        var cerceve = new Border { Child = icerik, Padding = dolgu, CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(1) };
        cerceve.SetResourceReference(Border.BackgroundProperty, "CardBrush");
        cerceve.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
        return cerceve;
    }
}
