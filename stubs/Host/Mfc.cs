// Stand-in for the MFC, ATL and C++ library functions that Module1 calls, each named after its
// class and member. Layouts follow the module's own offsets: a CWnd's handle at 32; CArray and
// CStringArray with data at 4, size at 8, capacity at 12, grow-by at 16; a CString is a pointer to
// its UTF-16 text; a std::string (std.String) or std::wstring (std.WString) takes 28 bytes: inline
// buffer or pointer at 4, length at 20, capacity at 24. A CArchive stand-in reads and writes between
// the buffer pointers at offsets 0 and 4, with its mode at 24 (1 = loading). The ATL regex match
// context keeps its stack at 4.
using System;
using System.Text;

internal partial class Module1
{
    // Windows and dialogs
    internal static unsafe int CDialog_Create(CDialog* dialog, ushort templateId, CWnd* parent)
    {
        // Unlike MFC, this stub builds no window from the template: it ignores templateId and
        // parent, only takes a fresh handle, and always reports success.
        NewWindow(out int handle);
        *(int*)((byte*)dialog + 32) = handle;
        return 1;
    }

    internal static unsafe void DDX_Control(CDataExchange* pDX, int id, CWnd* control)
    {
        // Where MFC attaches the CWnd to a control already in the dialog, this stub makes a new
        // window the first time an id is asked for and hands back the same handle after that.
        Window dialog = WindowOf(*(void**)((byte*)pDX + 4));
        if (!dialog.Controls.TryGetValue(id, out int handle))
        {
            NewWindow(out handle);
            dialog.Controls[id] = handle;
        }
        *(int*)((byte*)control + 32) = handle;
    }

    internal static unsafe void CWnd_Destructor(CWnd* window)
    {
        windows.Remove(*(int*)((byte*)window + 32));
        *(int*)((byte*)window + 32) = 0;
    }

    internal static unsafe void CDialog_Destructor(CDialog* dialog) => CWnd_Destructor((CWnd*)dialog);
    internal static unsafe void CUPDialog_Destructor(CUPDialog* dialog) => CWnd_Destructor((CWnd*)dialog);
    internal static unsafe void CEDBExportDlg_Destructor(CEDBExportDlg* dialog) => CWnd_Destructor((CWnd*)dialog);
    internal static unsafe void CWinApp_Destructor(CWinApp* app) { }
    /// <summary>
    /// Does nothing, while MFC's closes a file left open.
    /// </summary>
    internal static unsafe void CStdioFile_Destructor(CStdioFile* file) { }
    /// <summary>
    /// Always 0, so no message counts as handled, where MFC's CDialog passes it through
    /// IsDialogMessage.
    /// </summary>
    internal static unsafe int CDialog_PreTranslateMessage(CDialog* dialog, tagMSG* msg) => 0;
    internal static unsafe int CWnd_Default(CWnd* window) => 0;
    internal static unsafe int CPath_GetStatus(CPath* file) => 1;

    internal static unsafe int CWnd_MessageBox(CWnd* window, char* text, char* caption, uint type)
    {
        return MessageBoxW(GetSafeHwnd(window), text, caption, type);
    }

    // Tree control: items are kept by the window at the control's handle.
    internal static unsafe _TREEITEM* CTreeCtrl_InsertItem(CTreeCtrl* tree, uint mask, char* text, int image, int selectedImage, uint state, uint stateMask, int lParam, _TREEITEM* parent, _TREEITEM* insertAfter)
    {
        Window window = WindowOf(tree);
        // The image, selected image and lParam are dropped and the text is kept whatever the mask;
        // TVI_SORT falls to the last branch and appends instead of sorting.
        TreeItem item = new TreeItem { Handle = nextHandle += 4, Text = new string(text), State = state & stateMask };
        uint after = (uint)insertAfter;
        if (parent == null || (uint)parent == 0xFFFF0000u)
        {
            item.Siblings = window.Roots;
        }
        else
        {
            item.Parent = treeItems[(int)parent];
            item.Siblings = item.Parent.Children;
        }
        if (after == 0xFFFF0001u)
        {
            item.Siblings.Insert(0, item);
        }
        else if (after < 0xFFFF0000u && treeItems.TryGetValue((int)after, out TreeItem previous))
        {
            item.Siblings.Insert(item.Siblings.IndexOf(previous) + 1, item);
        }
        else
        {
            item.Siblings.Add(item);
        }
        treeItems[item.Handle] = item;
        return (_TREEITEM*)item.Handle;
    }

    internal static unsafe uint CTreeCtrl_GetItemState(CTreeCtrl* tree, _TREEITEM* item, uint mask) => treeItems[(int)item].State & mask;

