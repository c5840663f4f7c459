/*
 * Calls the native value routines directly: string parsing to 64 bits in decimal and hexadecimal,
 * the accessors of a value laid out by hand in raw memory, freeing a value entry, and the size and
 * expand steps for compressed text. Most calls return 1 on success and -1 on error, and the tests
 * check both the status and what was written through the output pointers.
 */
using Xunit;

namespace EDBExport.Tests
{
    public unsafe class ValueTests
    {
        private static int Decimal(string text, out ulong value)
        {
            ulong result;
            // The size passed is the character count plus one for a terminating byte, which
            // matches the byte count only for ASCII text.
            int status = Module1.libfvalue_utf8_string_decimal_copy_to_64bit(Memory.Utf8(text), (uint)text.Length + 1, &result, null);
            value = result;
            return status;
        }

        private static int Hexadecimal(string text, out ulong value)
        {
            ulong result;
            int status = Module1.libfvalue_utf8_string_hexadecimal_copy_to_64bit(Memory.Utf8(text), (uint)text.Length + 1, &result, null);
            value = result;
            return status;
        }

        [Fact]
        public void ParsesDecimalAndHexadecimalStrings()
        {
            // Minus 42 is stored in two's complement: 2^64 - 42 = 0xFFFFFFFFFFFFFFD6.
            Assert.Equal(1, Decimal("-42", out ulong value));
            Assert.Equal(0xFFFFFFFFFFFFFFD6UL, value);
            // A leading plus sign is accepted, and the 20-digit unsigned maximum parses without
            // overflow.
            Assert.Equal(1, Decimal("+18446744073709551615", out value));
            Assert.Equal(ulong.MaxValue, value);
            // The lower-case 0x prefix is accepted, while 0X1F below is rejected; the hex digits
            // themselves may be in either case.
            Assert.Equal(1, Hexadecimal("0x1F", out value));
            Assert.Equal(31UL, value);
            Assert.Equal(1, Hexadecimal("aBcD", out value));
            Assert.Equal(0xABCDUL, value);
        }

        /// <summary>
        /// Each row fails: a letter in decimal text, 24 digits that overflow 64 bits (the maximum
        /// has 20), an upper-case 0X prefix, and a g that is not a hex digit.
        /// </summary>
        [Theory]
        [InlineData("12a", false)]
        [InlineData("123456789012345678901234", false)]
        [InlineData("0X1F", true)]
        [InlineData("1g", true)]
        public void RejectsBadStrings(string text, bool hexadecimal)
        {
            Assert.Equal(-1, hexadecimal ? Hexadecimal(text, out _) : Decimal(text, out _));
        }

        [Fact]
        public void RejectsMissingArguments()
        {
            ulong value;
            Assert.Equal(-1, Module1.libfvalue_utf8_string_decimal_copy_to_64bit(null, 3, &value, null));
            // A size of 0x80000000 lies just above the largest signed 32-bit value, and the call
            // rejects it.
            Assert.Equal(-1, Module1.libfvalue_utf8_string_hexadecimal_copy_to_64bit(Memory.Utf8("1"), 0x80000000u, &value, null));
        }

        [Fact]
        public void ValueHandsBackItsDataMetadataAndEntries()
        {
            // The value is filled by hand as ints: value[3] holds the entries array, value[4] and
            // value[5] the data pointer and size, value[6] and value[7] the metadata pointer and
            // size, byte 32 the byte order, and value[9] the codepage. Because pointers are stored
            // as int, this test assumes a 32-bit process.
            int* value = (int*)Memory.Block(40);
            Assert.Equal(0, Module1.libfvalue_value_has_data(value, null));
            byte* data = Memory.Block(8);
            // The metadata is given as 3 bytes inside the data block, starting at offset 2.
            value[4] = (int)data; value[5] = 8; value[6] = (int)(data + 2); value[7] = 3; ((byte*)value)[32] = 1;
            Assert.Equal(1, Module1.libfvalue_value_has_data(value, null));
            byte* got; uint size; byte order;
            Assert.Equal(1, Module1.libfvalue_value_get_data(value, &got, &size, &order, null));
            Assert.True(got == data && size == 8 && order == 1);
            Assert.Equal(1, Module1.libfvalue_value_get_metadata(value, &got, &size, null));
            Assert.True(got == data + 2 && size == 3);
            // Leaving out the size output makes the call fail, even though the other outputs are
            // given.
            Assert.Equal(-1, Module1.libfvalue_value_get_data(value, &got, null, &order, null));
            Assert.Equal(1, Module1.libfvalue_value_set_codepage(value, 1252, null));
            // A rejected codepage leaves the stored one unchanged, as the next assertion shows.
            Assert.Equal(-1, Module1.libfvalue_value_set_codepage(value, 437, null));
            Assert.Equal(1252, value[9]);
            Assert.Equal(1, Module1.libfvalue_value_set_codepage(value, 1255, null));
            Assert.Equal(1255, value[9]);
            int entries;
            // With no entries array the count is 1; once value[3] points to an array, the count
            // comes from that array's second int.
            Assert.Equal(1, Module1.libfvalue_value_get_number_of_value_entries(value, &entries, null));
            Assert.Equal(1, entries);
            int* array = (int*)Memory.Block(8);
            array[1] = 5;
            value[3] = (int)array;
            Assert.Equal(1, Module1.libfvalue_value_get_number_of_value_entries(value, &entries, null));
            Assert.Equal(5, entries);
            Assert.Equal(-1, Module1.libfvalue_value_get_number_of_value_entries(value, null, null));
            libfvalue_value_entry* entry = (libfvalue_value_entry*)Module1.malloc(16);
            // Freeing sets the caller's pointer to null, so a second free of the same variable
            // still returns 1; only a null address fails.
            Assert.Equal(1, Module1.libfvalue_value_entry_free(&entry, null));
            Assert.True(entry == null);
            Assert.Equal(1, Module1.libfvalue_value_entry_free(&entry, null));
            Assert.Equal(-1, Module1.libfvalue_value_entry_free(null, null));
        }

        [Fact]
        public void ExpandsCompressedText()
        {
            byte[] compressed = { 2, 0, (byte)'A', (byte)'B', 1, 0x04, 0x10 };
            fixed (byte* input = compressed)
            {
                uint size;
                // The first two bytes give the compressed data size, 2.
                Assert.Equal(1, Module1.ReadCompressedDataSize(null, input, 7, &size, null));
                Assert.Equal(0x0002u, size);
                Assert.Equal(1, Module1.GetDecompressedTextSize(null, input, 7, &size, null));
                // The seven input bytes expand to three UTF-16 characters, which is 6 bytes.
                Assert.Equal(6u, size);
                byte* output = Memory.Block(6);
                Assert.Equal(1, Module1.DecompressText(null, output, size, input, 7, null));
                Assert.Equal("AB\u0410", new string((char*)output, 0, 3));
                // An output size of 3 is too small for the 6 bytes the text needs, so the call
                // fails.
                Assert.Equal(-1, Module1.DecompressText(null, output, 3, input, 7, null));
                Assert.Equal(1, Module1.GetDecompressedTextSize(null, input, 5, &size, null));
                // With only the first 5 input bytes, the size covers two characters, 4 bytes.
                Assert.Equal(4u, size);
                Assert.Equal(-1, Module1.GetDecompressedTextSize(null, null, 7, &size, null));
                Assert.Equal(-1, Module1.ReadCompressedDataSize(null, input, 7, null, null));
            }
        }
    }
}
