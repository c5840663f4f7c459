/*
 * Checks how native failures turn into .NET exceptions, how GCHandle holders keep and release
 * managed targets, and how a library module is looked up once and cached by its wrapper.
 */
using System;
using System.Runtime.InteropServices;
using Xunit;

namespace EDBExport.Tests
{
    public unsafe class ErrorTests
    {
        [Fact]
        public void ErrorsBecomeTheirExceptions()
        {
            Module1.DeleteFile(Memory.Text("/nonexistent/file"));
            // The failed delete leaves a last error that ThrowLastError raises as a COMException
            // carrying 0x80070002.
            COMException error = Assert.Throws<COMException>(() => Module1.ThrowLastError());
            Assert.Equal(unchecked((int)0x80070002), error.ErrorCode);
            // One OLE code maps to OutOfMemoryException; another keeps its code inside a
            // COMException.
            Assert.Throws<OutOfMemoryException>(() => Module1.ThrowOleError(-2147024882));
            Assert.Equal(-2147024809, Assert.Throws<COMException>(() => Module1.ThrowOleError(-2147024809)).ErrorCode);
            byte* target = Memory.Block(8);
            // Eight bytes fit an 8-byte target: seven letters plus the terminator.
            Module1.CopyMemoryChecked(target, 8, Memory.Utf8("abcdefg"), 8);
            Assert.Equal("abcdefg", new string((sbyte*)target));
            // A 4-byte destination size for 8 bytes throws and leaves byte 0 of the target at 0.
            Assert.Throws<ArgumentException>(() => Module1.CopyMemoryChecked(target, 4, Memory.Utf8("abcdefg"), 8));
            Assert.Equal(0, target[0]);

            byte* logicError = Memory.Block(40);
            // The message std string lies at offset 12 of the error object.
            Memory.StdString(logicError + 12, "invalid vector subscript", false);
            Assert.Equal("invalid vector subscript", new string(Module1.GetErrorMessage((std.logic_error*)logicError)));

            byte* variant = Memory.Block(16);
            *(ushort*)variant = 8;
            *(IntPtr*)(variant + 8) = Marshal.StringToBSTR("text");
            // A variant of type 8 holding a BSTR is cleared back to type 0.
            Module1.ClearVariant((COleVariant*)variant);
            Assert.Equal(0, *(ushort*)variant);
        }

        [Fact]
        public void HandleHoldersKeepTheirTargets()
        {
            RecordsHandle* records = (RecordsHandle*)Memory.Block(4);
            *(IntPtr*)records = GCHandle.ToIntPtr(GCHandle.Alloc(null));
            var target = new BRIRETOCommonLibrary.kdsfbjkdgfgdbfdRecs2013();
            // The holder starts with a handle whose target is null; setting the target returns the
            // holder itself.
            Assert.True(Module1.SetRecordsHandleTarget(records, target) == records);
            Assert.Same(target, Module1.GetRecordsHandleTarget(records));
            // Releasing frees the handle and zeroes the holder.
            Module1.ReleaseHandle(records);
            Assert.Equal(0, *(int*)records);
            FolderTreeHandle* tree = (FolderTreeHandle*)Memory.Block(4);
            *(IntPtr*)tree = GCHandle.ToIntPtr(GCHandle.Alloc(null));
            var folders = new BRIRETOCommonLibrary.ExMailBoxFolderTreeClass();
            Module1.SetFolderTreeHandleTarget(tree, folders);
            Assert.Same(folders, GCHandle.FromIntPtr(*(IntPtr*)tree).Target);
            Module1.ReleaseHandle(tree);
            Assert.Equal(0, *(int*)tree);
        }

        [Fact]
        public void ModuleIsLookedUpLoadedAndCached()
        {
            CDllIsolationWrapperBase* wrapper = (CDllIsolationWrapperBase*)Memory.Block(16);
            *(char**)((byte*)wrapper + 12) = Memory.Text("libz.so.1");
            // The first lookup loads the named library, sets the byte at 8 to 1 and caches the
            // handle, so a second call returns the same one.
            HINSTANCE__* module = Module1.GetModule(wrapper);
            Assert.True(module != null);
            Assert.True(Module1.GetModule(wrapper) == module);
            Assert.Equal(1, *((byte*)wrapper + 8));
            CDllIsolationWrapperBase* present = (CDllIsolationWrapperBase*)Memory.Block(16);
            *(char**)((byte*)present + 12) = Memory.Text("libm.so.6");
            // For this library a handle is returned but the byte at 8 stays 0; a name that cannot
            // be found gives null and also leaves it 0.
            Assert.True(Module1.GetModule(present) != null);
            Assert.Equal(0, *((byte*)present + 8));
            CDllIsolationWrapperBase* missing = (CDllIsolationWrapperBase*)Memory.Block(16);
            *(char**)((byte*)missing + 12) = Memory.Text("riched99.dll");
            Assert.True(Module1.GetModule(missing) == null);
            Assert.Equal(0, *((byte*)missing + 8));
        }
    }
}
