/*
 * Checks one string key of the I18n resources under the invariant culture, simplified Chinese and
 * traditional Chinese, both through the switchable I18n.Culture and through the per-script classes
 * directly.
 */
using System.Globalization;
using Xunit;

namespace OBREVEL.Tests
{
    public class I18nTests
    {
        [Fact]
        public void OneKeyInEnglishAndBothChineseScripts()
        {
            try
            {
                I18n.Culture = CultureInfo.InvariantCulture;
                Assert.Equal("Not connected", I18n.Unconnected);
                Assert.Equal("Level 2 passed in 3.5 s!", string.Format(I18n.Congrats, 2, "3.5"));
                I18n.Culture = new CultureInfo("zh-Hans");
                Assert.Equal("未连接", I18n.Unconnected);
                I18n.Culture = new CultureInfo("zh-Hant");
                Assert.Equal("未連接", I18n.Unconnected);
                Assert.Equal("未連接", I18n_zh_Hant.Unconnected);
                Assert.Equal("未连接", I18n_zh_Hans.Unconnected);
            }
            finally
            {
                // The culture is static and shared by later tests, so it is cleared in finally
                // even when an assertion throws.
                I18n.Culture = null;
            }
        }
    }
}
