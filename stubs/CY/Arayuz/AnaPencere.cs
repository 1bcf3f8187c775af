// Stand-in for the missing CY platform (CY.Arayuz shell, WPF): only the members RandimanPro calls.
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>Ana pencere: solda gezinme; pano, sayfalar, raporlar, kayıt listeleri, ayarlar, ekran senaryoları, testler.</summary>
internal sealed class AnaPencere : Window
{
    private const int ListeSiniri = 1000;
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    private readonly ArayuzSektoru sektor;
    private readonly Uygulama app;
    private readonly TextBlock baslik = Kabuk.Yazi("", 20, kalin: true, sar: false);
    private readonly WrapPanel aksiyonlar = new() { VerticalAlignment = VerticalAlignment.Center };
    private readonly Button geri;
    private readonly Border icerikKutusu = new();
    private readonly TextBlock durum = Kabuk.Yazi("Hazır.", 12, sar: false);
    private readonly Border durumCubugu = new() { Padding = new Thickness(12, 5, 12, 5), BorderThickness = new Thickness(0, 1, 0, 0) };
    private readonly Stack<Gorunum> gecmis = new();
    private Gorunum? gecerli;
    private bool yenilemeBekliyor;
    private bool ciziliyor;
    private bool oturumKapandi;
    private List<TestSonucu>? testSonuclari;
    private bool testCalisiyor;

    /// <summary>Bir görünümün bir kez çizilmiş hali.</summary>
    private sealed record Cizim(string Baslik, UIElement Icerik, IReadOnlyList<UIElement> Aksiyonlar, bool Kaydir = true);

    /// <summary>Gezinme geçmişindeki bir görünüm: her gösterimde yeniden çizilir.</summary>
    private sealed class Gorunum
    {
        public Gorunum(Func<Cizim> ciz, string? liste = null) { Ciz = ciz; Liste = liste; }
        public Func<Cizim> Ciz { get; }
        /// <summary>Kayıt listesiyse tablonun adı (Duyur yeniler).</summary>
        public string? Liste { get; }
        public string SonBaslik { get; set; } = "";
    }

    public AnaPencere(ArayuzSektoru sektor, Uygulama app)
    {
        this.sektor = sektor;
        this.app = app;
        Width = 1320;
        Height = 840;
        MinWidth = 900;
        MinHeight = 560;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        SetResourceReference(BackgroundProperty, "PageBrush");
        BasligiYaz();

        geri = Kabuk.Dugme("← Geri", Geri);
        geri.Visibility = Visibility.Collapsed;
        geri.Margin = new Thickness(0, 0, 12, 0);

        var ust = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(geri, Dock.Left);
        DockPanel.SetDock(aksiyonlar, Dock.Right);
        ust.Children.Add(geri);
        ust.Children.Add(aksiyonlar);
        baslik.VerticalAlignment = VerticalAlignment.Center;
        baslik.TextTrimming = TextTrimming.CharacterEllipsis;
        ust.Children.Add(baslik);
        var ustKutu = new Border { Child = ust, Padding = new Thickness(20, 12, 20, 12), BorderThickness = new Thickness(0, 0, 0, 1) };
        ustKutu.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
        ustKutu.SetResourceReference(Border.BackgroundProperty, "CardBrush");

        durumCubugu.Child = durum;
        durumCubugu.SetResourceReference(Border.BorderBrushProperty, "LineBrush");

        var sag = new DockPanel();
        DockPanel.SetDock(ustKutu, Dock.Top);
        sag.Children.Add(ustKutu);
        sag.Children.Add(icerikKutusu);

        var kok = new DockPanel();
        var gezinme = Gezinme();
        DockPanel.SetDock(gezinme, Dock.Left);
        DockPanel.SetDock(durumCubugu, Dock.Bottom);
        kok.Children.Add(gezinme);
        kok.Children.Add(durumCubugu);
        kok.Children.Add(sag);
        Content = kok;

        app.Bildirildi += Bildirildi;
        app.Degisti += Degisti;
        Closed += (_, _) =>
        {
            app.Bildirildi -= Bildirildi;
            app.Degisti -= Degisti;
            if (Kabuk.Etkin == this)
            {
                Kabuk.Etkin = null;
                KayitIslemleri.Dinleyici = null;
            }
            if (!oturumKapandi) Application.Current.Shutdown(0);
        };
        Kabuk.Etkin = this;
        KayitIslemleri.Dinleyici = Duyur;
        PanoAc();
    }

