/*
 * Runs the sector's registered tests through the platform's runner and expects exactly six
 * results, all of them successful.
 */
using CY.Veri;
using Xunit;

namespace RandimanPro.Tests;

public class SektorTestleri
{
    [Fact]
    public void KayitliTestlerPlatformunCalistiricisindaGecer()
    {
        var sonuclar = Uygulama.TestleriCalistir(new RandimanProSektoru());
        Assert.Equal(6, sonuclar.Count);
        Assert.All(sonuclar, s => Assert.True(s.Basarili, s.Ad + ": " + s.Mesaj));
    }
}
