using System;
using System.Runtime.InteropServices;
using System.Text;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EDBExport.Tests
{
    // Lays out memory as the module's comments describe: zeroed blocks, UTF-16 strings, CStrings
    // (a pointer to the text) and 28-byte std strings.
    internal static unsafe class Memory
    {
        public static byte* Block(int bytes)
        {
            byte* block = (byte*)Marshal.AllocHGlobal(bytes);
            for (int i = 0; i < bytes; i++) block[i] = 0;
            return block;
        }

        public static char* Text(string text) => (char*)Marshal.StringToHGlobalUni(text);

        public static ATL.CStringT* CString(string text)
        {
            ATL.CStringT* str = (ATL.CStringT*)Block(4);
            *(char**)str = Text(text);
            return str;
        }

        public static string Read(ATL.CStringT* str) => new string(*(char**)str);

        public static byte* Utf8(string text) => (byte*)Marshal.StringToHGlobalAnsi(text);

        // A std::string (wide false) or std::wstring laid at target: inline text at 4 while it fits in
        // 16 bytes, length at 20, capacity at 24.
        public static void StdString(byte* target, string text, bool wide)
        {
            byte[] bytes = (wide ? Encoding.Unicode : Encoding.ASCII).GetBytes(text + "\0");
            byte* buffer = bytes.Length > 16 ? Block(bytes.Length) : target + 4;
            Marshal.Copy(bytes, 0, (IntPtr)buffer, bytes.Length);
            if (bytes.Length > 16) *(byte**)(target + 4) = buffer;
            *(int*)(target + 20) = text.Length;
            *(int*)(target + 24) = bytes.Length > 16 ? text.Length : (wide ? 7 : 15);
        }

        public static string ReadStd(byte* s, bool wide)
        {
            int length = *(int*)(s + 20);
            byte* text = *(int*)(s + 24) * (wide ? 2 : 1) >= 16 ? *(byte**)(s + 4) : s + 4;
            return wide ? new string((char*)text, 0, length) : new string((sbyte*)text, 0, length);
        }
    }
}
