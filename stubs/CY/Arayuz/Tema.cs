// Stand-in for the missing CY platform (CY.Arayuz, WPF): only the members RandimanPro calls.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using System.Windows.Media;

namespace CY.Arayuz;

/// <summary>Tema: fırça anahtarları, renk adları ve düğme şablonu.</summary>
public static class Tema
{
    private static readonly Dictionary<string, Color> Renkler = new()
    {
        ["gri"] = Rgb("#6B7280"), ["sari"] = Rgb("#C9A227"), ["kirmizi"] = Rgb("#C0392B"), ["mavi"] = Rgb("#2F6FB3"),
        ["yesil"] = Rgb("#2E8B57"), ["turuncu"] = Rgb("#D9822B"), ["mor"] = Rgb("#7D5BA6"), ["turkuaz"] = Rgb("#1AA39A"),
    };

    /// <summary>Kabuğun Application.Resources içine kattığı fırçalar (SetResourceReference anahtarları).</summary>
    public static ResourceDictionary Sozluk()
    {
        var sozluk = new ResourceDictionary();
        foreach (var (anahtar, renk) in new[]
        {
            ("PageBrush", "#F3F4F6"), ("CardBrush", "#FFFFFF"), ("CardAltBrush", "#F6F7F9"),
            ("LineBrush", "#E3E5E8"), ("LineStrongBrush", "#C3C8CF"), ("AccentBrush", "#2F6FB3"),
            ("DangerBrush", "#C0392B"), ("TextBrush", "#1F2328"), ("MutedBrush", "#6B7280"),
        })
            sozluk[anahtar] = Dondur(new SolidColorBrush(Rgb(renk)));
        return sozluk;
    }

    /// <summary>Renk adı (gri, sari, kirmizi, mavi, yesil, turuncu, mor, turkuaz) → fırça; bilinmeyen ad gri.</summary>
    public static Brush Renk(string? ad) => Dondur(new SolidColorBrush(RenkDegeri(ad)));

    /// <summary>Aynı rengin saydam tonu (rozet ve uyarı zemini).</summary>
    internal static Brush Ton(string? ad, byte saydamlik = 0x24)
    {
        var r = RenkDegeri(ad);
        return Dondur(new SolidColorBrush(Color.FromArgb(saydamlik, r.R, r.G, r.B)));
    }

    private static Color RenkDegeri(string? ad) => Renkler.TryGetValue(ad ?? "", out var r) ? r : Renkler["gri"];

    private static Color Rgb(string onaltilik) => (Color)ColorConverter.ConvertFromString(onaltilik);

    private static Brush Dondur(Brush firca) { firca.Freeze(); return firca; }

    /// <summary>Düz düğme: zemin, çerçeve ve dolgu düğmenin kendisinden; üstüne gelince ve basınca soluklaşır.</summary>
    internal static Style DugmeStili => dugmeStili ??= DugmeStiliKur();
    private static Style? dugmeStili;

    private static Style DugmeStiliKur()
    {
        var sablon = (ControlTemplate)XamlReader.Parse(
            "<ControlTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" TargetType=\"ButtonBase\">"
            + "<Border Background=\"{TemplateBinding Background}\" BorderBrush=\"{TemplateBinding BorderBrush}\""
            + " BorderThickness=\"{TemplateBinding BorderThickness}\" Padding=\"{TemplateBinding Padding}\" CornerRadius=\"6\" SnapsToDevicePixels=\"True\">"
            + "<ContentPresenter HorizontalAlignment=\"Center\" VerticalAlignment=\"Center\" RecognizesAccessKey=\"False\"/></Border>"
            + "<ControlTemplate.Triggers>"
            + "<Trigger Property=\"IsMouseOver\" Value=\"True\"><Setter Property=\"Opacity\" Value=\"0.86\"/></Trigger>"
            + "<Trigger Property=\"IsPressed\" Value=\"True\"><Setter Property=\"Opacity\" Value=\"0.72\"/></Trigger>"
            + "<Trigger Property=\"IsEnabled\" Value=\"False\"><Setter Property=\"Opacity\" Value=\"0.5\"/></Trigger>"
            + "</ControlTemplate.Triggers></ControlTemplate>");
        var stil = new Style(typeof(ButtonBase));
        stil.Setters.Add(new Setter(Control.TemplateProperty, sablon));
        stil.Seal();
        return stil;
    }
}
