/*
 * Tests ProposedIndexVM against the VACloud fixture. They cover saving and reloading every field,
 * the index lock, backups, and NewID and NewEdaNo. Rows are usually written through a separate
 * instance by SaveIndex, so each test reads back what another ProposedIndexVM uploaded. Clear runs
 * on the shared fixture before each test.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Lorvolin.LuminousPlanner.Common;
using Lorvolin.LuminousPlanner.Service;
using Lorvolin.LuminousPlanner.WebDAVUtil.ViewModels.ViewModelWrappers;
using Xunit;

namespace WebDAVUtil.Tests
{
    [Collection("VACloud")]
    public class ProposedIndexTests
    {
        private readonly DpUserInfo _user = new DpUserInfo("1000", true);

        private readonly VACloudFixture _fixture;

        public ProposedIndexTests(VACloudFixture fixture)
        {
            _fixture = fixture;
            _fixture.Clear();
        }

        /// <summary>
        /// Loads the current index before replacing all rows and uploading, and fails the test if
        /// the upload reports failure.
        /// </summary>
        private async Task<ProposedIndexVM> SaveIndex(params ProposedImage[] rows)
        {
            ProposedIndexVM index = new ProposedIndexVM(_user);
            await index.LoadIndex();
            index.ReplaceItems(rows.Select(o => new ProposedImageVM(o)).ToList());
            Assert.True(await index.UploadIndex());
            return index;
        }

        [Fact]
        public async Task IndexRoundTrip()
        {
            ProposedIndexVM empty = new ProposedIndexVM(_user);
            await empty.LoadIndex();
            Assert.Empty(empty.ProposedImageList);

            // A folder row: an empty Id, with only InFolder and EntryDepart set.
            ProposedImage folder = new ProposedImage() { Id = "", InFolder = "/提案素材/外観/", EntryDepart = "1000" };
            // FileName holds a comma, spaces and double quotes, so the round trip checks that the
            // stored index keeps such characters intact.
            ProposedImage image = new ProposedImage()
            {
                Id = "1234567890",
                FileName = "外観,正面 \"A\".png",
                ServerPath = "1234/56/1234567890-1.png",
                InFolder = "/提案素材/外観/",
                OutFolder = "/お客様/",
                IsPublic = true,
                OpenFlg = "",
                OpenDate = new DateTime(2026, 4, 1),
                ExpirationDate = new DateTime(2027, 3, 31, 23, 59, 59),
                EntryDepart = "1000",
                EntryDate = new DateTime(2026, 1, 2, 3, 4, 5),
                UpdateDepart = "2000",
                UpDate = new DateTime(2026, 6, 7, 8, 9, 10),
            };
            await SaveIndex(folder, image);

            ProposedIndexVM loaded = new ProposedIndexVM(_user);
            await loaded.LoadIndex();
            Assert.Equal(2, loaded.ProposedImageList.Count);
            Assert.True(string.IsNullOrEmpty(loaded.ProposedImageList[0].Id));
            Assert.Equal("/提案素材/外観/", loaded.ProposedImageList[0].InFolder);
            // After reload the folder row has no ExpirationDate and IsPublic is false, though
            // neither was set before saving.
            Assert.Null(loaded.ProposedImageList[0].ExpirationDate);
            Assert.False(loaded.ProposedImageList[0].IsPublic);
            ProposedImage actual = (ProposedImage)loaded.ProposedImageList[1].DataModel;
            // Assert.Equivalent compares the public members, so every field of the image row,
            // including each timestamp down to seconds, must survive the round trip.
            Assert.Equivalent(image, actual);
        }

        [Fact]
        public async Task LockIsHeldByOneIndexAtATime()
        {
            ProposedIndexVM first = new ProposedIndexVM(_user);
            ProposedIndexVM second = new ProposedIndexVM(_user);
            // Unlocking an index that holds no lock still reports success.
            Assert.True(await second.UnlockIndex());

            Assert.True(await first.LockIndex());
            // While first holds the lock, second cannot take it and explains why in Message.
            Assert.False(await second.LockIndex());
            Assert.False(string.IsNullOrEmpty(second.Message));

            // ロックを持たない側の解除は何もしない
            Assert.True(await second.UnlockIndex());
            Assert.False(await second.LockIndex());

            Assert.True(await first.UnlockIndex());
            // A repeated unlock by the holder also succeeds, after which the other instance can
            // take the lock.
            Assert.True(await first.UnlockIndex());
            Assert.True(await second.LockIndex());
            Assert.True(await second.UnlockIndex());
        }

        [Fact]
        public async Task BackupNewIdAndEdaNo()
        {
            ProposedIndexVM index = new ProposedIndexVM(_user);
            await index.LoadIndex();
            Assert.True(await index.BackupIndex());

            await SaveIndex(new ProposedImage() { Id = "1234567890", ServerPath = "1234/56/1234567890-3.png" });
            await index.LoadIndex();
            Assert.True(await index.BackupIndex());
            // After both backups exactly one file is in the server's Backup folder, and it
            // contains the row saved between them.
            string backup = Assert.Single(Directory.GetFiles(Path.Combine(_fixture.Server.Folder, "Teian", "Backup")));
            Assert.Contains("1234567890-3.png", File.ReadAllText(backup));

            string id = index.NewID();
            // NewID returns ten digits not used by any loaded row.
            Assert.Matches("^[0-9]{10}$", id);
            Assert.DoesNotContain(index.ProposedImageList, o => o.Id == id);

            // The saved row's ServerPath ends in -3, so NewEdaNo for its Id gives 4, and an Id
            // with no rows in the list starts at 1.
            Assert.Equal(4, index.NewEdaNo(index.ProposedImageList[0]));
            Assert.Equal(1, index.NewEdaNo(new ProposedImageVM(new ProposedImage() { Id = id })));
        }
    }
}