    internal static unsafe int CTreeCtrl_SetItem(CTreeCtrl* tree, _TREEITEM* item, uint mask, char* text, int image, int selectedImage, uint state, uint stateMask, int lParam)
    {
        TreeItem treeItem = treeItems[(int)item];
        // Only TVIF_STATE (8) and TVIF_TEXT (1) take effect; images and lParam are ignored.
        if ((mask & 8u) != 0u)
        {
            treeItem.State = (treeItem.State & ~stateMask) | (state & stateMask);
        }
        if ((mask & 1u) != 0u)
        {
            treeItem.Text = new string(text);
        }
        return 1;
    }

    // CString
    internal static unsafe char* CSimpleStringT_ToPCXSTR(ATL.CSimpleStringT* str) => *(char**)str;
    internal static unsafe char* CSimpleStringT_GetString(ATL.CSimpleStringT* str) => *(char**)str;

    internal static unsafe int CStringT_Compare(ATL.CStringT* str, char* psz) => string.CompareOrdinal(new string(*(char**)str), new string(psz));

    internal static unsafe void CStringT_Destructor(ATL.CStringT* str)
    {
        free(*(void**)str);
        *(int*)str = 0;
    }

    internal static unsafe void CStringT_Assign(ATL.CStringT* dest, ATL.CStringT* source)
    {
        char* text = *(char**)source;
        int bytes = (lstrlenW(text) + 1) * 2;
        char* copy = (char*)malloc((uint)bytes);
        Buffer.MemoryCopy(text, copy, bytes, bytes);
        free(*(void**)dest);
        *(char**)dest = copy;
    }

    // CArray, CStringArray and CList
    private static unsafe void SetArraySize(void* array, int newSize, int growBy, int elementSize)
    {
        byte* a = (byte*)array;
        if (growBy >= 0) *(int*)(a + 16) = growBy;
        int size = *(int*)(a + 8);
        if (newSize > *(int*)(a + 12))
        {
            *(int*)(a + 4) = (int)_recalloc(*(void**)(a + 4), (uint)newSize, (uint)elementSize);
            *(int*)(a + 12) = newSize;
        }
        byte* data = *(byte**)(a + 4);
        if (newSize > size) Clear(data + size * elementSize, (uint)((newSize - size) * elementSize));
        *(int*)(a + 8) = newSize;
    }

    internal static unsafe void IntArray_SetSize(IntArray* array, int newSize, int growBy) => SetArraySize(array, newSize, growBy, 4);
    internal static unsafe void ArgumentArray_SetSize(ArgumentArray* array, int newSize, int growBy) => SetArraySize(array, newSize, growBy, 16);

    internal static unsafe void CStringArray_SetSize(CStringArray* array, int newSize, int growBy)
    {
        ATL.CStringT* data = *(ATL.CStringT**)((byte*)array + 4);
        for (int i = newSize; i < *(int*)((byte*)array + 8); i++) CStringT_Destructor((ATL.CStringT*)((byte*)data + i * 4));
        SetArraySize(array, newSize, growBy, 4);
    }

    internal static unsafe void CStringArray_SetAtGrow(CStringArray* array, int index, ATL.CStringT* element)
    {
        if (index >= *(int*)((byte*)array + 8)) SetArraySize(array, index + 1, -1, 4);
        CStringT_Assign((ATL.CStringT*)(*(int*)((byte*)array + 4) + index * 4), element);
    }

    internal static unsafe void CStringArray_Destructor(CStringArray* array)
    {
        CStringArray_SetSize(array, 0, -1);
        free(*(void**)((byte*)array + 4));
        *(int*)((byte*)array + 4) = 0;
        *(int*)((byte*)array + 12) = 0;
    }

    internal static unsafe void CPlex_FreeDataChain(int block)
    {
        while (block != 0)
        {
            int next = *(int*)block;
            free((uint)block);
            block = next;
        }
    }

    internal static unsafe void ConstructPointerElements(int elements, uint count) => Clear((byte*)elements, count * 4);
    internal static unsafe void ConstructInstructionElements(int elements, uint count) => Clear((byte*)elements, count * 8);

    // The regex match context's stack: entries at 4, count at 8, capacity at 12. Pushes one entry.
    internal static unsafe int InvokeProgram(ATL.CAtlREMatchContext* context, void* entry)
    {
        int* stack = (int*)((byte*)context + 4);
        if (stack[1] == stack[2])
        {
            void* grown = _recalloc((void*)stack[0], (uint)(stack[2] * 2 + 8), 4u);
            if (grown == null) return 0;
            stack[0] = (int)grown;
            stack[2] = stack[2] * 2 + 8;
        }
        ((void**)stack[0])[stack[1]++] = entry;
        return 1;
    }

