/*
 * Drives the dialog code through the module's window table: anchor map bookkeeping when a window
 * rectangle changes, a progress dialog whose updates can be switched off, and the wiring of the
 * export dialog with its child controls, message maps, message boxes, cursors and teardown. Window
 * handles are read at offset 32 of each CWnd and looked up in Module1.windows to observe the
 * effect of each call.
 */
using Xunit;

namespace EDBExport.Tests
{
    public unsafe class DialogTests
    {
        [Fact]
        public void AnchorMapRecordsTheWindowRectChange()
        {
            CBPCtrlAnchorMap* map = (CBPCtrlAnchorMap*)Memory.Block(12400);
            *(int*)((byte*)map + 44) = 7;
            // Offset 44 is preset to 7 so the next check proves the constructor zeroes it; the
            // constructor also stores 0x00F0F0F0 at 12368.
            Module1.ConstructAnchorMap(map);
            Assert.Equal(0, *(int*)((byte*)map + 44));
            Assert.Equal(0x00F0F0F0, *(int*)((byte*)map + 12368));
            // The map's first 16 bytes serve as its current rectangle: left 10, top 5, right 110,
            // bottom 50, so 100 wide and 45 high.
            int* rect = (int*)map;
            rect[0] = 10; rect[1] = 5; rect[2] = 110; rect[3] = 50;
            int* next = (int*)Memory.Block(16);
            next[0] = 20; next[1] = 5; next[2] = 140; next[3] = 50;
            // The new rectangle is 120 wide and still 45 high: left moves by 10 and right by 30.
            Module1.SetAnchorWindowRect(map, (tagRECT*)next);
            // Offset 20 receives the new left, 20.
            Assert.Equal(20, *(int*)((byte*)map + 20));
            Assert.Equal(64 | 128, *(int*)((byte*)map + 52));
            // Offset 56 holds 20, equal to 120 − 100, and offset 60 holds 0, matching the
            // unchanged height.
            Assert.Equal(20, *(int*)((byte*)map + 56));
            Assert.Equal(0, *(int*)((byte*)map + 60));
            Assert.Equal(20, *(int*)((byte*)map + 44));
            // A null rectangle is ignored and leaves offset 44 at 20.
            Module1.SetAnchorWindowRect(map, null);
            Assert.Equal(20, *(int*)((byte*)map + 44));
        }

        [Fact]
        public void ProgressDialogShowsTextAndPositionUntilStopped()
        {
            szProgressDialog* dialog = (szProgressDialog*)Memory.Block(200);
            // Template 130 creates the window, whose handle is then read from offset 32.
            Module1.CreateDialog((CDialog*)dialog, 130, null);
            HWND__* hwnd = *(HWND__**)((byte*)dialog + 32);
            _CUPDialogUserProcData* data = (_CUPDialogUserProcData*)Memory.Block(16);
            *(HWND__**)data = hwnd;
            // The user data's first field is the window handle that both progress setters update.
            Module1.SetProgressText(data, Memory.Text("Exporting Inbox"));
            Module1.SetProgressPos(data, 40);
            Window window = Module1.windows[(int)hwnd];
            Assert.Equal("Exporting Inbox", window.Text);
            Assert.Equal(40, window.Position);
            *((byte*)data + 9) = 1;
            // With the byte at offset 9 set to 1 both setters drop their input, so text and
            // position keep their earlier values.
            Module1.SetProgressText(data, Memory.Text("dropped"));
            Module1.SetProgressPos(data, 90);
            Assert.Equal("Exporting Inbox", window.Text);
            Assert.Equal(40, window.Position);

            // Message 272 returns 1.
            Assert.Equal(1, Module1.ProgressDialogProc(dialog, hwnd, 272u, 0u, 0, 0));
            // Message 273 with command 1076 returns 0 and sends nothing; with 1075 it returns 1
            // and sends message 2264 to the window.
            Assert.Equal(0, Module1.ProgressDialogProc(dialog, hwnd, 273u, 1076u, 0, 0));
            Assert.DoesNotContain(2264u, window.Messages);
            Assert.Equal(1, Module1.ProgressDialogProc(dialog, hwnd, 273u, 1075u, 0, 0));
            Assert.Contains(2264u, window.Messages);

            // After destruction the byte at 9 is cleared again, so the next update runs against a
            // window that no longer exists; it must not fail, and IsWindow confirms the handle is
            // gone.
            Module1.DestroyProgressDialog(dialog);
            *((byte*)data + 9) = 0;
            Module1.SetProgressPos(data, 90);
            Assert.Equal(0, Module1.IsWindow(hwnd));
        }

