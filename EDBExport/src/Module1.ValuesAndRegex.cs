/*
 * Low-level helpers that read and write raw memory at fixed byte offsets, with pointers stored as
 * 4-byte ints. They cover text-to-64-bit integer parsers, accessors for a value record, chunked
 * archive serialization of table and argument arrays, growable arrays of 4-byte pointers and
 * 8-byte regex instructions, and wide-string, iterator and copy routines. The growable arrays
 * share one layout: buffer at 0, size at 4, capacity at 8 and grow step at 12. Each Set…Size
 * method calls its Grow… method and then constructs only the new tail. Archive routines choose
 * read or write from the low bit of the flags at offset 24 of the archive. The libfvalue functions
 * return 1 on success and -1 on a null or rejected argument, and never write the error parameter.
 */
using System.Runtime.InteropServices;

internal partial class Module1
{
    /// <summary>
    /// Parses decimal ASCII into *value_64bit one byte at a time, multiplying by ten before adding
    /// each digit. Parsing stops at utf8_string_size or at the first NUL byte. Example: "-42"
    /// starts at index 1, builds 4 and then 42, and then negates the result.
    /// </summary>
    internal static unsafe int libfvalue_utf8_string_decimal_copy_to_64bit(byte* utf8_string, uint utf8_string_size, ulong* value_64bit, int** error)
    {
        // Despite its name, this holds the index of the next byte to read, not the parsed number.
        uint calculated_value = 0U;

        byte value_character = 0;
        // The highest index a digit may occupy; a digit past it returns -1. This is index 20
        // unsigned, or 21 when a sign byte shifts the digits one place right.
        byte value_maximum = unchecked((byte)20);
        sbyte is_signed = 1;

        if ((utf8_string == null))
        {
            return -1;
        }

        // Sizes above int.MaxValue are rejected before *value_64bit is touched.
        if ((utf8_string_size > 2147483647))
        {
            return -1;
        }

        if ((value_64bit == null))
        {
            return -1;
        }

        (*value_64bit) = 0L;

        value_character = unchecked((byte)(*utf8_string));

        // '-' skips the sign byte, allows one more digit position and marks the result for
        // negation.
        if ((value_character == 45))
        {
            calculated_value = 1;
            value_maximum = unchecked((byte)21);
            is_signed = -1;
        }
        else if ((value_character == 43))
        {
            // '+' skips the sign byte the same way, but the result stays positive.
            calculated_value = 1;
            value_maximum = unchecked((byte)21);
        }

        // An empty or NUL-first string leaves the value at 0 and still returns 1.
        while (calculated_value < utf8_string_size)
        {
            // The NUL test runs before the position limit, so a terminator at any index ends the
            // parse cleanly.
            if (utf8_string[calculated_value] == 0x00)
            {
                break;
            }

            if (calculated_value > value_maximum)
            {
                return -1;
            }

            (*value_64bit) *= 10;

            value_character = unchecked((byte)utf8_string[calculated_value]);

            // The value was already multiplied by ten before this test, so on -1 the output holds
            // a partial value.
            if (value_character is < 48 or > 57)
            {
                return -1;
            }

            (*value_64bit) += (ulong)(value_character - 48);

            calculated_value++;
        }

        // The negation is unchecked and reinterprets the bits: "-5" stores 18446744073709551611,
        // the two's-complement pattern of -5 as a ulong.
        if (is_signed == -1)
        {
            (*value_64bit) = unchecked((ulong)(-(long)(*value_64bit)));
        }

        return 1;
    }

