/*
 * Checks IxbetraLang's language handling: known Turkish text is translated for the chosen language
 * and unknown text comes back unchanged; an unsupported code falls back to English; the saved
 * choice is read back through the private LoadOrDetect; and cycling wraps from Arabic to Turkish.
 */
using System.Reflection;
using Xunit;

namespace Yerel3D.Tests
{
    public class LangTests
    {
        public LangTests() { _ = TestHome.Root; }

        [Fact]
        public void TranslatesKnownTextAndPassesUnknownText()
        {
            IxbetraLang.SetLanguage("de");
            Assert.Equal("Anwenden", IxbetraLang.TranslateText("Uygula"));
            Assert.Equal("Bilinmeyen metin", IxbetraLang.TranslateText("Bilinmeyen metin"));
        }

        [Fact]
        public void UnsupportedCodeFallsBackToEnglishAndTheChoiceIsReadBack()
        {
            IxbetraLang.SetLanguage("fr");
            Assert.Equal("en", IxbetraLang.Current);
            var loadOrDetect = typeof(IxbetraLang).GetMethod("LoadOrDetect", BindingFlags.NonPublic | BindingFlags.Static);
            // LoadOrDetect is private and static, so reflection calls it; its result must match
            // the code last passed to SetLanguage.
            Assert.Equal("en", loadOrDetect.Invoke(null, null));
            IxbetraLang.SetLanguage("ru");
            Assert.Equal("ru", loadOrDetect.Invoke(null, null));
        }

        [Fact]
        public void CycleWrapsFromArabicToTurkish()
        {
            IxbetraLang.SetLanguage("ar");
            Assert.Equal("tr", IxbetraLang.CycleNext());
            Assert.Equal("tr", IxbetraLang.Current);
        }
    }
}
