using System.Runtime.InteropServices;
using System.Text;

internal partial class Module1
{
    // The export's list heads that FreeLists empties, and the value buffers that FreeValueBuffers frees.
    internal static unsafe tempFolder* tempFolderDump;
    internal static unsafe tempFolderMsgHeader* tempFolderMsgHeaderDump;
    internal static unsafe tempFolderBody* tempFolderBodyDump;
    internal static unsafe tempFolderMsgView* tempFolderMsgViewDump;
    internal static unsafe MessageHeaderList2010* MessageHeaderList2010Dump;
    internal static unsafe folderTree1* folderTree1Dump;
    internal static unsafe folderTree2010* folderTree2010Dump;
    internal static unsafe MessageAttachmentList2010* MessageAttachmentList2010Dump;
    internal static unsafe MessageBodyList2010* MessageBodyList2010Dump;
    internal static unsafe char* value_string;
    internal static unsafe byte* binary_data;

    // The message maps of browsefile, CFolderTreeCtrl1, CAboutDlg, CEDBExportDlg and CSplitterControl,
    // and browsefile's runtime class; each is made on first use and released by its exit cleanup.
    private static unsafe AFX_MSGMAP* browsefileMap, folderTreeMap, aboutMap, exportDlgMap, splitterMap;
    private static unsafe CRuntimeClass* browsefileClass;

    // An AFX_MSGMAP: the base map getter, then the entries, here only the 24-byte end entry.
    private static unsafe AFX_MSGMAP* MessageMap(ref AFX_MSGMAP* map)
    {
        if (map == null)
        {
            map = (AFX_MSGMAP*)calloc(32u, 1u);
            *(int*)((byte*)map + 4) = (int)map + 8;
        }
        return map;
    }

    private static unsafe void Release<T>(ref T* block) where T : unmanaged
    {
        free(block);
        block = null;
    }

    internal static unsafe AFX_MSGMAP* browsefile_GetThisMessageMap() => MessageMap(ref browsefileMap);
    internal static unsafe AFX_MSGMAP* CFolderTreeCtrl1_GetThisMessageMap() => MessageMap(ref folderTreeMap);
    internal static unsafe AFX_MSGMAP* CAboutDlg_GetThisMessageMap() => MessageMap(ref aboutMap);
    internal static unsafe AFX_MSGMAP* CEDBExportDlg_GetThisMessageMap() => MessageMap(ref exportDlgMap);
    internal static unsafe AFX_MSGMAP* CSplitterControl_GetThisMessageMap() => MessageMap(ref splitterMap);

    // A CRuntimeClass: class name, object size, schema 0xFFFF, then the creation and base class links.
    internal static unsafe CRuntimeClass* browsefile_GetThisClass()
    {
        if (browsefileClass == null)
        {
            byte[] name = Encoding.ASCII.GetBytes("browsefile\0");
            browsefileClass = (CRuntimeClass*)calloc(28u + (uint)name.Length, 1u);
            Marshal.Copy(name, 0, (System.IntPtr)((byte*)browsefileClass + 28), name.Length);
            *(int*)browsefileClass = (int)browsefileClass + 28;
            *(int*)((byte*)browsefileClass + 8) = 0xFFFF;
        }
        return browsefileClass;
    }

    internal static unsafe void ReleaseBrowseFileMessageMap() => Release(ref browsefileMap);
    internal static unsafe void ReleaseFolderTreeMessageMap() => Release(ref folderTreeMap);
    internal static unsafe void ReleaseAboutDlgMessageMap() => Release(ref aboutMap);
    internal static unsafe void ReleaseExportDlgMessageMap() => Release(ref exportDlgMap);
    internal static unsafe void ReleaseSplitterMessageMap() => Release(ref splitterMap);
    internal static unsafe void ReleaseBrowseFileRuntimeClass() => Release(ref browsefileClass);

    /// <summary>
    /// Checks one tree item, the counterpart of UncheckItem: state image 1 becomes image 2 and the
    /// item is shown in bold.
    /// </summary>
    internal static unsafe void CheckItem(CFolderTreeCtrl1* tree, _TREEITEM* hItem)
    {
        uint state = CTreeCtrl_GetItemState((CTreeCtrl*)tree, hItem, uint.MaxValue) & 0xFFFFEFFFu | 0x2000u;
        CTreeCtrl_SetItem((CTreeCtrl*)tree, hItem, 8u, null, 0, 0, state, uint.MaxValue, 0);
        CTreeCtrl_SetItem((CTreeCtrl*)tree, hItem, 8u, null, 0, 0, 16u, 16u, 0);
    }

    /// <summary>
    /// Swaps the strings at index and index + 1 of the sort array when they are out of order, and
    /// returns 1 when it swapped.
    /// </summary>
    internal static unsafe int CompareAndSwap(CSortStringArray* array, int index)
    {
        ATL.CStringT* first = GetStringAt((CStringArray*)array, index);
        ATL.CStringT* second = GetStringAt((CStringArray*)array, index + 1);
        if (CStringT_Compare(first, *(char**)second) <= 0)
        {
            return 0;
        }
        int swap = *(int*)first;
        *(int*)first = *(int*)second;
        *(int*)second = swap;
        return 1;
    }

    [DllImport("libesedb.so.1")]
    private static extern unsafe int libesedb_file_open(int file, byte* filename, int access_flags, int** error);

    [DllImport("libesedb.so.1")]
    internal static extern unsafe int libesedb_file_close(int file, int** error);

    // libesedb has no wide form on this system: the UTF-16 name is handed on as UTF-8.
    internal static unsafe int libesedb_file_open_wide(int file, char* filename, int access_flags, int** error)
    {
        byte[] name = Encoding.UTF8.GetBytes(new string(filename) + "\0");
        fixed (byte* utf8 = name)
        {
            return libesedb_file_open(file, utf8, access_flags, error);
        }
    }
}