    /// <summary>
    /// Parses hexadecimal ASCII into *value_64bit, shifting the value left 4 bits before adding
    /// each digit. It stops at the size limit or at a NUL byte. Example: "0x1F" skips the prefix,
    /// then 1 gives 1 and F gives 16 + 15 = 31.
    /// </summary>
    internal static unsafe int libfvalue_utf8_string_hexadecimal_copy_to_64bit(byte* utf8_string, uint utf8_string_size, ulong* value_64bit, int** error)
    {
        uint calculated_value;

        byte value_character;

        if ((utf8_string == null))
        {
            return -1;
        }

        if ((utf8_string_size > 2147483647))
        {
            return -1;
        }

        if ((value_64bit == null))
        {
            return -1;
        }

        calculated_value = 0;

        // The prefix is skipped only for a lowercase "0x" with at least one byte after it. "0X"
        // enters the digit loop and returns -1 on the 'X'.
        if ((utf8_string_size > 2) && (utf8_string[0] == 48) && (utf8_string[1] == 120))
        {
            calculated_value = 2;
        }

        (*value_64bit) = 0L;

        while (calculated_value < utf8_string_size)
        {
            if (utf8_string[calculated_value] == 0x00)
            {
                break;
            }

            // The position limit counts from the start of the buffer, including any "0x" prefix.
            if (calculated_value > 20)
            {
                return -1;
            }

            (*value_64bit) <<= 4;

            value_character = unchecked((byte)utf8_string[calculated_value]);

            // Each range maps to 0–15 by subtraction: '7' (55) - 48 = 7, 'A' (65) - 55 = 10, 'a'
            // (97) - 87 = 10.
            if ((value_character >= 48) && (value_character <= 57))
            {
                (*value_64bit) += (ulong)(value_character - 48);
            }
            else if ((value_character >= 65) && (value_character <= 70))
            {
                (*value_64bit) += (ulong)(value_character - 55);
            }
            else if ((value_character >= 97) && (value_character <= 102))
            {
                (*value_64bit) += (ulong)(value_character - 87);
            }
            else
            {
                // Any other byte fails, and the output keeps whatever had been shifted in so far.
                return -1;
            }

            calculated_value += 1;
        }
        return 1;
    }
    /// <summary>
    /// Reports whether the value record holds data by testing the int at offset 16, the same field
    /// libfvalue_value_get_data hands out as the data pointer. It returns 1 when that field is
    /// nonzero and 0 when it is zero; -1 is reserved for a null record.
    /// </summary>
    internal static unsafe int libfvalue_value_has_data(int* value, int** error)
    {
        if ((value == null))
        {
            return -1;
        }

        if ((*(int*)((nint)value + 16)) == 0)
        {
            return 0;
        }

        return 1;
    }
    /// <summary>
    /// Hands out the record's data pointer (offset 16), size (offset 20) and byte-order byte
    /// (offset 32). The pointer is copied as a 4-byte int, so the caller's pointer refers to the
    /// record's own buffer. All four pointers are checked before anything is written.
    /// </summary>
    internal static unsafe int libfvalue_value_get_data(int* value, byte** data, uint* data_size, byte* byte_order, int** error)
    {
        if ((value == null))
        {
            return -1;
        }

        if ((data == null))
        {
            return -1;
        }

        if ((data_size == null))
        {
            return -1;
        }

        if ((byte_order == null))
        {
            return -1;
        }

        (*(int*)data) = *(int*)((nint)value + 16);

        (*(int*)data_size) = *(int*)((nint)value + 20);

        (*byte_order) = *(byte*)((nint)value + 32);

        return 1;
    }
    /// <summary>
    /// Same pattern as libfvalue_value_get_data for the metadata pointer at offset 24 and its size
    /// at offset 28.
    /// </summary>
    internal static unsafe int libfvalue_value_get_metadata(int* value, byte** metadata, uint* metadata_size, int** error)
    {
        if ((value == null))
        {
            return -1;
        }

        if ((metadata == null))
        {
            return -1;
        }

        if ((metadata_size == null))
        {
            return -1;
        }

        (*(int*)metadata) = *(int*)((nint)value + 24);

        (*(int*)metadata_size) = *(int*)((nint)value + 28);

        return 1;
    }
    /// <summary>
    /// Stores the codepage at offset 36 only if it appears in the fixed list below. Any other value
    /// returns -1 and leaves the field unchanged.
    /// </summary>
    internal static unsafe int libfvalue_value_set_codepage(int* value, int codepage, int** error)
    {
        if ((value == null))
        {
            return -1;
        }

        switch (codepage)
        {
            case 20127:
            case 28591:
            case 28592:
            case 28593:
            case 28594:
            case 28595:
            case 28596:
            case 28597:
            case 28598:
            case 28599:
            case 28600:
            case 28601:
            case 28603:
            case 28604:
            case 28605:
            case 28606:
            case 20866:
            case 21866:
            case 1200:
            case 874:
            case 932:
            case 936:
            case 1250:
            case 1251:
            case 1252:
            case 1253:
            case 1254:
            case 1255:
            case 1256:
            case 1257:
            case 1258:
                (*(int*)((nint)value + 36)) = codepage;

                return 1;
        }
        return -1;
    }
    /// <summary>
    /// When the entries array pointer at offset 12 is null, the value counts as a single entry.
    /// Otherwise the count is read from offset 4 of that array. A null output pointer returns -1 in
    /// both branches, after the array has been looked up.
    /// </summary>
    internal static unsafe int libfvalue_value_get_number_of_value_entries(int* value, int* number_of_value_entries, int** error)
    {
        libfvalue_array* value_entries_array = null;
        if ((value == null))
        {
            return -1;
        }

        value_entries_array = (libfvalue_array*)(*(int*)((nint)value + 12));

        if ((value_entries_array == null))
        {
            if ((number_of_value_entries == null))
            {
                return -1;
            }
            (*number_of_value_entries) = 1;
        }
        else
        {
            if ((number_of_value_entries != null))
                (*number_of_value_entries) = *(int*)((nint)value_entries_array + 4);
            else
                return -1;
        }

        return 1;
    }
    /// <summary>
    /// Frees the entry held in the slot through the process heap and zeroes the slot, so a repeated
    /// call finds 0 and does nothing. An empty slot still returns 1; only a null slot pointer
    /// returns -1.
    /// </summary>
    internal static unsafe int libfvalue_value_entry_free(libfvalue_value_entry** value_entry, int** error)
    {
        if ((value_entry == null))
        {
            return -1;
        }
        uint entry = (uint)(*(int*)value_entry);
        if (entry != 0)
        {
            HeapFree(GetProcessHeap(), 0, entry);
            (*(int*)value_entry) = 0;
        }

        return 1;
    }

    /// <summary>
    /// Registers ReleaseSplitterMessageMap with _atexit_m so it runs during process shutdown.
    /// </summary>
    internal static unsafe void RegisterExitCleanup()
    {
        _atexit_m((delegate*<void>)&ReleaseSplitterMessageMap);
    }

