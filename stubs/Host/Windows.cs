// Stand-in for the host: Windows with its MFC, ATL, C++ library and C runtime, which cannot be had
// here. Only the calls that Module1 makes, under the names it calls them by. Memory comes from the C
// library's heap; windows are kept in memory and keep what is asked of them (tree and list items,
// text, progress position), so that the module's code runs as it would against the real ones.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

internal sealed class Window
{
    public bool Enabled = true;
    public string Text;
    public int Position;
    public readonly List<uint> Messages = new List<uint>();
    public readonly Dictionary<int, int> Controls = new Dictionary<int, int>();
    public readonly List<TreeItem> Roots = new List<TreeItem>();
    public readonly List<List<string>> ListItems = new List<List<string>>();
}

internal sealed class TreeItem
{
    public int Handle;
    public string Text;
    public uint State;
    public TreeItem Parent;
    public List<TreeItem> Siblings;
    public readonly List<TreeItem> Children = new List<TreeItem>();
}

internal sealed class CArchiveException : Exception
{
    public readonly int m_cause;

    public CArchiveException(int cause) : base("CArchive exception, cause " + cause)
    {
        m_cause = cause;
    }
}

internal partial class Module1
{
    internal static readonly Dictionary<int, Window> windows = new Dictionary<int, Window>();
    internal static readonly Dictionary<int, TreeItem> treeItems = new Dictionary<int, TreeItem>();
    internal static readonly List<string> shownMessageBoxes = new List<string>();
    private static readonly List<IntPtr> exitCleanups = new List<IntPtr>();
    private static int nextHandle = 0x10000;
    private static uint lastError;
    private static int currentCursor;

    [DllImport("libc")] private static extern unsafe void* malloc(UIntPtr size);
    [DllImport("libc")] private static extern unsafe void* calloc(UIntPtr count, UIntPtr size);
    [DllImport("libc")] private static extern unsafe void* realloc(void* p, UIntPtr size);
    [DllImport("libc", EntryPoint = "free")] private static extern unsafe void cfree(void* p);
    [DllImport("libc")] private static extern unsafe UIntPtr malloc_usable_size(void* p);
    [DllImport("libc")] private static extern unsafe void* dlopen(string file, int mode);

    internal static unsafe void* malloc(uint size) => malloc((UIntPtr)size);
    internal static unsafe void* calloc(uint count, uint size) => calloc((UIntPtr)count, (UIntPtr)size);
    internal static unsafe void free(void* p) => cfree(p);
    internal static unsafe void free(uint p) => cfree((void*)p);
    internal static unsafe void delete(void* p) => cfree(p);
    internal static unsafe void delete(int p) => cfree((void*)p);

    /// <summary>
    /// The CRT's _recalloc returns null when count times size overflows; this stub multiplies in
    /// uint, so the product can wrap.
    /// </summary>
    internal static unsafe void* _recalloc(void* p, uint count, uint size)
    {
        uint old = p == null ? 0u : (uint)malloc_usable_size(p);
        byte* result = (byte*)realloc(p, (UIntPtr)(count * size));
        for (uint i = old; result != null && i < count * size; i++)
        {
            result[i] = 0;
        }
        return result;
    }

    /// <summary>
    /// HeapFree ignores the heap handle and flags, frees through the C library and always reports
    /// success.
    /// </summary>
    internal static unsafe void* GetProcessHeap() => (void*)1;
    internal static unsafe int HeapFree(void* heap, uint flags, void* p) { cfree(p); return 1; }
    internal static unsafe int HeapFree(void* heap, uint flags, uint p) { cfree((void*)p); return 1; }
    internal static uint GetLastError() => lastError;

    internal static unsafe void Clear(byte* bytes, uint count)
    {
        for (uint i = 0; i < count; i++) bytes[i] = 0;
    }

    internal static void _invalid_parameter_noinfo() => throw new ArgumentException("invalid parameter");
    internal static void AfxThrowMemoryException() => throw new OutOfMemoryException();
    internal static void AfxThrowInvalidArgException() => throw new ArgumentException();
    internal static void AfxThrowOleException(int hr) => throw new COMException("OLE error", hr);
    internal static void AfxThrowArchiveException(int cause, int fileName) => throw new CArchiveException(cause);
    internal static void AtlThrow(int hr) => throw new COMException("ATL error", hr);

    internal static unsafe int _atexit_m(delegate*<void> cleanup)
    {
        if (exitCleanups.Count == 0)
        {
            AppDomain.CurrentDomain.ProcessExit += (s, e) =>
            {
                for (int i = exitCleanups.Count - 1; i >= 0; i--)
                {
                    ((delegate*<void>)exitCleanups[i])();
                }
            };
        }
        exitCleanups.Add((IntPtr)cleanup);
        return 0;
    }

