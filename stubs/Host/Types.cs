// Stand-in for the host's types: Windows, MFC, ATL and the C++ library. The code reaches them only
// through pointers and byte offsets, so each is a plain declaration.
internal struct CWnd { }
internal struct CDialog { }
internal struct CTreeCtrl { }
internal struct CListCtrl { }
internal struct CRichEditCtrl { }
internal struct CObject { }
internal struct CArchive { }
internal struct CDataExchange { }
internal struct CDumpContext { }
internal struct CRuntimeClass { }
internal struct AFX_MSGMAP { }
internal struct CStringArray { }
internal struct CStdioFile { }
internal struct CWinApp { }
internal struct CUPDialog { }
internal struct COleVariant { }
internal struct CDllIsolationWrapperBase { }
internal struct HWND__ { }
internal struct HICON__ { }
internal struct HINSTANCE__ { }
internal struct _TREEITEM { }
internal struct __POSITION { }
internal struct tagRECT { }
/// <summary>
/// Empty here, while the Windows MSG holds hwnd, message, wParam, lParam, time and pt;
/// DispatchMessageW reads the first four as ints from the pointer.
/// </summary>
internal struct tagMSG { }
internal struct tagNMHDR { }
internal struct tagLVITEMW { }
internal struct _editstream { }
internal struct tagVARIANT { }
internal struct ArgumentArray { }
internal struct IntArray { }
internal struct CPath { internal struct CArgument { } }
internal struct IntList { internal struct CNode { } }
internal struct StringList { internal struct CNode { } }
internal struct RecordsHandle { }
internal struct FolderTreeHandle { }

namespace ATL
{
    internal struct CStringT { }
    internal struct CSimpleStringT { }
    internal struct CW2AEX { }
    internal struct CAtlRegExp { internal struct INSTRUCTION { } }
    internal struct CAtlREMatchContext { internal struct MatchGroup { } }
    internal struct CheckpointPtr { }
    internal struct MatchGroupPtr { }
    internal struct PointerArray { }
    internal struct InstructionArray { }
}

namespace std
{
    internal struct String { }
    internal struct WString { }
    internal struct StringVector { }
    internal struct WStringVector { }
    internal struct fy { }
    internal struct StringAllocator { }
    internal struct ga { }
    internal struct WStringAllocator { }
    internal struct gc { }
    internal struct gd { }
    internal struct ge { internal struct _Node { } }
    internal struct gg { }
    internal struct ia { }
    internal struct WStringVectorIterator { }
    internal struct logic_error { }
}