    /// <summary>
    /// Registers ReleaseBrowseFileRuntimeClass with _atexit_m in the same way.
    /// </summary>
    internal static unsafe void RegisterSecondExitCleanup()
    {
        _atexit_m((delegate*<void>)&ReleaseBrowseFileRuntimeClass);
    }

    /// <summary>
    /// Bit 1 of the archive flags at offset 24 selects direction. Clear uses CArchive_Write for every chunk.
    /// Set uses CArchive_Read and checks each chunk's byte count, throwing an archive exception when it comes
    /// up short.
    /// </summary>
    internal static unsafe void SerializeMessageTableElements(CArchive* ar, _MsgTable** pElements, int nCount)
    {
        // A positive count with a null array throws before any I/O. A zero count with a null array
        // is accepted because neither loop runs.
        if (nCount != 0 && pElements == null)
        {
            AfxThrowInvalidArgException();
        }

        // This counts 4-byte elements, not bytes; each chunk converts to bytes with * 4.
        uint nOutstandingBytes = (uint)nCount;
        _MsgTable** pObj = pElements;
        uint nLimit;
        if (((*(int*)((nint)ar + 24)) & 1) == 0)
        {
            while (nOutstandingBytes > 0)
            {
                // Chunks are capped at 0x1FFFFFFF elements so that nLimit * 4 (at most 0x7FFFFFFC)
                // fits both the uint byte count and the int cast used to advance pObj. Example: 10
                // elements make one 40-byte chunk.
                nLimit = nOutstandingBytes < 0x1FFFFFFF ? nOutstandingBytes : 0x1FFFFFFF;
                CArchive_Write(ar, (void*)pObj, nLimit * 4);
                nOutstandingBytes -= nLimit;
                pObj = (_MsgTable**)((nint)pObj + (int)(nLimit * 4));
            }
        }
        else
        {
            while (nOutstandingBytes > 0)
            {
                nLimit = nOutstandingBytes < 0x1FFFFFFF ? nOutstandingBytes : 0x1FFFFFFF;
                // A read that returns fewer bytes than requested throws, so a truncated archive
                // never leaves the remaining elements silently unread.
                if (CArchive_Read(ar, (void*)pObj, nLimit * 4) != (nLimit * 4))
                {
                    AfxThrowArchiveException(3, 0);
                    break;
                }

                nOutstandingBytes -= nLimit;
                pObj = (_MsgTable**)((nint)pObj + (int)(nLimit * 4));
            }
        }
    }

    /// <summary>
    /// Same chunked read/write as SerializeMessageTableElements, for arrays of 4-byte attachment
    /// table entries.
    /// </summary>
    internal static unsafe void SerializeAttachmentTableElements(CArchive* ar, _AttachmentTable** pElements, int nCount)
    {
        if (nCount != 0 && pElements == null)
        {
            AfxThrowInvalidArgException();
        }

        uint nOutstandingBytes = (uint)nCount;
        _AttachmentTable** pObj = pElements;
        uint nLimit;
        if (((*(int*)((nint)ar + 24)) & 1) == 0)
        {
            while (nOutstandingBytes > 0)
            {
                nLimit = nOutstandingBytes < 0x1FFFFFFF ? nOutstandingBytes : 0x1FFFFFFF;
                CArchive_Write(ar, (void*)pObj, nLimit * 4);
                nOutstandingBytes -= nLimit;
                pObj = (_AttachmentTable**)((nint)pObj + (int)(nLimit * 4));
            }
        }
        else
        {
            while (nOutstandingBytes > 0)
            {
                nLimit = nOutstandingBytes < 0x1FFFFFFF ? nOutstandingBytes : 0x1FFFFFFF;
                if (CArchive_Read(ar, (void*)pObj, nLimit * 4) != (nLimit * 4))
                {
                    AfxThrowArchiveException(3, 0);
                    break;
                }

                nOutstandingBytes -= nLimit;
                pObj = (_AttachmentTable**)((nint)pObj + (int)(nLimit * 4));
            }
        }
    }

    /// <summary>
    /// Offset 108 holds the high 32 bits and offset 112 the low 32 bits. Example: high 1, low 0x10
    /// gives 4294967312. The size is filled in whatever CPath_GetStatus returns.
    /// </summary>
    internal static unsafe int GetStatusWithSize(CPath* f, long* nSize)
    {
        int result = CPath_GetStatus(f);
        (*nSize) = ((uint)(*(int*)((nint)f + 108)) * 4294967296L) + ((uint)(*(int*)((nint)f + 112)));
        return result;
    }

    /// <summary>
    /// On write, the element count at offset 8 goes out first. On read, the stored count is read
    /// and the array is resized to it before the elements are read. Both paths then pass the buffer
    /// at offset 4 and the count at offset 8; on read these are fetched after the resize, so they
    /// describe the new storage.
    /// </summary>
    internal static unsafe void SerializeArgumentArray(ArgumentArray* rgInfo, CArchive* ar)
    {
        if (((*(int*)((nint)ar + 24)) & 1) == 0)
        {
            CArchive_WriteCount(ar, (uint)(*(int*)((nint)rgInfo + 8)));
        }
        else
        {
            uint inWord = CArchive_ReadCount(ar);
            ArgumentArray_SetSize(rgInfo, (int)inWord, -1);
        }

        SerializeArgumentElements(ar, (CPath.CArgument*)(*(int*)((nint)rgInfo + 4)), *(int*)((nint)rgInfo + 8));
    }

