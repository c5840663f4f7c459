/*
 * Builds the export dialog through the program's own creation and data-exchange calls, then tests
 * its folder tree on four items: Mailbox over Inbox and Sent, with Work under Inbox. The check,
 * uncheck, parent-update, bold and count calls run as one sequence, so each assertion depends on
 * the state the earlier steps leave.
 */
using Xunit;

namespace EDBExport.Tests
{
    public unsafe class TreeTests
    {
        // The export dialog, made and joined to its controls as the program does it; its folder tree
        // control is the member at offset 14048.
        internal static CEDBExportDlg* Dialog()
        {
            CEDBExportDlg* dialog = (CEDBExportDlg*)Memory.Block(16000);
            Assert.Equal(1, Module1.CreateDialog((CDialog*)dialog, 102, null));
            // The dialog's address goes into the exchange block as a 32-bit int, so this helper
            // works only in a 32-bit process.
            CDataExchange* exchange = (CDataExchange*)Memory.Block(16);
            *(int*)((byte*)exchange + 4) = (int)dialog;
            Module1.DoDataExchange(dialog, exchange);
            return dialog;
        }

        [Fact]
        public void CheckingAndUncheckingFollowsChildrenAndParents()
        {
            CFolderTreeCtrl1* tree = (CFolderTreeCtrl1*)((byte*)Dialog() + 14048);
            _TREEITEM* root = Module1.InsertTreeItem((CTreeCtrl*)tree, Memory.Text("Mailbox"), 0, 0, null, (_TREEITEM*)0xFFFF0002);
            _TREEITEM* inbox = Module1.InsertTreeItem((CTreeCtrl*)tree, Memory.Text("Inbox"), 1, 1, root, (_TREEITEM*)0xFFFF0002);
            _TREEITEM* sent = Module1.InsertTreeItem((CTreeCtrl*)tree, Memory.Text("Sent"), 1, 1, root, (_TREEITEM*)0xFFFF0002);
            _TREEITEM* work = Module1.InsertTreeItem((CTreeCtrl*)tree, Memory.Text("Work"), 1, 1, inbox, (_TREEITEM*)0xFFFF0002);
            // A freshly inserted item reads -1, which differs from the 0 and 1 that the check
            // calls produce.
            Assert.Equal(-1, Module1.GetCheck(tree, inbox));

            Module1.UncheckItemAndChildren(tree, root);
            Assert.Equal(0, Module1.GetCheck(tree, work));
            // The root's whole subtree was unchecked first, so checking Inbox sets Inbox and Work
            // but leaves the sibling Sent at 0.
            Module1.CheckItemAndChildren(tree, inbox);
            Assert.Equal(1, Module1.GetCheck(tree, inbox));
            Assert.Equal(1, Module1.GetCheck(tree, work));
            Assert.Equal(0, Module1.GetCheck(tree, sent));
            // Sent is still 0, so updating upward from Work leaves the root at 0.
            Module1.UpdateParentCheckState(tree, work);
            Assert.Equal(0, Module1.GetCheck(tree, root));
            uint count = 0;
            Module1.CountSelectedFolders(tree, root, &count);
            // The two checked folders are Inbox and Work.
            Assert.Equal(2u, count);

            Module1.UpdateParentBold(tree, inbox);
            Assert.Equal(1, Module1.HasBoldChild(tree, root));
            // Checking the root's children also reaches Sent, so updating upward from Sent now
            // sets the root.
            Module1.CheckChildren(tree, root);
            Module1.UpdateParentCheckState(tree, sent);
            Assert.Equal(1, Module1.GetCheck(tree, root));
            Assert.Equal(1, Module1.AllChildrenChecked(tree, root));

            Module1.UncheckChildren(tree, root);
            // UncheckChildren clears every descendant and the bold mark, but the root itself stays
            // checked.
            Assert.Equal(1, Module1.GetCheck(tree, root));
            Assert.Equal(0, Module1.GetCheck(tree, work));
            Assert.Equal(0, Module1.HasBoldChild(tree, root));
            Module1.UncheckItem(tree, root);
            count = 0;
            Module1.CountSelectedFolders(tree, root, &count);
            Assert.Equal(0u, count);
        }
    }
}
