using System;
using CY.Arayuz;
using CY.Veri;

namespace RandimanPro;

/// <summary>
/// RandimanPro programının Main-method hosting type'ı.
/// Baslat.Calistir ile CY platform UI'sı başlatılır.
/// RandimanProSektoru, Sektor temel sınıfından türer.
/// </summary>
public static class Giris
{
    /// <summary>
    /// WPF requires the UI thread to be single-threaded apartment, so Main must keep this
    /// attribute.
    /// </summary>
    [STAThread]
    public static int Main(string[] args)
    {
        // The launcher's result is returned unchanged as the process exit code.
        return Baslat.Calistir(new RandimanProSektoru(), args);
    }
}
