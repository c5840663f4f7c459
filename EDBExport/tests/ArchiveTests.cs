/*
 * Checks that Module1's serializers write int, argument, uint and table arrays into a CArchive
 * over a raw buffer and read them back from the same bytes, and that short input, a null target or
 * a negative index throws. A second test checks that GetStatusWithSize builds a 64-bit size from
 * two stored 32-bit halves.
 */
using System;
using Xunit;

namespace EDBExport.Tests
{
    public unsafe class ArchiveTests
    {
        // An archive over buffer: current pointer at 0, end at 4, mode at 24 (1 = loading).
        private static CArchive* Archive(byte* buffer, int size, bool loading)
        {
            // Pointers are 4 bytes wide here, so the end pointer sits right after the current one;
            // later loading archives end at buffer + written, so a read past the stored bytes
            // throws.
            byte* archive = Memory.Block(32);
            *(byte**)archive = buffer;
            *(byte**)(archive + 4) = buffer + size;
            *(int*)(archive + 24) = loading ? 1 : 0;
            return (CArchive*)archive;
        }

        [Fact]
        public void IntArraysAndArgumentsRoundTrip()
        {
            byte* buffer = Memory.Block(256);
            IntArray* numbers = (IntArray*)Memory.Block(20);
            Module1.IntArray_SetSize(numbers, 3, -1);
            int* data = *(int**)((byte*)numbers + 4);
            data[0] = 5; data[1] = -6; data[2] = 7;
            ArgumentArray* arguments = (ArgumentArray*)Memory.Block(20);
            byte* argument = Memory.Block(16);
            // Each argument is 16 bytes: a flag byte at 4 and two CString data pointers at 8 and
            // 12.
            argument[4] = 1;
            *(int*)(argument + 8) = *(int*)Memory.CString("/s");
            *(int*)(argument + 12) = *(int*)Memory.CString("value");
            // Setting index 1 of an empty array grows it to two elements, so the stored copy lands
            // 16 bytes into the buffer.
            Module1.SetArgumentAtGrow(arguments, 1, (CPath.CArgument*)argument);
            Assert.Equal(2, *(int*)((byte*)arguments + 8));
            byte* stored = *(byte**)((byte*)arguments + 4) + 16;
            Assert.Equal(1, stored[4]);
            Assert.Equal("value", Memory.Read((ATL.CStringT*)(stored + 12)));
            Assert.Throws<ArgumentException>(() => Module1.SetArgumentAtGrow(arguments, -1, (CPath.CArgument*)argument));

            CArchive* store = Archive(buffer, 256, false);
            Module1.SerializeIntArray(numbers, store);
            Module1.SerializeArgumentArray(arguments, store);
            Module1.SerializeUIntElements(store, (uint*)data, 2);
            Module1.SerializeMessageTableElements(store, (_MsgTable**)data, 1);
            Module1.SerializeAttachmentTableElements(store, (_AttachmentTable**)data, 1);
            int written = (int)(*(byte**)store - buffer);
            // 64 bytes: a 2-byte count and three ints, a 2-byte count and two 16-byte arguments,
            // two uints, then one 4-byte entry each for the message and attachment tables.
            Assert.Equal(2 + 12 + 2 + 32 + 8 + 4 + 4, written);

            CArchive* load = Archive(buffer, written, true);
            IntArray* loadedNumbers = (IntArray*)Memory.Block(20);
            ArgumentArray* loadedArguments = (ArgumentArray*)Memory.Block(20);
            Module1.SerializeIntArray(loadedNumbers, load);
            Module1.SerializeArgumentArray(loadedArguments, load);
            uint* pair = (uint*)Memory.Block(8);
            Module1.SerializeUIntElements(load, pair, 2);
            Assert.Equal(3, *(int*)((byte*)loadedNumbers + 8));
            Assert.Equal(-6, (*(int**)((byte*)loadedNumbers + 4))[1]);
            Assert.Equal(2, *(int*)((byte*)loadedArguments + 8));
            Assert.Equal(1, (*(byte**)((byte*)loadedArguments + 4))[20]);
            Assert.Equal(unchecked((uint)-6), pair[1]);
            // After the int array, the argument array and two uints, 56 of the 64 bytes are read,
            // so three 4-byte message table entries need 12 bytes where 8 are left, and loading
            // fails with cause 3.
            Assert.Equal(3, Assert.Throws<CArchiveException>(() => Module1.SerializeMessageTableElements(load, (_MsgTable**)Memory.Block(12), 3)).m_cause);
            Assert.Throws<ArgumentException>(() => Module1.SerializeIntElements(load, null, 1));
            Assert.Throws<CArchiveException>(() => Module1.SerializeAttachmentTableElements(Archive(buffer, 2, true), (_AttachmentTable**)pair, 1));
            Assert.Throws<CArchiveException>(() => Module1.SerializeArgumentElements(Archive(buffer, 8, true), (CPath.CArgument*)argument, 1));
        }

        [Fact]
        public void StatusCarriesTheSize()
        {
            CPath* file = (CPath*)Memory.Block(120);
            *(int*)((byte*)file + 108) = 1;
            *(int*)((byte*)file + 112) = 0x10;
            long size;
            Assert.Equal(1, Module1.GetStatusWithSize(file, &size));
            // 4294967312 is 0x100000010: the 1 at offset 108 is the high half and the 0x10 at 112
            // is the low half.
            Assert.Equal(4294967312L, size);
        }
    }
}
