/*
 * Covers database open and close through libesedb, the module's wide string helpers, file
 * deletion, wide-to-ANSI conversion with its inline and heap buffers, and the Base64 encoder's
 * setup and teardown. The database test writes a minimal ESE file by hand so one open succeeds,
 * then flips one byte so the same open fails.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Xunit;

namespace EDBExport.Tests
{
    public unsafe class StringTests
    {
        /// <summary>
        /// Imported directly so the test can create the libesedb file object that OpenDatabaseFile
        /// expects inside the export handle.
        /// </summary>
        [DllImport("libesedb.so.1")]
        private static extern int libesedb_file_initialize(int* file, int** error);

        [Fact]
        public void DatabaseFileThatCannotBeOpenedGivesMinusOne()
        {
            export_handle* handle = (export_handle*)Memory.Block(16);
            // The file object goes into the handle at offset 4; 1 means it was created.
            Assert.Equal(1, libesedb_file_initialize((int*)((byte*)handle + 4), null));
            int* error = null;
            // A missing path and a file of 8192 zero bytes both give -1, as does closing before
            // any open has succeeded.
            Assert.Equal(-1, Module1.OpenDatabaseFile(null, handle, Memory.Text("/nonexistent/Mailbox.edb"), &error));
            string notDatabase = Path.GetTempFileName();
            File.WriteAllBytes(notDatabase, new byte[8192]);
            Assert.Equal(-1, Module1.OpenDatabaseFile(null, handle, Memory.Text(notDatabase), &error));
            File.Delete(notDatabase);
            Assert.Equal(-1, Module1.CloseDatabaseFile(null, handle, &error));
            // The name includes a non-ASCII character; opening it still returns 1 and closing it
            // returns 0.
            string database = Path.Combine(Path.GetTempPath(), "Postfächer.edb");
            byte[] bytes = EmptyDatabase();
            File.WriteAllBytes(database, bytes);
            Assert.Equal(1, Module1.OpenDatabaseFile(null, handle, Memory.Text(database), &error));
            Assert.Equal(0, Module1.CloseDatabaseFile(null, handle, &error));
            // Flipping one bit at byte 8 changes a header word covered by the XOR checksum, so the
            // stored checksum no longer matches and the open fails.
            bytes[8] ^= 1;
            File.WriteAllBytes(database, bytes);
            Assert.Equal(-1, Module1.OpenDatabaseFile(null, handle, Memory.Text(database), &error));
            File.Delete(database);
            // A null handle gives -1 for both open and close.
            Assert.Equal(-1, Module1.OpenDatabaseFile(null, null, Memory.Text("x.edb"), &error));
            Assert.Equal(-1, Module1.CloseDatabaseFile(null, null, &error));

            Module1.value_string = (char*)Module1.malloc(8);
            Module1.binary_data = (byte*)Module1.malloc(8);
            // Both global buffers are freed and reset to null; a second call on null buffers still
            // returns 1.
            Assert.Equal(1, Module1.FreeValueBuffers(null));
            Assert.True(Module1.value_string == null && Module1.binary_data == null);
            Assert.Equal(1, Module1.FreeValueBuffers(null));
        }

        // An empty ESE database: two file headers, then empty root leaf pages 1, 4 and 24.
        private static byte[] EmptyDatabase()
        {
            // Twenty-six 4096-byte pages: the two header copies fill the first two, so database
            // page n starts at (n + 1) × 4096, and page 24 lands at 102400, the last page.
            byte[] bytes = new byte[26 * 4096];
            Action<int, int> put = (offset, value) => BitConverter.GetBytes(value).CopyTo(bytes, offset);
            foreach (int header in new[] { 0, 4096 })
            {
                // Both header copies get identical field values.
                put(header + 4, unchecked((int)0x89ABCDEF)); put(header + 8, 0x620); put(header + 52, 3);
                put(header + 232, 9); put(header + 236, 4096);
                // The checksum starts from the same constant written at offset 4, XORs every
                // 4-byte word from offset 4 through 664, and is stored at offset 0, which the loop
                // skips.
                int checksum = unchecked((int)0x89ABCDEF);
                for (int offset = 4; offset <= 664; offset += 4) checksum ^= BitConverter.ToInt32(bytes, header + offset);
                put(header, checksum);
            }
            int[] pages = { 1, 4, 24 };
            for (int i = 0; i < 3; i++)
            {
                // Every root page gets the same fields except the value at 24, which runs 1, 2, 3.
                int page = (pages[i] + 1) * 4096;
                put(page + 24, i + 1); put(page + 28, 4036); put(page + 32, 0x10010); put(page + 36, 3);
                put(page + 40, 1); put(page + 44, 1); put(page + 4092, 16);
            }
            return bytes;
        }

        [Fact]
        public void ComparesMeasuresAndSearchesStrings()
        {
            ATL.CStringT* inbox = Memory.CString("Inbox");
            // StringEquals is case-sensitive, so Inbox and inbox count as not equal.
            Assert.True(Module1.StringEquals(inbox, Memory.Text("Inbox")));
            Assert.True(Module1.StringNotEquals(inbox, Memory.Text("inbox")));
            Assert.True(Module1.StringsEqual(inbox, Memory.CString("Inbox")));
            Assert.False(Module1.StringsEqual(inbox, Memory.CString("Outbox")));
            // Text holding both '.' and '@' gives 1, text with only '@' gives 0, and null gives 0.
            Assert.Equal(1, Module1.HasSeveralAddressSeparators(null, Memory.Text("john.smith@contoso")));
            Assert.Equal(0, Module1.HasSeveralAddressSeparators(null, Memory.Text("john@contoso")));
            Assert.Equal(0, Module1.HasSeveralAddressSeparators(null, null));
            char* text = Memory.Text("Sent Items");
            // Size 11 covers the ten characters plus the terminator, so the text is lowered in
            // place and the same pointer returned; size 3 for ABC leaves no room for the
            // terminator and throws.
            Assert.True(Module1.MakeLower(text, 11) == text);
            Assert.Equal("sent items", new string(text));
            Assert.Throws<ArgumentException>(() => Module1.MakeLower(Memory.Text("ABC"), 3));
            // The byte length excludes the terminator: two UTF-16 characters make 4 bytes.
            Assert.Equal(4, Module1.GetStringByteLength(Memory.Text("ab")));
            Assert.True(Module1.NextChar(text) == text + 1);
            // The first five characters "sent " match; against "Sent" the lowercase s sorts above
            // S, giving a positive result, while the no-case compare treats them as equal.
            Assert.Equal(0, Module1.CompareStringN(text, Memory.Text("sent mail"), 5));
            Assert.True(Module1.CompareStringN(text, Memory.Text("Sent"), 4) > 0);
            Assert.Equal(0, Module1.CompareStringNoCaseN(text, Memory.Text("SENT"), 4));
            char* path = Memory.Text(@"C:\Export\Inbox.pst");
            // wcsrchr finds the last backslash; wcsstr returns the start of the match, or null
            // when there is none.
            Assert.Equal("Inbox.pst", new string(Module1.wcsrchr(path, '\\') + 1));
            Assert.Equal("Inbox.pst", new string(Module1.wcsstr(path, Memory.Text("Inbox"))));
            Assert.True(Module1.wcsstr(path, Memory.Text("Outbox")) == null);
        }

        [Fact]
        public void DeletesFilesAndConvertsToAnsi()
        {
            string file = Path.GetTempFileName();
            // Deleting an existing file returns 1; deleting it again returns 0.
            Assert.Equal(1, Module1.DeleteFile(Memory.Text(file)));
            Assert.False(File.Exists(file));
            Assert.Equal(0, Module1.DeleteFile(Memory.Text(file)));

            // The converter keeps a result pointer at 0 and a 128-byte inline buffer at 4.
            ATL.CW2AEX* converter = (ATL.CW2AEX*)Memory.Block(132);
            Module1.ConstructAnsiString(converter, Memory.Text("abc"));
            // Short text is converted into the inline buffer.
            Assert.True(*(byte**)converter == (byte*)converter + 4);
            Assert.Equal("abc", new string(Module1.GetAnsiString(converter)));
            Module1.DestroyAnsiString(converter);
            string longText = new string('x', 40);
            // Forty characters with code page 1252 still convert, but the result pointer now lies
            // outside the inline buffer.
            Module1.ConstructAnsiString(converter, Memory.Text(longText), 1252);
            Assert.True(*(byte**)converter != (byte*)converter + 4);
            Assert.Equal(longText, new string(Module1.GetAnsiString(converter)));
            Module1.DestroyAnsiString(converter);
            // Null input yields a null result; an unknown code page throws a COMException with
            // 0x80070057.
            Module1.ConstructAnsiString(converter, null);
            Assert.True(Module1.GetAnsiString(converter) == null);
            COMException error = Assert.Throws<COMException>(() => Module1.ConstructAnsiString(converter, Memory.Text("abc"), 12345));
            Assert.Equal(unchecked((int)0x80070057), error.ErrorCode);

            sbyte* buffer = (sbyte*)converter + 4;
            sbyte** pointer = &buffer;
            // Asking for 200 bytes, more than the 128 inline, moves the pointer to a heap buffer;
            // asking for 10 sets it back to the inline buffer; a negative size throws.
            Module1.AllocateConversionBuffer(pointer, 200, (sbyte*)converter + 4, 128);
            Assert.True(buffer != (sbyte*)converter + 4);
            Module1.AllocateConversionBuffer(pointer, 10, (sbyte*)converter + 4, 128);
            Assert.True(buffer == (sbyte*)converter + 4);
            Assert.Throws<COMException>(() => Module1.AllocateConversionBuffer(pointer, -1, (sbyte*)converter + 4, 128));

            aoBase64Encoder* encoder = (aoBase64Encoder*)Memory.Block(16);
            *(int*)encoder = 99;
            // The constructor zeroes the first field, overwriting the 99 placed there.
            Module1.ConstructBase64Encoder(encoder);
            Assert.Equal(0, *(int*)encoder);
            *(int*)encoder = (int)Module1.malloc(16);
            *(int*)((byte*)encoder + 8) = (int)Module1.malloc(16);
            // Destruction frees the buffers at 0 and 8 and zeroes both fields, so a second
            // destruction finds nothing to free.
            Module1.DestroyBase64Encoder(encoder);
            Assert.True(*(int*)encoder == 0 && *(int*)((byte*)encoder + 8) == 0);
            Module1.DestroyBase64Encoder(encoder);
        }
    }
}
