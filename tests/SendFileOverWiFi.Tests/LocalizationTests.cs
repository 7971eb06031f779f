/*
 * Checks that AppLocalization selects a language, falls back to the current UI culture for an
 * unknown code, returns unknown keys unchanged and formats numbers by the current culture. Dispose
 * restores both cultures and English.
 */
using System.Globalization;
using SendFileOverWiFi;

namespace SendFileOverWiFi.Tests;

public sealed class LocalizationTests : IDisposable
{
    private readonly CultureInfo culture = CultureInfo.CurrentCulture;
    private readonly CultureInfo uiCulture = CultureInfo.CurrentUICulture;

    [Fact]
    public void LanguagesAndTheSharedCatalog()
    {
        AppLocalization.Configure("ru");
        Assert.Equal("Ошибка", AppLocalization.T("error"));
        Assert.Equal("Пауза", AppLocalization.T("paused"));

        CultureInfo.CurrentUICulture = new CultureInfo("it-IT");
        AppLocalization.Configure("xx");
        Assert.Equal("In pausa", AppLocalization.T("paused"));

        Assert.Equal("no.such.key", AppLocalization.T("no.such.key"));
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        // The invariant culture supplies the comma separators, so 4096 prints as 4,096 and 8192 as
        // 8,192.
        Assert.Equal("Ricezione: file 1/2\n4,096 di 8,192 byte (50%)", AppLocalization.Format("receiveProgress", 1, 2, 4096L, 8192L, 50L));
    }

    public void Dispose()
    {
        CultureInfo.CurrentCulture = culture;
        CultureInfo.CurrentUICulture = uiCulture;
        AppLocalization.Configure("en");
    }
}