    private void BasligiYaz()
    {
        var kisi = app.Kimlik.Kullanici is { } k
            ? k.Metin("ad") + " (" + (k.Metin("rol") == "yonetici" ? "Yönetici" : app.Sema.Roller.GetValueOrDefault(k.Metin("rol")) ?? k.Metin("rol")) + ")"
            : "sistem";
        Title = sektor.Marka.Ad + " — " + app.Ayar("firma_adi", "") + " — " + kisi;
    }

    // === Gezinme ===

    private UIElement Gezinme()
    {
        var p = new StackPanel { Margin = new Thickness(0, 12, 0, 12) };
        var ad = Kabuk.Yazi(sektor.Marka.Ad, 18, kalin: true);
        ad.Margin = new Thickness(16, 4, 16, 10);
        p.Children.Add(ad);

        Grup(p, "Genel");
        p.Children.Add(NavDugme("Pano", PanoAc));
        if (app.Davranis.Sayfalar.Count > 0) Grup(p, "Sayfalar");
        foreach (var s in app.Davranis.Sayfalar.Keys)
            p.Children.Add(NavDugme(Kabuk.Baslikla(s), () => IcerikAc(false, s, new(), gecmiseEkle: false)));
        if (app.Davranis.Raporlar.Count > 0) Grup(p, "Raporlar");
        foreach (var r in app.Davranis.Raporlar.Keys)
            p.Children.Add(NavDugme(Kabuk.Baslikla(r), () => IcerikAc(true, r, new(), gecmiseEkle: false)));
        Grup(p, "Kayıtlar");
        foreach (var v in app.Sema.Varliklar.Values.Where(v => v.UstTablo is null))
            p.Children.Add(NavDugme(v.Etiket, () => ListeAc(v.Ad, new(), gecmiseEkle: false)));
        Grup(p, "Sistem");
        p.Children.Add(NavDugme("Ayarlar", () => Goster(new Gorunum(AyarlarCiz), false)));
        p.Children.Add(NavDugme("Ekran senaryoları", () => Goster(new Gorunum(SenaryolarCiz), false)));
        p.Children.Add(NavDugme("Testler", () => Goster(new Gorunum(TestlerCiz), false)));
        p.Children.Add(NavDugme("Oturumu kapat", OturumuKapat));

        var kutu = new Border
        {
            Width = 230,
            BorderThickness = new Thickness(0, 0, 1, 0),
            Child = new ScrollViewer { Content = p, VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
        };
        kutu.SetResourceReference(Border.BackgroundProperty, "CardAltBrush");
        kutu.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
        return kutu;
    }

    private static void Grup(Panel p, string ad)
    {
        var t = Kabuk.Yazi(ad.ToUpper(Bicim.Kultur), 11, kalin: true, gri: true);
        t.Margin = new Thickness(16, 14, 16, 4);
        p.Children.Add(t);
    }

    private Button NavDugme(string metin, Action ac)
    {
        var b = new Button
        {
            Content = metin,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(16, 6, 12, 6),
            Cursor = System.Windows.Input.Cursors.Hand,
        };
        b.Click += (_, _) =>
        {
            gecmis.Clear();
            ac();
        };
        return b;
    }

    private void Goster(Gorunum g, bool gecmiseEkle)
    {
        if (gecmiseEkle && gecerli is not null) gecmis.Push(gecerli);
        gecerli = g;
        Ciz();
    }

    private void Geri()
    {
        if (gecmis.Count == 0) return;
        gecerli = gecmis.Pop();
        Ciz();
    }

    /// <summary>Geçerli görünümü yeniden çizer; çizimdeki hata içerikte gösterilir. Çizim sırasında gelen Yenile yok sayılır.</summary>
    private void Ciz()
    {
        if (gecerli is not { } g || ciziliyor) return;
        Cizim c;
        ciziliyor = true;
        try
        {
            c = g.Ciz();
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            c = new Cizim(g.SonBaslik.Length > 0 ? g.SonBaslik : "Hata", HataKutusu(e), Array.Empty<UIElement>());
        }
        finally
        {
            ciziliyor = false;
        }
        g.SonBaslik = c.Baslik;
        baslik.Text = c.Baslik;
        aksiyonlar.Children.Clear();
        foreach (var a in c.Aksiyonlar) aksiyonlar.Children.Add(new Border { Margin = new Thickness(6, 2, 0, 2), Child = a });
        var dolgulu = new Border { Padding = new Thickness(20), Child = c.Icerik };
        icerikKutusu.Child = c.Kaydir
            ? new ScrollViewer
            {
                Content = dolgulu,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            }
            : dolgulu;
        geri.Visibility = gecmis.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private static UIElement HataKutusu(Exception e)
    {
        var t = Kabuk.Yazi((e is Hata ? "" : e.GetType().Name + ": ") + e.Message);
        t.Foreground = Tema.Renk("kirmizi");
        return t;
    }

    /// <summary>Duyurulan tabloyu gösteren liste açıksa bir kez yeniden çizilir.</summary>
    internal void Duyur(string varlik)
    {
        if (gecerli?.Liste != varlik || yenilemeBekliyor) return;
        yenilemeBekliyor = true;
        Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
        {
            yenilemeBekliyor = false;
            if (gecerli?.Liste == varlik) Ciz();
        });
    }

    private void Degisti(string varlik, long id) => Duyur(varlik);

    private void Bildirildi(string tur, string mesaj)
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(() => Bildirildi(tur, mesaj));
            return;
        }
        durum.Text = DateTime.Now.ToString("HH:mm", Inv) + "  " + mesaj;
        durum.FontWeight = tur == "hata" ? FontWeights.SemiBold : FontWeights.Normal;
        durumCubugu.Background = Kabuk.AcikFirca(tur switch { "hata" => "kirmizi", "uyari" => "turuncu", "basari" => "yesil", _ => "mavi" });
    }

    private void OturumuKapat()
    {
        app.CikisYap();
        oturumKapandi = true;
        new GirisPenceresi(sektor, app).Show();
        Close();
    }

    // === Pano, sayfalar ve raporlar ===

    private void PanoAc() => Goster(new Gorunum(() =>
    {
        var p = new StackPanel();
        foreach (var pano in app.Davranis.Panolar)
        {
            UIElement parca;
            try { parca = Ogesi(pano(app)) ?? new Border(); }
            catch (Exception e) when (e is not OutOfMemoryException) { parca = HataKutusu(e); }
            p.Children.Add(new Border { Margin = new Thickness(0, 0, 0, 18), Child = parca });
        }
        if (p.Children.Count == 0) p.Children.Add(Kabuk.Yazi("Panoda gösterilecek bölüm yok.", gri: true));
        return new Cizim("Pano", p, Array.Empty<UIElement>());
    }), false);

    private static UIElement? Ogesi(object? o) => o switch
    {
        null => null,
        UIElement u => u,
        SayfaIcerigi s => s.Icerik,
        _ => Kabuk.Yazi(o.ToString() ?? ""),
    };

    /// <summary>Gezgin.Sayfa: önce sayfalar, bulunmazsa raporlar.</summary>
    internal void SayfaAc(string ad, Dictionary<string, string?> parametreler, bool gecmiseEkle)
        => IcerikAc(!app.Davranis.Sayfalar.ContainsKey(ad) && app.Davranis.Raporlar.ContainsKey(ad), ad, parametreler, gecmiseEkle);

    /// <summary>Sayfayı ya da raporu parametreleriyle açar; b.Yenile() görünüm açıksa yeniden çizer.</summary>
    private void IcerikAc(bool rapor, string ad, Dictionary<string, string?> parametreler, bool gecmiseEkle)
    {
        var kayitlar = rapor ? app.Davranis.Raporlar : app.Davranis.Sayfalar;
        if (!kayitlar.TryGetValue(ad, out var ciz))
        {
            app.Bildir("hata", (rapor ? "Tanımsız rapor: " : "Tanımsız sayfa: ") + ad);
            return;
        }
        long? id = parametreler.TryGetValue("id", out var i) && long.TryParse(i, NumberStyles.Integer, Inv, out var l) ? l : null;
        var b = new SayfaBaglami(parametreler) { Id = id };
        Gorunum? g = null;
        g = new Gorunum(() =>
        {
            var sonuc = ciz(app, b);
            var baslikMetni = Kabuk.Baslikla(ad);
            return sonuc is SayfaIcerigi s
                ? new Cizim(baslikMetni, s.Icerik, s.Aksiyonlar.ToList())
                : new Cizim(baslikMetni, Ogesi(sonuc) ?? Kabuk.Yazi("Bu sayfada gösterilecek bir şey yok.", gri: true), Array.Empty<UIElement>());
        });
        b.YenileIslemi = () =>
        {
            if (ReferenceEquals(gecerli, g)) Ciz();
        };
        Goster(g, gecmiseEkle);
    }

    // === Kayıt listeleri ===

    internal void ListeAc(string varlik, Dictionary<string, string?> filtre, bool gecmiseEkle)
        => Goster(new Gorunum(() => ListeCiz(varlik, filtre), varlik), gecmiseEkle);

    private Cizim ListeCiz(string varlik, Dictionary<string, string?> filtre)
    {
        var v = app.Varlik(varlik);
        var kosul = new Kosul();
        foreach (var (anahtar, deger) in filtre) kosul[anahtar] = FiltreDegeri(v, anahtar, deger);
        var veri = app.ListeVerisi(varlik, kosul, "`id` DESC", ListeSiniri + 1);

        var ust = new StackPanel { Margin = new Thickness(0, 0, 0, 10) };
        if (filtre.Count > 0)
            ust.Children.Add(Kabuk.Yazi("Süzgeç: " + string.Join(", ", filtre.Select(f => FiltreMetni(v, f.Key, f.Value))), kalin: true));
        ust.Children.Add(Kabuk.Yazi(veri.Count > ListeSiniri
            ? "Son " + ListeSiniri.ToString(Inv) + " kayıt gösteriliyor." : veri.Count.ToString(Inv) + " kayıt.", 12, gri: true));
        var tablo = KayitTablosu(v, veri.Take(ListeSiniri).ToList(), app.SanalSutunlar(varlik), k => KayitAc(varlik, k.Id, gecmiseEkle: true));
        var kok = new DockPanel();
        DockPanel.SetDock(ust, Dock.Top);
        kok.Children.Add(ust);
        kok.Children.Add(tablo);

        var aks = new List<UIElement>();
        if (filtre.Count > 0)
            aks.Add(Kabuk.Dugme("Süzgeci kaldır", () => ListeAc(varlik, new(), gecmiseEkle: false)));
        if (app.Kimlik.Izin(varlik, "yaz"))
            aks.Add(Kabuk.Dugme("Yeni kayıt", () => FormAc(varlik, null), "ana"));
        return new Cizim(v.Etiket, kok, aks, Kaydir: false);
    }

    /// <summary>Süzgeç değeri alanın türüne göre sayıya çevrilir (parametre olarak bağlanır).</summary>
    private static object? FiltreDegeri(Varlik v, string anahtar, string? deger)
    {
        if (deger is null) return null;
        var alan = anahtar.Trim().Split(' ')[0];
        var tur = v.Alanlar.TryGetValue(alan, out var a) ? a.Tur : alan == "id" ? "tam" : "metin";
        if (tur == "bayrak" && bool.TryParse(deger, out var b)) return b ? 1L : 0L;
        if (tur is "tam" or "ref" or "bayrak" && long.TryParse(deger, NumberStyles.Integer, Inv, out var l)) return l;
        if (tur == "ondalik" && double.TryParse(deger, NumberStyles.Float, Inv, out var d)) return d;
        return deger;
    }

    private string FiltreMetni(Varlik v, string anahtar, string? deger)
    {
        var p = anahtar.Trim().Split(' ', 2);
        var alan = v.Alanlar.GetValueOrDefault(p[0]);
        var metin = deger is null ? "boş" : Kabuk.Goruntu(app, alan, FiltreDegeri(v, anahtar, deger));
        return (alan?.Etiket ?? p[0]) + " " + (p.Length > 1 ? p[1].Trim() : "=") + " " + metin;
    }

    /// <summary>Liste satırı: kayıt, hücre metinleri, satır zemini.</summary>
    internal sealed class ListeSatiri
    {
        public ListeSatiri(Kayit kayit, List<string> hucreler, Brush? arka) { Kayit = kayit; Hucreler = hucreler; Arka = arka; }
        public Kayit Kayit { get; }
        public List<string> Hucreler { get; }
        public Brush? Arka { get; }
    }

    /// <summary>Kayıt tablosu: şema sütunları (kalem tablosunda üst bağ hariç) ve sanal sütunlar; çift tık kaydı açar.</summary>
    private DataGrid KayitTablosu(Varlik v, IReadOnlyList<(Kayit Kayit, string? Renk)> satirlar, IReadOnlyList<string> sanallar, Action<Kayit>? ac)
    {
        var alanlar = v.Sirali.Where(a => v.UstTablo is null || a.Ad != v.UstTablo + "_id").ToList();
        var izgara = new DataGrid
        {
            IsReadOnly = true,
            AutoGenerateColumns = false,
            CanUserAddRows = false,
            CanUserDeleteRows = false,
            CanUserSortColumns = false,
            SelectionMode = DataGridSelectionMode.Single,
            HeadersVisibility = DataGridHeadersVisibility.Column,
            GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        };
        var sira = 0;
        foreach (var a in alanlar) izgara.Columns.Add(Sutun(a.Etiket, sira++, a.Tur is "ondalik" or "tam"));
        foreach (var s in sanallar) izgara.Columns.Add(Sutun(Kabuk.Baslikla(s), sira++, true));

        var onbellek = new Dictionary<string, string>();
        izgara.ItemsSource = satirlar.Select(x => new ListeSatiri(x.Kayit,
            alanlar.Select(a => Tr.Kisalt(Kabuk.Goruntu(app, a, x.Kayit[a.Ad], onbellek).ReplaceLineEndings(" "), 80))
                .Concat(sanallar.Select(s => SanalMetin(x.Kayit[s]))).ToList(),
            Kabuk.AcikFirca(x.Renk))).ToList();
        izgara.LoadingRow += (_, e) =>
        {
            if (e.Row.Item is ListeSatiri { Arka: { } arka }) e.Row.Background = arka;
            else e.Row.ClearValue(BackgroundProperty);
        };
        if (ac is not null)
            izgara.MouseDoubleClick += (_, e) =>
            {
                if (Ata<DataGridRow>(e.OriginalSource as DependencyObject) is { Item: ListeSatiri s }) ac(s.Kayit);
            };
        return izgara;
    }

    private static DataGridTextColumn Sutun(string baslik, int sira, bool sagaYasli)
    {
        var s = new DataGridTextColumn { Header = baslik, Binding = new Binding("Hucreler[" + sira.ToString(Inv) + "]") { Mode = BindingMode.OneWay } };
        if (sagaYasli)
        {
            var stil = new Style(typeof(TextBlock));
            stil.Setters.Add(new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Right));
            s.ElementStyle = stil;
        }
        return s;
    }

    private static string SanalMetin(object? deger)
        => Cevir.NullVeyaBos(deger) ? "" : deger is string m ? m : Cevir.SayisalMi(deger) ? Tr.SayiKisa(deger, 2) : Cevir.Metin(deger);

    private static T? Ata<T>(DependencyObject? d) where T : DependencyObject
    {
        while (d is not null and not T)
            d = d is Visual or Visual3D ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d);
        return d as T;
    }

    // === Kayıt görünümü ===

    internal void KayitAc(string varlik, long id, bool gecmiseEkle)
        => Goster(new Gorunum(() => KayitCiz(varlik, id)), gecmiseEkle);

    private Cizim KayitCiz(string varlik, long id)
    {
        var v = app.Varlik(varlik);
        var veri = app.ListeVerisi(varlik, new Kosul { ["id"] = id }, null, 1);
        if (veri.Count == 0)
            return new Cizim(v.Etiket, Kabuk.Yazi("Kayıt bulunamadı: #" + id.ToString(Inv), gri: true), Array.Empty<UIElement>());
        var (k, renk) = veri[0];
        var onbellek = new Dictionary<string, string>();
        var sayfa = new StackPanel();

        var alanlar = new WrapPanel();
        foreach (var a in v.Sirali)
            alanlar.Children.Add(AlanKutusu(a.Etiket, Kabuk.Goruntu(app, a, k[a.Ad], onbellek)));
        foreach (var s in app.SanalSutunlar(varlik))
            alanlar.Children.Add(AlanKutusu(Kabuk.Baslikla(s), SanalMetin(k[s])));
        var kart = Kart(alanlar);
        if (Kabuk.AcikFirca(renk) is { } zemin) kart.Background = zemin;
        sayfa.Children.Add(kart);
        sayfa.Children.Add(Kabuk.Yazi("Oluşturma: " + Tr.TarihSaatBicim(k["olusturma"]) + "  ·  Güncelleme: " + Tr.TarihSaatBicim(k["guncelleme"]), 11, gri: true));

        if (v.KalemTablosu is { } kt)
        {
            var kv = app.Varlik(kt);
            var kalemler = app.Kalemler(varlik, id);
            UIElement govde = kalemler.Count == 0
                ? Kabuk.Yazi("Kalem yok.", gri: true)
                : KayitTablosu(kv, kalemler.Select(x => (x, (string?)null)).ToList(), Array.Empty<string>(), null);
            if (govde is DataGrid dg) dg.MaxHeight = 420;
            sayfa.Children.Add(new Border { Margin = new Thickness(0, 18, 0, 0), Child = Ui.Bolum(kv.Etiket + " (" + kalemler.Count.ToString(Inv) + ")", govde) });
        }

        foreach (var ek in app.Davranis.DetayEkleri(varlik))
        {
            try
            {
                if (Ogesi(ek(k, app)) is { } u) sayfa.Children.Add(new Border { Margin = new Thickness(0, 18, 0, 0), Child = u });
            }
            catch (Exception e) when (e is not OutOfMemoryException)
            {
                sayfa.Children.Add(new Border { Margin = new Thickness(0, 18, 0, 0), Child = HataKutusu(e) });
            }
        }

        var aks = new List<UIElement>();
        foreach (var belge in v.Belgeler)
        {
            bool uygun;
            try { uygun = app.BelgeUygun(belge, k); }
            catch (Hata) { uygun = false; }
            if (uygun) aks.Add(Kabuk.Dugme(Uygulama.BelgeAdi(belge), () => BelgeAc(belge, varlik, id)));
        }
        if (app.Kimlik.Izin(varlik, "yaz"))
        {
            aks.Add(Kabuk.Dugme("Düzenle", () => { if (FormAc(varlik, id) is not null) Ciz(); }, "ana"));
            aks.Add(Kabuk.Dugme("Sil", () => KayitSil(varlik, id), "tehlike"));
        }
        return new Cizim(v.Etiket + ": " + app.GorunumAdi(varlik, k), sayfa, aks);
    }

    private static UIElement AlanKutusu(string etiket, string deger)
    {
        var p = new StackPanel { Width = 250, Margin = new Thickness(0, 0, 16, 12) };
        p.Children.Add(Kabuk.Yazi(etiket, 11, gri: true));
        p.Children.Add(Kabuk.Yazi(deger.Length > 0 ? deger : "—", 13));
        return p;
    }

    private static Border Kart(UIElement icerik)
    {
        var b = new Border { Child = icerik, Padding = new Thickness(16, 14, 16, 4), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6), Margin = new Thickness(0, 0, 0, 6) };
        b.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
        b.SetResourceReference(Border.BackgroundProperty, "CardBrush");
        return b;
    }

    /// <summary>Belgenin HTML'ini geçici dosyaya yazar ve varsayılan tarayıcıda açar.</summary>
    private void BelgeAc(string belge, string varlik, long id)
    {
        try
        {
            var html = app.BelgeHtml(belge, varlik, id);
            var dosya = Path.Combine(Path.GetTempPath(), sektor.Marka.AsciiAd + "-" + belge + "-" + id.ToString(Inv) + ".html");
            File.WriteAllText(dosya, html, new UTF8Encoding(true));
            Ileti.Baglanti(dosya);
        }
        catch (Exception e) when (e is Hata or IOException or UnauthorizedAccessException)
        {
            Kabuk.Mesaj(e.Message, Uygulama.BelgeAdi(belge), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void KayitSil(string varlik, long id)
    {
        var ad = app.GorunumAdi(varlik, id);
        if (!Ileti.Sor(app.Varlik(varlik).Etiket + ": " + ad + " silinecek. Emin misiniz?", "Kaydı sil", "Sil", "Vazgeç")) return;
        try
        {
            app.Sil(varlik, id);
        }
        catch (Hata h)
        {
            Kabuk.Mesaj(h.Message, "Silinemedi", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        app.Bildir("basari", ad + " silindi.");
        KayitIslemleri.Duyur(varlik, id);
        if (gecmis.Count > 0) Geri();
        else ListeAc(varlik, new(), gecmiseEkle: false);
    }

    /// <summary>Düzenleme ya da yeni kayıt penceresi; kaydedilen kaydın kimliği, yoksa null.</summary>
    internal long? FormAc(string varlik, long? id)
    {
        KayitFormu f;
        try { f = new KayitFormu(app, varlik, id) { Owner = this }; }
        catch (Hata h)
        {
            Kabuk.Mesaj(h.Message, "Kayıt", MessageBoxButton.OK, MessageBoxImage.Warning);
            return null;
        }
        return f.ShowDialog() == true ? f.KayitId : null;
    }

    // === Ayarlar ===

    private Cizim AyarlarCiz()
    {
        var p = new StackPanel { MaxWidth = 620, HorizontalAlignment = HorizontalAlignment.Left };
        var firma = new TextBox { Text = app.Ayar("firma_adi", "") };
        p.Children.Add(Kabuk.Etiketli(sektor.FirmaEtiketi, firma, sektor.FirmaOrnegi));
        var kutular = new List<(AyarTanimi Tanim, TextBox Kutu)>();
        foreach (var t in app.Sema.Ayarlar)
        {
            var kutu = new TextBox { Text = Cevir.Metin(app.SektorAyar(t.Anahtar, null)) };
            kutular.Add((t, kutu));
            p.Children.Add(Kabuk.Etiketli(t.Etiket, kutu, "Varsayılan: " + t.Varsayilan + " (boş bırakılırsa varsayılan geçerlidir)"));
        }
        var kok = new StackPanel();
        kok.Children.Add(p);

        var aks = new List<UIElement>();
        aks.Add(Kabuk.Dugme("Kaydet", () =>
        {
            var hatalar = new List<string>();
            var degerler = new List<(string Anahtar, string? Deger)>();
            foreach (var (t, kutu) in kutular)
            {
                var m = kutu.Text.Trim();
                if (m.Length > 0 && Cevir.SayisalMi(t.Varsayilan))
                {
                    m = m.Replace(',', '.');
                    if (!decimal.TryParse(m, NumberStyles.Float, Inv, out _)) hatalar.Add(t.Etiket + " sayı olmalı.");
                }
                degerler.Add((t.Anahtar, m.Length > 0 ? m : null));
            }
            if (firma.Text.Trim().Length == 0) hatalar.Add(sektor.FirmaEtiketi + " adı boş olamaz.");
            if (hatalar.Count > 0)
            {
                app.Bildir("hata", string.Join(" ", hatalar));
                return;
            }
            app.Db.Islem(() =>
            {
                app.AyarYaz("firma_adi", firma.Text.Trim());
                foreach (var (anahtar, deger) in degerler) app.SektorAyarYaz(anahtar, deger);
            });
            BasligiYaz();
            app.Bildir("basari", "Ayarlar kaydedildi.");
            Ciz();
        }, "ana"));
        return new Cizim("Ayarlar", kok, aks);
    }

    // === Ekran senaryoları ===

    private Cizim SenaryolarCiz()
    {
        var senaryolar = sektor.EkranSenaryolari(app).ToList();
        var izgara = new Grid();
        foreach (var g in new[] { GridLength.Auto, new GridLength(1, GridUnitType.Star), new GridLength(2, GridUnitType.Star), GridLength.Auto })
            izgara.ColumnDefinitions.Add(new ColumnDefinition { Width = g });
        var satir = 0;
        void Hucre(UIElement e, int kolon)
        {
            if (e is FrameworkElement f) f.Margin = new Thickness(0, 4, 16, 4);
            Grid.SetRow(e, satir);
            Grid.SetColumn(e, kolon);
            izgara.Children.Add(e);
        }
        izgara.RowDefinitions.Add(new RowDefinition());
        Hucre(Kabuk.Yazi("Senaryo", 12, kalin: true), 0);
        Hucre(Kabuk.Yazi("Hedef", 12, kalin: true), 1);
        Hucre(Kabuk.Yazi("Parametreler", 12, kalin: true), 2);
        foreach (var s in senaryolar)
        {
            satir++;
            izgara.RowDefinitions.Add(new RowDefinition());
            Hucre(Kabuk.Yazi(s.Ad, sar: false), 0);
            Hucre(Kabuk.Yazi(s.Hedef), 1);
            Hucre(Kabuk.Yazi(ParametreMetni(s.Parametreler), 12, gri: true), 2);
            var senaryo = s;
            var ac = Kabuk.Dugme("Aç", () => SenaryoAc(senaryo));
            ac.VerticalAlignment = VerticalAlignment.Center;
            Hucre(ac, 3);
        }
        UIElement icerik = senaryolar.Count == 0 ? Kabuk.Yazi("Bu veritabanında açılabilecek ekran senaryosu yok.", gri: true) : izgara;
        return new Cizim("Ekran senaryoları", icerik, Array.Empty<UIElement>());
    }

    private static string ParametreMetni(object? p)
        => p is null ? "" : Cevir.SayisalMi(p) ? "kayıt #" + Cevir.Metin(p)
            : string.Join(", ", SayfaBaglami.Nesneden(p).Select(x => x.Key + " = " + x.Value));

    /// <summary>"s:sayfa", "r:rapor" ya da "v:tablo" (parametre kayıt kimliği) hedefini açar.</summary>
    private void SenaryoAc(EkranSenaryosu s)
    {
        var ayrac = s.Hedef.IndexOf(':');
        var tur = ayrac > 0 ? s.Hedef[..ayrac] : "";
        var ad = s.Hedef[(ayrac + 1)..];
        switch (tur)
        {
            case "s":
                IcerikAc(false, ad, SayfaBaglami.Nesneden(s.Parametreler), gecmiseEkle: true);
                break;
            case "r":
                IcerikAc(true, ad, SayfaBaglami.Nesneden(s.Parametreler), gecmiseEkle: true);
                break;
            case "v" when Cevir.SayisalMi(s.Parametreler):
                KayitAc(ad, Cevir.Tam(s.Parametreler), gecmiseEkle: true);
                break;
            case "v":
                ListeAc(ad, SayfaBaglami.Nesneden(s.Parametreler), gecmiseEkle: true);
                break;
            default:
                app.Bildir("hata", "Bilinmeyen senaryo hedefi: " + s.Hedef);
                break;
        }
    }

    // === Sektörün testleri ===

    private Cizim TestlerCiz()
    {
        var p = new StackPanel();
        p.Children.Add(Kabuk.Yazi("Testler, demo verisi yüklenmiş geçici bir veritabanında oturumsuz çalışır; bu veritabanına dokunmaz.", 12, gri: true));
        if (testCalisiyor) p.Children.Add(Kabuk.Yazi("Testler çalışıyor…", kalin: true));
        else if (testSonuclari is { } sonuclar)
        {
            var gecen = sonuclar.Count(s => s.Basarili);
            var ozet = Kabuk.Yazi(gecen.ToString(Inv) + " / " + sonuclar.Count.ToString(Inv) + " test geçti.", 15, kalin: true);
            ozet.Margin = new Thickness(0, 12, 0, 8);
            p.Children.Add(ozet);
            foreach (var s in sonuclar)
            {
                var satir = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };
                var ad = Kabuk.Yazi((s.Basarili ? "✔  " : "✘  ") + s.Ad, kalin: true);
                ad.Foreground = Tema.Renk(s.Basarili ? "yesil" : "kirmizi");
                satir.Children.Add(ad);
                if (s.Mesaj.Length > 0) satir.Children.Add(Kabuk.Yazi(s.Mesaj, 12));
                p.Children.Add(satir);
            }
        }
        var calistir = Kabuk.Dugme("Testleri çalıştır", TestleriCalistir, "ana");
        calistir.IsEnabled = !testCalisiyor;
        return new Cizim("Testler", p, new UIElement[] { calistir });
    }

    private async void TestleriCalistir()
    {
        if (testCalisiyor) return;
        testCalisiyor = true;
        Ciz();
        try
        {
            testSonuclari = await Task.Run(() => Uygulama.TestleriCalistir(sektor));
            var kalan = testSonuclari.Count(s => !s.Basarili);
            app.Bildir(kalan == 0 ? "basari" : "hata", kalan == 0 ? "Bütün testler geçti." : kalan.ToString(Inv) + " test başarısız.");
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            testSonuclari = new List<TestSonucu> { new("Test çalıştırıcısı", false, e.Message) };
        }
        finally
        {
            testCalisiyor = false;
        }
        if (gecerli?.SonBaslik == "Testler") Ciz();
    }
}
