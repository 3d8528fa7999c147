/*
 * Checks that translations follow Localizer.Current, that a language can be asked for directly,
 * and that an unknown key comes back unchanged.
 */
namespace BluetoothReceiver.Tests;

public class LocalizerTests
{
    [Fact]
    public void TextsFollowTheLanguageAndAnUnknownKeyShowsRaw()
    {
        Localizer.Current = UiLanguage.Chinese;
        // The finally puts Portuguese back so that a failed assertion cannot leave Chinese set for
        // later tests.
        try
        {
            Assert.Equal("设备已连接：Phone", Localizer.Format("log.connected", "Phone"));
            Assert.Equal("Dispositivo ligado: Phone", string.Format(Localizer.TranslateIn("log.connected", UiLanguage.Portuguese), "Phone"));
        }
        finally { Localizer.Current = UiLanguage.Portuguese; }
        Assert.Equal("Dispositivo ligado: Phone", Localizer.Format("log.connected", "Phone"));
        Assert.Equal("btn.retri", Localizer.Translate("btn.retri"));
    }
}