    internal static unsafe void DeleteArray(int buffer) => free((uint)buffer);

    // CArchive
    internal static unsafe uint CArchive_Read(CArchive* ar, void* buffer, uint count)
    {
        byte** cur = (byte**)ar;
        // Reads only what is left in the buffer; MFC would refill it from the archive's file.
        uint n = Math.Min(count, (uint)(cur[1] - cur[0]));
        Buffer.MemoryCopy(cur[0], buffer, n, n);
        cur[0] += n;
        return n;
    }

    internal static unsafe void CArchive_Write(CArchive* ar, void* buffer, uint count)
    {
        byte** cur = (byte**)ar;
        // When the buffer is full this stub throws cause 1, where MFC would flush to its file and
        // go on.
        if (count > (uint)(cur[1] - cur[0])) AfxThrowArchiveException(1, 0);
        Buffer.MemoryCopy(buffer, cur[0], count, count);
        cur[0] += count;
    }

    internal static unsafe void CArchive_WriteCount(CArchive* ar, uint count)
    {
        ushort word = count < 0xFFFFu ? (ushort)count : (ushort)0xFFFF;
        CArchive_Write(ar, &word, 2u);
        if (word == 0xFFFF) CArchive_Write(ar, &count, 4u);
    }

    internal static unsafe uint CArchive_ReadCount(CArchive* ar)
    {
        ushort word = 0;
        uint count = 0;
        if (CArchive_Read(ar, &word, 2u) != 2u) AfxThrowArchiveException(3, 0);
        if (word != 0xFFFF) return word;
        if (CArchive_Read(ar, &count, 4u) != 4u) AfxThrowArchiveException(3, 0);
        return count;
    }

    // std::string and std::wstring
    private static unsafe byte* StdText(void* s, int charSize) => *(uint*)((byte*)s + 24) * (uint)charSize >= 16 ? *(byte**)((byte*)s + 4) : (byte*)s + 4;

    private static unsafe void StdAssign(void* dest, void* source, int charSize, bool constructed)
    {
        uint length = *(uint*)((byte*)source + 20);
        uint bytes = (length + 1) * (uint)charSize;
        if (constructed) StdDestroy(dest, charSize);
        byte* text = bytes > 16 ? (byte*)malloc(bytes) : (byte*)dest + 4;
        Buffer.MemoryCopy(StdText(source, charSize), text, bytes, bytes);
        if (bytes > 16) *(byte**)((byte*)dest + 4) = text;
        *(uint*)((byte*)dest + 20) = length;
        *(uint*)((byte*)dest + 24) = bytes > 16 ? length : (uint)(16 / charSize - 1);
    }

    private static unsafe void StdDestroy(void* s, int charSize)
    {
        if (*(uint*)((byte*)s + 24) * (uint)charSize >= 16) free(*(void**)((byte*)s + 4));
        *(uint*)((byte*)s + 20) = 0;
        *(uint*)((byte*)s + 24) = (uint)(16 / charSize - 1);
        *((byte*)s + 4) = 0;
        *((byte*)s + 5) = 0;
    }

    internal static unsafe void String_CopyConstruct(std.String* dest, std.String* source) => StdAssign(dest, source, 1, false);
    internal static unsafe void String_Assign(std.String* dest, std.String* source) => StdAssign(dest, source, 1, true);
    internal static unsafe void String_Destructor(std.String* s) => StdDestroy(s, 1);
    internal static unsafe sbyte* String_CStr(std.String* s) => (sbyte*)StdText(s, 1);
    internal static unsafe void WString_CopyConstruct(std.WString* dest, std.WString* source) => StdAssign(dest, source, 2, false);
    internal static unsafe void WString_OperatorAssign(std.WString* dest, std.WString* source) => StdAssign(dest, source, 2, true);
    internal static unsafe void WString_Assign(std.WString* dest, std.WString* source) => StdAssign(dest, source, 2, true);
    internal static unsafe void WString_Destructor(std.WString* s) => StdDestroy(s, 2);

    internal static unsafe std.String* StringVector_At(std.StringVector* vector, uint index)
    {
        // std::vector::at throws std::out_of_range; this stub throws ArgumentException through
        // _invalid_parameter_noinfo instead.
        if (index >= (uint)((*(int*)((byte*)vector + 16) - *(int*)((byte*)vector + 12)) / 28)) _invalid_parameter_noinfo();
        return (std.String*)(*(int*)((byte*)vector + 12) + index * 28);
    }
}