    // C runtime strings. The _s functions return errno: 22 EINVAL, 34 ERANGE.
    internal static unsafe int lstrlenW(char* s)
    {
        int n = 0;
        while (s != null && s[n] != 0) n++;
        return n;
    }

    internal static unsafe int wcsncmp(char* a, char* b, uint count)
    {
        for (uint i = 0; i < count; i++)
        {
            if (a[i] != b[i] || a[i] == 0) return a[i] - b[i];
        }
        return 0;
    }

    internal static unsafe int _wcsnicmp(char* a, char* b, uint count)
    {
        for (uint i = 0; i < count; i++)
        {
            char x = char.ToLowerInvariant(a[i]), y = char.ToLowerInvariant(b[i]);
            if (x != y || x == 0) return x - y;
        }
        return 0;
    }

    internal static unsafe int _wcslwr_s(char* s, uint size)
    {
        // The CRT's _s functions call the invalid parameter handler before returning EINVAL, which
        // by default ends the process; these stubs only return the code.
        if (s == null) return 22;
        uint n = 0;
        while (n < size && s[n] != 0) n++;
        if (n == size)
        {
            if (size > 0) s[0] = '\0';
            return 22;
        }
        for (uint i = 0; i < n; i++) s[i] = char.ToLowerInvariant(s[i]);
        return 0;
    }

    internal static unsafe char* crt_wcsrchr(char* s, char c)
    {
        char* found = null;
        for (; ; s++)
        {
            if (*s == c) found = s;
            if (*s == 0) return found;
        }
    }

    internal static unsafe char* crt_wcsstr(char* s, char* sub)
    {
        int n = lstrlenW(sub);
        for (; ; s++)
        {
            if (wcsncmp(s, sub, (uint)n) == 0) return s;
            if (*s == 0) return null;
        }
    }

    internal static unsafe int memcpy_s(void* dst, uint dstSize, void* src, uint count)
    {
        if (count == 0) return 0;
        if (dst == null) return 22;
        if (src == null || count > dstSize)
        {
            Clear((byte*)dst, dstSize);
            return src == null ? 22 : 34;
        }
        Buffer.MemoryCopy(src, dst, dstSize, count);
        return 0;
    }

    internal static unsafe int memmove_s(void* dst, uint dstSize, void* src, uint count)
    {
        if (count == 0) return 0;
        if (dst == null || src == null) return 22;
        if (count > dstSize) return 34;
        Buffer.MemoryCopy(src, dst, dstSize, count);
        return 0;
    }

    internal static unsafe int WideCharToMultiByte(uint codePage, uint flags, char* source, int chars, int target, int targetSize, int defaultChar, int usedDefault)
    {
        Encoding encoding;
        try
        {
            // Code pages 0 to 3 map to Encoding.Default, UTF-8 on .NET Core rather than the ANSI
            // or OEM page; flags and default-character arguments are ignored.
            encoding = codePage <= 3 ? Encoding.Default : Encoding.GetEncoding((int)codePage);
        }
        catch (Exception e) when (e is NotSupportedException || e is ArgumentException)
        {
            lastError = 87;
            return 0;
        }
        // A chars of -1, which Windows reads as a null-terminated string, makes GetByteCount throw
        // here.
        int size = encoding.GetByteCount(source, chars);
        if (targetSize == 0) return size;
        if (size > targetSize)
        {
            lastError = 122;
            return 0;
        }
        return encoding.GetBytes(source, chars, (byte*)target, targetSize);
    }

    internal static unsafe int DeleteFileW(char* fileName)
    {
        string path = new string(fileName);
        if (!File.Exists(path))
        {
            lastError = 2;
            return 0;
        }
        File.Delete(path);
        return 1;
    }

    internal static unsafe HINSTANCE__* GetModuleHandleW(char* name) => (HINSTANCE__*)dlopen(new string(name), 1 | 4);
    internal static unsafe HINSTANCE__* LoadLibraryW(char* name) => (HINSTANCE__*)dlopen(new string(name), 1);

    internal static unsafe int VariantClear(tagVARIANT* variant)
    {
        if (*(ushort*)variant == 8)
        {
            // Only a VT_BSTR (8) value is freed; any other type is just marked VT_EMPTY without
            // releasing what it holds.
            Marshal.FreeBSTR((IntPtr)(*(int*)((byte*)variant + 8)));
        }
        *(ushort*)variant = 0;
        return 0;
    }

    // Windows: handles are keys of the window table; a CWnd keeps its handle at offset 32.
    internal static Window NewWindow(out int handle)
    {
        handle = nextHandle += 4;
        return windows[handle] = new Window();
    }

    private static unsafe Window WindowOf(void* wnd) => windows[*(int*)((byte*)wnd + 32)];

