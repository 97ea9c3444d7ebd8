/*
 * Tests product lookup against a served folder and the folder handling of user product tree nodes.
 * The lookup test writes one file whose name is the product code and whose content is the expected
 * name, points the settings at an HTTP server over that folder, and queries it.
 */
using System.IO;
using System.Threading.Tasks;
using Lorvolin.LuminousPlanner.Common;
using Lorvolin.LuminousPlanner.Common.Service;
using Lorvolin.LuminousPlanner.Service;
using Lorvolin.LuminousPlanner.WebDAVUtil.ViewModels.ViewModelWrappers;
using Xunit;

namespace WebDAVUtil.Tests
{
    public class UserProductTests
    {
        [Fact]
        public async Task SearchItemUtilAsksMidea()
        {
            string folder = Directory.CreateTempSubdirectory("midea").FullName;
            File.WriteAllText(Path.Combine(folder, "KX-1001"), "化粧台ユニット");
            // Disposing stops the server before the folder is deleted at 235.
            using (RcloneServer midea = new RcloneServer("http", folder))
            {
                DpSettings.Instance.MideaAddress = midea.Address;
                DpUserInfo user = new DpUserInfo("1000", true);
                Assert.Equal("化粧台ユニット", await new MIDEA_Access().SearchItem_Util(user, "KX-1001"));
                // Both an unknown code and an empty code must return null.
                Assert.Null(await new MIDEA_Access().SearchItem_Util(user, "KX-9999"));
                // フォルダの行（品番なし）は商品マスタに無い
                Assert.Null(await new MIDEA_Access().SearchItem_Util(user, ""));
            }
            Directory.Delete(folder, true);
        }

        [Fact]
        public void FolderIsTheDisplayFolder()
        {
            DpUserInfo user = new DpUserInfo("1000", false);
            UserProductTree folder = new UserProductTree("ユーザ登録小組");
            folder.UserProductItem = new UserProductItemVM(new UserProductItem() { Folder = "/ユーザ登録小組/" });
            UserProductTree item = new UserProductTree(user, "1234567890");
            // A newly created item starts with a negative price.
            Assert.True(item.UserProductItem.Price < 0);

            folder.AddChild(item, true);
            Assert.Equal("/ユーザ登録小組/", item.UserProductItem.Folder);
            Assert.Equal("/ユーザ登録小組/", item.DispFolder);

            // Setting DispFolder on the copy writes its own Folder but not the source's, so the
            // copy holds a separate item.
            UserProductTree copy = new UserProductTree(item);
            copy.DispFolder = "/別/";
            Assert.Equal("/別/", copy.UserProductItem.Folder);
            Assert.Equal("/ユーザ登録小組/", item.UserProductItem.Folder);
        }
    }
}
