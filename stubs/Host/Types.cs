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
internal struct tagMSG { }
internal struct tagNMHDR { }
internal struct tagLVITEMW { }
internal struct _editstream { }
internal struct tagVARIANT { }
internal struct be { }
internal struct gk { }
internal struct CPath { internal struct CArgument { } }
internal struct gi { internal struct CNode { } }
internal struct gj { internal struct CNode { } }
internal struct bc { }
internal struct bd { }

namespace ATL
{
    internal struct ak { }
    internal struct ba { }
    internal struct fv { }
    internal struct ib { internal struct INSTRUCTION { } }
    internal struct ic { internal struct MatchGroup { } }
    internal struct ie { }
    internal struct ih { }
    internal struct ii { }
    internal struct ij { }
}

namespace std
{
    internal struct az { }
    internal struct bb { }
    internal struct fu { }
    internal struct fw { }
    internal struct fy { }
    internal struct fz { }
    internal struct ga { }
    internal struct gb { }
    internal struct gc { }
    internal struct gd { }
    internal struct ge { internal struct _Node { } }
    internal struct gg { }
    internal struct ia { }
    internal struct ig { }
    internal struct logic_error { }
}
