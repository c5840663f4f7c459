/*
 * Exercises Module1's growable pointer and regex-instruction arrays and its match context through
 * raw blocks whose fields are set and read at fixed offsets. Each test grows, reads and
 * bounds-checks a structure before freeing or resetting it.
 */
using System;
using System.Runtime.InteropServices;
using Xunit;

namespace EDBExport.Tests
{
    public unsafe class ArrayTests
    {
        [Fact]
        public void PointerArraysGrowShrinkAndFree()
        {
            // Buffer at 0, size at 4, capacity at 8, grow-by at 12.
            ATL.PointerArray* array = (ATL.PointerArray*)Memory.Block(16);
            Assert.True(Module1.SetPointerArraySize(array, 3, -1));
            int* data = *(int**)array;
            Assert.True(*(int*)((byte*)array + 4) == 3 && *(int*)((byte*)array + 8) == 3 && data[2] == 0);
            data[0] = 7;
            // A larger size with grow-by 0 reallocates, and the next assert checks that element 0
            // survives the copy.
            Assert.True(Module1.SetPointerArraySize(array, 100, 0));
            Assert.Equal(7, **(int**)array);
            // Growing to 101 is expected to leave a capacity of 112, more than asked; shrinking to
            // 2 keeps that capacity, while size 0 clears both the buffer and the capacity.
            Assert.True(Module1.GrowPointerArray(array, 101));
            Assert.Equal(112, *(int*)((byte*)array + 8));
            Assert.True(Module1.SetPointerArraySize(array, 2, -1));
            Assert.Equal(112, *(int*)((byte*)array + 8));
            Assert.True(Module1.SetPointerArraySize(array, 0, -1));
            Assert.True(*(int*)array == 0 && *(int*)((byte*)array + 8) == 0);
            Module1.FreePointerArray(array);
        }

        [Fact]
        public void InstructionArraysCheckTheirBounds()
        {
            ATL.InstructionArray* array = (ATL.InstructionArray*)Memory.Block(16);
            *(int*)((byte*)array + 12) = 10;
            // With grow-by 10 preset at offset 12, a size of 2 gets capacity 10; elements are 8
            // bytes, so index 1 sits at buffer + 8, and index 2, equal to the size, is rejected.
            Assert.True(Module1.SetInstructionArraySize(array, 2, -1));
            Assert.Equal(10, *(int*)((byte*)array + 8));
            ATL.CAtlRegExp.INSTRUCTION* second = Module1.GetInstructionElement(array, 1);
            Assert.True((byte*)second == *(byte**)array + 8);
            Assert.Equal(-2147024809, Assert.Throws<COMException>(() => Module1.GetInstructionElement(array, 2)).ErrorCode);
            Assert.True(Module1.SetInstructionArraySize(array, 12, -1));
            Assert.True(Module1.GrowInstructionArray(array, 30));
            Assert.Equal(30, *(int*)((byte*)array + 8));
            Module1.FreeInstructionArray(array);

            // The regex's instructions: the array's buffer at 4 and count at 8.
            ATL.CAtlRegExp* program = (ATL.CAtlRegExp*)Memory.Block(32);
            *(int*)((byte*)program + 4) = (int)Module1.calloc(4, 8);
            *(int*)((byte*)program + 8) = 4;
            // Four 8-byte instructions come from calloc: index 3 is at +24, and index 4, equal to
            // the count at 8, throws.
            Assert.True((byte*)Module1.GetInstruction(program, 3) == *(byte**)((byte*)program + 4) + 24);
            Assert.Throws<COMException>(() => Module1.GetInstruction(program, 4));
            Module1.ResetInstructionArray(program);
            // Resetting clears the buffer pointer and the count and sets the field at 28 to 1.
            Assert.True(*(int*)((byte*)program + 4) == 0 && *(int*)((byte*)program + 8) == 0 && *(int*)((byte*)program + 28) == 1);
            Module1.FreeInstructionData(program);
        }

        [Fact]
        public void MatchContextPushesAndReleases()
        {
            ATL.CAtlREMatchContext* context = (ATL.CAtlREMatchContext*)Memory.Block(16);
            for (uint i = 0; i < 20; i++)
            {
                // Each of twenty pushes of i * 3 must return 1; the count at 8 ends at 20 and the
                // last value is 19 * 3 = 57.
                Assert.Equal(1, Module1.InvokeProgram(context, i * 3));
            }
            Assert.Equal(20, *(int*)((byte*)context + 8));
            Assert.Equal(57, (*(int**)((byte*)context + 4))[19]);

            ATL.MatchGroupPtr* groups = (ATL.MatchGroupPtr*)Memory.Block(4);
            *(int*)groups = (int)Module1.malloc(16);
            Assert.True((int)Module1.GetMatchGroups(groups) == *(int*)groups);
            // Both release calls free the malloc'd block through its holder and write zero back
            // into the holder.
            Module1.ReleaseMatchContext(groups);
            Assert.Equal(0, *(int*)groups);
            ATL.CheckpointPtr* checkpoint = (ATL.CheckpointPtr*)Memory.Block(4);
            *(int*)checkpoint = (int)Module1.malloc(16);
            Module1.ReleaseCheckpoint(checkpoint);
            Assert.Equal(0, *(int*)checkpoint);
        }
    }
}
