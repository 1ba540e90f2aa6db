namespace Legacy.Advapi32
{
    using System;

    //
    // SECURITY_INFORMATION - This is the set of information
    //      that is (or to be) protected.  This is used in
    //      GetUserObjectSecurity and SetUserObjectSecurity.
    //
    //      This is actually a flags field where the currently
    //      defined bits are defined below.  A 1 indicates that
    //      the corresponding protection type is applicable for
    //      the referenced object, and is present in the corresponding
    //      argument to Get or Set.  A 0 (zero) indicates that the
    //      field is (or is to be) left alone.
    //
    [Flags]
    public enum SECURITY_INFORMATION : uint
    {
        /// <summary>
        /// Bits can be combined, e.g. OWNER | DACL = 0x5.
        /// </summary>
        OWNER = 0x00000001,
        GROUP = 0x00000002,
        DACL = 0x00000004,
        SACL = 0x00000008,
        UNPROTECTED_SACL = 0x10000000,
        UNPROTECTED_DACL = 0x20000000,
        /// <summary>
        /// The PROTECTED and UNPROTECTED bits sit in the high nibble, apart from the low bits that
        /// choose the parts.
        /// </summary>
        PROTECTED_SACL = 0x40000000,
        PROTECTED_DACL = 0x80000000
    }
}