    /// <summary>
    /// Stores a copy of newElement at nIndex, growing the array to nIndex + 1 elements when the
    /// index is at or past the current size. A negative index throws. Example: size 3 and index 5
    /// resize to 6, then write at buffer + 80.
    /// </summary>
    internal static unsafe void SetArgumentAtGrow(ArgumentArray* f, int nIndex, CPath.CArgument* newElement)
    {
        if (nIndex < 0)
        {
            AfxThrowInvalidArgException();
        }

        CPath.CArgument* pNewData;
        if (nIndex >= (*(int*)((nint)f + 8)))
        {
            ArgumentArray_SetSize(f, nIndex + 1, -1);
        }

        // Elements are 16 bytes apart. The byte at +4 is copied directly; the members at +8 and
        // +12 go through CStringT_Assign rather than a raw copy.
        pNewData = (CPath.CArgument*)((nIndex * 0x10) + (*(int*)((nint)f + 4)));
        (*(sbyte*)((nint)pNewData + 4)) = (*(sbyte*)((nint)newElement + 4));
        CStringT_Assign((ATL.CStringT*)((nint)pNewData + 8), (ATL.CStringT*)((nint)newElement + 8));
        CStringT_Assign((ATL.CStringT*)((nint)pNewData + 12), (ATL.CStringT*)((nint)newElement + 12));
    }

    /// <summary>
    /// Raw chunked read/write of 16-byte argument elements, copying whole elements byte for byte.
    /// The cap of 0x07FFFFFF elements keeps nBytes at or below 0x7FFFFFF0, so it fits the int cast
    /// used to advance pObj. A short read throws an archive exception.
    /// </summary>
    internal static unsafe void SerializeArgumentElements(CArchive* ar, CPath.CArgument* pElements, int nCount)
    {
        if (nCount != 0 && pElements == null)
        {
            AfxThrowInvalidArgException();
        }

        uint nOutstandingBytes = (uint)nCount;
        CPath.CArgument* pObj = pElements;
        uint nLimit;
        uint nBytes;
        if (((*(int*)((nint)ar + 24)) & 1) == 0)
        {
            while (nOutstandingBytes > 0)
            {
                nLimit = nOutstandingBytes < 0x07FFFFFF ? nOutstandingBytes : 0x07FFFFFF;
                nBytes = nLimit * 0x10;
                CArchive_Write(ar, (void*)pObj, nBytes);
                nOutstandingBytes -= nLimit;
                pObj = (CPath.CArgument*)((nint)pObj + (int)nBytes);
            }
        }
        else
        {
            while (nOutstandingBytes > 0)
            {
                nLimit = nOutstandingBytes < 0x07FFFFFF ? nOutstandingBytes : 0x07FFFFFF;
                nBytes = nLimit * 0x10;
                if (CArchive_Read(ar, (void*)pObj, nBytes) != nBytes)
                {
                    AfxThrowArchiveException(3, 0);
                    break;
                }

                nOutstandingBytes -= nLimit;
                pObj = (CPath.CArgument*)((nint)pObj + (int)nBytes);
            }
        }
    }

    /// <summary>
    /// Advances by exactly one UTF-16 code unit, so a surrogate pair takes two calls.
    /// </summary>
    internal static unsafe char* NextChar(char* sz)
    {
        return sz + 1;
    }

    /// <summary>
    /// Compares at most nCount wide characters with wcsncmp.
    /// </summary>
    internal static unsafe int CompareStringN(char* szLeft, char* szRight, uint nCount)
    {
        return wcsncmp(szLeft, szRight, nCount);
    }

    /// <summary>
    /// Compares at most nCount wide characters with _wcsnicmp, which ignores case.
    /// </summary>
    internal static unsafe int CompareStringNoCaseN(char* szLeft, char* szRight, uint nCount)
    {
        return _wcsnicmp(szLeft, szRight, nCount);
    }

    /// <summary>
    /// Lowercases sz in place with _wcslwr_s, where nSize is the buffer length in characters. Codes
    /// 0 and 80 return sz and code 12 throws a memory exception. Every other code throws an
    /// invalid-argument exception.
    /// </summary>
    internal static unsafe char* MakeLower(char* sz, int nSize)
    {
        switch (_wcslwr_s(sz, (uint)nSize))
        {
            case 0:
            case 80:
                return sz;
            case 12:
                AfxThrowMemoryException();
                return sz;
            case 22:
                AfxThrowInvalidArgException();
                return sz;
            case 34:
                AfxThrowInvalidArgException();
                return sz;
            default:
                AfxThrowInvalidArgException();
                return null;
        }
    }

