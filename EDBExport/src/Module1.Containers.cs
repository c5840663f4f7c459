/*
 * Provides the export dialog's low-level helpers. These cover singly linked lists of mailboxes,
 * table files and folder-tree entries built from 4-byte slots, and decoding of compressed text
 * values read through libesedb. They also cover wide-to-ANSI conversion with an inline buffer, and
 * thin wrappers over MFC collections, CArchive serialization, list-view and rich-edit messages,
 * and vector storage of 28-byte strings. Each list-append helper walks from the head to the tail
 * and links a new node whose last slot is the next pointer; it stores the caller's pointers, not
 * copies. Compressed text is decoded in two passes: GetDecompressedTextSize sizes the output, then
 * DecompressText fills a buffer of that size. Conversion and MFC helpers report failures by
 * throwing through ThrowOleError or the Afx throw functions.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

internal partial class Module1
{
  /// <summary>
  /// Appends a node to the list whose head pointer is stored in *strPassedList1. The node holds the
  /// MailBoxName pointer in slot 0 and a zero next pointer at offset 4. The name is referenced, not
  /// copied, so it must outlive the list. Returns 1 on success, or 0 when malloc fails, in which
  /// case the list is left unchanged.
  /// </summary>
  internal static unsafe int AddTempMailboxLoad(
    CEDBExportDlg* dialog,
    tempMailboxLoad** strPassedList1,
    char* MailBoxName)
  {
    tempMailboxLoad* last;
    tempMailboxLoad* node;

    // A zero head word means the list is empty, so the new node becomes the head.
    if (*(int*)strPassedList1 == 0)
    {
      node = (tempMailboxLoad*)malloc(8u);
      if (node == null)
      {
        return 0;
      }
      *(int*)node = (int)MailBoxName;
      *(int*)((byte*)node + 4) = 0;
      *(int*)strPassedList1 = (int)node;
    }
    else
    {
      // Each append walks the whole chain to find the tail, so adding n nodes one by one costs on
      // the order of n squared link visits.
      last = (tempMailboxLoad*)*(int*)strPassedList1;
      while (*(int*)((byte*)last + 4) != 0)
      {
        last = (tempMailboxLoad*)*(int*)((byte*)last + 4);
      }
      node = (tempMailboxLoad*)malloc(24u);
      if (node == null)
      {
        return 0;
      }
      *(int*)node = (int)MailBoxName;
      *(int*)((byte*)node + 4) = 0;
      *(int*)((byte*)last + 4) = (int)node;
    }
    return 1;
  }

  /// <summary>
  /// Appends a table record laid out as id at 0, TableName at 4, table at 8, TableID at 12,
  /// table_name_size at 16 and the next pointer at 20. The pointers are stored as given, so their
  /// targets must stay alive while the list is used. Returns 1 on success or 0 if allocation fails.
  /// </summary>
  internal static unsafe int addTableFile(TableFile** strPassedList1, int id, char* TableName, int* table, char* TableID, uint table_name_size)
  {
    TableFile* last;
    TableFile* node;

    if (*(int*)strPassedList1 == 0)
    {
      node = (TableFile*)malloc(24u);
      if (node == null)
      {
        return 0;
      }
      *(int*)node = id;
      *(int*)((byte*)node + 4) = (int)TableName;
      *(int*)((byte*)node + 12) = (int)TableID;
      *(int*)((byte*)node + 8) = (int)table;
      *(int*)((byte*)node + 16) = (int)table_name_size;
      *(int*)((byte*)node + 20) = 0;
      *(int*)strPassedList1 = (int)node;
    }
    else
    {
      last = (TableFile*)*(int*)strPassedList1;
      // The next pointer at offset 20 is zero only on the tail node.
      while (*(int*)((byte*)last + 20) != 0)
      {
        last = (TableFile*)*(int*)((byte*)last + 20);
      }
      node = (TableFile*)malloc(24u);
      if (node == null)
      {
        return 0;
      }
      *(int*)node = id;
      *(int*)((byte*)node + 4) = (int)TableName;
      *(int*)((byte*)node + 12) = (int)TableID;
      *(int*)((byte*)node + 8) = (int)table;
      *(int*)((byte*)node + 16) = (int)table_name_size;
      *(int*)((byte*)node + 20) = 0;
      *(int*)((byte*)last + 20) = (int)node;
    }
    return 1;
  }

  /// <summary>
  /// Appends a folder-tree record laid out as folderid at 0, public folder id at 4, parent id at 8,
  /// mailbox id at 12, folder name at 16, folder type at 20, tree item handle at 24 and next
  /// pointer at 28. The string pointers are kept, not duplicated. Returns 1 on success and 0 on
  /// allocation failure.
  /// </summary>
  internal static unsafe int addfolderTree1(
    folderTree1** strPassedList1,
    char* folderid_2010,
    char* public_folderid_2010,
    char* parentfolderid_2010,
    char* mailboxid_2010,
    char* foldername_2010,
    _TREEITEM* xhItem,
    char* foldertype_2010)
  {
    folderTree1* last;
    folderTree1* node;

    if (*(int*)strPassedList1 == 0)
    {
      node = (folderTree1*)malloc(32u);
      if (node == null)
      {
        return 0;
      }
      *(int*)node = (int)folderid_2010;
      *(int*)((byte*)node + 8) = (int)parentfolderid_2010;
      *(int*)((byte*)node + 12) = (int)mailboxid_2010;
      *(int*)((byte*)node + 4) = (int)public_folderid_2010;
      *(int*)((byte*)node + 16) = (int)foldername_2010;
      *(int*)((byte*)node + 24) = (int)xhItem;
      *(int*)((byte*)node + 20) = (int)foldertype_2010;
      *(int*)((byte*)node + 28) = 0;
      *(int*)strPassedList1 = (int)node;
    }
    else
    {
      last = (folderTree1*)*(int*)strPassedList1;
      // The link is at offset 28 in these nodes, unlike the offset-20 link of the table and
      // mailbox lists.
      while (*(int*)((byte*)last + 28) != 0)
      {
        last = (folderTree1*)*(int*)((byte*)last + 28);
      }
      node = (folderTree1*)malloc(32u);
      if (node == null)
      {
        return 0;
      }
      *(int*)node = (int)folderid_2010;
      *(int*)((byte*)node + 8) = (int)parentfolderid_2010;
      *(int*)((byte*)node + 12) = (int)mailboxid_2010;
      *(int*)((byte*)node + 4) = (int)public_folderid_2010;
      *(int*)((byte*)node + 16) = (int)foldername_2010;
      *(int*)((byte*)node + 24) = (int)xhItem;
      *(int*)((byte*)node + 20) = (int)foldertype_2010;
      *(int*)((byte*)node + 28) = 0;
      *(int*)((byte*)last + 28) = (int)node;
    }
    return 1;
  }

  /// <summary>
  /// Appends a mailbox record laid out as MailBoxID at 0, MailBoxID2010 at 4, MailBoxName at 8,
  /// MailBoxShortName at 12, the root tree item at 16 and the next pointer at 20. The dialog
  /// argument is not read. Returns 1 on success or 0 if malloc fails.
  /// </summary>
  internal static unsafe int AddMailBoxDetails(
    CEDBExportDlg* dialog,
    MailBoxDetails** strPassedList1,
    char* MailBoxID,
    char* MailBoxID2010,
    char* MailBoxName,
    char* MailBoxShortName,
    _TREEITEM* hRootMailboxItem)
  {
    MailBoxDetails* last;
    MailBoxDetails* node;

    if (*(int*)strPassedList1 == 0)
    {
      node = (MailBoxDetails*)malloc(24u);
      if (node == null)
      {
        return 0;
      }
      *(int*)node = (int)MailBoxID;
      *(int*)((byte*)node + 4) = (int)MailBoxID2010;
      *(int*)((byte*)node + 8) = (int)MailBoxName;
      *(int*)((byte*)node + 12) = (int)MailBoxShortName;
      *(int*)((byte*)node + 16) = (int)hRootMailboxItem;
      *(int*)((byte*)node + 20) = 0;
      *(int*)strPassedList1 = (int)node;
    }
    else
    {
      last = (MailBoxDetails*)*(int*)strPassedList1;
      while (*(int*)((byte*)last + 20) != 0)
      {
        last = (MailBoxDetails*)*(int*)((byte*)last + 20);
      }
      node = (MailBoxDetails*)malloc(24u);
      if (node == null)
      {
        return 0;
      }
      *(int*)node = (int)MailBoxID;
      *(int*)((byte*)node + 4) = (int)MailBoxID2010;
      *(int*)((byte*)node + 8) = (int)MailBoxName;
      *(int*)((byte*)node + 12) = (int)MailBoxShortName;
      *(int*)((byte*)node + 16) = (int)hRootMailboxItem;
      *(int*)((byte*)node + 20) = 0;
      *(int*)((byte*)last + 20) = (int)node;
    }
    return 1;
  }

  /// <summary>
  /// Releases a CStdioFileEx by running only the CStdioFile base destructor on it; the memory
  /// itself is not freed here.
  /// </summary>
  internal static unsafe void DestroyStdioFileEx(CStdioFileEx* file)
  {
    CStdioFile_Destructor((CStdioFile*)file);
  }

  /// <summary>
  /// Counts '.' (46) and '@' (64) characters and returns 1 only when there are two or more; it
  /// returns 0 for null or empty input. The block from malloc is freed once the string is counted.
  /// </summary>
  internal static unsafe int HasSeveralAddressSeparators(CEDBExportDlg* dialog, char* str)
  {
    int length;
    int separators;
    ushort current;
    void* buffer;

    separators = 0;
    if (str != null)
    {
      // The length is in UTF-16 code units, so for example "a.b@c" gives 5 iterations and 2
      // separators, and the method returns 1.
      length = lstrlenW(str);
      if (length > 0)
      {
        buffer = malloc((uint)length);
        do
        {
          // Each step reads one 16-bit code unit, so a surrogate pair counts as two units, neither
          // of which can match.
          current = *(ushort*)str;
          if (current == 46 || current == 64)
          {
            separators = separators + 1;
          }
          str++;
          length = length - 1;
        }
        while (length > 0);
        free(buffer);
        if (separators > 1)
        {
          return 1;
        }
      }
    }
    return 0;
  }

  /// <summary>
  /// For a WM_KEYDOWN (256) message whose key code is VK_CANCEL (3) or VK_ESCAPE (27), the message
  /// is dispatched directly and reported as handled by returning 1, so CDialog's pre-translation
  /// never sees those keys. Every other message goes to CDialog_PreTranslateMessage unchanged.
  /// </summary>
  internal static unsafe int PreTranslateDialogMessage(CEDBExportDlg* dialog, tagMSG* pMsg)
  {
    uint key;

    if (*(int*)((byte*)pMsg + 4) == 256)
    {
      // For key messages, the wParam slot at offset 8 of MSG carries the virtual-key code.
      key = (uint)(*(int*)((byte*)pMsg + 8));
      if (key == 3u || key == 27u)
      {
        DispatchMessageW(pMsg);
        return 1;
      }
    }
    return CDialog_PreTranslateMessage((CDialog*)dialog, pMsg);
  }

  /// <summary>
  /// Opens the file through the libesedb file object stored at offset 4 of the export handle, with
  /// access flag 1. Returns 1 when libesedb reports 1, and -1 for a null handle or any other
  /// result, since negating -1 yields 1.
  /// </summary>
  internal static unsafe int OpenDatabaseFile(CEDBExportDlg* dialog, export_handle* export_handle, char* filename, int** error)
  {
    int result;

    if (export_handle == null)
    {
      return -1;
    }
    result = -1;
    if (libesedb_file_open_wide(*(int*)((byte*)export_handle + 4), filename, 1, error) == 1)
    {
      result = -result;
    }
    return result;
  }

  /// <summary>
  /// Closes the libesedb file held at offset 4 of the export handle. Returns 0 when
  /// libesedb_file_close returns 0, because ~(-1) is 0, and -1 otherwise or for a null handle.
  /// </summary>
  internal static unsafe int CloseDatabaseFile(CEDBExportDlg* dialog, export_handle* export_handle, int** error)
  {
    int result;

    if (export_handle == null)
    {
      return -1;
    }
    result = -1;
    if (libesedb_file_close(*(int*)((byte*)export_handle + 4), error) == 0)
    {
      result = ~result;
    }
    return result;
  }

  /// <summary>
  /// Frees the shared static value_string and binary_data buffers from the process heap. Each
  /// pointer is set back to null, so repeated calls do nothing and later code can tell the buffers
  /// are unallocated. Always returns 1.
  /// </summary>
  internal static unsafe int FreeValueBuffers(CEDBExportDlg* dialog)
  {
    if (value_string != null)
    {
      HeapFree(GetProcessHeap(), 0u, (void*)value_string);
      value_string = null;
    }
    if (binary_data != null)
    {
      HeapFree(GetProcessHeap(), 0u, (void*)binary_data);
      binary_data = null;
    }
    return 1;
  }

  /// <summary>
  /// Computes the decoded byte size of compressed text without writing output. The input is read as
  /// groups of a count byte, one shared high byte and count low bytes; each group adds count times
  /// 2 output bytes. For example, the bytes 2, 0, 'H', 'i' give 4. Returns 1 on success; on -1 the
  /// size is zeroed where it was already set.
  /// </summary>
  internal static unsafe int GetDecompressedTextSize(
    CEDBExportDlg* dialog,
    byte* compressed_data,
    uint compressed_data_size,
    uint* uncompressed_data_size,
    int** error)
  {
    uint index;
    byte count;

    index = 0u;
    if (compressed_data == null)
    {
      return -1;
    }
    // Sizes above int.MaxValue are rejected, which keeps the index arithmetic below from wrapping.
    if (compressed_data_size > 2147483647u)
    {
      return -1;
    }
    if (uncompressed_data_size == null)
    {
      return -1;
    }
    *uncompressed_data_size = 0u;
    if (0u < compressed_data_size)
    {
      do
      {
        if (index >= compressed_data_size)
        {
          *uncompressed_data_size = 0u;
          return -1;
        }
        count = compressed_data[index];
        index = index + 1u;
        // When fewer than two bytes remain after the count byte, there is no room for a high byte
        // plus data, so the remaining tail is ignored.
        if (index + 1u >= compressed_data_size)
        {
          break;
        }
        // A count that runs past the end is cut down to the low bytes actually present. For
        // example, with 5 bytes and a count of 9 at index 1, the count becomes 3.
        if (index + count + 1u > compressed_data_size)
        {
          count = (byte)(compressed_data_size - index - 1u);
        }
        *uncompressed_data_size = *uncompressed_data_size + (uint)(count << 1);
        // This skips the high byte and the count low bytes, landing on the next group's count
        // byte.
        index = count + index + 1u;
      }
      while (index < compressed_data_size);
      if (index > compressed_data_size)
      {
        *uncompressed_data_size = 0u;
        return -1;
      }
    }
    return 1;
  }

  /// <summary>
  /// Expands compressed text into uncompressed_data, pairing each low byte with the group's shared
  /// high byte to form little-endian UTF-16 units. Group parsing and clamping match
  /// GetDecompressedTextSize, so a buffer of the size it reported is enough. Returns 1 on success
  /// or when trailing bytes are too short for a group, and -1 on null input, oversize lengths or
  /// output overflow.
  /// </summary>
  internal static unsafe int DecompressText(
    CEDBExportDlg* dialog,
    byte* uncompressed_data,
    uint uncompressed_data_size,
    byte* compressed_data,
    uint compressed_data_size,
    int** error)
  {
    uint inputIndex;
    uint outputIndex;
    uint nextOutputIndex;
    byte count;
    byte highByte;

    inputIndex = 0u;
    outputIndex = 0u;
    if (uncompressed_data == null)
    {
      return -1;
    }
    if (uncompressed_data_size > 2147483647u)
    {
      return -1;
    }
    if (compressed_data == null)
    {
      return -1;
    }
    if (compressed_data_size > 2147483647u)
    {
      return -1;
    }
    if (0u < compressed_data_size)
    {
      do
      {
        if (inputIndex >= compressed_data_size)
        {
          return -1;
        }
        count = compressed_data[inputIndex];
        inputIndex = inputIndex + 1u;
        // This returns success early in the same case where the size pass stops counting, so both
        // passes agree on the byte total.
        if (inputIndex + 1u >= compressed_data_size)
        {
          return 1;
        }
        if (inputIndex + count + 1u > compressed_data_size)
        {
          count = (byte)(compressed_data_size - inputIndex - 1u);
        }
        if (inputIndex >= compressed_data_size)
        {
          return -1;
        }
        highByte = compressed_data[inputIndex];
        inputIndex = inputIndex + 1u;
        if (count > 0u)
        {
          nextOutputIndex = outputIndex + 1u;
          do
          {
            if (inputIndex >= compressed_data_size)
            {
              return -1;
            }
            // Each character writes two bytes, so the second byte's index, nextOutputIndex, must
            // still be inside the buffer before anything is written.
            if (nextOutputIndex >= uncompressed_data_size)
            {
              return -1;
            }
            uncompressed_data[outputIndex] = compressed_data[inputIndex];
            outputIndex = outputIndex + 1u;
            nextOutputIndex = nextOutputIndex + 1u;
            inputIndex = inputIndex + 1u;
            uncompressed_data[outputIndex] = highByte;
            outputIndex = outputIndex + 1u;
            nextOutputIndex = nextOutputIndex + 1u;
            count--;
          }
          while (count > 0u);
        }
      }
      while (inputIndex < compressed_data_size);
    }
    return 1;
  }

  /// <summary>
  /// Reads the first two bytes as a little-endian 16-bit size, for example 0x34 then 0x12 give
  /// 0x1234. compressed_data_size is only range-checked, so the caller must ensure at least two
  /// bytes exist.
  /// </summary>
  internal static unsafe int ReadCompressedDataSize(
    CEDBExportDlg* dialog,
    byte* compressed_data,
    uint compressed_data_size,
    uint* uncompressed_data_size,
    int** error)
  {
    if (compressed_data == null)
    {
      return -1;
    }
    if (compressed_data_size > 2147483647u)
    {
      return -1;
    }
    if (uncompressed_data_size == null)
    {
      return -1;
    }
    *uncompressed_data_size = (uint)((ushort)(compressed_data[1] << 8) | compressed_data[0]);
    return 1;
  }

  /// <summary>
  /// Runs the dialog destructor on the given dialog object.
  /// </summary>
  internal static unsafe void ForwardToDialogHandler(CEDBExportDlg* dialog)
  {
    CEDBExportDlg_Destructor(dialog);
  }

  /// <summary>
  /// Marks the notification as handled with a zero result and takes no other action.
  /// </summary>
  internal static unsafe void IgnoreNotification(CEDBExportDlg* dialog, tagNMHDR* pNMHDR, int* pResult)
  {
    *pResult = 0;
  }

  /// <summary>
  /// Compares the two strings with CStringT_Compare and is true only on a zero result.
  /// </summary>
  [return: MarshalAs(UnmanagedType.U1)]
  internal static unsafe bool StringsEqual(ATL.CStringT* str1, ATL.CStringT* str2)
  {
    return CStringT_Compare(str1, CSimpleStringT_ToPCXSTR((ATL.CSimpleStringT*)str2)) == 0;
  }

  /// <summary>
  /// The first word of the holder is a GCHandle value; setting Target re-points that existing
  /// handle at the new object instead of allocating a new handle, and the holder is returned for
  /// chaining.
  /// </summary>
  [DebuggerStepThrough]
  internal static unsafe RecordsHandle* SetRecordsHandleTarget(
    RecordsHandle* handleHolder,
    BRIRETOCommonLibrary.kdsfbjkdgfgdbfdRecs2013 target)
  {
    IntPtr intPtr;
    GCHandle gCHandle;

    intPtr = new IntPtr(*(int*)handleHolder);
    gCHandle = (GCHandle)intPtr;
    gCHandle.Target = target;
    return handleHolder;
  }

  /// <summary>
  /// Reads the object held by the GCHandle stored in the holder's first word and casts it to the
  /// records type; the cast throws if the handle holds another type.
  /// </summary>
  internal static unsafe BRIRETOCommonLibrary.kdsfbjkdgfgdbfdRecs2013 GetRecordsHandleTarget(RecordsHandle* handleHolder)
  {
    IntPtr intPtr;
    GCHandle gCHandle;

    intPtr = new IntPtr(*(int*)handleHolder);
    gCHandle = (GCHandle)intPtr;
    return (BRIRETOCommonLibrary.kdsfbjkdgfgdbfdRecs2013)gCHandle.Target;
  }

  /// <summary>
  /// Same pattern as SetRecordsHandleTarget, for the folder-tree object.
  /// </summary>
  [DebuggerStepThrough]
  internal static unsafe FolderTreeHandle* SetFolderTreeHandleTarget(
    FolderTreeHandle* handleHolder,
    BRIRETOCommonLibrary.ExMailBoxFolderTreeClass target)
  {
    IntPtr intPtr;
    GCHandle gCHandle;

    intPtr = new IntPtr(*(int*)handleHolder);
    gCHandle = (GCHandle)intPtr;
    gCHandle.Target = target;
    return handleHolder;
  }

  /// <summary>
  /// Points the converter's buffer slot at its inline storage at offset 4 before converting, so
  /// AllocateConversionBuffer sees the fixed buffer as current. Code page 3 is CP_THREAD_ACP.
  /// </summary>
  internal static unsafe ATL.CW2AEX* ConstructAnsiString(ATL.CW2AEX* converter, char* psz)
  {
    *(int*)converter = (int)((byte*)converter + 4);
    ConvertWideToAnsi(converter, psz, 3u);
    return converter;
  }

  internal static unsafe ATL.CW2AEX* ConstructAnsiString(ATL.CW2AEX* converter, char* psz, uint nCodePage)
  {
    *(int*)converter = (int)((byte*)converter + 4);
    ConvertWideToAnsi(converter, psz, nCodePage);
    return converter;
  }

  /// <summary>
  /// The buffer is freed only when it has moved off the inline storage at offset 4; the inline
  /// storage belongs to the converter itself.
  /// </summary>
  internal static unsafe void DestroyAnsiString(ATL.CW2AEX* converter)
  {
    sbyte* buffer;

    buffer = *(sbyte**)converter;
    if ((byte*)buffer != (byte*)converter + 4)
    {
      free((void*)buffer);
    }
  }

  internal static unsafe sbyte* GetAnsiString(ATL.CW2AEX* converter)
  {
    return *(sbyte**)converter;
  }

  /// <summary>
  /// Elements are 28 bytes between the begin pointer at offset 12 and the end pointer at offset 16;
  /// for example, 56 bytes apart means 2 elements.
  /// </summary>
  internal static unsafe uint GetWStringVectorCount(std.WStringVector* vector)
  {
    return (uint)((*(int*)((byte*)vector + 16) - *(int*)((byte*)vector + 12)) / 28);
  }

  internal static unsafe std.WString* GetWStringVectorElement(std.WStringVector* vector, uint _Pos)
  {
    // An out-of-range position goes to the CRT invalid-parameter handler before the address is
    // computed.
    if (_Pos >= (uint)((*(int*)((byte*)vector + 16) - *(int*)((byte*)vector + 12)) / 28))
    {
      _invalid_parameter_noinfo();
    }
    return (std.WString*)((int)(_Pos * 28u) + *(int*)((byte*)vector + 12));
  }

  /// <summary>
  /// Each overload deletes the block whose pointer sits in the storage's first word.
  /// </summary>
  internal static unsafe void ReleaseStorage(std.fy* storage)
  {
    delete(*(int*)storage);
  }

  internal static unsafe void ReleaseStorage(std.ga* storage)
  {
    delete(*(int*)storage);
  }

  internal static unsafe void ReleaseStorage(std.gc* storage)
  {
    delete(*(int*)storage);
  }

  internal static unsafe void ReleaseStorage(std.gd* storage)
  {
    delete(*(int*)storage);
  }

  /// <summary>
  /// Destroys every 28-byte string from begin (offset 12) to end (offset 16), deletes the block,
  /// then zeroes begin, end and the capacity slot at offset 20. An empty vector with a null begin
  /// skips straight to the zeroing.
  /// </summary>
  internal static unsafe void ClearStringVector(std.StringVector* vector)
  {
    std.String* current;
    std.String* end;
    uint first;

    first = (uint)(*(int*)((byte*)vector + 12));
    if (first != 0u)
    {
      end = (std.String*)*(int*)((byte*)vector + 16);
      current = (std.String*)first;
      while (current != end)
      {
        String_Destructor(current);
        current = (std.String*)((byte*)current + 28);
      }
      delete(*(int*)((byte*)vector + 12));
    }
    *(int*)((byte*)vector + 12) = 0;
    *(int*)((byte*)vector + 16) = 0;
    *(int*)((byte*)vector + 20) = 0;
  }

  /// <summary>
  /// Converts psz into the converter's buffer. The first try sizes the buffer at 4 bytes per UTF-16
  /// unit including the terminator; for example, "abc" gives 4 units and 16 bytes, which fits the
  /// 128-byte inline buffer. On ERROR_INSUFFICIENT_BUFFER (122) it asks WideCharToMultiByte for the
  /// exact size and retries once; any other failure throws. A null psz leaves the buffer pointer
  /// null.
  /// </summary>
  internal static unsafe void ConvertWideToAnsi(ATL.CW2AEX* converter, char* psz, uint nConvertCodePage)
  {
    int bufferLength;
    int charCount;

    if (psz == null)
    {
      *(int*)converter = 0;
      return;
    }
    charCount = lstrlenW(psz) + 1;
    bufferLength = charCount << 2;
    AllocateConversionBuffer((sbyte**)converter, bufferLength, (sbyte*)((byte*)converter + 4), 128);
    if (0 == WideCharToMultiByte(nConvertCodePage, 0u, psz, charCount, *(int*)converter, bufferLength, 0, 0))
    {
      if (GetLastError() == 122u)
      {
        bufferLength = WideCharToMultiByte(nConvertCodePage, 0u, psz, charCount, 0, 0, 0, 0);
        AllocateConversionBuffer((sbyte**)converter, bufferLength, (sbyte*)((byte*)converter + 4), 128);
        if (0 != WideCharToMultiByte(nConvertCodePage, 0u, psz, charCount, *(int*)converter, bufferLength, 0, 0))
        {
          return;
        }
      }
      ThrowLastError();
    }
  }

  /// <summary>
  /// Same teardown as ClearStringVector, running the wide-string destructor on each 28-byte
  /// element.
  /// </summary>
  internal static unsafe void ClearWStringVector(std.WStringVector* vector)
  {
    std.WString* current;
    std.WString* end;
    uint first;

    first = (uint)(*(int*)((byte*)vector + 12));
    if (first != 0u)
    {
      end = (std.WString*)*(int*)((byte*)vector + 16);
      current = (std.WString*)first;
      while (current != end)
      {
        WString_Destructor(current);
        current = (std.WString*)((byte*)current + 28);
      }
      delete(*(int*)((byte*)vector + 12));
    }
    *(int*)((byte*)vector + 12) = 0;
    *(int*)((byte*)vector + 16) = 0;
    *(int*)((byte*)vector + 20) = 0;
  }

  /// <summary>
  /// The count is ignored; the node memory is released with a single delete.
  /// </summary>
  internal static unsafe void DeallocateNode(std.gg* allocator, std.ge._Node* _Ptr, uint count)
  {
    delete((void*)_Ptr);
  }

  /// <summary>
  /// Destroys the strings in the half-open range from _First up to, but not including, _Last,
  /// stepping 28 bytes at a time; no memory is freed.
  /// </summary>
  internal static unsafe void DestroyStringRange(std.StringVector* vector, std.String* _First, std.String* _Last)
  {
    std.String* current;

    current = _First;
    while (current != _Last)
    {
      String_Destructor(current);
      current = (std.String*)((byte*)current + 28);
    }
  }

  internal static unsafe void DeallocateNode(std.StringAllocator* allocator, std.String* _Ptr, uint count)
  {
    delete((void*)_Ptr);
  }

  /// <summary>
  /// Wide-string counterpart of DestroyStringRange over the same half-open range.
  /// </summary>
  internal static unsafe void DestroyWStringRange(std.WStringVector* vector, std.WString* _First, std.WString* _Last)
  {
    std.WString* current;

    current = _First;
    while (current != _Last)
    {
      WString_Destructor(current);
      current = (std.WString*)((byte*)current + 28);
    }
  }

  internal static unsafe void DeallocateNode(std.WStringAllocator* allocator, std.WString* _Ptr, uint count)
  {
    delete((void*)_Ptr);
  }

  /// <summary>
  /// Returns 1 when the element count at offset 12 is zero.
  /// </summary>
  internal static unsafe int IsListEmpty(IntList* list)
  {
    return (*(int*)((byte*)list + 12) == 0) ? 1 : 0;
  }

  /// <summary>
  /// The head node pointer at offset 4 serves as the first position; null means an empty list.
  /// </summary>
  internal static unsafe __POSITION* GetListHeadPosition(IntList* list)
  {
    return (__POSITION*)*(int*)((byte*)list + 4);
  }

  /// <summary>
  /// Advances the caller's position to the node's next pointer, stored in its first word, and
  /// returns the address of the value stored at offset 8 of the node just visited.
  /// </summary>
  internal static unsafe int* GetListNext(IntList* list, __POSITION** rPosition)
  {
    IntList.CNode* node;

    node = (IntList.CNode*)*(int*)rPosition;
    *(int*)rPosition = *(int*)node;
    return (int*)((byte*)node + 8);
  }

  /// <summary>
  /// The archive mode bit decides the direction: when it is clear, the count at offset 8 is
  /// written; when it is set, the count is read and the array resized first. Resizing has to come
  /// before the data pointer at offset 4 is read, because SetSize can reallocate it.
  /// </summary>
  internal static unsafe void SerializeIntArray(IntArray* array, CArchive* archive)
  {
    uint count;

    if ((*(int*)((byte*)archive + 24) & 1) == 0)
    {
      CArchive_WriteCount(archive, (uint)(*(int*)((byte*)array + 8)));
    }
    else
    {
      count = CArchive_ReadCount(archive);
      IntArray_SetSize(array, (int)count, -1);
    }
    SerializeIntElements(archive, (int*)*(int*)((byte*)array + 4), *(int*)((byte*)array + 8));
  }

  /// <summary>
  /// Makes *ppBuff hold at least nLength bytes. A heap buffer is grown with _recalloc when too
  /// small, or freed in favour of the fixed buffer when that suffices. While the fixed buffer is
  /// current, a larger request gets a new calloc block, otherwise the fixed buffer stays. Bad
  /// arguments throw E_INVALIDARG, and allocation failure throws E_OUTOFMEMORY.
  /// </summary>
  internal static unsafe void AllocateConversionBuffer(sbyte** ppBuff, int nLength, sbyte* pszFixedBuffer, int nFixedBufferLength)
  {
    sbyte* current;
    sbyte* resized;

    if (ppBuff == null)
    {
      ThrowOleError(-2147024809);
    }
    if (nLength < 0)
    {
      ThrowOleError(-2147024809);
    }
    if (pszFixedBuffer == null)
    {
      ThrowOleError(-2147024809);
    }
    current = *ppBuff;
    if (current != pszFixedBuffer)
    {
      if (nLength > nFixedBufferLength)
      {
        resized = (sbyte*)_recalloc(current, (uint)nLength, 1u);
        if (resized == null)
        {
          ThrowOleError(-2147024882);
        }
        *ppBuff = resized;
      }
      else
      {
        free(current);
        *ppBuff = pszFixedBuffer;
      }
    }
    else if (nLength > nFixedBufferLength)
    {
      *ppBuff = (sbyte*)calloc((uint)nLength, 1u);
    }
    else
    {
      *ppBuff = pszFixedBuffer;
    }
    if (*ppBuff == null)
    {
      ThrowOleError(-2147024882);
    }
  }

  /// <summary>
  /// Copies the strings in the range ending at _Last so that they end at _Dest, walking from the
  /// back so that overlapping ranges where the destination lies higher are copied correctly.
  /// Returns the destination start; for example, two elements put it 56 bytes before _Dest.
  /// </summary>
  internal static unsafe std.String* MoveStringRangeBackward(std.String* _First, std.String* _Last, std.String* _Dest)
  {
    std.String* current;
    std.String* result;
    long offset;

    result = (std.String*)((byte*)_Dest - ((byte*)_Last - (byte*)_First) / 28 * 28);
    current = _Last;
    if (_First != _Last)
    {
      offset = (byte*)_Dest - (byte*)_Last;
      do
      {
        current = (std.String*)((byte*)current - 28);
        String_Assign((std.String*)((byte*)current + offset), current);
      }
      while (current != _First);
    }
    return result;
  }

  /// <summary>
  /// Writes or reads nCount 32-bit values depending on the archive's load bit. Transfers are split
  /// into chunks of at most 536870911 elements, so the byte count chunk times 4 stays within uint.
  /// A short read throws an archive exception.
  /// </summary>
  internal static unsafe void SerializeUIntElements(CArchive* ar, uint* pElements, int nCount)
  {
    uint remaining;
    uint chunk;
    uint byteCount;
    uint* current;

    // A null element pointer is accepted only when there is nothing to transfer.
    if (nCount != 0 && pElements == null)
    {
      AfxThrowInvalidArgException();
    }
    remaining = (uint)nCount;
    current = pElements;
    if ((*(int*)((byte*)ar + 24) & 1) == 0)
    {
      while (remaining > 0u)
      {
        if (remaining < 536870911u)
        {
          chunk = remaining;
        }
        else
        {
          chunk = 536870911u;
        }
        CArchive_Write(ar, (void*)current, chunk * 4u);
        remaining = remaining - chunk;
        current = current + chunk;
      }
    }
    else
    {
      while (remaining > 0u)
      {
        if (remaining < 536870911u)
        {
          chunk = remaining;
        }
        else
        {
          chunk = 536870911u;
        }
        byteCount = chunk * 4u;
        if (CArchive_Read(ar, (void*)current, byteCount) != byteCount)
        {
          AfxThrowArchiveException(3, 0);
          return;
        }
        remaining = remaining - chunk;
        current = current + chunk;
      }
    }
  }

  /// <summary>
  /// Pushes the node onto the free list at offset 16, reusing its first word as the link, and
  /// decrements the count. When the count reaches zero, the list is reset and every allocation
  /// block in the chain at offset 20 is released, which also discards the free list.
  /// </summary>
  internal static unsafe void FreeListNode(IntList* list, IntList.CNode* node)
  {
    *(int*)node = *(int*)((byte*)list + 16);
    *(int*)((byte*)list + 16) = (int)node;
    *(int*)((byte*)list + 12) = *(int*)((byte*)list + 12) - 1;
    if (*(int*)((byte*)list + 12) == 0)
    {
      *(int*)((byte*)list + 12) = 0;
      *(int*)((byte*)list + 16) = 0;
      *(int*)((byte*)list + 8) = 0;
      *(int*)((byte*)list + 4) = 0;
      CPlex_FreeDataChain(*(int*)((byte*)list + 20));
      *(int*)((byte*)list + 20) = 0;
    }
  }

  /// <summary>
  /// Signed counterpart of SerializeUIntElements with the same chunking and short-read handling.
  /// </summary>
  internal static unsafe void SerializeIntElements(CArchive* ar, int* pElements, int nCount)
  {
    uint remaining;
    uint chunk;
    uint byteCount;
    int* current;

    if (nCount != 0 && pElements == null)
    {
      AfxThrowInvalidArgException();
    }
    remaining = (uint)nCount;
    current = pElements;
    if ((*(int*)((byte*)ar + 24) & 1) == 0)
    {
      while (remaining > 0u)
      {
        if (remaining < 536870911u)
        {
          chunk = remaining;
        }
        else
        {
          chunk = 536870911u;
        }
        CArchive_Write(ar, (void*)current, chunk * 4u);
        remaining = remaining - chunk;
        current = current + chunk;
      }
    }
    else
    {
      while (remaining > 0u)
      {
        if (remaining < 536870911u)
        {
          chunk = remaining;
        }
        else
        {
          chunk = 536870911u;
        }
        byteCount = chunk * 4u;
        if (CArchive_Read(ar, (void*)current, byteCount) != byteCount)
        {
          AfxThrowArchiveException(3, 0);
          return;
        }
        remaining = remaining - chunk;
        current = current + chunk;
      }
    }
  }

  /// <summary>
  /// Destroys the CString stored at offset 8 of each node, following the first-word links from the
  /// head, then resets the list fields and frees the block chain. The nodes themselves are not
  /// returned to the free list one by one.
  /// </summary>
  internal static unsafe void RemoveAllStrings(StringList* list)
  {
    StringList.CNode* node;

    node = (StringList.CNode*)*(int*)((byte*)list + 4);
    while (node != null)
    {
      CStringT_Destructor((ATL.CStringT*)((byte*)node + 8));
      node = (StringList.CNode*)*(int*)node;
    }
    *(int*)((byte*)list + 12) = 0;
    *(int*)((byte*)list + 16) = 0;
    *(int*)((byte*)list + 8) = 0;
    *(int*)((byte*)list + 4) = 0;
    CPlex_FreeDataChain(*(int*)((byte*)list + 20));
    *(int*)((byte*)list + 20) = 0;
  }

  /// <summary>
  /// Copy-constructs _Val into _Ptr when _Ptr is non-null. If the copy throws, the finally block
  /// calls the placement delete below, which does nothing.
  /// </summary>
  internal static unsafe void ConstructString(std.StringAllocator* allocator, std.String* _Ptr, std.String* _Val)
  {
    bool constructed = false;
    try
    {
      if (_Ptr != null)
      {
        String_CopyConstruct(_Ptr, _Val);
      }
      constructed = true;
    }
    finally
    {
      if (!constructed)
      {
        delete((void*)_Ptr, (void*)_Ptr);
      }
    }
  }

  internal static unsafe void delete(void* pointer, void* place)
  {
  }

  /// <summary>
  /// Converts the last Win32 error into an HRESULT and throws it. A positive code is mapped with
  /// 0x80070000, for example 5 becomes 0x80070005, while zero or negative values pass through
  /// unchanged.
  /// </summary>
  internal static void ThrowLastError()
  {
    uint error;
    uint hresult;

    error = GetLastError();
    if ((int)error <= 0)
    {
      hresult = error;
    }
    else
    {
      hresult = error & 65535u | 2147942400u;
    }
    ThrowOleError((int)hresult);
  }

  /// <summary>
  /// Copies through memcpy_s and treats both 0 and STRUNCATE (80) as success. ENOMEM (12) throws a
  /// memory exception, and every other error throws an invalid-argument exception.
  /// </summary>
  internal static unsafe void CopyMemoryChecked(void* _S1, uint _S1max, void* _S2, uint _N)
  {
    switch (memcpy_s(_S1, _S1max, _S2, _N))
    {
      case 0:
      case 80:
        break;
      case 12:
        AfxThrowMemoryException();
        break;
      default:
        AfxThrowInvalidArgException();
        break;
    }
  }

  /// <summary>
  /// Sends LVM_DELETEALLITEMS (4105) to the window handle stored at offset 32 of the control.
  /// </summary>
  internal static unsafe int DeleteAllListItems(CListCtrl* listControl)
  {
    return SendMessageW(*(int*)((byte*)listControl + 32), 4105u, 0u, 0);
  }

  /// <summary>
  /// LVM_SETITEMW (4172) updates an existing item described by pItem.
  /// </summary>
  internal static unsafe int SetListItem(CListCtrl* listControl, tagLVITEMW* pItem)
  {
    return SendMessageW(*(int*)((byte*)listControl + 32), 4172u, 0u, pItem);
  }

  /// <summary>
  /// LVM_INSERTITEMW (4173) returns the new item's index, or -1 if it fails.
  /// </summary>
  internal static unsafe int InsertListItem(CListCtrl* listControl, tagLVITEMW* pItem)
  {
    return SendMessageW(*(int*)((byte*)listControl + 32), 4173u, 0u, pItem);
  }

  internal static unsafe int DeleteFile(char* lpFileName)
  {
    return DeleteFileW(lpFileName);
  }

  /// <summary>
  /// EM_STREAMIN (1097) with nFormat as wParam makes the rich-edit control pull its content through
  /// the callback in es.
  /// </summary>
  internal static unsafe int StreamIn(CRichEditCtrl* editControl, int nFormat, _editstream* es)
  {
    return SendMessageW(*(int*)((byte*)editControl + 32), 1097u, (uint)nFormat, es);
  }

  internal static unsafe int MessageBox(HWND__* hWnd, char* lpText, char* lpCaption, uint uType)
  {
    return MessageBoxW(hWnd, lpText, lpCaption, uType);
  }

  internal static unsafe void ClearStringArray(CStringArray* array)
  {
    CStringArray_SetSize(array, 0, -1);
  }

  /// <summary>
  /// Returns the address of element nIndex in the 4-byte-per-element data at offset 4, after
  /// checking it against the size at offset 8. An out-of-range index throws, so the null return is
  /// not reached normally.
  /// </summary>
  internal static unsafe ATL.CStringT* GetStringAt(CStringArray* array, int nIndex)
  {
    if (nIndex >= 0 && nIndex < *(int*)((byte*)array + 8))
    {
      return (ATL.CStringT*)(nIndex * 4 + *(int*)((byte*)array + 4));
    }
    AfxThrowInvalidArgException();
    return null;
  }

  /// <summary>
  /// Appends at index size via SetAtGrow and returns that index; for example, an array with 3
  /// strings returns 3.
  /// </summary>
  internal static unsafe int AddString(CStringArray* array, ATL.CStringT* newElement)
  {
    int index;

    index = *(int*)((byte*)array + 8);
    CStringArray_SetAtGrow(array, index, newElement);
    return index;
  }

  internal static unsafe char* wcsrchr(char* _Str, [MarshalAs(UnmanagedType.U2)] char _Ch)
  {
    return crt_wcsrchr(_Str, _Ch);
  }

  internal static unsafe char* wcsstr(char* _Str, char* _SubStr)
  {
    return crt_wcsstr(_Str, _SubStr);
  }

  /// <summary>
  /// Returns size minus one, which is -1 for an empty array.
  /// </summary>
  internal static unsafe int GetUpperBound(CStringArray* array)
  {
    return *(int*)((byte*)array + 8) - 1;
  }

  internal static unsafe void ClearVariant(COleVariant* variant)
  {
    VariantClear((tagVARIANT*)variant);
  }

  /// <summary>
  /// E_OUTOFMEMORY is raised as an MFC memory exception; every other HRESULT becomes an OLE
  /// exception.
  /// </summary>
  internal static void ThrowOleError(int hr)
  {
    if (hr == -2147024882)
    {
      AfxThrowMemoryException();
    }

    AfxThrowOleException(hr);
  }
}
