/*
 * Exercises Module1 from a console program: it pins three strings and the addresses of Module1's
 * static list heads, adds folder, body and tree records, prints the head record's first field,
 * then frees the lists and checks that each head is null. It then parses a decimal and a
 * hexadecimal string and expands a compressed text, sizing the output before decompressing into
 * it.
 */
using System;
using System.Text;

// What the EDB export program does with these helpers, in short: builds export records and frees
// them, parses a decimal and a hexadecimal value, and expands a compressed text.
internal static unsafe class Program
{
    private static int Main()
    {
        Console.WriteLine("pointer size: " + IntPtr.Size);
        // The string pointers stay valid only inside this block, so FreeLists runs here before the
        // pins are released.
        fixed (char* inbox = "Inbox", sent = "Sent Items", body = "Hello")
        fixed (tempFolder** folders = &Module1.tempFolderDump)
        fixed (tempFolderBody** bodies = &Module1.tempFolderBodyDump)
        fixed (folderTree2010** tree = &Module1.folderTree2010Dump)
        {
            Module1.addtempFolder(folders, inbox, inbox, sent, sent);
            Module1.addtempFolder(folders, sent, inbox, sent, inbox);
            Module1.addtempFolderBody(bodies, inbox, body, body, body);
            Module1.addfolderTree2010(tree, inbox, sent, inbox, sent, inbox, inbox, sent, null);
            Console.WriteLine("newest folder record: " + new string(*(char**)*folders));
            Module1.FreeLists(null);
            Console.WriteLine("lists freed: " + (*folders == null && *bodies == null && *tree == null));
        }
        ulong value;
        // The length of 6 counts the zero byte appended to the text.
        fixed (byte* text = Encoding.UTF8.GetBytes("-1234\0"))
        {
            // Casting to long shows the 64-bit result as a signed number.
            Console.WriteLine("decimal \"-1234\": " + Module1.libfvalue_utf8_string_decimal_copy_to_64bit(text, 6, &value, null) + ", " + (long)value);
        }
        fixed (byte* text = Encoding.UTF8.GetBytes("0x1F\0"))
        {
            Console.WriteLine("hexadecimal \"0x1F\": " + Module1.libfvalue_utf8_string_hexadecimal_copy_to_64bit(text, 5, &value, null) + ", " + value);
        }
        // One run with count 5 and high byte 0: the size pass gives 5*2 = 10 bytes. Each letter is
        // followed by 0, which reads as "Hello" in UTF-16LE.
        byte[] compressed = { 5, 0, (byte)'H', (byte)'e', (byte)'l', (byte)'l', (byte)'o' };
        uint size;
        fixed (byte* data = compressed)
        {
            Module1.GetDecompressedTextSize(null, data, (uint)compressed.Length, &size, null);
            byte[] output = new byte[size];
            fixed (byte* target = output)
            {
                Module1.DecompressText(null, target, size, data, (uint)compressed.Length, null);
            }
            Console.WriteLine("expanded text: " + size + " bytes, \"" + Encoding.Unicode.GetString(output) + "\"");
        }
        return 0;
    }
}