    /// <summary>
    /// Counts UTF-16 units up to the terminator and returns their length in bytes, without the
    /// terminator. Example: "abc" ends 6 bytes past sz, and &gt;&gt; 1 &lt;&lt; 1 keeps that even
    /// value, 6.
    /// </summary>
    internal static unsafe int GetStringByteLength(char* sz)
    {
        char* result = sz;
        while ((*(short*)result) != 0)
        {
            result = result + 1;
        }

        return (int)((nint)result - (nint)sz >> 1 << 1);
    }

    /// <summary>
    /// Frees the instruction buffer at offset 4. Unlike ResetInstructionArray, it leaves that field
    /// and the counters unchanged.
    /// </summary>
    internal static unsafe void FreeInstructionData(ATL.CAtlRegExp* rgData)
    {
        uint buffer = (uint)(*(int*)((nint)rgData + 4));
        if (buffer != 0)
        {
            free(buffer);
        }
    }

    /// <summary>
    /// Deletes the array held in the slot and zeroes the slot, so a later release passes 0 to
    /// DeleteArray.
    /// </summary>
    internal static unsafe void ReleaseCheckpoint(ATL.CheckpointPtr* chk)
    {
        DeleteArray(*(int*)chk);
        (*(int*)chk) = 0;
    }

    /// <summary>
    /// Builds a begin iterator: the first word copies the vector's first word, and the second takes
    /// the pointer at offset 12. A pointer at 12 above the one at 16 triggers
    /// _invalid_parameter_noinfo. The result is zeroed before the check.
    /// </summary>
    internal static unsafe std.WStringVectorIterator* GetRangeBegin(std.WStringVector* _this, std.WStringVectorIterator* _Result)
    {
        std.WString* _Ptr_container = (std.WString*)(*(int*)((nint)_this + 12));
        (*(int*)_Result) = 0;
        if (!((nuint)_Ptr_container <= (uint)(*(int*)((nint)_this + 16))))
        {
            _invalid_parameter_noinfo();
        }

        (*(int*)_Result) = (*(int*)_this);
        (*(int*)((nint)_Result + 4)) = (int)_Ptr_container;
        return _Result;
    }

    /// <summary>
    /// Builds an end iterator in the same way, using the pointer at offset 16. The same ordering
    /// check against offset 12 applies.
    /// </summary>
    internal static unsafe std.WStringVectorIterator* GetRangeEnd(std.WStringVector* _this, std.WStringVectorIterator* _Result)
    {
        std.WString* _Ptr_container = (std.WString*)(*(int*)((nint)_this + 16));
        (*(int*)_Result) = 0;
        if (!((uint)(*(int*)((nint)_this + 12)) <= (nuint)_Ptr_container))
        {
            _invalid_parameter_noinfo();
        }

        (*(int*)_Result) = (*(int*)_this);
        (*(int*)((nint)_Result + 4)) = (int)_Ptr_container;
        return _Result;
    }

    /// <summary>
    /// Same pattern as ReleaseCheckpoint for the match-group array.
    /// </summary>
    internal static unsafe void ReleaseMatchContext(ATL.MatchGroupPtr* top)
    {
        DeleteArray(*(int*)top);
        (*(int*)top) = 0;
    }

    /// <summary>
    /// Both iterators must carry the same nonzero first word, or _invalid_parameter_noinfo is
    /// called. Only the position words at offset 4 decide the result.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool IteratorNotEqual(std.ia* f, std.ia* _Right)
    {
        uint owner = (uint)(*(int*)f);
        if (owner == 0 || (int)owner != (*(int*)_Right))
        {
            _invalid_parameter_noinfo();
        }

        return (*(int*)((nint)f + 4)) != (*(int*)((nint)_Right + 4));
    }

    /// <summary>
    /// Frees the instruction buffer and nulls its pointer, then zeroes the fields at 8, 12, 20 and
    /// 24 and the first word, and sets the field at 28 to 1. Unlike FreeInstructionData, this
    /// leaves no stale buffer pointer behind.
    /// </summary>
    internal static unsafe void ResetInstructionArray(ATL.CAtlRegExp* rgData)
    {
        uint buffer = (uint)(*(int*)((nint)rgData + 4));
        if (buffer != 0)
        {
            free(buffer);
            *(int*)((nint)rgData + 4) = 0;
        }

        *(int*)((nint)rgData + 4 + 4) = 0;
        *(int*)((nint)rgData + 4 + 8) = 0;
        *(int*)((nint)rgData + 24) = 0;
        *(int*)((nint)rgData + 28) = 1;
        *(int*)((nint)rgData + 20) = 0;
        (*(int*)rgData) = 0;
    }

    /// <summary>
    /// Bounds-checks nIndex against the count at offset 8 and throws through AtlThrow when it is
    /// out of range. Otherwise it returns the buffer at offset 4 plus nIndex * 8. Example: index 3
    /// is buffer + 24.
    /// </summary>
    internal static unsafe ATL.CAtlRegExp.INSTRUCTION* GetInstruction(ATL.CAtlRegExp* rgData, uint nIndex)
    {
        if (nIndex >= (uint)(*(int*)((nint)rgData + 4 + 4)))
        {
            AtlThrow(-2147024809);
        }

        return (ATL.CAtlRegExp.INSTRUCTION*)((int)(nIndex * 8) + (*(int*)((nint)rgData + 4)));
    }

