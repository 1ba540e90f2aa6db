/*
 * Turns a managed exception into message text and a managed string into a UTF-16 buffer, handing
 * each through a pointer to a native string object.
 */
using SimpleProvHelper;
using System;
using System.Runtime.InteropServices;

public partial class APIHelper
{
    [return: MarshalAs(UnmanagedType.U1)]
    public static unsafe bool MakeException(Exception ex, std.x* s)
    {
        string str = "";
        // Walks the inner-exception chain outermost first, putting a CRLF before each message, so
        // inner messages A then B give "\r\nA\r\nB".
        for (Exception exception2 = ex.InnerException; exception2 != null; exception2 = exception2.InnerException)
        {
            object[] args = new object[] { str, exception2.Message };
            str = string.Format("{0}\r\n{1}", args);
        }
        object[] objArray2 = new object[4];
        objArray2[0] = ex.Message;
        objArray2[1] = ex.Source;
        objArray2[2] = ex.GetType();
        objArray2[3] = ex.StackTrace;
        // When Module1.amv returns true, the message, source, type and stack trace are sent;
        // otherwise only the message is.
        if (Module1.amv())
        {
            MarshallToAscii(string.Format("{0}\nIn {1} module \nException type: {2}\n{3}", objArray2), s);
        }
        else
        {
            MarshallToAscii(ex.Message, s);
        }
        // Every path returns true, marshaled as one byte.
        return true;
    }

    private static Helper helper = null;

    public static unsafe void MarshalString(string s, std.y* os)
    {
        char* dst = (char*) Marshal.StringToHGlobalUni(s).ToPointer();
        uint length = 0;
        // An empty string skips the terminator scan and keeps length zero.
        if (*((ushort*) dst) != 0)
        {
            char* ptr3 = dst;
            do
            {
                ptr3++;
            }
            while (*((short*) ptr3) != 0);
            // Halves the byte distance to the terminator to get UTF-16 units; "abc" spans 6 bytes,
            // giving 3.
            length = (uint) (((int) ((ushort*) ptr3)) - ((int) dst)) >> 1;
        }
        Module1.tl(os, dst, length);
        // The buffer is freed right after tl, so dst stays valid only for that call.
        Marshal.FreeHGlobal(new IntPtr((void*) dst));
    }
}
