/*
 * xUnit tests for shared helpers: a file round trip through VACloudEx against the VACloud fixture,
 * the division edit rule in DpSettings, and narrow-to-wide character conversion. Tests in the
 * VACloud collection share one fixture and run one at a time. xUnit builds a new instance per
 * test, so the constructor calls Clear before each test.
 */
using System.IO;
using System.Threading.Tasks;
using Lorvolin.LuminousPlanner.Common;
using Lorvolin.LuminousPlanner.Service;
using Xunit;

namespace WebDAVUtil.Tests
{
    [Collection("VACloud")]
    public class CommonTests
    {
        private readonly VACloudFixture _fixture;

        public CommonTests(VACloudFixture fixture)
        {
            _fixture = fixture;
            _fixture.Clear();
        }

        [Fact]
        public async Task VACloudRoundTrip()
        {
            VACloudEx vaCloud = new VACloudEx();
            Assert.True(await vaCloud.MkDir("/dir/"));
            // The test expects a second MkDir for the same folder, written without the leading
            // slash, to return false, so both spellings name one folder.
            Assert.False(await vaCloud.MkDir("dir/"));

            string local = Path.GetTempFileName();
            File.WriteAllText(local, "画像データ");
            Assert.True(await vaCloud.PutAsync("dir/a.png", local));
            Assert.True(await vaCloud.Exists("/dir/a.png"));

            string copy = Path.GetTempFileName();
            Assert.True(await vaCloud.GetFile("/dir/a.png", copy));
            Assert.Equal("画像データ", File.ReadAllText(copy));
            Assert.False(await vaCloud.GetFile("/dir/none.png", copy));

            // GetAsync is expected to return a local file path that keeps the server file name, or
            // null when the file is missing.
            string cached = await vaCloud.GetAsync("/dir/a.png");
            Assert.Equal("a.png", Path.GetFileName(cached));
            Assert.Equal("画像データ", File.ReadAllText(cached));
            Assert.Null(await vaCloud.GetAsync("/dir/none.pdf"));

            Assert.True(await vaCloud.RemoveFile("/dir/a.png"));
            Assert.False(await vaCloud.Exists("/dir/a.png"));
        }

        [Fact]
        public void CheckEditableDivision()
        {
            DpSettings settings = DpSettings.Instance;
            // トップフォルダ（部門が空）は誰も編集できない
            Assert.False(settings.CheckEditableDivision("", "1000", true));
            Assert.False(settings.CheckEditableDivision(null, "1000", false));
            // 社内ユーザは全部門、社外ユーザは自部門のみ
            Assert.True(settings.CheckEditableDivision("2000", "1000", true));
            Assert.True(settings.CheckEditableDivision("1000", "1000", false));
            Assert.False(settings.CheckEditableDivision("2000", "1000", false));
        }

        [Fact]
        public void NarrowToWide()
        {
            // Half-width letters, digits, hyphen, slash, space and asterisk become full-width,
            // while characters already full-width pass through unchanged.
            Assert.Equal("ＡＢ－１２／３　ｘ", LpCommonUtil.NarrowToWide("AB-12/3 x"));
            Assert.Equal("品番：＊", LpCommonUtil.NarrowToWide("品番：*"));
        }
    }
}