    /// <summary>
    /// Widens the index into a pointer-sized value and forwards to the void* overload of
    /// InvokeProgram.
    /// </summary>
    internal static unsafe int InvokeProgram(ATL.CAtlREMatchContext* _this, uint n)
    {
        return InvokeProgram(_this, (void*)n);
    }
    /// <summary>
    /// Returns the pointer stored in the slot; ownership stays with the slot.
    /// </summary>
    internal static unsafe ATL.CAtlREMatchContext.MatchGroup* GetMatchGroups(ATL.MatchGroupPtr* f)
    {    
        return (ATL.CAtlREMatchContext.MatchGroup*)(*(int*)f);
    }

    /// <summary>
    /// Resizes an array of 4-byte pointer slots. A new size of 0 frees the buffer and zeroes the
    /// size and capacity. A size within capacity constructs only the slots past the old size. A
    /// larger size grows the buffer first. An nGrowBy of -1 keeps the stored grow step.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool SetPointerArraySize(ATL.PointerArray* f, uint nNewSize, int nGrowBy)
    {
        if (nGrowBy != -1)
        {
            (*(int*)((nint)f + 12)) = nGrowBy;
        }

        uint currentSize;
        if (nNewSize == 0)
        {
            uint buffer = (uint)(*(int*)((nint)f + 0));
            if (buffer != 0)
            {
                free(buffer);
                (*(int*)f) = 0;
            }

            (*(int*)((nint)f + 4)) = 0;

            (*(int*)((nint)f + 8)) = 0;
        }
        else if (nNewSize <= (uint)(*(int*)((nint)f + 8)))
        {
            currentSize = (uint)(*(int*)((nint)f + 4));
            // Only slots past the old size are initialised by ConstructPointerElements. Shrinking just lowers the size
            // and leaves the buffer allocated.
            if (nNewSize > currentSize)
            {
                // Example: size 3, capacity 8, new size 5 constructs 2 slots starting at buffer +
                // 12, then sets the size to 5.
                ConstructPointerElements((int)(currentSize * 4) + *(int*)((nint)f + 0), (nNewSize - currentSize));
            }
            (*(int*)((nint)f + 4)) = (int)nNewSize;
        }
        else
        {
            if (!GrowPointerArray(f, nNewSize))
            {
                // When growth fails, false is returned and the size is left unchanged.
                return false;
            }

            // The size is read after GrowPointerArray because that call replaces the buffer and
            // capacity but keeps the old elements.
            currentSize = (uint)(*(int*)((nint)f + 4));

            ConstructPointerElements((int)(currentSize * 4) + *(int*)((nint)f + 0), (nNewSize - currentSize));

            (*(int*)((nint)f + 4)) = (int)nNewSize;
        }

        return true;
    }

    internal static unsafe void FreePointerArray(ATL.PointerArray* f)
    {
        uint buffer = (uint)(*(int*)((nint)f + 0));
        if (buffer != 0)
        {
            free(buffer);
        }
    }


    /// <summary>
    /// Same rules as SetPointerArraySize for 8-byte elements, with ConstructInstructionElements initialising the new tail.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool SetInstructionArraySize(ATL.InstructionArray* f, uint nNewSize, int nGrowBy)
    {
        if (nGrowBy != -1)
        {
            (*(int*)((nint)f + 12)) = nGrowBy;
        }

        uint currentSize;
        if (nNewSize == 0)
        {
            uint buffer = (uint)(*(int*)((nint)f + 0));
            if (buffer != 0)
            {
                free(buffer);
                (*(int*)f) = 0;
            }

            (*(int*)((nint)f + 4)) = 0;

            (*(int*)((nint)f + 8)) = 0;
        }
        else if (nNewSize <= (uint)(*(int*)((nint)f + 8)))
        {
            currentSize = (uint)(*(int*)((nint)f + 4));
            if (nNewSize > currentSize)
            {
                // Example: size 2, capacity 6, new size 4 constructs 2 instructions starting at
                // buffer + 16.
                ConstructInstructionElements((int)(currentSize * 8) + *(int*)((nint)f + 0), (nNewSize - currentSize));
            }
            (*(int*)((nint)f + 4)) = (int)nNewSize;
        }
        else
        {
            if (!GrowInstructionArray(f, nNewSize))
            {
                return false;
            }

            currentSize = (uint)(*(int*)((nint)f + 4));

            ConstructInstructionElements((int)(currentSize * 8) + *(int*)((nint)f + 0), (nNewSize - currentSize));

            (*(int*)((nint)f + 4)) = (int)nNewSize;
        }

        return true;
    }

    /// <summary>
    /// Bounds-checks iElement against the size at offset 4 and throws on overflow. Otherwise it
    /// returns buffer + iElement * 8.
    /// </summary>
    internal static unsafe ATL.CAtlRegExp.INSTRUCTION* GetInstructionElement(ATL.InstructionArray* f, uint iElement)
    {
        if (iElement >= (uint)(*(int*)((nint)f + 4)))
        {
            AtlThrow(-2147024809);
        }

        return (ATL.CAtlRegExp.INSTRUCTION*)((int)(iElement * 8) + *(int*)((nint)f + 0));
    }

