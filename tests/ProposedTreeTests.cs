/*
 * Tests ProposedTree nodes and ProposedEdit without a server. The tests cover paths recomputed
 * when nodes move, child sorting, which changes count as edits, name and date validation, and the
 * old and new paths an edit records. Most tests start from the same small tree that BuildTree
 * returns: two folders under a top folder and one image in the first.
 */
using System;
using System.Linq;
using Lorvolin.LuminousPlanner.Common;
using Lorvolin.LuminousPlanner.Service;
using Lorvolin.LuminousPlanner.WebDAVUtil.ViewModels.ViewModelWrappers;
using Xunit;

namespace WebDAVUtil.Tests
{
    public class ProposedTreeTests
    {
        private readonly DpUserInfo _user = new DpUserInfo("1000", true);

        /// <summary>
        /// /提案素材/ holding the folders 外観 and 内装, and an image in 外観, built as the tab builds it
        /// </summary>
        private ProposedTree BuildTree(out ProposedTree outside, out ProposedTree inside, out ProposedTree image)
        {
            // Folder nodes are built from a name, and each folder's own row is attached afterwards
            // through ProposedImage.
            ProposedTree top = new ProposedTree("提案素材", true);
            outside = new ProposedTree("外観", true);
            inside = new ProposedTree("内装", true);
            top.AddChild(outside, true);
            top.AddChild(inside, true);
            outside.ProposedImage = new ProposedImageVM(new ProposedImage() { InFolder = "/提案素材/外観/", EntryDepart = "1000" });
            inside.ProposedImage = new ProposedImageVM(new ProposedImage() { InFolder = "/提案素材/内装/", EntryDepart = "1000" });
            // The image node is built from its row, and FormatedFolder is set before the node is
            // created.
            ProposedImageVM vm = new ProposedImageVM(new ProposedImage() { Id = "1234567890", FileName = "a.png", InFolder = "/提案素材/外観/", OutFolder = "/お客様/", EntryDepart = "1000" });
            vm.FormatedFolder = "/提案素材/外観/";
            image = new ProposedTree(vm, true);
            outside.AddChild(image, false);
            return top;
        }

        [Fact]
        public void AddChildGivesMovedItemsTheirNewPath()
        {
            ProposedTree outside, inside, image;
            BuildTree(out outside, out inside, out image);
            // A file node's FullPath also ends with a slash after its name.
            Assert.Equal("/提案素材/外観/a.png/", image.FullPath);

            // A move removes the node from its old parent, then calls AddChild with a third true
            // argument, which rewrites the moved item's paths.
            outside.Children.Remove(image);
            inside.AddChild(image, true, true);
            Assert.Same(inside, image.Parent);
            Assert.Equal("/提案素材/内装/a.png/", image.FullPath);
            Assert.Equal("/提案素材/内装/", image.DispFolder);
            // The move updates InFolder but leaves OutFolder alone, and it marks the node edited.
            Assert.Equal("/提案素材/内装/", image.ProposedImage.InFolder);
            Assert.Equal("/お客様/", image.ProposedImage.OutFolder);
            Assert.True(image.IsEdited);

            inside.Parent.Children.Remove(inside);
            outside.AddChild(inside, true);
            // A folder added without the third argument still gets a FullPath and DispFolder under
            // its new parent.
            Assert.Equal("/提案素材/外観/内装/", inside.FullPath);
            Assert.Equal("/提案素材/外観/内装/", inside.DispFolder);
        }

        [Fact]
        public void SortChildPutsFoldersFirst()
        {
            ProposedTree outside, inside, image;
            ProposedTree top = BuildTree(out outside, out inside, out image);
            outside.Children.Remove(image);
            top.AddChild(image, true);
            top.AddChild(new ProposedTree("あ", true), true);

            top.SortChild();
            // Folders come first even though a.png would lead by character code, since 'a' is
            // below any kana or kanji; the folders then run あ, 内, 外.
            Assert.Equal(new[] { "あ", "内装", "外観", "a.png" }, top.Children.Select(o => o.Name));
        }

