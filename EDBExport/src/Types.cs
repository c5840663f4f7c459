// The program's own types. Module1 reaches them only through pointers and byte offsets.
internal struct CEDBExportDlg { }
/// <summary>
/// Every type here is empty, so its size says nothing about its layout; code casts a pointer to one
/// of these to byte* and reads its fields at fixed offsets.
/// </summary>
internal struct CEDBExportApp { }
internal struct CFolderTreeCtrl1 { }
internal struct CBPCtrlAnchorMap { }
internal struct CSortStringArray { }
internal struct CSplitterControl { }
internal struct CStdioFileEx { }
internal struct CAboutDlg { }
internal struct CExplorer1 { }
internal struct browsefile { }
internal struct szProgressDialog { }
internal struct _CUPDialogUserProcData { }
internal struct Splitter { }
internal struct aoBase64Encoder { }
internal struct export_handle { }
internal struct tempBody { }
/// <summary>
/// tempFolder, tempFolderBody, tempFolderMsgHeader and tempFolderMsgView are the node types behind
/// the list heads that Module1 keeps in its static Dump fields, along with the 2010 list types and
/// folderTree1.
/// </summary>
internal struct tempFolder { }
internal struct tempFolderBody { }
internal struct tempFolderMsgHeader { }
internal struct tempFolderMsgView { }
internal struct tempMailboxLoad { }
internal struct folderTree1 { }
internal struct folderTree2010 { }
internal struct foldertree { }
internal struct FolderHeaderData { }
internal struct MailBoxDetails { }
internal struct TableFile { }
internal struct MessageHeaderList2010 { }
internal struct MessageBodyList2010 { }
internal struct MessageAttachmentList2010 { }
internal struct _MsgTable { }
internal struct _AttachmentTable { }
internal struct libfvalue_value_entry { }
internal struct libfvalue_array { }

namespace BRIRETOCommonLibrary
{
    // Managed classes of the program's common library, used only as GCHandle targets.
    internal class kdsfbjkdgfgdbfdRecs2013 { }

    /// <summary>
    /// Like the struct types, these classes declare no members.
    /// </summary>
    internal class ExMailBoxFolderTreeClass { }
}