    /// <summary>
    /// Frees the buffer but leaves the pointer, size and capacity fields as they were.
    /// </summary>
    internal static unsafe void FreeInstructionArray(ATL.InstructionArray* f)
    {
        uint buffer = (uint)(*(int*)((nint)f + 0));
        if (buffer != 0)
        {
            free(buffer);
        }

    }

    /// <summary>
    /// Copies 28-byte (0x1C) string objects front to back with WString_OperatorAssign and returns
    /// the end of the destination range. Example: 3 elements span 84 bytes, so the result is _Dest
    /// + 84. Front-to-back order fits a destination that starts before an overlapping source.
    /// </summary>
    internal static unsafe std.WString* CopyStorageForward(std.WString* _First, std.WString* _Last, std.WString* _Dest)
    {
        std.WString* current;
        std.WString* _Next;
        std.WString* result = (std.WString*)(((nint)_Last - (nint)_First) / 0x1C * 0x1C + (nint)_Dest);
        current = _First;
        if (_First != _Last)
        {
            // _Next holds the byte distance from source to destination, so _Next + current
            // addresses the matching destination slot.
            _Next = (std.WString*)((nint)_Dest - (nint)_First);
            do 
            {
                WString_OperatorAssign((std.WString*)((nint)_Next + (nint)current), current);
                current = (std.WString*)((nint)current + 0x1C);
            } while (current != _Last);
        }

        return result;
    }

    /// <summary>
    /// Copies 28-byte string objects back to front with WString_Assign. Here _Dest marks the end of
    /// the destination range, and the returned value is its start. Back-to-front order fits a
    /// destination that starts after an overlapping source.
    /// </summary>
    internal static unsafe std.WString* CopyStorageBackward(std.WString* _First, std.WString* _Last, std.WString* _Dest)
    {
        std.WString* _Next;
        std.WString* _Offset;
        std.WString* result = (std.WString*)((nint)_Dest - ((nint)_Last - (nint)_First) / 0x1C * 0x1C);
        _Next = _Last;
        if (_First != _Last)
        {
            _Offset = (std.WString*)((nint)_Dest - (nint)_Last);
            do 
            {
                _Next = (std.WString*)((nint)_Next - 0x1C);
                WString_Assign((std.WString*)((nint)_Offset + (nint)_Next), _Next);
            } while (_Next != _First);
        }

        return result;
    }

    /// <summary>
    /// Makes capacity at least nNewSize and keeps existing slots. The first allocation uses the
    /// larger of the grow step and nNewSize, zero-filled by calloc. Later growth uses the grow
    /// step, or size / 8 clamped to 4..1024 when the step is 0. Example: size and capacity 100,
    /// step 0, request 101 gives eighth 12 and capacity 112.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool GrowPointerArray(ATL.PointerArray* f, uint nNewSize)
    {
        void** pOldData;
        uint nGrowBy;
        uint nNewSize2;
        uint cb = (uint)(*(int*)((nint)f + 8));
        if (nNewSize <= cb)
        {
            return true;
        }

        if ((*(int*)((nint)f + 0)) == 0)
        {
            uint growBy = (uint)(*(int*)((nint)f + 12));
            uint num;
            if (growBy <= nNewSize)
            {
                num = nNewSize;
            }
            else
            {
                num = growBy;
            }
            void* pNewData = calloc(num, 4);
            (*(int*)((nint)f + 0)) = (int)pNewData;
            // The buffer field is already set to the null result, the capacity is left unchanged
            // and false is returned.
            if (pNewData == null)
            {
                return false;
            }
            (*(int*)((nint)f + 8)) = (int)num;
            return true;
        }
        else
        {
            nGrowBy = (uint)(*(int*)((nint)f + 12));
            if (nGrowBy == 0)
            {
                uint eighth = (uint)(*(int*)((nint)f + 4)) >> 3;
                uint num2;
                if (eighth < 4)
                {
                    num2 = 4;
                }
                else
                {
                    int num3;
                    if (eighth > 1024)
                    {
                        num3 = 1024;
                    }
                    else
                    {
                        num3 = (int)eighth;
                    }
                    num2 = (uint)num3;
                }

                nGrowBy = num2;
            }

            nNewSize2 = nGrowBy + cb;
            if (nNewSize >= nNewSize2)
            {
                nNewSize2 = nNewSize;
            }

            // Despite its name, pOldData holds the new buffer. The old buffer is freed only after
            // MovePointerElements has copied the used slots into it.
            pOldData = (void**)calloc(nNewSize2, 4);
            if (pOldData == null)
            {
                return false;
            }

            MovePointerElements(pOldData, (void**)(*(int*)((nint)f + 0)), (uint)(*(int*)((nint)f + 4)));
            free((uint)(*(int*)((nint)f + 0)));
            (*(int*)((nint)f + 0)) = (int)pOldData;
            (*(int*)((nint)f + 8)) = (int)nNewSize2;
            return true;
        }
    }

