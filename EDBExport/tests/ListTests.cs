/*
 * Builds the module's record lists through its add functions, checks where each argument lands and
 * how records link, then empties every global list head with FreeLists. The global heads are
 * pinned with fixed so their addresses can be passed, while the per-dialog lists use local heads.
 * A, B and C are compared by address, which shows each record keeps the caller's pointer.
 */
using Xunit;

namespace EDBExport.Tests
{
    public unsafe class ListTests
    {
        /// <summary>
        /// Allocated once for the class and never freed, so the same addresses can be checked
        /// against stored fields.
        /// </summary>
        private static readonly char* A = Memory.Text("a"), B = Memory.Text("b"), C = Memory.Text("c");

        [Fact]
        public void ListBuildersLinkTheirRecordsAndFreeListsEmptiesTheHeads()
        {
            fixed (tempFolder** folders = &Module1.tempFolderDump)
            fixed (tempFolderMsgHeader** headers = &Module1.tempFolderMsgHeaderDump)
            fixed (tempFolderBody** bodies = &Module1.tempFolderBodyDump)
            fixed (tempFolderMsgView** views = &Module1.tempFolderMsgViewDump)
            fixed (MessageHeaderList2010** messages = &Module1.MessageHeaderList2010Dump)
            fixed (folderTree1** tree1 = &Module1.folderTree1Dump)
            fixed (folderTree2010** tree2010 = &Module1.folderTree2010Dump)
            fixed (MessageAttachmentList2010** attachments = &Module1.MessageAttachmentList2010Dump)
            fixed (MessageBodyList2010** messageBodies = &Module1.MessageBodyList2010Dump)
            {
                // Each add returns 1; the second temp folder becomes the head, with the first one
                // as its next at offset 16.
                Assert.Equal(1, Module1.addtempFolder(folders, A, A, A, A));
                Assert.Equal(1, Module1.addtempFolder(folders, B, B, B, B));
                Assert.True(*(char**)*folders == B && **(char***)((byte*)*folders + 16) == A);
                Module1.addtempFolderMsgHeader(headers, A, B, C, A);
                Module1.addtempFolderBody(bodies, A, B, C, A);
                Module1.addtempFolderMsgView(views, A, B, C, A, B, C, A);
                // The seventh argument lands at offset 24 of the view.
                Assert.True(*(char**)((byte*)*views + 24) == A);
                Module1.addMessageHeaderList2010(messages, A, B, C, A, B, C, A, B, C, A);
                // The tenth argument lands at offset 36.
                Assert.True(*(char**)((byte*)*messages + 36) == A);
                // Tree records are appended: the head keeps the first call's tree item 8 at 24 and
                // its last text at 20, and its next at 28 is the B record.
                Module1.addfolderTree1(tree1, A, B, C, A, B, (_TREEITEM*)8, C);
                Module1.addfolderTree1(tree1, B, B, C, A, B, null, C);
                Assert.True(*(int*)((byte*)*tree1 + 24) == 8 && *(char**)((byte*)*tree1 + 20) == C);
                Assert.True(**(char***)((byte*)*tree1 + 28) == B);
                // The 2010 tree also appends: the second record, reached through offset 32, stores
                // its tree item 4 at 28.
                Module1.addfolderTree2010(tree2010, A, B, C, A, B, C, A, null);
                Module1.addfolderTree2010(tree2010, B, B, C, A, B, C, A, (_TREEITEM*)4);
                Assert.True(*(char**)*tree2010 == A && *(int*)(*(byte**)((byte*)*tree2010 + 32) + 28) == 4);
                // Attachment records keep the number at 4 and the second text at 8; body records
                // keep the number at 8 and the pointer argument at 16.
                Module1.addMessageAttachmentList2010(attachments, A, B, 7, C, null, 2, 3);
                Assert.True(*(int*)((byte*)*attachments + 4) == 7 && *(char**)((byte*)*attachments + 8) == B);
                Module1.addMessageBodyList2010(messageBodies, A, B, 9, C, (int*)12, 2);
                Assert.True(*(int*)((byte*)*messageBodies + 8) == 9 && *(int*)((byte*)*messageBodies + 16) == 12);
                // FreeLists frees all nine lists and nulls their heads; a second call on empty
                // heads must return without error.
                Module1.FreeLists(null);
                Assert.True(*folders == null && *headers == null && *bodies == null && *views == null && *messages == null);
                Assert.True(*tree1 == null && *tree2010 == null && *attachments == null && *messageBodies == null);
                Module1.FreeLists(null);
            }
        }

        [Fact]
        public void DialogListsAppendInOrder()
        {
            tempMailboxLoad* mailboxes = null;
            // Mailboxes append: the first record stays at the head and links to the B record
            // through offset 4.
            Module1.AddTempMailboxLoad(null, &mailboxes, A);
            Module1.AddTempMailboxLoad(null, &mailboxes, B);
            Assert.True(*(char**)mailboxes == A && **(char***)((byte*)mailboxes + 4) == B);
            TableFile* tables = null;
            // Table files append; the head keeps id 1, the pointer 16 at 8 and the second text at
            // 12, with the next record, id 2, at 20.
            Module1.addTableFile(&tables, 1, A, (int*)16, B, 2);
            Module1.addTableFile(&tables, 2, B, null, C, 3);
            Assert.True(*(int*)tables == 1 && *(int*)((byte*)tables + 8) == 16 && *(char**)((byte*)tables + 12) == B);
            Assert.Equal(2, **(int**)((byte*)tables + 20));
            MailBoxDetails* details = null;
            // Mailbox details hold C at 8 and link onward through offset 20.
            Module1.AddMailBoxDetails(null, &details, A, B, C, A, (_TREEITEM*)4);
            Module1.AddMailBoxDetails(null, &details, B, B, C, A, null);
            Assert.True(*(char**)((byte*)details + 8) == C && **(char***)((byte*)details + 20) == B);
            foldertree* folders = null;
            // Folder tree nodes store the first call's null second text as 0 at 4 and its last
            // number at 36; the next record at 40 holds 3 at 32.
            Module1.AddFolderTreeNode(null, &folders, A, null, B, C, A, null, (_TREEITEM*)4, B, 2, 5);
            Module1.AddFolderTreeNode(null, &folders, B, A, B, C, A, B, null, null, 3, 6);
            Assert.True(*(int*)((byte*)folders + 4) == 0 && *(char**)((byte*)folders + 8) == B && *(int*)((byte*)folders + 36) == 5);
            Assert.Equal(3, *(int*)(*(byte**)((byte*)folders + 40) + 32));
            FolderHeaderData* headers = null;
            // Folder header data holds C at 20 and links onward through offset 24.
            Module1.addFolderHeaderData(&headers, A, B, C, A, B, C);
            Module1.addFolderHeaderData(&headers, B, B, C, A, B, C);
            Assert.True(*(char**)((byte*)headers + 20) == C && **(char***)((byte*)headers + 24) == B);
            tempBody* bodies = null;
            // Temp bodies go in at the head: after two adds the head holds the second call's B and
            // C.
            Module1.addtempBody(&bodies, A, B);
            Module1.addtempBody(&bodies, B, C);
            Assert.True(*(char**)bodies == B && *(char**)((byte*)bodies + 4) == C);
        }
    }
}