        [Fact]
        public void DialogPlumbingJoinsWindowsAndMaps()
        {
            // TreeTests.Dialog builds the export dialog; its tree control lies at byte 14048.
            CEDBExportDlg* dialog = TreeTests.Dialog();
            CWnd* tree = (CWnd*)((byte*)dialog + 14048);
            HWND__* hwnd = Module1.GetSafeHwnd(tree);
            Assert.Equal(1, Module1.IsWindow(hwnd));
            // A null CWnd yields a null handle.
            Assert.True(Module1.GetSafeHwnd(null) == null);
            // Disable and Enable toggle the Enabled flag recorded for the tree's window.
            Module1.Disable(tree);
            Assert.False(Module1.windows[(int)hwnd].Enabled);
            Module1.Enable(tree);
            Assert.True(Module1.windows[(int)hwnd].Enabled);

            browsefile* browse = (browsefile*)Memory.Block(200);
            // Template 200 creates the browse dialog; the data exchange object points back to it
            // at offset 4.
            Module1.CreateDialog((CDialog*)browse, 200, null);
            CDataExchange* exchange = (CDataExchange*)Memory.Block(16);
            *(int*)((byte*)exchange + 4) = (int)browse;
            // The exchange creates the child control at offset 120 of the dialog, so it has a live
            // window afterwards.
            Module1.DoDataExchange(browse, exchange);
            Assert.Equal(1, Module1.IsWindow(Module1.GetSafeHwnd((CWnd*)((byte*)browse + 120))));
            // Null dialogs passed to the other exchange overloads must return without error.
            Module1.DoDataExchange((CAboutDlg*)null, exchange);
            Module1.DoDataExchange((CWnd*)null, exchange);

            // Each class returns one fixed map, distinct from the maps of other classes.
            Assert.True(Module1.GetMessageMap(browse) == Module1.GetMessageMap(browse));
            Assert.True(Module1.GetMessageMap(browse) != Module1.GetMessageMap(dialog));
            Assert.True(Module1.GetMessageMap((CFolderTreeCtrl1*)tree) != Module1.GetMessageMap((CAboutDlg*)null));
            Assert.True(Module1.GetMessageMap((CSplitterControl*)null) != null);
            // The runtime class record starts with a pointer to its class name.
            Assert.Equal("browsefile", new string(*(sbyte**)Module1.GetThisRuntimeClass()));
            *(int*)((byte*)dialog + 12900) = 0x1234;
            // GetIcon returns the handle stored at offset 12900.
            Assert.Equal(0x1234, (int)Module1.GetIcon(dialog));

            Module1.shownMessageBoxes.Clear();
            // Message boxes are recorded as caption|text; a null caption is recorded as Error.
            Module1.ShowMessageBox((CWnd*)dialog, Memory.Text("Export done"), Memory.Text("EDB Export"), 0);
            Module1.MessageBox(null, Memory.Text("Nothing selected"), null, 0);
            Assert.Equal(new[] { "EDB Export|Export done", "Error|Nothing selected" }, Module1.shownMessageBoxes);

            int result = 5;
            // The notification result is forced to 0 whatever it held before.
            Module1.IgnoreNotification(dialog, null, &result);
            Assert.Equal(0, result);
            int* msg = (int*)Memory.Block(28);
            // MSG fields in order: window handle, message, then wParam.
            msg[0] = (int)hwnd; msg[1] = 256; msg[2] = 27;
            // Message 256 with wParam 27 is consumed with 1 and still reaches the window; with 65
            // it is passed on with 0.
            Assert.Equal(1, Module1.PreTranslateDialogMessage(dialog, (tagMSG*)msg));
            Assert.Contains(256u, Module1.windows[(int)hwnd].Messages);
            msg[2] = 65;
            Assert.Equal(0, Module1.PreTranslateDialogMessage(dialog, (tagMSG*)msg));

            CSplitterControl* splitter = (CSplitterControl*)Memory.Block(120);
            *(int*)((byte*)splitter + 108) = 77;
            // The splitter keeps its cursor handle at offset 108.
            Module1.OnSize(splitter, 0, 10, 10);
            // A third argument of 1 makes OnSetCursor apply the stored cursor and return 1, so
            // SetCursor(0) then returns 77 as the previous cursor; with 2 it returns 0.
            Assert.Equal(1, Module1.OnSetCursor(splitter, null, 1, 512));
            Assert.Equal(77, Module1.SetCursor(0));
            Assert.Equal(0, Module1.OnSetCursor(splitter, null, 2, 512));

            // Registering each cleanup routine must run without error.
            Module1.RegisterCleanup1(); Module1.RegisterCleanup2(); Module1.RegisterCleanup3();
            Module1.RegisterCleanup4(); Module1.RegisterExitCleanup(); Module1.RegisterSecondExitCleanup();

            // Destroying the tree control destroys its window; destroying the browse dialog clears
            // its handle.
            Module1.DestroyExplorer((CExplorer1*)tree);
            Assert.Equal(0, Module1.IsWindow(hwnd));
            Module1.DestroyBrowseFile(browse);
            Assert.True(Module1.GetSafeHwnd((CWnd*)browse) == null);
            HWND__* main = Module1.GetSafeHwnd((CWnd*)dialog);
            // Forwarding to the dialog handler tears down the main dialog window.
            Module1.ForwardToDialogHandler(dialog);
            Assert.Equal(0, Module1.IsWindow(main));
            // The remaining calls accept null and must simply return.
            Module1.DestroyExportApp(null);
            Module1.DestroyStdioFileEx(null);
            Module1.Serialize(null, null);
            Module1.AssertValid(null);
            Module1.Dump(null, null);
        }
    }
}