    /// <summary>
    /// Same growth rules as GrowPointerArray for 8-byte instructions. Example: size 40000 with step
    /// 0 gives eighth 5000, clamped to a step of 1024.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool GrowInstructionArray(ATL.InstructionArray* f, uint nNewSize)
    {
        ATL.CAtlRegExp.INSTRUCTION* pOldData;
        uint nGrowBy;
        uint nNewSize2;
        uint cb = (uint)(*(int*)((nint)f + 8));
        if (nNewSize <= cb)
        {
            return true;
        }

        if ((*(int*)((nint)f + 0)) == 0)
        {
            uint growBy = (uint)(*(int*)((nint)f + 12));
            uint num;
            if (growBy <= nNewSize)
            {
                num = nNewSize;
            }
            else
            {
                num = growBy;
            }
            void* pNewData = calloc(num, 8);
            (*(int*)((nint)f + 0)) = (int)pNewData;
            if (pNewData == null)
            {
                return false;
            }
            (*(int*)((nint)f + 8)) = (int)num;
            return true;
        }
        else
        {
            nGrowBy = (uint)(*(int*)((nint)f + 12));
            if (nGrowBy == 0)
            {
                uint eighth = (uint)(*(int*)((nint)f + 4)) >> 3;
                uint num2;
                if (eighth < 4)
                {
                    num2 = 4;
                }
                else
                {
                    int num3;
                    if (eighth > 1024)
                    {
                        num3 = 1024;
                    }
                    else
                    {
                        num3 = (int)eighth;
                    }
                    num2 = (uint)num3;
                }

                nGrowBy = num2;
            }

            nNewSize2 = nGrowBy + cb;
            if (nNewSize >= nNewSize2)
            {
                nNewSize2 = nNewSize;
            }

            pOldData = (ATL.CAtlRegExp.INSTRUCTION*)calloc(nNewSize2, 8);
            if (pOldData == null)
            {
                return false;
            }

            MoveInstructionElements(pOldData, (ATL.CAtlRegExp.INSTRUCTION*)(*(int*)((nint)f + 0)), (uint)(*(int*)((nint)f + 4)));
            free((uint)(*(int*)((nint)f + 0)));
            (*(int*)((nint)f + 0)) = (int)pOldData;
            (*(int*)((nint)f + 8)) = (int)nNewSize2;
            return true;
        }
    }

    /// <summary>
    /// Moves nElements 4-byte slots with memmove_s, giving the destination size equal to the copy
    /// size. Codes 0 and 80 are accepted and code 12 throws a memory exception. Every other code
    /// throws an invalid-argument exception.
    /// </summary>
    internal static unsafe void MovePointerElements(void** pDest, void** pSrc, uint nElements)
    {
        uint cb = nElements * 4;
        switch (memmove_s((void*)pDest, cb, (void*)pSrc, cb))
        {
            case 0:
            case 80:
                break;
            case 12:
                AfxThrowMemoryException();
                break;
            case 22:
                AfxThrowInvalidArgException();
                break;
            case 34:
                AfxThrowInvalidArgException();
                break;
            default:
                AfxThrowInvalidArgException();
                break;
        }
    }
    /// <summary>
    /// A null slot constructs nothing. If WString_CopyConstruct throws, the finally block releases the slot through
    /// the placement delete.
    /// </summary>
    internal static unsafe void ConstructStorage(std.WStringAllocator* f, std.WString* _Ptr, std.WString* _Val)
    {
        std.WString* _Ptr_cache;
        void* pPlace = (void*)_Ptr;
        _Ptr_cache = _Ptr;
        bool flag = false;
        try
        {
            if (_Ptr == null)
            {
                flag = true;
                return;
            }

            WString_CopyConstruct(_Ptr, _Val);

            flag = true;
        }
        finally { 
            if (!flag)
            {
                delete((void*)_Ptr_cache, pPlace);
            }
        }
    }

    /// <summary>
    /// Same as MovePointerElements for 8-byte instruction elements.
    /// </summary>
    internal static unsafe void MoveInstructionElements(ATL.CAtlRegExp.INSTRUCTION* pDest, ATL.CAtlRegExp.INSTRUCTION* pSrc, uint nElements)
    {
        uint cb = nElements * 8;
        switch (memmove_s((void*)pDest, cb, (void*)pSrc, cb))
        {
            case 0:
            case 80:
                break;
            case 12:
                AfxThrowMemoryException();
                break;
            case 22:
                AfxThrowInvalidArgException();
                break;
            case 34:
                AfxThrowInvalidArgException();
                break;
            default:
                AfxThrowInvalidArgException();
                break;
        }
    }

    /// <summary>
    /// Ignores f and returns the message map shared by the class.
    /// </summary>
    internal static unsafe AFX_MSGMAP* GetMessageMap(CSplitterControl* f)
    {
        return CSplitterControl_GetThisMessageMap();
    }

    /// <summary>
    /// Size changes are accepted and ignored here.
    /// </summary>
    internal static unsafe void OnSize(CSplitterControl* f, uint nType, int cx, int cy)
    {
    }

    internal static unsafe int OnSetCursor(CSplitterControl* f, CWnd* pWnd, uint nHitTest, uint message)
    {
        // Over the client area (HTCLIENT) the handle at offset 108 is shown. Returning nonzero
        // stops Windows from restoring the default cursor; other hit tests fall through to CWnd_Default.
        if (nHitTest == 1)
        {
            SetCursor((*(int*)((nint)f + 108)));
            return 1;
        }
        else
        {
            return CWnd_Default((CWnd*)f);
        }
    }

}