        [Fact]
        public void OnlyUserEditsMarkTheNodeEdited()
        {
            ProposedTree outside, inside, image;
            ProposedTree top = BuildTree(out outside, out inside, out image);
            // The top node is given a row here because BuildTree leaves it without one.
            top.ProposedImage = new ProposedImageVM(new ProposedImage() { InFolder = "/提案素材/" });

            // ツリー作成時の設定は編集ではない
            image.ProposedImage.FormatedFolder = "/お客様/";
            top.ProposedImage.EntryDepart = string.Empty;
            top.ProposedImage.UpdateDepart = string.Empty;
            top.ProposedImage.EntryDate = DateTime.MinValue;
            // Replacing the row's data through DataModel.Copy is also a build step, so no node
            // counts as edited yet.
            image.ProposedImage.DataModel.Copy(new ProposedImage() { Id = "1234567890", FileName = "b.png" });
            Assert.False(top.IsEdited || outside.IsEdited || image.IsEdited);

            // A field changed after building, here OpenDate, marks the image edited.
            image.ProposedImage.OpenDate = new DateTime(2026, 4, 1);
            Assert.True(image.IsEdited);

            // 一括変更はチェックと日付が揃って編集になる
            inside.IsBatchChangeExpirationDate = true;
            // The batch flag alone is not an edit; BatchChangeExpirationDate must be set too.
            Assert.False(inside.IsEdited);
            inside.BatchChangeExpirationDate = new DateTime(2027, 3, 31);
            Assert.True(inside.IsEdited);

            // Renaming a folder node marks it edited.
            outside.Name = "外観2";
            Assert.True(outside.IsEdited);
        }

        [Fact]
        public void ValidationRules()
        {
            // New-folder constructor: a plain name passes, while a name with a slash or an empty
            // name has errors.
            ProposedTree folder = new ProposedTree("新しいフォルダ", _user, true);
            Assert.False(folder.HasErrors);
            folder.Name = "a/b";
            Assert.True(folder.HasErrors);
            folder.Name = "";
            Assert.True(folder.HasErrors);

            // New-image constructor: the row takes EntryDepart from the user's division, and the
            // node is flagged new.
            ProposedTree image = new ProposedTree(_user, "1234567890", true);
            Assert.Equal("1000", image.ProposedImage.EntryDepart);
            Assert.True(image.IsNewItem);
            image.ProposedImage.OpenDate = new DateTime(2026, 4, 1);
            // An expiration before the open date is an error, and clearing the expiration removes
            // it.
            image.ProposedImage.ExpirationDate = new DateTime(2026, 3, 31);
            Assert.True(image.ProposedImage.HasErrors);
            image.ProposedImage.ExpirationDate = null;
            Assert.False(image.ProposedImage.HasErrors);
        }

        [Fact]
        public void EditsRecordOldAndNewPaths()
        {
            ProposedTree outside, inside, image;
            BuildTree(out outside, out inside, out image);

            ProposedEdit move = new ProposedEdit();
            // A move records the node's old FullPath and the destination folder's path and name,
            // not the file's own name. It copies the row into NewTreeItem rather than sharing it.
            move.SetMoveData(image, inside);
            Assert.Equal(ProposedEdit.EditType.Move, move.Type);
            Assert.False(move.IsFolder);
            Assert.Equal("/提案素材/外観/a.png/", move.TargetFullPath);
            Assert.Equal("/提案素材/内装/", move.NewFullPath);
            Assert.Equal("内装", move.NewName);
            Assert.Equal("1234567890", move.NewTreeItem.ProposedImage.Id);
            Assert.NotSame(image.ProposedImage.DataModel, move.NewTreeItem.ProposedImage.DataModel);

            // The copy constructor keeps a snapshot of outside before the rename. The new name and
            // paths are set by hand because SetRenameData is called directly.
            ProposedTree before = new ProposedTree(outside, true);
            outside.Name = "外装";
            outside.FullPath = "/提案素材/外装/";
            outside.DispFolder = outside.FullPath;
            ProposedEdit rename = new ProposedEdit();
            // The rename takes the old path and name from the snapshot and the new path from the
            // renamed node. Its NewTreeItem is detached, with no children and no parent.
            rename.SetRenameData(before, outside);
            Assert.Equal(ProposedEdit.EditType.Update, rename.Type);
            Assert.True(rename.IsFolder);
            Assert.Equal("/提案素材/外観/", rename.TargetFullPath);
            Assert.Equal("外観", rename.TargetName);
            Assert.Equal("/提案素材/外装/", rename.NewFullPath);
            Assert.Equal("/提案素材/外装/", rename.NewTreeItem.DispFolder);
            Assert.Empty(rename.NewTreeItem.Children);
            Assert.Null(rename.NewTreeItem.Parent);

            ProposedTree added = new ProposedTree(_user, "1111111111", true);
            inside.AddChild(added, true);
            ProposedEdit add = new ProposedEdit();
            // An add records the parent folder's path, and the new item's DispFolder follows that
            // parent.
            add.SetAddData(added);
            Assert.Equal("/提案素材/内装/", add.TargetParentFullPath);
            Assert.Equal("/提案素材/内装/", add.NewTreeItem.DispFolder);
        }
    }
}
