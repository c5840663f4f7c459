/*
 * Exercises the module's collection helpers against hand-built memory: string arrays that sort and
 * index, vectors of 28-byte std strings that copy, move, destroy and iterate, linked lists whose
 * nodes come from a block chain, and list and rich edit controls inside the export dialog. Each
 * test lays out a structure by raw offsets through Memory or the Vector helper, calls Module1,
 * then reads fields back at the same offsets. The offsets and the (int) pointer casts take
 * pointers as 4 bytes wide, so every layout here depends on that.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Xunit;

namespace EDBExport.Tests
{
    public unsafe class CollectionTests
    {
        // A vector of 28-byte std strings: begin at 12, end at 16, capacity end at 20.
        private static byte* Vector(bool wide, params string[] items)
        {
            // The 24-byte header is zeroed, so every field below offset 12 starts as 0.
            byte* vector = Memory.Block(24);
            // The storage gets one spare 28-byte slot past the items: with three items the end
            // sits 84 bytes in and the capacity end at 112, and with no items the buffer is still
            // 28 bytes.
            byte* first = (byte*)Module1.malloc((uint)(items.Length * 28 + 28));
            for (int i = 0; i < items.Length; i++) Memory.StdString(first + i * 28, items[i], wide);
            *(byte**)(vector + 12) = first;
            *(byte**)(vector + 16) = first + items.Length * 28;
            *(byte**)(vector + 20) = first + items.Length * 28 + 28;
            return vector;
        }

        [Fact]
        public void SortsStringArraysAndReadsTokens()
        {
            // A zeroed 20-byte block serves as an empty sorted array without any constructor being
            // called.
            CSortStringArray* array = (CSortStringArray*)Memory.Block(20);
            foreach (string name in new[] { "Sent", "Drafts", "Inbox", "Archive" })
            {
                Module1.AddString((CStringArray*)array, Memory.CString(name));
            }
            // The upper bound is the last index, count minus one, so four added strings give 3.
            Assert.Equal(3, Module1.GetUpperBound((CStringArray*)array));
            // Sort reorders the array in place, here into alphabetical order.
            Module1.Sort(array);
            Assert.Equal("Archive,Drafts,Inbox,Sent", string.Join(",", new[] { 0, 1, 2, 3 }.Select(i => Memory.Read(Module1.GetStringAt((CStringArray*)array, i)))));
            // Index 4 equals the count and is rejected with ArgumentException instead of reading
            // past the end.
            Assert.Throws<ArgumentException>(() => Module1.GetStringAt((CStringArray*)array, 4));
            Module1.ClearStringArray((CStringArray*)array);
            // Clearing leaves no elements, so the upper bound drops to -1.
            Assert.Equal(-1, Module1.GetUpperBound((CStringArray*)array));
            // Sorting the emptied array must still return without error.
            Module1.Sort(array);
            Module1.DestroySortStringArray(array);

            // The splitter is read through the same vector layout, so its tokens are the two std
            // strings; the count 2 matches (end − begin) / 28 = 56 / 28.
            byte* splitter = Vector(false, "john", "contoso.com");
            Assert.Equal(2u, Module1.GetTokenCount((Splitter*)splitter));
            Assert.Equal("contoso.com", Memory.ReadStd((byte*)Module1.GetToken((Splitter*)splitter, 1), false));
            // Token index 2 equals the count and throws.
            Assert.Throws<ArgumentException>(() => Module1.GetToken((Splitter*)splitter, 2));
        }

        [Fact]
        public void VectorsCopyMoveAndClearTheirStrings()
        {
            // The second string is 20 characters, 42 bytes in UTF-16 with its terminator, so
            // Memory puts it in a heap buffer; the other two fit inline.
            byte* words = Vector(true, "alpha", "a longer wide string", "gamma");
            std.WStringVector* vector = (std.WStringVector*)words;
            Assert.Equal(3u, Module1.GetWStringVectorCount(vector));
            std.WString* first = Module1.GetWStringVectorElement(vector, 0);
            Assert.Equal("a longer wide string", Memory.ReadStd((byte*)Module1.GetWStringVectorElement(vector, 1), true));
            // Element 3 is one past the last and throws.
            Assert.Throws<ArgumentException>(() => Module1.GetWStringVectorElement(vector, 3));

            // Room for three zeroed destination strings.
            std.WString* copy = (std.WString*)Memory.Block(28 * 3);
            // Copying elements 0 and 1 forward into copy returns the slot just past the last one
            // written, copy + 56.
            Assert.True(Module1.CopyStorageForward(first, (std.WString*)((byte*)first + 56), copy) == (std.WString*)((byte*)copy + 56));
            // Copy-constructs element 2 into the third destination slot; the first argument is
            // passed as null.
            Module1.ConstructStorage(null, (std.WString*)((byte*)copy + 56), (std.WString*)((byte*)first + 56));
            Assert.Equal("gamma", Memory.ReadStd((byte*)copy + 56, true));
            // A backward copy of [copy, copy + 56) that must end at copy + 84 writes slots 1 and 2
            // and returns the new first slot, copy + 28.
            Assert.True(Module1.CopyStorageBackward(copy, (std.WString*)((byte*)copy + 56), (std.WString*)((byte*)copy + 84)) == (std.WString*)((byte*)copy + 28));
            Assert.Equal("alpha", Memory.ReadStd((byte*)copy + 28, true));
            Assert.Equal("a longer wide string", Memory.ReadStd((byte*)copy + 56, true));
            // Destroys all three destination strings; the check reads the third string's length
            // field at 56 + 20 = 76, which destruction resets to 0.
            Module1.DestroyWStringRange(vector, copy, (std.WString*)((byte*)copy + 84));
            Assert.Equal(0, *(int*)((byte*)copy + 76));

            // Each 8-byte iterator holds a first int that IteratorNotEqual checks and the element
            // pointer at offset 4.
            std.WStringVectorIterator* begin = (std.WStringVectorIterator*)Memory.Block(8), end = (std.WStringVectorIterator*)Memory.Block(8);
            *(int*)words = 1;
            // The vector's first int is set to 1 just before both iterators are taken from it.
            Module1.GetRangeBegin(vector, begin);
            Module1.GetRangeEnd(vector, end);
            // Begin points at the first element and end 3 × 28 = 84 bytes further on.
            Assert.True(*(byte**)((byte*)begin + 4) == (byte*)first && *(byte**)((byte*)end + 4) == (byte*)first + 84);
            Assert.True(Module1.IteratorNotEqual((std.ia*)begin, (std.ia*)end));
            *(int*)end = 2;
            // Once end's first int is overwritten with 2 the pair no longer matches there, and
            // comparing them throws instead of returning a result.
            Assert.Throws<ArgumentException>(() => Module1.IteratorNotEqual((std.ia*)begin, (std.ia*)end));
            Module1.ClearWStringVector(vector);
            // Clearing the vector drops its count to 0.
            Assert.Equal(0u, Module1.GetWStringVectorCount(vector));

            // Four narrow strings, the last one empty, so the storage holds slots at 0, 28, 56 and
            // 84.
            byte* names = Vector(false, "one", "two", "three", "");
            // Reads the begin pointer at offset 12 as an int, again relying on 4-byte pointers.
            std.String* azFirst = (std.String*)*(int*)(names + 12);
            // Moves slots 0 and 1 so they end at offset 84, landing in slots 1 and 2; the result
            // is the new first slot, +28, and slot 2 then holds "two".
            Assert.True(Module1.MoveStringRangeBackward(azFirst, (std.String*)((byte*)azFirst + 56), (std.String*)((byte*)azFirst + 84)) == (std.String*)((byte*)azFirst + 28));
            Assert.Equal("two", Memory.ReadStd((byte*)azFirst + 56, false));
            std.String* made = (std.String*)Memory.Block(28);
            // Constructs a new string from slot 0, which still reads "one" after the move.
            Module1.ConstructString(null, made, azFirst);
            Assert.Equal("one", Memory.ReadStd((byte*)made, false));
            // Destroys the single constructed string as the range [made, made + 28).
            Module1.DestroyStringRange((std.StringVector*)names, made, (std.String*)((byte*)made + 28));
            Module1.ClearStringVector((std.StringVector*)names);
            // Clearing zeroes the begin pointer as well as destroying the elements.
            Assert.Equal(0, *(int*)(names + 12));
            // Each allocator type frees one node of malloc'd memory; the allocator argument is
            // null in every call.
            Module1.DeallocateNode((std.StringAllocator*)null, (std.String*)Module1.malloc(28), 1);
            Module1.DeallocateNode((std.WStringAllocator*)null, (std.WString*)Module1.malloc(28), 1);
            Module1.DeallocateNode((std.gg*)null, (std.ge._Node*)Module1.malloc(28), 1);
            // Each ReleaseStorage overload gets its own 4-byte holder that points at an 8-byte
            // malloc block.
            foreach (int i in new[] { 0, 1, 2, 3 })
            {
                int* storage = (int*)Memory.Block(4);
                *storage = (int)Module1.malloc(8);
                if (i == 0) Module1.ReleaseStorage((std.fy*)storage);
                if (i == 1) Module1.ReleaseStorage((std.ga*)storage);
                if (i == 2) Module1.ReleaseStorage((std.gc*)storage);
                if (i == 3) Module1.ReleaseStorage((std.gd*)storage);
            }
        }

        [Fact]
        public void ListsWalkAndFreeTheirNodes()
        {
            // A CList: head at 4, tail at 8, count at 12, free list at 16, block chain at 20; a node is
            // next, previous, then the data at 8.
            byte* list = Memory.Block(28);
            // A zeroed list has head 0 and reports empty with 1.
            Assert.Equal(1, Module1.IsListEmpty((IntList*)list));
            // One calloc'd block: a 4-byte chain link followed by two 12-byte nodes, so the nodes
            // start at byte offsets 4 and 16, int indexes 1 and 4.
            int* block = (int*)Module1.calloc(1, 4 + 2 * 12);
            int* first = block + 1, second = block + 4;
            // Only first's next is set; second's next stays 0 from calloc, which ends the walk,
            // and both previous pointers stay 0.
            first[0] = (int)second; first[2] = 11; second[2] = 22;
            *(int**)(list + 4) = first; *(int**)(list + 8) = second; *(int*)(list + 12) = 2; *(int**)(list + 20) = block;
            Assert.Equal(0, Module1.IsListEmpty((IntList*)list));
            // The position starts at the head node; each GetListNext returns a pointer to the
            // current node's data and moves the position to that node's next.
            __POSITION* position = Module1.GetListHeadPosition((IntList*)list);
            Assert.Equal(11, *Module1.GetListNext((IntList*)list, &position));
            Assert.Equal(22, *Module1.GetListNext((IntList*)list, &position));
            // Second's next is 0, so the position is null after two steps.
            Assert.True(position == null);
            // Freeing a node pushes it onto the free list at 16 and lowers the count at 12 from 2
            // to 1.
            Module1.FreeListNode((IntList*)list, (IntList.CNode*)second);
            Assert.True(*(int**)(list + 16) == second && *(int*)(list + 12) == 1);
            // When the count reaches 0 the list resets: head, block chain and free list all read
            // 0.
            Module1.FreeListNode((IntList*)list, (IntList.CNode*)first);
            Assert.True(*(int*)(list + 4) == 0 && *(int*)(list + 20) == 0 && *(int*)(list + 16) == 0);

            byte* strings = Memory.Block(28);
            // A block with a 4-byte chain link and one node; the node's data at int index 3 is
            // byte 8 of the node.
            int* stringBlock = (int*)Module1.calloc(1, 4 + 12);
            // The data slot first receives the CString's address, then the text pointer read from
            // that CString, so the node holds a CString value directly.
            stringBlock[3] = (int)Memory.CString("x") ;
            *(int*)(stringBlock + 3) = *(int*)stringBlock[3];
            *(int**)(strings + 4) = stringBlock + 1; *(int*)(strings + 12) = 1; *(int**)(strings + 20) = stringBlock;
            // Removing all strings leaves head, count and block chain at 0.
            Module1.RemoveAllStrings((StringList*)strings);
            Assert.True(*(int*)(strings + 4) == 0 && *(int*)(strings + 12) == 0 && *(int*)(strings + 20) == 0);
        }

        /// <summary>
        /// Matches the rich edit stream callback shape: cookie, buffer, buffer size and an out
        /// count of bytes filled.
        /// </summary>
        private delegate int StreamCallback(int cookie, byte* buffer, int size, int* read);

        [Fact]
        public void ListAndRichEditControlsKeepWhatTheyAreGiven()
        {
            // Builds a full export dialog; the list control lies at byte 12904 and the rich edit
            // control at 14340 within it.
            CEDBExportDlg* dialog = TreeTests.Dialog();
            CListCtrl* list = (CListCtrl*)((byte*)dialog + 12904);
            // A 60-byte LVITEMW: int 1 is the item index, int 2 the subitem and the pointer at
            // byte 20 the text.
            int* item = (int*)Memory.Block(60);
            item[1] = 0; *(char**)(item + 5) = Memory.Text("Inbox");
            // Inserting item 0 returns its index, 0.
            Assert.Equal(0, Module1.InsertListItem(list, (tagLVITEMW*)item));
            item[2] = 1; *(char**)(item + 5) = Memory.Text("12 items");
            // Setting subitem 1 of the same row returns 1 and adds a second column to row 0.
            Assert.Equal(1, Module1.SetListItem(list, (tagLVITEMW*)item));
            // The control's window handle at offset 32 keys Module1.windows, which records what
            // the control holds.
            Window window = Module1.windows[*(int*)((byte*)list + 32)];
            Assert.Equal(new[] { "Inbox", "12 items" }, window.ListItems[0]);
            // Deleting all items returns 1 and empties the recorded rows.
            Assert.Equal(1, Module1.DeleteAllListItems(list));
            Assert.Empty(window.ListItems);

            byte[] rtf = Encoding.ASCII.GetBytes(@"{\rtf1 Hello}");
            int offset = 0;
            // Hands out at most size bytes per call from where the last call stopped, returning 0
            // so streaming continues; once offset reaches the end it reports 0 bytes read.
            StreamCallback callback = (int cookie, byte* buffer, int size, int* read) =>
            {
                *read = Math.Min(size, rtf.Length - offset);
                Marshal.Copy(rtf, offset, (IntPtr)buffer, *read);
                offset += *read;
                return 0;
            };
            // A 12-byte EDITSTREAM with the callback pointer in its third field; cookie and error
            // stay 0.
            int* stream = (int*)Memory.Block(12);
            stream[2] = (int)Marshal.GetFunctionPointerForDelegate(callback);
            CRichEditCtrl* edit = (CRichEditCtrl*)((byte*)dialog + 14340);
            // The result equals the full 13-byte RTF length delivered by the callback across its
            // calls.
            Assert.Equal(rtf.Length, Module1.StreamIn(edit, 2, (_editstream*)stream));
            Assert.Equal(@"{\rtf1 Hello}", Module1.windows[*(int*)((byte*)edit + 32)].Text);
            // Keeps the delegate alive past StreamIn so the garbage collector cannot reclaim it
            // while native code holds its function pointer.
            GC.KeepAlive(callback);
        }
    }
}