    internal static unsafe int IsWindow(HWND__* hwnd) => windows.ContainsKey((int)hwnd) ? 1 : 0;

    internal static unsafe int EnableWindow(HWND__* hwnd, int enable)
    {
        Window window = windows[(int)hwnd];
        int wasDisabled = window.Enabled ? 0 : 1;
        window.Enabled = enable != 0;
        return wasDisabled;
    }

    internal static int SetCursor(int cursor)
    {
        int previous = currentCursor;
        currentCursor = cursor;
        return previous;
    }

    internal static unsafe int SetRect(tagRECT* rect, int left, int top, int right, int bottom)
    {
        int* r = (int*)rect;
        r[0] = left; r[1] = top; r[2] = right; r[3] = bottom;
        return 1;
    }

    /// <summary>
    /// Only COLOR_BTNFACE (15) gets a colour; every other index gives black.
    /// </summary>
    internal static uint GetSysColor(int index) => index == 15 ? 0x00F0F0F0u : 0u;

    internal static unsafe int MessageBoxW(HWND__* hwnd, char* text, char* caption, uint type)
    {
        // Shows nothing: the caption and text are recorded and the result is always 1, IDOK,
        // whatever buttons the type asks for.
        shownMessageBoxes.Add((caption == null ? "Error" : new string(caption)) + "|" + new string(text));
        return 1;
    }

    internal static unsafe int DispatchMessageW(tagMSG* msg)
    {
        int* m = (int*)msg;
        return windows.ContainsKey(m[0]) ? SendMessageW(m[0], (uint)m[1], (uint)m[2], m[3]) : 0;
    }

    internal static unsafe int SendMessageW(int hwnd, uint message, uint wParam, void* lParam) => SendMessageW(hwnd, message, wParam, (int)lParam);

    internal static unsafe int SendMessageW(HWND__* hwnd, uint message, uint wParam, int lParam) => SendMessageW((int)hwnd, message, wParam, lParam);

    internal static unsafe int SendMessageW(int hwnd, uint message, uint wParam, int lParam)
    {
        // A handle not in the table throws KeyNotFoundException, where Windows would fail the
        // call; messages not listed below are only recorded and give 0.
        Window window = windows[hwnd];
        window.Messages.Add(message);
        switch (message)
        {
            case 4362: // TVM_GETNEXTITEM: 0 root, 1 next, 3 parent, 4 child
                if (wParam == 0) return window.Roots.Count == 0 ? 0 : window.Roots[0].Handle;
                TreeItem item = treeItems[lParam];
                if (wParam == 3) return item.Parent == null ? 0 : item.Parent.Handle;
                if (wParam == 4) return item.Children.Count == 0 ? 0 : item.Children[0].Handle;
                int next = item.Siblings.IndexOf(item) + 1;
                return wParam == 1 && next < item.Siblings.Count ? item.Siblings[next].Handle : 0;
            case 4105: // LVM_DELETEALLITEMS
                window.ListItems.Clear();
                return 1;
            case 4173: // LVM_INSERTITEMW: iItem at 4, pszText at 20
                int index = Math.Min(*(int*)(lParam + 4), window.ListItems.Count);
                window.ListItems.Insert(index, new List<string> { new string(*(char**)(lParam + 20)) });
                return index;
            case 4172: // LVM_SETITEMW: iItem at 4, iSubItem at 8, pszText at 20
                List<string> row = window.ListItems[*(int*)(lParam + 4)];
                int sub = *(int*)(lParam + 8);
                while (row.Count <= sub) row.Add("");
                row[sub] = new string(*(char**)(lParam + 20));
                return 1;
            case 1097: // EM_STREAMIN: dwCookie at 0, dwError at 4, pfnCallback at 8
                byte[] buffer = new byte[4096];
                MemoryStream text = new MemoryStream();
                var callback = (delegate* unmanaged[Stdcall]<int, byte*, int, int*, int>)(*(int*)(lParam + 8));
                int read;
                fixed (byte* b = buffer)
                {
                    do
                    {
                        read = 0;
                        *(int*)(lParam + 4) = callback(*(int*)lParam, b, buffer.Length, &read);
                        text.Write(buffer, 0, read);
                    }
                    while (read > 0 && *(int*)(lParam + 4) == 0);
                }
                // Bytes are decoded as plain text in UTF-16 for SF_UNICODE (16), else
                // Encoding.Default; RTF markup is not parsed.
                window.Text = ((wParam & 16) != 0 ? Encoding.Unicode : Encoding.Default).GetString(text.ToArray());
                return window.Text.Length;
            case 2262: // the progress window's text
                window.Text = new string((char*)lParam);
                return 1;
            case 2263: // the progress window's position
                window.Position = (int)wParam;
                return 1;
        }
        return 0;
    }
}
