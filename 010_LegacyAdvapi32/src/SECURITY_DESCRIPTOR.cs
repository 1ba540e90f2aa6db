/*
 * Sequential layout mirrors the absolute-format Win32 security descriptor: a revision and control
 * header, then owner, group, SACL and DACL pointers.
 */
namespace Legacy.Advapi32
{
    using System;
    using System.Runtime.InteropServices;

    [StructLayout(LayoutKind.Sequential)]
    public struct SECURITY_DESCRIPTOR
    {
        public byte revision;
        public byte size;
        public short control;
        public IntPtr owner;
        public IntPtr group;
        public IntPtr sacl;
        public IntPtr dacl;
    }
}
