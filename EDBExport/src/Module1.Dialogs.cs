/*
 * Gathers helpers for an MFC-style export application that reach into native objects through fixed
 * byte offsets. These cover dialog data exchange and teardown, window enabling, progress dialog
 * messages and a tree control whose items carry a checkbox state image and a bold flag. The tree
 * helpers work as a group: UncheckItem, the child and subtree variants and CheckItem change items
 * downward, UpdateParentCheckState and UpdateParentBold then recompute ancestors from their
 * children, and CountSelectedFolders tallies the checked items. A second group builds singly
 * linked lists with malloc, some by prepending at the head and some by appending at the tail, and
 * FreeLists walks the global list heads and frees their nodes. Other helpers load modules lazily,
 * track an anchor rectangle and bubble-sort a string array.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

internal partial class Module1
{
    /// <summary>
    /// Zeroes all four 32-bit fields so DestroyBase64Encoder can pass the fields at offsets 0 and 8
    /// to DeleteArray even when nothing was ever stored in them.
    /// </summary>
    internal unsafe static aoBase64Encoder* ConstructBase64Encoder(aoBase64Encoder* encoder)
    {
        *(int*)encoder = 0;
        *(int*)((byte*)encoder + 4) = 0;
        *(int*)((byte*)encoder + 8) = 0;
        *(int*)((byte*)encoder + 12) = 0;
        return encoder;
    }

    /// <summary>
    /// Releases the two buffers held at offsets 0 and 8 and resets all four fields to zero, so
    /// calling it a second time hands DeleteArray only zero values.
    /// </summary>
    internal unsafe static void DestroyBase64Encoder(aoBase64Encoder* encoder)
    {
        DeleteArray(*(int*)encoder);
        *(int*)encoder = 0;
        *(int*)((byte*)encoder + 4) = 0;
        DeleteArray(*(int*)((byte*)encoder + 8));
        *(int*)((byte*)encoder + 12) = 0;
        *(int*)((byte*)encoder + 8) = 0;
    }

    /// <summary>
    /// Returns the runtime class descriptor for browsefile by forwarding to
    /// browsefile_GetThisClass; no dialog instance is involved.
    /// </summary>
    internal unsafe static CRuntimeClass* GetThisRuntimeClass()
    {
        return browsefile_GetThisClass();
    }

    /// <summary>
    /// Binds dialog control ID 1056 to the window object embedded at byte offset 120 of browsefile,
    /// so DDX_Control attaches that control to this member whenever data exchange runs.
    /// </summary>
    internal unsafe static void DoDataExchange(browsefile* dialog, CDataExchange* pDX)
    {
        DDX_Control(pDX, 1056, (CWnd*)((byte*)dialog + 120));
    }

    /// <summary>
    /// The dialog argument is ignored; every browsefile gets the single message map that
    /// browsefile_GetThisMessageMap returns.
    /// </summary>
    internal unsafe static AFX_MSGMAP* GetMessageMap(browsefile* dialog)
    {
        return browsefile_GetThisMessageMap();
    }

    /// <summary>
    /// Tears the explorer down through the plain CWnd destructor, so nothing explorer-specific is
    /// run here.
    /// </summary>
    internal unsafe static void DestroyExplorer(CExplorer1* explorer)
    {
        CWnd_Destructor((CWnd*)explorer);
    }

    internal unsafe static void DestroyBrowseFile(browsefile* dialog)
    {
        CDialog_Destructor((CDialog*)dialog);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool StringEquals(ATL.CStringT* str1, char* psz2)
    {
        // True only when CStringT_Compare reports the strings equal by returning zero.
        return CStringT_Compare(str1, psz2) == 0;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool StringNotEquals(ATL.CStringT* str1, char* psz2)
    {
        int result;
        // Inverts StringEquals: any nonzero compare result, negative or positive, yields true.
        if (CStringT_Compare(str1, psz2) == 0)
        {
            result = 0;
        }
        else
        {
            result = 1;
        }
        return result != 0;
    }

    [DebuggerStepThrough]
    internal unsafe static void ReleaseHandle(RecordsHandle* holder)
    {
        // The holder's first 32-bit field stores a GCHandle as an integer; converting it back and
        // calling Free releases the managed object it kept reachable. The field is zeroed
        // afterwards to mark the holder empty, and a second call would then convert zero, which
        // GCHandle rejects with InvalidOperationException.
        GCHandle handle = (GCHandle)new IntPtr(*(int*)holder);
        handle.Free();
        *(int*)holder = 0;
    }

    [DebuggerStepThrough]
    internal unsafe static void ReleaseHandle(FolderTreeHandle* holder)
    {
        // Same release sequence as the RecordsHandle overload, applied to the folder tree holder.
        GCHandle handle = (GCHandle)new IntPtr(*(int*)holder);
        handle.Free();
        *(int*)holder = 0;
    }

    internal unsafe static int CreateDialog(CDialog* dialog, uint nIDTemplate, CWnd* pParentWnd)
    {
        // The template ID is narrowed to 16 bits before CDialog_Create, so an ID of 70000 would
        // arrive as 4464; IDs must stay below 65536 to reach the dialog unchanged.
        return CDialog_Create(dialog, (ushort)nIDTemplate, pParentWnd);
    }

    internal unsafe static int ShowMessageBox(CWnd* window, char* lpszText, char* lpszCaption, uint nType)
    {
        // Returns the result of CWnd_MessageBox unchanged; the text, caption and style flags are
        // passed straight through.
        return CWnd_MessageBox(window, lpszText, lpszCaption, nType);
    }

    /// <summary>
    /// Serialize, AssertValid, Dump and the CWnd overload of DoDataExchange have empty bodies, so
    /// calling them changes no state.
    /// </summary>
    internal unsafe static void Serialize(CObject* obj, CArchive* ar)
    {
    }

    internal unsafe static void AssertValid(CObject* obj)
    {
    }

    internal unsafe static void Dump(CObject* obj, CDumpContext* dc)
    {
    }

    internal unsafe static void DoDataExchange(CWnd* window, CDataExchange* pDX)
    {
    }

    internal unsafe static void Disable(CWnd* window)
    {
        // Offset 32 of a CWnd holds its window handle, the same field GetSafeHwnd reads; passing 0
        // to EnableWindow blocks input to that window.
        EnableWindow(*(HWND__**)((byte*)window + 32), 0);
    }

    internal unsafe static void Enable(CWnd* window)
    {
        // Passing 1 restores input on the same handle that Disable used.
        EnableWindow(*(HWND__**)((byte*)window + 32), 1);
    }

    internal unsafe static _TREEITEM* InsertTreeItem(CTreeCtrl* tree, char* lpszItem, int nImage, int nSelectedImage, _TREEITEM* hParent, _TREEITEM* hInsertAfter)
    {
        // Mask 35 combines the text, image and selected-image flags (1, 2 and 32); state, state
        // mask and lParam are passed as zero, so a new item starts with state-image index 0 and
        // GetCheck returns -1 for it until it is checked or unchecked.
        return CTreeCtrl_InsertItem(tree, 35u, lpszItem, nImage, nSelectedImage, 0u, 0u, 0, hParent, hInsertAfter);
    }

    internal unsafe static AFX_MSGMAP* GetMessageMap(CFolderTreeCtrl1* tree)
    {
        // Ignores its argument like the other message map getters.
        return CFolderTreeCtrl1_GetThisMessageMap();
    }

    internal unsafe static int HasBoldChild(CFolderTreeCtrl1* tree, _TREEITEM* hItem)
    {
        // Tree navigation sends message 4362 with a relation code: 4 returns the first child of an
        // item, 1 the next sibling and 3 the parent. Each returns null when no such item exists,
        // which is what ends this loop.
        _TREEITEM* child = (_TREEITEM*)SendMessageW(*(HWND__**)((byte*)tree + 32), 4362u, 4u, (int)hItem);
        while (child != null)
        {
            // Bit 16 is the bold state flag; the first bold child ends the scan with 1, and an
            // item with no children or no bold child gives 0.
            if ((CTreeCtrl_GetItemState((CTreeCtrl*)tree, child, 16u) & 16u) != 0u)
            {
                return 1;
            }
            child = (_TREEITEM*)SendMessageW(*(HWND__**)((byte*)tree + 32), 4362u, 1u, (int)child);
        }
        return 0;
    }

    internal unsafe static void UpdateParentBold(CFolderTreeCtrl1* tree, _TREEITEM* hItem)
    {
        // Only the immediate parent is recomputed; grandparents keep their bold flag unless this
        // is called again for the parent.
        _TREEITEM* parent = (_TREEITEM*)SendMessageW(*(HWND__**)((byte*)tree + 32), 4362u, 3u, (int)hItem);
        if (parent != null)
        {
            int boldState;
            if (HasBoldChild(tree, parent) == 0)
            {
                boldState = 0;
            }
            else
            {
                boldState = 16;
            }
            // Mask 8 selects the item state and the state mask 16 limits the write to the bold
            // bit, so a parent with at least one bold child becomes bold, one with none loses
            // bold, and its other state bits stay as they were.
            CTreeCtrl_SetItem((CTreeCtrl*)tree, parent, 8u, null, 0, 0, (uint)boldState, 16u, 0);
        }
    }

    internal unsafe static int AllChildrenChecked(CFolderTreeCtrl1* tree, _TREEITEM* hItem)
    {
        _TREEITEM* child = (_TREEITEM*)SendMessageW(*(HWND__**)((byte*)tree + 32), 4362u, 4u, (int)hItem);
        while (child != null)
        {
            // Bits 12 and 13 of the state hold the low part of the state-image index. Index 1
            // gives 0 after subtracting one and stops the walk with 0; index 2 passes, and index 0
            // also passes because the unsigned subtraction wraps to a nonzero value. A parent with
            // no children returns 1.
            if (((CTreeCtrl_GetItemState((CTreeCtrl*)tree, child, uint.MaxValue) >> 12) & 3u) - 1u == 0u)
            {
                return 0;
            }
            child = (_TREEITEM*)SendMessageW(*(HWND__**)((byte*)tree + 32), 4362u, 1u, (int)child);
        }
        return 1;
    }

    /// <summary>
    /// Walks from hItem's parent up to the root. Each ancestor is checked through CheckItem when all its
    /// children are checked and unchecked otherwise. The walk has to go upward in this order
    /// because each level reads the state just written at the level below it.
    /// </summary>
    internal unsafe static void UpdateParentCheckState(CFolderTreeCtrl1* tree, _TREEITEM* hItem)
    {
        HWND__* hwnd = *(HWND__**)((byte*)tree + 32);
        _TREEITEM* parent = (_TREEITEM*)SendMessageW(hwnd, 4362u, 3u, (int)hItem);
        // A root item has no parent, so for it the loop never runs and nothing changes.
        if (parent != null)
        {
            do
            {
                // The first pass judges the children of hItem's parent, so hItem's newly set state
                // is taken into account; each later pass reads the state written one level below.
                if (AllChildrenChecked(tree, parent) != 0)
                {
                    CheckItem(tree, parent);
                }
                else
                {
                    UncheckItem(tree, parent);
                }
                hwnd = *(HWND__**)((byte*)tree + 32);
                parent = (_TREEITEM*)SendMessageW(hwnd, 4362u, 3u, (int)parent);
            }
            while (parent != null);
        }
    }

    internal unsafe static int GetCheck(CFolderTreeCtrl1* tree, _TREEITEM* hItem)
    {
        // Maps the state-image index to a check value: index 1 gives 0, index 2 gives 1 (the only
        // value CountSelectedFolders counts) and index 0 gives -1. Only the two low bits of the
        // index are read, so an index of 5 would read as 1 and give 0.
        return (int)((CTreeCtrl_GetItemState((CTreeCtrl*)tree, hItem, uint.MaxValue) >> 12) & 3u) - 1;
    }

    internal unsafe static void UncheckItem(CFolderTreeCtrl1* tree, _TREEITEM* hItem)
    {
        // Clearing bit 0x2000 and setting 0x1000 moves the state image to index 1, which GetCheck
        // reads as 0: a checked bold item at 0x2010 becomes 0x1010. That full state is written
        // with mask uint.MaxValue, then the second SetItem writes 0 under mask 16 to drop the bold
        // bit, leaving 0x1000.
        uint state = CTreeCtrl_GetItemState((CTreeCtrl*)tree, hItem, uint.MaxValue) & 0xFFFFDFFFu | 0x1000u;
        CTreeCtrl_SetItem((CTreeCtrl*)tree, hItem, 8u, null, 0, 0, state, uint.MaxValue, 0);
        CTreeCtrl_SetItem((CTreeCtrl*)tree, hItem, 8u, null, 0, 0, 0u, 16u, 0);
    }

    internal unsafe static void UncheckItemAndChildren(CFolderTreeCtrl1* tree, _TREEITEM* hItem)
    {
        // hItem is unchecked first; the loop then applies the same two SetItem steps to each
        // direct child before recursing, and the recursion unchecks that child again at its start.
        // Every descendant ends at state-image index 1 with bold cleared.
        UncheckItem(tree, hItem);
        _TREEITEM* child = (_TREEITEM*)SendMessageW(*(HWND__**)((byte*)tree + 32), 4362u, 4u, (int)hItem);
        if (child != null)
        {
            do
            {
                uint state = CTreeCtrl_GetItemState((CTreeCtrl*)tree, child, uint.MaxValue) & 0xFFFFDFFFu | 0x1000u;
                CTreeCtrl_SetItem((CTreeCtrl*)tree, child, 8u, null, 0, 0, state, uint.MaxValue, 0);
                CTreeCtrl_SetItem((CTreeCtrl*)tree, child, 8u, null, 0, 0, 0u, 16u, 0);
                UncheckItemAndChildren(tree, child);
                child = (_TREEITEM*)SendMessageW(*(HWND__**)((byte*)tree + 32), 4362u, 1u, (int)child);
            }
            while (child != null);
        }
    }

    /// <summary>
    /// Checks hItem and its whole subtree through CheckItem. Each child receives CheckItem twice, once here and
    /// once at the start of the recursion.
    /// </summary>
    internal unsafe static void CheckItemAndChildren(CFolderTreeCtrl1* tree, _TREEITEM* hItem)
    {
        CheckItem(tree, hItem);
        _TREEITEM* child = (_TREEITEM*)SendMessageW(*(HWND__**)((byte*)tree + 32), 4362u, 4u, (int)hItem);
        if (child != null)
        {
            do
            {
                CheckItem(tree, child);
                CheckItemAndChildren(tree, child);
                child = (_TREEITEM*)SendMessageW(*(HWND__**)((byte*)tree + 32), 4362u, 1u, (int)child);
            }
            while (child != null);
        }
    }

    /// <summary>
    /// Visits every item below currentItem depth first and adds one to the counter for each checked
    /// item.
    /// </summary>
    internal unsafe static void CountSelectedFolders(CFolderTreeCtrl1* tree, _TREEITEM* currentItem, uint* numSelectedFolder)
    {
        // The counter is only incremented, never reset, and currentItem itself is never counted. A
        // root with two checked children, one of which has a checked child, adds 3.
        _TREEITEM* child = (_TREEITEM*)SendMessageW(*(HWND__**)((byte*)tree + 32), 4362u, 4u, (int)currentItem);
        if (child != null)
        {
            do
            {
                if (GetCheck(tree, child) == 1)
                {
                    *numSelectedFolder = *numSelectedFolder + 1;
                }
                // Recursion continues under unchecked children as well, so a checked grandchild is
                // counted whatever its parent's state.
                CountSelectedFolders(tree, child, numSelectedFolder);
                child = (_TREEITEM*)SendMessageW(*(HWND__**)((byte*)tree + 32), 4362u, 1u, (int)child);
            }
            while (child != null);
        }
    }

    internal unsafe static void UncheckChildren(CFolderTreeCtrl1* tree, _TREEITEM* hItem)
    {
        // Unlike UncheckItemAndChildren, hItem keeps its own state; only its descendants are
        // unchecked and lose bold, each one once.
        _TREEITEM* child = (_TREEITEM*)SendMessageW(*(HWND__**)((byte*)tree + 32), 4362u, 4u, (int)hItem);
        if (child != null)
        {
            do
            {
                uint state = CTreeCtrl_GetItemState((CTreeCtrl*)tree, child, uint.MaxValue) & 0xFFFFDFFFu | 0x1000u;
                CTreeCtrl_SetItem((CTreeCtrl*)tree, child, 8u, null, 0, 0, state, uint.MaxValue, 0);
                CTreeCtrl_SetItem((CTreeCtrl*)tree, child, 8u, null, 0, 0, 0u, 16u, 0);
                UncheckChildren(tree, child);
                child = (_TREEITEM*)SendMessageW(*(HWND__**)((byte*)tree + 32), 4362u, 1u, (int)child);
            }
            while (child != null);
        }
    }

    /// <summary>
    /// Checks every item below hItem through CheckItem, but not hItem itself.
    /// </summary>
    internal unsafe static void CheckChildren(CFolderTreeCtrl1* tree, _TREEITEM* hItem)
    {
        // Each child is checked before its own subtree, and a leaf ends the recursion because its
        // first-child query returns null.
        _TREEITEM* child = (_TREEITEM*)SendMessageW(*(HWND__**)((byte*)tree + 32), 4362u, 4u, (int)hItem);
        if (child != null)
        {
            do
            {
                CheckItem(tree, child);
                CheckChildren(tree, child);
                child = (_TREEITEM*)SendMessageW(*(HWND__**)((byte*)tree + 32), 4362u, 1u, (int)child);
            }
            while (child != null);
        }
    }

    internal unsafe static HINSTANCE__* GetModule(CDllIsolationWrapperBase* wrapper)
    {
        // A zero handle at offset 4 means no module has been resolved yet; once it is nonzero,
        // later calls return it without any lookup.
        if (*(int*)((byte*)wrapper + 4) == 0)
        {
            ATL.CSimpleStringT* dllName = (ATL.CSimpleStringT*)((byte*)wrapper + 12);
            // The name comes from the string at offset 12; a module that is already loaded is
            // reused through GetModuleHandleW, which does not add to its load count.
            HINSTANCE__* module = GetModuleHandleW(CSimpleStringT_GetString(dllName));
            *(HINSTANCE__**)((byte*)wrapper + 4) = module;
            if (module == null)
            {
                // LoadLibraryW runs only when the name is not loaded yet, and the byte at offset 8
                // records whether that load succeeded; the byte is not written when
                // GetModuleHandleW found the module. If both calls fail, the handle stays zero and
                // the next call tries again.
                HINSTANCE__* loaded = LoadLibraryW(CSimpleStringT_GetString(dllName));
                *(HINSTANCE__**)((byte*)wrapper + 4) = loaded;
                int isLoaded;
                if (loaded == null)
                {
                    isLoaded = 0;
                }
                else
                {
                    isLoaded = 1;
                }
                *(sbyte*)((byte*)wrapper + 8) = (sbyte)isLoaded;
            }
        }
        return *(HINSTANCE__**)((byte*)wrapper + 4);
    }

    internal unsafe static HWND__* GetSafeHwnd(CWnd* window)
    {
        HWND__* result;
        // A null window gives a null handle instead of reading offset 32 of a null pointer.
        if (window == null)
        {
            result = null;
        }
        else
        {
            result = *(HWND__**)((byte*)window + 32);
        }
        return result;
    }

    internal unsafe static void DestroyExportApp(CEDBExportApp* app)
    {
        CWinApp_Destructor((CWinApp*)app);
    }

    internal unsafe static CBPCtrlAnchorMap* ConstructAnchorMap(CBPCtrlAnchorMap* map)
    {
        // Clears the rectangles at offsets 0, 20 and 36 and the integer fields, and stores the
        // current system color with index 15 at offset 12368; the bytes between offset 72 and
        // 12360 are not written.
        SetRect((tagRECT*)map, 0, 0, 0, 0);
        *(int*)((byte*)map + 16) = 0;
        SetRect((tagRECT*)((byte*)map + 20), 0, 0, 0, 0);
        SetRect((tagRECT*)((byte*)map + 36), 0, 0, 0, 0);
        *(int*)((byte*)map + 52) = 0;
        *(int*)((byte*)map + 56) = 0;
        *(int*)((byte*)map + 60) = 0;
        *(int*)((byte*)map + 64) = 0;
        *(int*)((byte*)map + 68) = 0;
        *(int*)((byte*)map + 12360) = 0;
        *(int*)((byte*)map + 12364) = 0;
        *(int*)((byte*)map + 12368) = (int)GetSysColor(15);
        *(int*)((byte*)map + 12372) = 0;
        CBPCtrlAnchorMap* result = map;
        return result;
    }

    internal unsafe static void SetAnchorWindowRect(CBPCtrlAnchorMap* map, tagRECT* pWndRect)
    {
        // A null rectangle leaves the map unchanged.
        if (pWndRect != null)
        {
            *(int*)((byte*)map + 20) = *(int*)pWndRect;
            *(int*)((byte*)map + 24) = *(int*)((byte*)pWndRect + 4);
            *(int*)((byte*)map + 28) = *(int*)((byte*)pWndRect + 8);
            *(int*)((byte*)map + 32) = *(int*)((byte*)pWndRect + 12);
            *(int*)((byte*)map + 52) = 0;
            // The rectangle at offset 0 holds the earlier bounds and is only compared here, not
            // updated; each edge that differs adds its own bit to the field at 52: left 64, top
            // 16, right 128, bottom 32.
            int newLeft = *(int*)((byte*)map + 20);
            int oldLeft = *(int*)map;
            if (newLeft != oldLeft)
            {
                *(int*)((byte*)map + 52) = 64;
            }
            int newTop = *(int*)((byte*)map + 24);
            int oldTop = *(int*)((byte*)map + 4);
            if (newTop != oldTop)
            {
                *(int*)((byte*)map + 52) = *(int*)((byte*)map + 52) | 16;
            }
            int newRight = *(int*)((byte*)map + 28);
            int oldRight = *(int*)((byte*)map + 8);
            if (newRight != oldRight)
            {
                *(int*)((byte*)map + 52) = *(int*)((byte*)map + 52) | 128;
            }
            int newBottom = *(int*)((byte*)map + 32);
            int oldBottom = *(int*)((byte*)map + 12);
            if (newBottom != oldBottom)
            {
                *(int*)((byte*)map + 52) = *(int*)((byte*)map + 52) | 32;
            }
            // This equals the new width minus the old width: old (0,0,100,50) and new
            // (10,0,130,50) give 0 + (130 - 100 - 10) = 20. The height change uses the same
            // pattern, and both changes are added to the right and bottom edges of the rectangle
            // at offset 36, which grows or shrinks by the same amounts.
            int widthDelta = oldLeft + (newRight - oldRight - newLeft);
            *(int*)((byte*)map + 56) = widthDelta;
            int heightDelta = oldTop + (newBottom - oldBottom - newTop);
            *(int*)((byte*)map + 60) = heightDelta;
            *(int*)((byte*)map + 44) = *(int*)((byte*)map + 44) + widthDelta;
            *(int*)((byte*)map + 48) = *(int*)((byte*)map + 48) + heightDelta;
        }
    }

    internal unsafe static sbyte* GetErrorMessage(std.logic_error* error)
    {
        // The message text is held in the std::string at byte offset 12; the returned pointer is
        // that string's buffer, so it stays valid only while the error object exists.
        return String_CStr((std.String*)((byte*)error + 12));
    }

    internal unsafe static void SetProgressText(_CUPDialogUserProcData* data, char* lpszProgressText)
    {
        // The first field of the data is the dialog handle; the text is sent only while that
        // window exists and the byte at offset 9 is zero, otherwise the call does nothing.
        if (IsWindow(*(HWND__**)data) != 0 && *((byte*)data + 9) == 0)
        {
            SendMessageW(*(HWND__**)data, 2262u, 0u, (int)lpszProgressText);
        }
    }

    internal unsafe static void SetProgressPos(_CUPDialogUserProcData* data, int dwProgressbarPos)
    {
        if (IsWindow(*(HWND__**)data) != 0 && *((byte*)data + 9) == 0)
        {
            // The position travels in wParam as an unsigned value, so a position of -1 arrives as
            // 4294967295.
            SendMessageW(*(HWND__**)data, 2263u, (uint)dwProgressbarPos, 0);
        }
    }

    internal unsafe static void RegisterCleanup1()
    {
        // Each RegisterCleanup method hands one message-map release function to _atexit_m so that
        // it runs at process exit.
        _atexit_m((delegate*<void>)(&ReleaseBrowseFileMessageMap));
    }

    internal unsafe static void RegisterCleanup2()
    {
        _atexit_m((delegate*<void>)(&ReleaseFolderTreeMessageMap));
    }

    internal unsafe static void RegisterCleanup3()
    {
        _atexit_m((delegate*<void>)(&ReleaseAboutDlgMessageMap));
    }

    internal unsafe static void RegisterCleanup4()
    {
        _atexit_m((delegate*<void>)(&ReleaseExportDlgMessageMap));
    }

    internal unsafe static std.String* GetToken(Splitter* splitter, uint index)
    {
        // The splitter's start is read as its string vector, so index goes straight to
        // StringVector_At and tokens are numbered from 0.
        return StringVector_At((std.StringVector*)splitter, index);
    }

    internal unsafe static uint GetTokenCount(Splitter* splitter)
    {
        // The fields at 12 and 16 are the start and end pointers of the token storage, and each
        // element takes 28 bytes, so 84 bytes between them give 3 tokens and equal pointers give
        // 0.
        return (uint)((*(int*)((byte*)splitter + 16) - *(int*)((byte*)splitter + 12)) / 28);
    }

    /// <summary>
    /// Bubble sort that repeats full passes until a pass makes no swap. CompareAndSwap reports whether it
    /// swapped the pair at index. An array of zero or one element leaves the loop on the first
    /// pass.
    /// </summary>
    internal unsafe static void Sort(CSortStringArray* array)
    {
        int index;
        int swapped;
        // With 3 strings last is 2, so each pass compares the pairs starting at index 0 and 1, and
        // passes repeat until one completes with swapped still 0.
        int last = *(int*)((byte*)array + 8) - 1;
        do
        {
            swapped = 0;
            index = 0;
            if (0 >= last)
            {
                break;
            }
            do
            {
                // Bitwise OR keeps swapped nonzero once any pair in the current pass has moved.
                swapped = swapped | CompareAndSwap(array, index);
                index = index + 1;
                // The count is read again after every comparison, so the bound follows any change
                // CompareAndSwap makes to the size.
                last = *(int*)((byte*)array + 8) - 1;
            }
            while (index < last);
        }
        while (swapped != 0);
    }

    internal unsafe static int ProgressDialogProc(szProgressDialog* dialog, HWND__* hDlg, uint message, uint wParam, int lParam, int bProcessed)
    {
        // Message 272 (WM_INITDIALOG) returns 1 and does nothing else.
        if (message != 272u)
        {
            // For message 273 (WM_COMMAND) the low word of wParam is the control ID; ID 1075 sends
            // message 2264 to the dialog itself and returns 1, and every other message returns 0
            // as not handled.
            if (message == 273u && 1075 == (ushort)wParam)
            {
                SendMessageW(hDlg, 2264u, 0u, 0);
                return 1;
            }
            return 0;
        }
        return 1;
    }

    internal unsafe static void DestroyProgressDialog(szProgressDialog* dialog)
    {
        CUPDialog_Destructor((CUPDialog*)dialog);
    }

    internal unsafe static void DestroyAboutDlg(CAboutDlg* dialog)
    {
        CDialog_Destructor((CDialog*)dialog);
    }

    internal unsafe static void DoDataExchange(CAboutDlg* dialog, CDataExchange* pDX)
    {
    }

    internal unsafe static AFX_MSGMAP* GetMessageMap(CAboutDlg* dialog)
    {
        return CAboutDlg_GetThisMessageMap();
    }

    internal unsafe static void DoDataExchange(CEDBExportDlg* dialog, CDataExchange* pDX)
    {
        // Binds twelve control IDs to control objects embedded in the dialog at fixed offsets; the
        // first lies at 12904, just after the icon handle that GetIcon reads at 12900.
        DDX_Control(pDX, 1001, (CWnd*)((byte*)dialog + 14048));
        DDX_Control(pDX, 1000, (CWnd*)((byte*)dialog + 12904));
        DDX_Control(pDX, 1005, (CWnd*)((byte*)dialog + 14340));
        DDX_Control(pDX, 1002, (CWnd*)((byte*)dialog + 14572));
        DDX_Control(pDX, 1034, (CWnd*)((byte*)dialog + 14692));
        DDX_Control(pDX, 1043, (CWnd*)((byte*)dialog + 14776));
        DDX_Control(pDX, 1007, (CWnd*)((byte*)dialog + 14860));
        DDX_Control(pDX, 1003, (CWnd*)((byte*)dialog + 14944));
        DDX_Control(pDX, 1049, (CWnd*)((byte*)dialog + 15028));
        DDX_Control(pDX, 1071, (CWnd*)((byte*)dialog + 15480));
        DDX_Control(pDX, 1072, (CWnd*)((byte*)dialog + 15564));
        DDX_Control(pDX, 1073, (CWnd*)((byte*)dialog + 15648));
    }

    internal unsafe static AFX_MSGMAP* GetMessageMap(CEDBExportDlg* dialog)
    {
        return CEDBExportDlg_GetThisMessageMap();
    }

    internal unsafe static HICON__* GetIcon(CEDBExportDlg* dialog)
    {
        return *(HICON__**)((byte*)dialog + 12900);
    }

    internal unsafe static int addtempBody(tempBody** head_ref, char* mailid, char* Body)
    {
        // Prepends: the new 12-byte node points at the old head and becomes the head, so the list
        // runs newest first. The node stores the caller's string pointers, not copies, and the
        // function returns 1.
        tempBody* node = (tempBody*)malloc(12u);
        *(int*)node = (int)mailid;
        *(int*)((byte*)node + 4) = (int)Body;
        *(int*)((byte*)node + 8) = *(int*)head_ref;
        *head_ref = node;
        return 1;
    }

    internal unsafe static int addtempFolder(tempFolder** head_ref, char* TableName, char* Part1, char* Part2, char* Part1_Part2)
    {
        // Same prepend pattern with a 20-byte node: four string pointers, then the next link at
        // offset 16, which is the link FreeLists follows.
        tempFolder* node = (tempFolder*)malloc(20u);
        *(int*)node = (int)TableName;
        *(int*)((byte*)node + 4) = (int)Part1;
        *(int*)((byte*)node + 8) = (int)Part2;
        *(int*)((byte*)node + 12) = (int)Part1_Part2;
        *(int*)((byte*)node + 16) = *(int*)head_ref;
        *head_ref = node;
        return 1;
    }

    internal unsafe static int addtempFolderMsgHeader(tempFolderMsgHeader** head_ref, char* TableName, char* Part1, char* Part2, char* Part1_Part2)
    {
        // Same layout as tempFolder, including the next link at offset 16.
        tempFolderMsgHeader* node = (tempFolderMsgHeader*)malloc(20u);
        *(int*)node = (int)TableName;
        *(int*)((byte*)node + 4) = (int)Part1;
        *(int*)((byte*)node + 8) = (int)Part2;
        *(int*)((byte*)node + 12) = (int)Part1_Part2;
        *(int*)((byte*)node + 16) = *(int*)head_ref;
        *head_ref = node;
        return 1;
    }

    internal unsafe static int addtempFolderMsgView(tempFolderMsgView** head_ref, char* TableName, char* Part1, char* Part2, char* Part1_Part2, char* Part3, char* Part4, char* Part3_Part4)
    {
        // Builds a 32-byte node holding seven string pointers, with the next link at offset 28,
        // which is where FreeLists looks for this list.
        tempFolderMsgView* node = (tempFolderMsgView*)malloc(32u);
        *(int*)node = (int)TableName;
        *(int*)((byte*)node + 4) = (int)Part1;
        *(int*)((byte*)node + 8) = (int)Part2;
        *(int*)((byte*)node + 12) = (int)Part1_Part2;
        *(int*)((byte*)node + 16) = (int)Part3;
        *(int*)((byte*)node + 20) = (int)Part4;
        *(int*)((byte*)node + 24) = (int)Part3_Part4;
        *(int*)((byte*)node + 28) = *(int*)head_ref;
        *head_ref = node;
        return 1;
    }

    internal unsafe static int addfolderTree2010(folderTree2010** head_ref, char* folderid_2010, char* parentfolderid_2010, char* mailboxid_2010, char* mailboxName_2010, char* FolderTableName, char* foldername_2010, char* foldertype_2010, _TREEITEM* hitem)
    {
        folderTree2010* tail;
        folderTree2010* node;
        // Appends at the tail to keep insertion order, walking from the head on every call, so
        // adding n nodes takes about n*n/2 steps; an empty list takes the node as its head
        // instead.
        if (*head_ref != null)
        {
            tail = *head_ref;
            while (*(folderTree2010**)((byte*)tail + 32) != null)
            {
                tail = *(folderTree2010**)((byte*)tail + 32);
            }
            node = (folderTree2010*)malloc(36u);
            if (node == null)
            {
                // On allocation failure returns 0 and leaves the list as it was.
                return 0;
            }
            *(int*)node = (int)folderid_2010;
            *(int*)((byte*)node + 4) = (int)parentfolderid_2010;
            *(int*)((byte*)node + 8) = (int)mailboxid_2010;
            *(int*)((byte*)node + 12) = (int)mailboxName_2010;
            *(int*)((byte*)node + 16) = (int)FolderTableName;
            *(int*)((byte*)node + 20) = (int)foldername_2010;
            *(int*)((byte*)node + 24) = (int)foldertype_2010;
            *(int*)((byte*)node + 28) = (int)hitem;
            *(int*)((byte*)node + 32) = 0;
            *(folderTree2010**)((byte*)tail + 32) = node;
        }
        else
        {
            node = (folderTree2010*)malloc(36u);
            if (node == null)
            {
                return 0;
            }
            *(int*)node = (int)folderid_2010;
            *(int*)((byte*)node + 4) = (int)parentfolderid_2010;
            *(int*)((byte*)node + 8) = (int)mailboxid_2010;
            *(int*)((byte*)node + 12) = (int)mailboxName_2010;
            *(int*)((byte*)node + 16) = (int)FolderTableName;
            *(int*)((byte*)node + 20) = (int)foldername_2010;
            *(int*)((byte*)node + 24) = (int)foldertype_2010;
            *(int*)((byte*)node + 28) = (int)hitem;
            *(int*)((byte*)node + 32) = 0;
            *head_ref = node;
        }
        return 1;
    }

    internal unsafe static int addMessageHeaderList2010(MessageHeaderList2010** head_ref, char* header_TableName, char* header_msgid, char* header_folderid, char* header_subject1, char* header_subject2, char* header_subject3, char* header_msgtype, char* header_attflag, char* header_date, char* header_from)
    {
        // Builds a 44-byte node of ten string pointers with the next link at offset 40 and
        // prepends it at the head.
        MessageHeaderList2010* node = (MessageHeaderList2010*)malloc(44u);
        *(int*)node = (int)header_TableName;
        *(int*)((byte*)node + 4) = (int)header_msgid;
        *(int*)((byte*)node + 8) = (int)header_folderid;
        *(int*)((byte*)node + 12) = (int)header_subject1;
        *(int*)((byte*)node + 16) = (int)header_subject2;
        *(int*)((byte*)node + 20) = (int)header_subject3;
        *(int*)((byte*)node + 24) = (int)header_msgtype;
        *(int*)((byte*)node + 28) = (int)header_attflag;
        *(int*)((byte*)node + 32) = (int)header_date;
        *(int*)((byte*)node + 36) = (int)header_from;
        *(int*)((byte*)node + 40) = *(int*)head_ref;
        *head_ref = node;
        return 1;
    }

    internal unsafe static int addMessageBodyList2010(MessageBodyList2010** head_ref, char* body_id, char* body_attachment_id, int record_number, char* TableName, int* table, int table_index)
    {
        // Record number and table index are stored as plain values and table as a pointer; the
        // next link at offset 24 is what FreeLists follows.
        MessageBodyList2010* node = (MessageBodyList2010*)malloc(28u);
        *(int*)node = (int)body_id;
        *(int*)((byte*)node + 4) = (int)body_attachment_id;
        *(int*)((byte*)node + 8) = record_number;
        *(int*)((byte*)node + 12) = (int)TableName;
        *(int*)((byte*)node + 16) = (int)table;
        *(int*)((byte*)node + 20) = table_index;
        *(int*)((byte*)node + 24) = *(int*)head_ref;
        *head_ref = node;
        return 1;
    }

    internal unsafe static int addMessageAttachmentList2010(MessageAttachmentList2010** head_ref, char* attachment_id, char* FileName, int record_number, char* TableName, int* table, int table_index, int att_N3701)
    {
        // Field order differs from parameter order: record_number goes to offset 4 and FileName to
        // offset 8, so readers of this node must use those offsets.
        MessageAttachmentList2010* node = (MessageAttachmentList2010*)malloc(32u);
        *(int*)node = (int)attachment_id;
        *(int*)((byte*)node + 8) = (int)FileName;
        *(int*)((byte*)node + 4) = record_number;
        *(int*)((byte*)node + 12) = (int)TableName;
        *(int*)((byte*)node + 16) = (int)table;
        *(int*)((byte*)node + 20) = table_index;
        *(int*)((byte*)node + 24) = att_N3701;
        *(int*)((byte*)node + 28) = *(int*)head_ref;
        *head_ref = node;
        return 1;
    }

    internal unsafe static int addtempFolderBody(tempFolderBody** head_ref, char* TableName, char* Part1, char* Part2, char* Part1_Part2)
    {
        // Prepends a 20-byte node laid out like tempFolder.
        tempFolderBody* node = (tempFolderBody*)malloc(20u);
        *(int*)node = (int)TableName;
        *(int*)((byte*)node + 4) = (int)Part1;
        *(int*)((byte*)node + 8) = (int)Part2;
        *(int*)((byte*)node + 12) = (int)Part1_Part2;
        *(int*)((byte*)node + 16) = *(int*)head_ref;
        *head_ref = node;
        return 1;
    }

    internal unsafe static int AddFolderTreeNode(CEDBExportDlg* dialog, foldertree** strPassedList, char* mailboxid, char* mailboxname, char* MailBoxShortName, char* folderid, char* foldername, char* foldertype, _TREEITEM* hItem, char* path, int depth, int record_number)
    {
        foldertree* tail;
        foldertree* node;
        // Appends at the tail to keep order, or makes the node the head of an empty list; the
        // dialog argument is not read.
        if (*strPassedList != null)
        {
            tail = *strPassedList;
            while (*(foldertree**)((byte*)tail + 40) != null)
            {
                tail = *(foldertree**)((byte*)tail + 40);
            }
            node = (foldertree*)malloc(44u);
            if (node == null)
            {
                // Returns 0 on allocation failure without touching the list.
                return 0;
            }
            *(int*)node = (int)mailboxid;
            *(int*)((byte*)node + 4) = mailboxname != null ? (int)mailboxname : 0;
            *(int*)((byte*)node + 12) = folderid != null ? (int)folderid : 0;
            *(int*)((byte*)node + 16) = foldername != null ? (int)foldername : 0;
            *(int*)((byte*)node + 20) = foldertype != null ? (int)foldertype : 0;
            *(int*)((byte*)node + 24) = hItem != null ? (int)hItem : 0;
            *(int*)((byte*)node + 28) = path != null ? (int)path : 0;
            *(int*)((byte*)node + 8) = (int)MailBoxShortName;
            *(int*)((byte*)node + 32) = depth;
            *(int*)((byte*)node + 36) = record_number;
            *(int*)((byte*)node + 40) = 0;
            *(foldertree**)((byte*)tail + 40) = node;
        }
        else
        {
            node = (foldertree*)malloc(44u);
            if (node == null)
            {
                return 0;
            }
            *(int*)node = (int)mailboxid;
            *(int*)((byte*)node + 4) = mailboxname != null ? (int)mailboxname : 0;
            *(int*)((byte*)node + 12) = folderid != null ? (int)folderid : 0;
            *(int*)((byte*)node + 16) = foldername != null ? (int)foldername : 0;
            *(int*)((byte*)node + 20) = foldertype != null ? (int)foldertype : 0;
            *(int*)((byte*)node + 24) = hItem != null ? (int)hItem : 0;
            *(int*)((byte*)node + 28) = path != null ? (int)path : 0;
            *(int*)((byte*)node + 8) = (int)MailBoxShortName;
            *(int*)((byte*)node + 32) = depth;
            *(int*)((byte*)node + 36) = record_number;
            *(int*)((byte*)node + 40) = 0;
            *strPassedList = node;
        }
        return 1;
    }

    internal unsafe static int addFolderHeaderData(FolderHeaderData** strPassedList, char* mailid, char* mailtype, char* from, char* subject, char* date, char* attachment)
    {
        FolderHeaderData* tail;
        FolderHeaderData* node;
        // Appends a 28-byte node with its next link at offset 24, or makes it the head of an empty
        // list; a return of 0 means malloc failed and the list is unchanged.
        if (*strPassedList != null)
        {
            tail = *strPassedList;
            while (*(FolderHeaderData**)((byte*)tail + 24) != null)
            {
                tail = *(FolderHeaderData**)((byte*)tail + 24);
            }
            node = (FolderHeaderData*)malloc(28u);
            if (node == null)
            {
                return 0;
            }
            *(int*)node = (int)mailid;
            *(int*)((byte*)node + 4) = (int)mailtype;
            *(int*)((byte*)node + 8) = (int)from;
            *(int*)((byte*)node + 12) = (int)subject;
            *(int*)((byte*)node + 16) = (int)date;
            *(int*)((byte*)node + 20) = (int)attachment;
            *(int*)((byte*)node + 24) = 0;
            *(FolderHeaderData**)((byte*)tail + 24) = node;
        }
        else
        {
            node = (FolderHeaderData*)malloc(28u);
            if (node == null)
            {
                return 0;
            }
            *(int*)node = (int)mailid;
            *(int*)((byte*)node + 4) = (int)mailtype;
            *(int*)((byte*)node + 8) = (int)from;
            *(int*)((byte*)node + 12) = (int)subject;
            *(int*)((byte*)node + 16) = (int)date;
            *(int*)((byte*)node + 20) = (int)attachment;
            *(int*)((byte*)node + 24) = 0;
            *strPassedList = node;
        }
        return 1;
    }

    internal unsafe static void FreeLists(CEDBExportDlg* dialog)
    {
        MessageBodyList2010* nextBody;
        MessageAttachmentList2010* nextAttachment;
        folderTree2010* nextFolder2010;
        folderTree1* nextFolder1;
        MessageHeaderList2010* nextHeader;
        tempFolder* nextTempFolder;
        tempFolderMsgView* nextMsgView;
        tempFolderBody* nextFolderBody;
        tempFolderMsgHeader* nextMsgHeader;
        // Each loop reads the next link before freeing the node, then moves the global head
        // forward, so each head ends as null and a later call finds nothing to free. Only the
        // nodes are freed, not the strings they point to.
        if (tempFolderDump != null)
        {
            tempFolder* next;
            do
            {
                next = *(tempFolder**)((byte*)tempFolderDump + 16);
                free((void*)tempFolderDump);
                tempFolderDump = next;
            }
            while (next != null);
        }
        if (tempFolderMsgHeaderDump != null)
        {
            do
            {
                nextMsgHeader = *(tempFolderMsgHeader**)((byte*)tempFolderMsgHeaderDump + 16);
                free((void*)tempFolderMsgHeaderDump);
                tempFolderMsgHeaderDump = nextMsgHeader;
            }
            while (nextMsgHeader != null);
        }
        if (tempFolderBodyDump != null)
        {
            do
            {
                nextFolderBody = *(tempFolderBody**)((byte*)tempFolderBodyDump + 16);
                free((void*)tempFolderBodyDump);
                tempFolderBodyDump = nextFolderBody;
            }
            while (nextFolderBody != null);
        }
        if (tempFolderMsgViewDump != null)
        {
            do
            {
                nextMsgView = *(tempFolderMsgView**)((byte*)tempFolderMsgViewDump + 28);
                free((void*)tempFolderMsgViewDump);
                tempFolderMsgViewDump = nextMsgView;
            }
            while (nextMsgView != null);
        }
        // tempFolderDump is already null after the first loop, so this block finds the list empty.
        if (tempFolderDump != null)
        {
            do
            {
                nextTempFolder = *(tempFolder**)((byte*)tempFolderDump + 16);
                free((void*)tempFolderDump);
                tempFolderDump = nextTempFolder;
            }
            while (nextTempFolder != null);
        }
        if (MessageHeaderList2010Dump != null)
        {
            do
            {
                nextHeader = *(MessageHeaderList2010**)((byte*)MessageHeaderList2010Dump + 40);
                free((void*)MessageHeaderList2010Dump);
                MessageHeaderList2010Dump = nextHeader;
            }
            while (nextHeader != null);
        }
        if (folderTree1Dump != null)
        {
            do
            {
                // folderTree1 nodes link to the next node through offset 28.
                nextFolder1 = *(folderTree1**)((byte*)folderTree1Dump + 28);
                free((void*)folderTree1Dump);
                folderTree1Dump = nextFolder1;
            }
            while (nextFolder1 != null);
        }
        if (folderTree2010Dump != null)
        {
            do
            {
                nextFolder2010 = *(folderTree2010**)((byte*)folderTree2010Dump + 32);
                free((void*)folderTree2010Dump);
                folderTree2010Dump = nextFolder2010;
            }
            while (nextFolder2010 != null);
        }
        if (MessageAttachmentList2010Dump != null)
        {
            do
            {
                nextAttachment = *(MessageAttachmentList2010**)((byte*)MessageAttachmentList2010Dump + 28);
                free((void*)MessageAttachmentList2010Dump);
                MessageAttachmentList2010Dump = nextAttachment;
            }
            while (nextAttachment != null);
        }
        if (MessageBodyList2010Dump != null)
        {
            do
            {
                nextBody = *(MessageBodyList2010**)((byte*)MessageBodyList2010Dump + 24);
                free((void*)MessageBodyList2010Dump);
                MessageBodyList2010Dump = nextBody;
            }
            while (nextBody != null);
        }
    }

    internal unsafe static void DestroySortStringArray(CSortStringArray* array)
    {
        // Runs the CStringArray destructor on the sort array in place.
        CStringArray_Destructor((CStringArray*)array);
    }
}
