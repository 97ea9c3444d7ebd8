/*
 * Tests for the sample plan index view model and its tree nodes, run in the shared collection
 * whose fixture serves a temporary folder over WebDAV. The constructor empties that folder, so
 * each test starts with no index on the server. The upload test has an internal user lock, fill,
 * upload and unlock the index, then an external user save one changed row, then a fresh load to
 * check what survived. The other tests build tree nodes in memory only.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Lorvolin.LuminousPlanner.Common;
using Lorvolin.LuminousPlanner.Service;
using Lorvolin.LuminousPlanner.WebDAVUtil.ViewModels.ViewModelWrappers;
using Xunit;

namespace WebDAVUtil.Tests
{
    /// <summary>
    /// Every test class in this collection shares one fixture, and xUnit runs the tests of a
    /// collection one at a time, so clearing the folder does not race another test.
    /// </summary>
    [Collection("VACloud")]
    public class SamplePlanTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so this runs before every test.
        /// </summary>
        public SamplePlanTests(VACloudFixture fixture)
        {
            fixture.Clear();
        }

        [Fact]
        public void GetPdfUrl()
        {
            SamplePlanIndexVM index = new SamplePlanIndexVM(new DpUserInfo("1000", true));
            SamplePlanVM plan = new SamplePlanVM(new SamplePlan() { Id = "1234567890", ServerPath = "1234/56/1234567890-2.jpg" });
            // The expected URL is SAMPLE_PLAN_PATH plus ServerPath with .jpg swapped for .pdf:
            // "1234/56/1234567890-2.jpg" gives "1234/56/1234567890-2.pdf".
            Assert.Equal(SamplePlanIndexVM.SAMPLE_PLAN_PATH + "1234/56/1234567890-2.pdf", index.GetPdfUrl(plan));
        }

        [Fact]
        public async Task ExternalSaveKeepsTheRowsItsTreeDoesNotShow()
        {
            SamplePlanIndexVM setup = new SamplePlanIndexVM(new DpUserInfo("1000", true));
            await setup.LoadIndex();
            Assert.True(await setup.LockIndex());
            setup.ReplaceItems(new[]
            {
                new SamplePlan() { Id = "1000000001", InFolder = "/社内/" },
                new SamplePlan() { Id = "1000000002", InFolder = "/社内/", OutFolder = "/X/", FileName = "a.jpg" },
                new SamplePlan() { Id = "1000000003", OutFolder = "/X/キッチン/" },
                new SamplePlan() { Id = "1000000004", OutFolder = "/Y/" },
            }.Select(o => new SamplePlanVM(o)).ToList());
            Assert.True(await setup.UploadIndex());
            Assert.True(await setup.UnlockIndex());

            SamplePlanIndexVM external = new SamplePlanIndexVM(new DpUserInfo("2000", false));
            await external.LoadIndex();
            SamplePlanVM changed = external.SamplePlanList.Single(o => o.Id == "1000000002");
            changed.FileName = "b.jpg";
            // The external user hands ReplaceItems only the one changed row, and uploads at 149
            // without calling LockIndex.
            external.ReplaceItems(new[] { changed }.ToList());
            Assert.True(await external.UploadIndex());

            SamplePlanIndexVM loaded = new SamplePlanIndexVM(new DpUserInfo("1000", true));
            await loaded.LoadIndex();
            // The result is sorted because load order is not asserted; rows 1000000001 and
            // 1000000004 must survive although the external save listed neither, while 1000000003
            // must be gone.
            Assert.Equal(new[] { "1000000001", "1000000002", "1000000004" }, loaded.SamplePlanList.Select(o => o.Id).OrderBy(o => o));
            Assert.Equal("b.jpg", loaded.SamplePlanList.Single(o => o.Id == "1000000002").FileName);
        }

        [Fact]
        public void ExternalUsersNodesUseTheCustomerFolder()
        {
            DpUserInfo external = new DpUserInfo("2000", false);
            SamplePlanTree folder = new SamplePlanTree("お客様", false);
            folder.SamplePlan = new SamplePlanVM(new SamplePlan() { OutFolder = "/お客様/" });
            // For an external user, adding the node is expected to copy the parent's OutFolder
            // into both DispFolder and OutFolder, leave InFolder empty and set EntryDepart to the
            // user's code.
            SamplePlanTree plan = new SamplePlanTree(external, "1234567890");
            folder.AddChild(plan, true);

            Assert.Equal("/お客様/", plan.DispFolder);
            Assert.Equal("/お客様/", plan.SamplePlan.OutFolder);
            Assert.Empty(plan.SamplePlan.InFolder);
            Assert.Equal("2000", plan.SamplePlan.EntryDepart);
        }

        [Fact]
        public void CopyTakesValuesAndClearEditInfoEndsTheEdit()
        {
            DpUserInfo user = new DpUserInfo("1000", true);
            SamplePlanTree parent = new SamplePlanTree("プラン", true);
            SamplePlanTree reloaded = new SamplePlanTree(new SamplePlanVM(new SamplePlan() { Id = "1234567890", FileName = "old.jpg", InFolder = "/プラン/" }) { FormatedFolder = "/プラン/" }, true);
            parent.AddChild(reloaded, false);

            SamplePlanTree edited = new SamplePlanTree(user, "1234567890");
            edited.SamplePlan.FileName = "new.jpg";
            edited.LocalImageFile = "/tmp/1234567890-1.jpg";
            edited.LocalPdfFile = "/tmp/1234567890-1.pdf";
            edited.SourcePdfFileName = "plan.pdf";
            edited.ServerEdaNo = 1;
            edited.AddChild(new SamplePlanTree("子", true), true);

            // Copy must keep reloaded's own parent, take none of edited's children, and hold a
            // distinct data model object while taking its values and the edit flags.
            reloaded.Copy(edited);
            Assert.Same(parent, reloaded.Parent);
            Assert.Empty(reloaded.Children);
            Assert.Equal("new.jpg", reloaded.SamplePlan.FileName);
            Assert.NotSame(edited.SamplePlan.DataModel, reloaded.SamplePlan.DataModel);
            Assert.Equal("/tmp/1234567890-1.pdf", reloaded.LocalPdfFile);
            Assert.Equal("plan.pdf", reloaded.SourcePdfFileName);
            Assert.True(reloaded.IsEdited);
            Assert.True(reloaded.IsNewItem);

            // Set first so the next assertion shows ClearEditInfo resets this flag too.
            reloaded.IsBatchChangeOutFolder = true;
            reloaded.ClearEditInfo();
            Assert.False(reloaded.IsEdited || reloaded.IsNewItem || reloaded.IsMoveItem || reloaded.IsBatchChangeOutFolder);
            Assert.Null(reloaded.LocalImageFile);
            Assert.Null(reloaded.LocalPdfFile);
            // Edit state resets to -1 and null files, but plan values such as FileName are kept.
            Assert.Equal(-1, reloaded.ServerEdaNo);
            Assert.Equal("new.jpg", reloaded.SamplePlan.FileName);
        }
    }
}
