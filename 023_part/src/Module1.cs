/*
 * Holds the native-style support code for the rest of the program: imported native entry points,
 * allocation and destroy helpers for container objects read at fixed byte offsets, tree walks,
 * string comparisons, and the module's load, unload and exit-callback bookkeeping. Every Allocate
 * overload goes through AllocateElements, which caps the element count and sends blocks of 4096
 * bytes or more to AllocateAligned and smaller ones to @new, while each Deallocate overload passes
 * one fixed node size to the sized delete. Loading runs through Initialize, which records a stage
 * message in a GCHandle, counts the entered domain and unwinds through Cleanup on failure, and
 * DomainUnload undoes that count once. Exit callbacks are appended by _atexit_helper to lists kept
 * as encoded pointers, and it only appends while IsLockInitialized reports a lock, which the two
 * _initatexit methods try to set up through InitializeLock.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;

internal unsafe partial class Module1
{
    /// <summary>
    /// FixedAddressValueType pins each of these statics to one address, so a pointer taken to any
    /// of them stays valid while the program runs.
    /// </summary>
    [FixedAddressValueType]
    internal static std.aj staticString1;
    [FixedAddressValueType]
    internal static std.aj staticString2;
    [FixedAddressValueType]
    internal static std.aj staticString3;
    /// <summary>
    /// The Progress fields start at their default and are set back to c.Progress.NotStarted by the
    /// matching Reset methods further down.
    /// </summary>
    [FixedAddressValueType]
    internal static c.Progress initializedVtables;
    /// <summary>
    /// Stays 0 until DomainUnload swaps in 1 with Interlocked.Exchange, so the unload body runs at
    /// most once until ResetUninitialized clears it.
    /// </summary>
    [FixedAddressValueType]
    internal static int uninitialized;
    [FixedAddressValueType]
    internal static c.Progress initializedNative;
    /// <summary>
    /// DomainUnload does nothing while this is 0, and ResetInitialized sets it back to 0.
    /// </summary>
    [FixedAddressValueType]
    internal static int initialized;
    [FixedAddressValueType]
    internal static c.Progress initializedPerProcess;
    [FixedAddressValueType]
    internal static bool initializedNativeFromCctor;
    [FixedAddressValueType]
    internal static c.Progress initializedPerAppDomain;
    /// <summary>
    /// Points one past the last registered callback, but is only ever stored through EncodePointer,
    /// so it must go through DecodePointer before it is used as an address.
    /// </summary>
    [FixedAddressValueType]
    internal static delegate*<void>* __onexitend_app_domain;
    /// <summary>
    /// Holds the IntPtr form of a GCHandle; GetLockHandle treats null as no handle, and
    /// SetLockObject clears it before calling awe.
    /// </summary>
    [FixedAddressValueType]
    internal static void* lockHandle;
    /// <summary>
    /// Raised by AddLockReference and lowered by RemoveLockReference, which calls awg when the
    /// count reaches zero.
    /// </summary>
    [FixedAddressValueType]
    internal static int lockReferenceCount;
    /// <summary>
    /// Capacity of the app-domain exit list counted in 4-byte entries, not bytes: 32 entries for
    /// the 128-byte block that _initatexit_app_domain allocates.
    /// </summary>
    [FixedAddressValueType]
    internal static uint __exit_list_size_app_domain;
    /// <summary>
    /// Encoded start of the app-domain exit list; begin and end are always re-encoded together
    /// after every change.
    /// </summary>
    [FixedAddressValueType]
    internal static delegate*<void>* __onexitbegin_app_domain;

    /// <summary>
    /// DecodePointer and EncodePointer come from the Windows API and must be used as a pair: an
    /// exit-list pointer written with EncodePointer is only usable after DecodePointer.
    /// </summary>
    [DllImport("KERNEL32.dll", EntryPoint = "DecodePointer")]
    [SecurityCritical]
    [SuppressUnmanagedCodeSecurity]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    public static extern void* DecodePointer(void* _Ptr);

    [DllImport("KERNEL32.dll", EntryPoint = "EncodePointer")]
    [SecurityCritical]
    [SuppressUnmanagedCodeSecurity]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    public static extern void* EncodePointer(void* _Ptr);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void ReportAnsiMessage(sbyte* text);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static extern bool IsNativeReady();

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern int _wcsicmp(char* first, char* second);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern std.ai* cstr(std.ai* result, std.aj* source, uint codePage);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void __CxxUnregisterExceptionObject(void* state, int rethrow);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern int __CxxQueryExceptionSize();

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern int __CxxDetectRethrow(void* exception);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern int __CxxRegisterExceptionObject(void* exception, void* storage);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern int __CxxExceptionFilter(void* exception, void* type, int adjectives, void* handler);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void _CxxThrowException(void* exception, _s__ThrowInfo* throwInfo);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void _invalid_parameter_noinfo_noreturn();

    /// <summary>
    /// Sized delete: each Deallocate and FreeNode overload below passes the same byte count that
    /// its matching Allocate used for one element, for example 64 for std.dw in both
    /// Allocate(std.dv*) and Deallocate(std.dv*, ...).
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void delete(void* pointer, uint size);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void __std_exception_destroy(__std_exception_data* data);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void __std_exception_copy(__std_exception_data* from, __std_exception_data* to);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void* memmove(void* destination, void* source, uint count);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void* LocalFree(void* memory);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void DeleteArray(void* pointer, uint size);

    /// <summary>
    /// Raw allocation that AllocateElements uses for blocks under 4096 bytes and that
    /// AllocateAligned uses for larger ones.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void* @new(uint size);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void delete(void* pointer);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void _com_issue_error(int result);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern std.aj* ConcatStrings(std.aj* result, std.aj* left, std.aj* right);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern int execUtil(std.aj* first, std.aj* second, std.aj* third, [MarshalAs(UnmanagedType.U1)] bool flag, std.ai* output);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern uint InvokeWideStrings(char* first, char* second, char* third);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern LogManager* GetLogManager();

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void LogException(LogManager* manager, LogType type, vexception* exception);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern uint InvokeWideStrings2(char* first, char* second, char* third);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern char* GetErrorText(uint code);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern uint QueryServiceStatus(_SERVICE_STATUS* status, char* first, char* second, char* third);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern Version* ConstructVersion(Version* version, uint major, uint minor, uint build);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern std.aj* ConvertString(std.aj* result, std.aj* source);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern Version* ConstructVersion(Version* version, std.aj* text);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static extern bool VersionLess(Version* left, Version* right);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern std.aj* FormatString(std.aj* result, std.aj* format, std.js* arguments);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern std.aj* QueryValue(PSADatabase* database, std.aj* result, std.aj* first, std.aj* second);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void DestroyDatabase(PSADatabase* database);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern PSADatabase* ConstructDatabase(PSADatabase* database, [MarshalAs(UnmanagedType.U1)] bool flag);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void DestroyVDatabase(VDatabase* database);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern std.aj* GetWrappedMessage(cwrpexception* exception, std.aj* result);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern vexception* ConstructException(vexception* exception, _com_error* error, std.aj* message, std.ai* file, int line);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern std.aj* tstr(std.aj* result, std.ai* source, uint codePage);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern std.aj* GetExceptionMessage(vexception* exception, std.aj* result);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void DestroyCancelationPoint(ThreadCancelation.CancelationPoint* point);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern ThreadCancelation.CancelationPoint* ConstructCancelationPoint(ThreadCancelation.CancelationPoint* point, ThreadCancelation.eCancelationType type);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern std.je* ConstructSpan(std.je* span, std.ai* name, int kind, std.ai* parent);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern vexception* ConstructException(vexception* exception, vexception* source);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void* TranslatePointer(void* pointer);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern std.aj* ReadRegistryString(std.aj* result, HKEY__* root, char* key, char* valueName, registry.RegistryView view);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern HINSTANCE__* GetModuleHandleW(char* moduleName);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void DestroyVsid(VSID* sid);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern vexception* ConstructException(vexception* exception, std.aj* message, vexception.CallStackInfo* callStack);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern ushort towlower(ushort character);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void* LocalAlloc(uint flags, uint bytes);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern uint FormatMessageW(uint flags, void* source, uint messageId, uint languageId, char* buffer, uint size, sbyte** arguments);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void DeleteArray(void* pointer);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void WriteLog(LogManager* manager, LogType type, std.aj* message);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static extern bool TryWriteLog(LogManager* manager, LogType type, std.aj* message);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern LogTOutTo* GetLogOutput();

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void WriteLogLine(LogManager* manager, LogType type, std.aj* message);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern int __FrameUnwindFilter(_EXCEPTION_POINTERS* pointers);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void terminate();

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void* _getFiberPtrId();

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void _cexit();

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void Sleep(uint milliseconds);

    [DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void abort();

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void __security_init_cookie();

    /// <summary>
    /// Compares two zero-terminated 16-bit strings and returns -1, 0 or 1 in the ordinal case,
    /// while the ignoreCase path returns _wcsicmp's result unchanged, which may be any negative or
    /// positive value.
    /// </summary>
    internal static int strcompare(char* s1, char* s2, [MarshalAs(UnmanagedType.U1)] bool ignoreCase)
    {
        if (ignoreCase)
            return _wcsicmp(s1, s2);
        while (true)
        {
            // Units are read as unsigned 16-bit values, so the order follows code unit numbers:
            // comparing "ab" with "ac" stops at index 1 with 'b' < 'c' and returns -1.
            ushort left = *s1;
            ushort right = *s2;
            if (left < right)
                return -1;
            if (left > right)
                return 1;
            // Reaching here means both units are equal, so a zero in the left unit is a zero in
            // both and the strings have ended together; a shorter left string such as "a" against
            // "ab" already returned -1 above because its terminator 0 is less than 'b'.
            if (left == 0)
                return 0;
            s1++;
            s2++;
        }
    }

    internal static void Destroy(std.ci* self)
    {
        zs(self);
    }

    /// <summary>
    /// FreeHead frees the word stored at offset 0 of the object, the head node pointer, as a
    /// 32-byte block.
    /// </summary>
    internal static void Destroy(std.ct* self)
    {
        FreeHead((std.dn*)self);
    }

    internal static void Destroy(std.cu* self)
    {
    }

    internal static void Destroy(std.cv* self)
    {
    }

    /// <summary>
    /// The word at offset 0 is the head node pointer, which is handed to Deallocate and freed as
    /// one 64-byte node.
    /// </summary>
    internal static void Destroy(std.dc* self)
    {
        Deallocate((std.dv*)self, (std.dw*)*(int*)self);
    }

    internal static void Destroy(std.dh* self)
    {
        Deallocate((std.eh*)self, (std.de*)*(int*)self);
    }

    internal static void FreeHead(std.dn* self)
    {
        delete((void*)*(int*)self, 32u);
    }

    /// <summary>
    /// Sets up an empty buffer for _Newcapacity elements of 24 bytes, with the three words at
    /// offsets 0, 4 and 8 used as first, last and end-of-storage pointers.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool Buy(std.ci* self, uint _Newcapacity)
    {
        *(int*)self = 0;
        *(int*)((byte*)self + 4) = 0;
        *(int*)((byte*)self + 8) = 0;
        // The three pointers are zeroed first, so a zero capacity leaves a valid empty object and
        // returns false without allocating.
        if (_Newcapacity == 0u)
            return false;
        // Above this count the 24-byte element size would no longer fit in 32 bits (178956970 × 24
        // = 4294967280), so aal is called instead of allocating.
        if (_Newcapacity > 178956970u)
            aal();
        // First and last both start at the new block because no elements exist yet; end-of-storage
        // is first + _Newcapacity × 24 bytes, so a capacity of 10 puts it 240 bytes past first.
        std.aj* first = Allocate((std.dk*)self, _Newcapacity);
        *(int*)self = (int)first;
        *(int*)((byte*)self + 4) = (int)first;
        *(int*)((byte*)self + 8) = (int)((byte*)first + _Newcapacity * 24u);
        return true;
    }

    internal static void Destroy(std.ch* self)
    {
        aan(self);
    }

    internal static void Destroy(std.cx._Bxty* self)
    {
    }

    internal static void Destroy(std.cy._Bxty* self)
    {
    }

    /// <summary>
    /// Sets size 0 at offset 16, capacity 15 at offset 20 and a zero first byte, which is the
    /// inline-buffer form that GetData reads for any capacity below 16.
    /// </summary>
    internal static void InitEmptyString(std.ai* self)
    {
        *(int*)((byte*)self + 16) = 0;
        *(int*)((byte*)self + 20) = 15;
        *(sbyte*)self = 0;
    }

    /// <summary>
    /// Returns a fixed limit; the object itself is not read.
    /// </summary>
    internal static uint MaxNarrowSize(std.ai* self)
    {
        return 2147483647u;
    }

    /// <summary>
    /// Only the node pointer is stored; the list argument is accepted but never read, and the other
    /// InitIterator overloads work the same way.
    /// </summary>
    internal static std.dx* InitIterator(std.dx* self, std.de* _Pnode, std.df* _Plist)
    {
        *(int*)self = (int)_Pnode;
        return self;
    }

    internal static std.dk* GetAllocator(std.dj* self)
    {
        return (std.dk*)self;
    }

    /// <summary>
    /// Turns an element count into a byte size and allocates it; shared by every Allocate overload,
    /// each passing its own element size and largest allowed count.
    /// </summary>
    private static void* AllocateElements(uint count, uint elementSize, uint maxCount)
    {
        // A count above maxCount saturates to uint.MaxValue instead of wrapping, so an oversized
        // request becomes an allocation that fails rather than a small block; inside
        // AllocateAligned that value plus 35 overflows and is again capped at uint.MaxValue.
        uint bytes = maxCount < count ? uint.MaxValue : unchecked(count * elementSize);
        // Blocks of 4096 bytes or more take the aligned path: 200 elements of 24 bytes give 4800
        // bytes and go to AllocateAligned, while 100 elements give 2400 bytes and go to @new.
        if (bytes >= 4096u)
            return AllocateAligned(bytes);
        // A count of zero allocates nothing and yields null.
        return bytes != 0u ? @new(bytes) : null;
    }

    /// <summary>
    /// Each element is 24 bytes, and counts above 178956970 saturate as described in
    /// AllocateElements.
    /// </summary>
    internal static std.aj* Allocate(std.dk* self, uint _Count)
    {
        return (std.aj*)AllocateElements(_Count, 24u, 178956970u);
    }

    /// <summary>
    /// Returns a fixed limit without reading the object.
    /// </summary>
    internal static uint MaxWideSize(std.aj* self)
    {
        return 2147483646u;
    }

    internal static char* Allocate(std.dp* self, uint _Count)
    {
        return (char*)AllocateElements(_Count, 2u, 2147483647u);
    }

    internal static std.es* InitIterator(std.es* self, std.dw* _Pnode, std.du* _Plist)
    {
        *(int*)self = (int)_Pnode;
        return self;
    }

    internal static std.dw* Allocate(std.dv* self, uint _Count)
    {
        return (std.dw*)AllocateElements(_Count, 64u, 67108863u);
    }

    internal static std.de* Allocate(std.eh* self, uint _Count)
    {
        return (std.de*)AllocateElements(_Count, 44u, 97612893u);
    }

    internal static void Deallocate(std.dv* _Al, std.dw* _Ptr)
    {
        delete((void*)_Ptr, 64u);
    }

    internal static void Deallocate(std.eh* _Al, std.de* _Ptr)
    {
        delete((void*)_Ptr, 44u);
    }

    internal static void Destroy(std.fk* self)
    {
        FreeHead((std.ep*)self);
    }

    internal static void Destroy(std.fl* self)
    {
        FreeHead((std.er*)self);
    }

    /// <summary>
    /// The head pointer stored at offset 0 is released as one 12-byte node; the std.er and std.el
    /// overloads below use the same 12-byte size.
    /// </summary>
    internal static void FreeHead(std.ep* self)
    {
        delete((void*)*(int*)self, 12u);
    }

    internal static void Destroy(std.eb* self)
    {
        adm(self);
    }

    internal static void Destroy(std.fu* self)
    {
        Deallocate((std.ft*)self, (std.fr*)*(int*)self);
    }

    internal static void Destroy(std.fw* self)
    {
        Deallocate((std.fv*)self, (std.fx*)*(int*)self);
    }

    internal static void FreeHead(std.er* self)
    {
        delete((void*)*(int*)self, 12u);
    }

    internal static void Destroy(std.ed* self)
    {
        adr(self);
    }

    internal static void Destroy(std.gc* self)
    {
        Deallocate((std.gb*)self, (std.fz*)*(int*)self);
    }

    internal static void FreeNode(std.fk* self, std.eo* _Pnode)
    {
        delete((void*)_Pnode, 12u);
    }

    internal static std.gf* InitIterator(std.gf* self, std.fr* _Pnode, std.fs* _Plist)
    {
        *(int*)self = (int)_Pnode;
        return self;
    }

    internal static void FreeNode(std.fl* self, std.eq* _Pnode)
    {
        delete((void*)_Pnode, 12u);
    }

    internal static std.gi* InitIterator(std.gi* self, std.fz* _Pnode, std.ga* _Plist)
    {
        *(int*)self = (int)_Pnode;
        return self;
    }

    /// <summary>
    /// Frees every node under _Rootnode: it recurses into the child stored at offset 8, keeps the
    /// child at offset 0 before freeing, then loops on that child, so recursion depth follows only
    /// the offset-8 chain.
    /// </summary>
    internal static void EraseSubtree(std.bt* self, std.fr* _Rootnode)
    {
        // A nonzero byte at offset 13 marks a node that is not freed here; the walk stops when it
        // reaches one, which is also how an empty subtree is handled.
        while (*(sbyte*)((byte*)_Rootnode + 13) == 0)
        {
            EraseSubtree(self, (std.fr*)*(int*)((byte*)_Rootnode + 8));
            // Read before Deallocate because the node's memory is gone after the call.
            std.fr* left = (std.fr*)*(int*)_Rootnode;
            // The value stored at offset 16 goes through aaw before its 96-byte node is released.
            aaw((std.ec*)((byte*)_Rootnode + 16));
            Deallocate((std.ft*)self, _Rootnode);
            _Rootnode = left;
        }
    }

    internal static std.gl* InitIterator(std.gl* self, std.fx* _Pnode, std.gg* _Plist)
    {
        *(int*)self = (int)_Pnode;
        return self;
    }

    /// <summary>
    /// Same walk as the std.bt overload, with aba handling the value at offset 16 and the node
    /// freed as 140 bytes.
    /// </summary>
    internal static void EraseSubtree(std.bu* self, std.fx* _Rootnode)
    {
        while (*(sbyte*)((byte*)_Rootnode + 13) == 0)
        {
            EraseSubtree(self, (std.fx*)*(int*)((byte*)_Rootnode + 8));
            std.fx* left = (std.fx*)*(int*)_Rootnode;
            aba((std.ej*)((byte*)_Rootnode + 16));
            Deallocate((std.fv*)self, _Rootnode);
            _Rootnode = left;
        }
    }

    /// <summary>
    /// Same walk again, with aaz handling the value at offset 16 and the node freed as 156 bytes.
    /// </summary>
    internal static void EraseSubtree(std.bv* self, std.fz* _Rootnode)
    {
        while (*(sbyte*)((byte*)_Rootnode + 13) == 0)
        {
            EraseSubtree(self, (std.fz*)*(int*)((byte*)_Rootnode + 8));
            std.fz* left = (std.fz*)*(int*)_Rootnode;
            aaz((std.ee*)((byte*)_Rootnode + 16));
            Deallocate((std.gb*)self, _Rootnode);
            _Rootnode = left;
        }
    }

    /// <summary>
    /// Allocates _Bytes with the returned address rounded up to a multiple of 32 and the original
    /// address stored in the 4 bytes just before it.
    /// </summary>
    internal static void* AllocateAligned(uint _Bytes)
    {
        // The 35 extra bytes cover up to 31 bytes of rounding plus the 4-byte slot for the
        // original address; if the addition wraps, total is capped at uint.MaxValue so the request
        // fails instead of coming back too small.
        uint total = _Bytes + 35u;
        if (total <= _Bytes)
            total = uint.MaxValue;
        uint raw = (uint)@new(total);
        if (raw != 0u)
        {
            // Masking with 4294967264 clears the low 5 bits: a raw address of 0x1004 becomes
            // 0x1027 after adding 35 and 0x1020 after the mask, leaving 0x101C to 0x101F free for
            // the stored raw address.
            void* aligned = (void*)((raw + 35u) & 4294967264u);
            *(int*)((byte*)aligned - 4) = (int)raw;
            return aligned;
        }
        // A null result from @new ends in _invalid_parameter_noinfo_noreturn; the null return only
        // satisfies the method signature.
        _invalid_parameter_noinfo_noreturn();
        return null;
    }

    /// <summary>
    /// Releases one 96-byte node, the element size that Allocate(std.ft*) uses.
    /// </summary>
    internal static void Deallocate(std.ft* _Al, std.fr* _Ptr)
    {
        delete((void*)_Ptr, 96u);
    }

    internal static void Deallocate(std.gb* _Al, std.fz* _Ptr)
    {
        delete((void*)_Ptr, 156u);
    }

    internal static void Deallocate(std.fv* _Al, std.fx* _Ptr)
    {
        delete((void*)_Ptr, 140u);
    }

    /// <summary>
    /// 12-byte elements capped at 357913941, so the largest count times 12 (4294967292) still fits
    /// in 32 bits.
    /// </summary>
    internal static std.eo* Allocate(std.fq* self, uint _Count)
    {
        return (std.eo*)AllocateElements(_Count, 12u, 357913941u);
    }

    internal static std.eq* Allocate(std.fy* self, uint _Count)
    {
        return (std.eq*)AllocateElements(_Count, 12u, 357913941u);
    }

    internal static std.dl* Allocate(std.dm* self, uint _Count)
    {
        return (std.dl*)AllocateElements(_Count, 32u, 134217727u);
    }

    internal static std.fr* Allocate(std.ft* self, uint _Count)
    {
        return (std.fr*)AllocateElements(_Count, 96u, 44739242u);
    }

    internal static std.fx* Allocate(std.fv* self, uint _Count)
    {
        return (std.fx*)AllocateElements(_Count, 140u, 30678337u);
    }

    internal static std.fz* Allocate(std.gb* self, uint _Count)
    {
        return (std.fz*)AllocateElements(_Count, 156u, 27531841u);
    }

    internal static void FreeNode(std.dc* self, std.dw* _Pnode)
    {
        Deallocate((std.dv*)self, _Pnode);
    }

    internal static void FreeNode(std.dh* self, std.de* _Pnode)
    {
        Deallocate((std.eh*)self, _Pnode);
    }

    internal static void Destroy(std.gz* self)
    {
        Deallocate((std.hd*)self, (std.hb*)*(int*)self);
    }

    internal static void Deallocate(std.hd* _Al, std.hb* _Ptr)
    {
        delete((void*)_Ptr, 112u);
    }

    internal static void FreeNode(std.fu* self, std.fr* _Pnode)
    {
        Deallocate((std.ft*)self, _Pnode);
    }

    internal static void FreeNode(std.fw* self, std.fx* _Pnode)
    {
        Deallocate((std.fv*)self, _Pnode);
    }

    internal static void FreeNode(std.gc* self, std.fz* _Pnode)
    {
        Deallocate((std.gb*)self, _Pnode);
    }

    /// <summary>
    /// Same pattern as the std.ci overload but for 44-byte elements: zero the three pointers,
    /// return false on zero, call ahf above 97612893 elements, then set first and last to the block
    /// and end to first + _Newcapacity × 44.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool Buy(std.fj* self, uint _Newcapacity)
    {
        *(int*)self = 0;
        *(int*)((byte*)self + 4) = 0;
        *(int*)((byte*)self + 8) = 0;
        if (_Newcapacity == 0u)
            return false;
        if (_Newcapacity > 97612893u)
            ahf();
        dnsmng.core.DnssecZoneInfo.KeyInfo* first = Allocate((std.gk*)self, _Newcapacity);
        *(int*)self = (int)first;
        *(int*)((byte*)self + 4) = (int)first;
        *(int*)((byte*)self + 8) = (int)((byte*)first + _Newcapacity * 44u);
        return true;
    }

    internal static dnsmng.core.DnssecZoneInfo.KeyInfo* Allocate(std.gk* self, uint _Count)
    {
        return (dnsmng.core.DnssecZoneInfo.KeyInfo*)AllocateElements(_Count, 44u, 97612893u);
    }

    /// <summary>
    /// Runs agf on each 44-byte element from the pointer at offset 0 up to, but not including, the
    /// one at offset 4; equal pointers mean an empty range and nothing runs.
    /// </summary>
    internal static void DestroyRange(std.hg* self)
    {
        dnsmng.core.DnssecZoneInfo.KeyInfo* last = (dnsmng.core.DnssecZoneInfo.KeyInfo*)*(int*)((byte*)self + 4);
        dnsmng.core.DnssecZoneInfo.KeyInfo* current = (dnsmng.core.DnssecZoneInfo.KeyInfo*)*(int*)self;
        while (current != last)
        {
            agf(current);
            current = (dnsmng.core.DnssecZoneInfo.KeyInfo*)((byte*)current + 44);
        }
    }

    internal static std.hb* Allocate(std.hd* self, uint _Count)
    {
        return (std.hb*)AllocateElements(_Count, 112u, 38347922u);
    }

    internal static void FreeNode(std.gz* self, std.hb* _Pnode)
    {
        Deallocate((std.hd*)self, _Pnode);
    }

    /// <summary>
    /// Returns self without reading source, so no fields are copied; AssignFactory does the same.
    /// </summary>
    internal static SimpleDnsProviderFactory* CopyFactory(SimpleDnsProviderFactory* self, SimpleDnsProviderFactory* source) => self;

    internal static SimpleDnsProviderFactory* AssignFactory(SimpleDnsProviderFactory* self, SimpleDnsProviderFactory* source) => self;

    /// <summary>
    /// Allocates 48 bytes and runs akj on them, making sure the memory is released if akj throws.
    /// </summary>
    internal static dnsmng.core.IDnsManager* CreateManager()
    {
        SimpleManagerEx* memory = (SimpleManagerEx*)@new(48u);
        bool constructed = false;
        SimpleManagerEx* manager;
        try
        {
            // If @new returned null, akj is skipped and the method returns null.
            manager = memory != null ? akj(memory) : null;
            constructed = true;
        }
        finally
        {
            // The flag is only set after akj returns, so this delete runs only when akj threw; the
            // exception then continues to the caller.
            if (!constructed)
                delete((void*)memory, 48u);
        }
        return (dnsmng.core.IDnsManager*)manager;
    }

    internal static void DestroyException(ArgumentException* self)
    {
        aim((vexception*)self);
    }

    /// <summary>
    /// Hands the value saved at offset 0 back to _set_se_translator.
    /// </summary>
    internal static void RestoreSeTranslator(SeTranslatorLocal* self)
    {
        _set_se_translator(*(int*)self);
    }

    internal static void DestroyException(vserializer.invalidprotocol* self)
    {
        aim((vexception*)self);
    }

    /// <summary>
    /// Only the part at offset 4 is destroyed, through DestroyVDatabase.
    /// </summary>
    internal static void DestroyPsaDatabase(PSADatabase* self)
    {
        DestroyVDatabase((VDatabase*)((byte*)self + 4));
    }

    /// <summary>
    /// True when ajo holds in either order, so two keys count as the same only when ajo is false
    /// both ways.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool KeysDiffer(dnsmng.core.cj.ObjectKey* k1, dnsmng.core.cj.ObjectKey* k2)
    {
        return ajo(k1, k2) || ajo(k2, k1);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsEmpty(dnsmng.core.ck* self)
    {
        // Both the int at offset 4 and the byte at offset 8 must be zero.
        return *(int*)((byte*)self + 4) == 0 && *(byte*)((byte*)self + 8) == 0;
    }

    /// <summary>
    /// Always returns false without touching any state; RemoveMaster does the same, and the three
    /// setters below have empty bodies.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool ChangeMaster(SimpleManagerEx* self, std.aj* master, std.aj* newValue) => false;

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool RemoveMaster(SimpleManagerEx* self, std.aj* master) => false;

    internal static void SetListenOnIPv6(SimpleManagerEx* self, dnsmng.core.IDnsManager.ListenOnIPv6 value)
    {
    }

    internal static void SetEnabled(SimpleManagerEx* self, [MarshalAs(UnmanagedType.U1)] bool value)
    {
    }

    internal static void SetState(SimpleManagerEx* self, [MarshalAs(UnmanagedType.U1)] bool state)
    {
    }

    /// <summary>
    /// Stores the enum value at offset 36; this is the only setter here that changes state.
    /// </summary>
    internal static void SetAllowRecursion(SimpleManagerEx* self, dnsmng.core.IDnsManager.AllowRecursion allow)
    {
        *(int*)((byte*)self + 36) = (int)allow;
    }

    /// <summary>
    /// Calls alc without using self; Stop likewise calls ald.
    /// </summary>
    internal static void Start(SimpleManagerEx* self)
    {
        alc();
    }

    internal static void Stop(SimpleManagerEx* self)
    {
        ald();
    }

    internal static void SetCommonTransferList(SimpleManagerEx* self, std.ch* common_transfer_list)
    {
    }

    /// <summary>
    /// The data block starts at offset 4, and its three parts at +8, +0 and +16 are destroyed in
    /// that order.
    /// </summary>
    internal static void DestroyZoneData(dnsmng.core.ia* self)
    {
        dnsmng.core.cz* data = (dnsmng.core.cz*)((byte*)self + 4);
        anj((std.dq*)((byte*)data + 8));
        ank((std.ey*)data);
        anh((std.fa*)((byte*)data + 16));
    }

    /// <summary>
    /// Copies zonesInfo into the tree at offset 28 through AssignTree, so assigning an object's own
    /// tree to itself does nothing.
    /// </summary>
    internal static void SetZonesInfo(dnsmng.core.ia* self, std.dd* zonesInfo)
    {
        AssignTree((std.ax*)((byte*)self + 28), (std.ax*)zonesInfo);
    }

    /// <summary>
    /// Returns the word at offset 0 as the provider pointer.
    /// </summary>
    internal static OpenTracingDriver.ISpanContextProvider* GetSpanContextProvider(std.je* self) => (OpenTracingDriver.ISpanContextProvider*)*(int*)self;

    /// <summary>
    /// Appends value to the 24-byte element buffer whose last and end pointers sit at offsets 4 and
    /// 8.
    /// </summary>
    internal static std.aj* PushBack(std.ci* self, std.aj* value)
    {
        uint last = (uint)*(int*)((byte*)self + 4);
        // While last differs from end there is room for one more element and it is built in place;
        // otherwise apr receives the current last pointer and the value.
        if (*(int*)((byte*)self + 8) != (int)last)
            return EmplaceBackInPlace(self, value);
        return apr(self, (int)last, value);
    }

    /// <summary>
    /// Builds the new element at the last pointer through ayg, then moves last forward by one
    /// 24-byte element.
    /// </summary>
    internal static std.aj* EmplaceBackInPlace(std.ci* self, std.aj* value)
    {
        ayg(*(int*)((byte*)self + 4), value);
        int last = *(int*)((byte*)self + 4);
        *(int*)((byte*)self + 4) = last + 24;
        // The old last pointer is returned, which is the address of the element just added.
        return (std.aj*)last;
    }

    /// <summary>
    /// The data pointer depends on the capacity at offset 20: 8 or more means the word at offset 0
    /// points to the characters, below 8 they sit inline starting at self.
    /// </summary>
    internal static std.bf* End(std.aj* self, std.bf* result)
    {
        // Size at offset 16 counts 16-bit characters, so an inline string of 5 characters gives an
        // end address 10 bytes past self.
        char* data = 8u <= (uint)*(int*)((byte*)self + 20) ? (char*)*(int*)self : (char*)self;
        *(int*)result = (int)(data + *(int*)((byte*)self + 16));
        return result;
    }

    internal static std.bf* Begin(std.aj* self, std.bf* result)
    {
        char* data = 8u <= (uint)*(int*)((byte*)self + 20) ? (char*)*(int*)self : (char*)self;
        *(int*)result = (int)data;
        return result;
    }

    /// <summary>
    /// Copies _Right's characters and size into self through zy, after the same inline-or-heap
    /// choice that Begin makes.
    /// </summary>
    internal static std.aj* Assign(std.aj* self, std.aj* _Right)
    {
        // Assigning an object to itself is skipped, so zy never reads from the buffer it is
        // writing.
        if (self != _Right)
        {
            uint size = (uint)*(int*)((byte*)_Right + 16);
            char* data = 8u <= (uint)*(int*)((byte*)_Right + 20) ? (char*)*(int*)_Right : (char*)_Right;
            zy(self, data, size);
        }
        return self;
    }

    /// <summary>
    /// The narrow form uses 16 as its inline threshold, matching the capacity of 15 that
    /// InitEmptyString sets for an empty inline buffer.
    /// </summary>
    internal static sbyte* GetData(std.ai* self)
    {
        return 16u <= (uint)*(int*)((byte*)self + 20) ? (sbyte*)*(int*)self : (sbyte*)self;
    }

    internal static void Destroy(std.gm* self)
    {
        FreeHead((std.el*)self);
    }

    internal static void Destroy(std.cs* self)
    {
        FreeHead((std.di*)self);
    }

    internal static void Destroy(std.gs* self)
    {
        Deallocate((std.gx*)self, (std.gq*)*(int*)self);
    }

    internal static void FreeHead(std.el* self)
    {
        delete((void*)*(int*)self, 12u);
    }

    internal static void Destroy(std.fo* self)
    {
        Deallocate((std.fp*)self, (std.fm*)*(int*)self);
    }

    internal static void Destroy(std.ef* self)
    {
        Deallocate((std.eg*)self, (std.en*)*(int*)self);
    }

    internal static void FreeHead(std.di* self)
    {
        delete((void*)*(int*)self, 60u);
    }

    /// <summary>
    /// Sets the size at offset 16 and writes a terminator at the new end without checking anything,
    /// so the caller must keep _Newsize within the current capacity.
    /// </summary>
    internal static void Truncate(std.aj* self, uint _Newsize)
    {
        char* data = 8u <= (uint)*(int*)((byte*)self + 20) ? (char*)*(int*)self : (char*)self;
        *(int*)((byte*)self + 16) = (int)_Newsize;
        data[_Newsize] = '\0';
    }

    /// <summary>
    /// Clears self through aod and then copies _Right's contents through aqf with the copy tag; a
    /// self-assignment skips both calls, which keeps the clear from wiping the source.
    /// </summary>
    internal static std.ax* AssignTree(std.ax* self, std.ax* _Right)
    {
        if (self != _Right)
        {
            aod(self);
            aqf(self, _Right, default(std.ax._Copy_tag));
        }
        return self;
    }

    internal static void FreeNode(std.gm* self, std.ek* _Pnode)
    {
        delete((void*)_Pnode, 12u);
    }

    internal static void EraseSubtree(std.ey* self, std.fm* _Rootnode)
    {
        while (*(sbyte*)((byte*)_Rootnode + 13) == 0)
        {
            EraseSubtree(self, (std.fm*)*(int*)((byte*)_Rootnode + 8));
            std.fm* left = (std.fm*)*(int*)_Rootnode;
            anv((std.dr*)((byte*)_Rootnode + 16));
            Deallocate((std.fp*)self, _Rootnode);
            _Rootnode = left;
        }
    }

    internal static void EraseSubtree(std.ax* self, std.en* _Rootnode)
    {
        while (*(sbyte*)((byte*)_Rootnode + 13) == 0)
        {
            EraseSubtree(self, (std.en*)*(int*)((byte*)_Rootnode + 8));
            std.en* left = (std.en*)*(int*)_Rootnode;
            aqk((std.ff*)((byte*)_Rootnode + 16), 0u);
            Deallocate((std.eg*)self, _Rootnode);
            _Rootnode = left;
        }
    }

    internal static std.gt* InitIterator(std.gt* self, std.gq* _Pnode, std.gr* _Plist)
    {
        *(int*)self = (int)_Pnode;
        return self;
    }

    internal static std.gq* Allocate(std.gx* self, uint _Count)
    {
        return (std.gq*)AllocateElements(_Count, 84u, 51130563u);
    }

    internal static std.ek* Allocate(std.gd* self, uint _Count)
    {
        return (std.ek*)AllocateElements(_Count, 12u, 357913941u);
    }

    internal static std.ge* InitIterator(std.ge* self, std.fm* _Pnode, std.fn* _Plist)
    {
        *(int*)self = (int)_Pnode;
        return self;
    }

    internal static std.fm* Allocate(std.fp* self, uint _Count)
    {
        return (std.fm*)AllocateElements(_Count, 144u, 29826161u);
    }

    internal static std.en* Allocate(std.eg* self, uint _Count)
    {
        return (std.en*)AllocateElements(_Count, 80u, 53687091u);
    }

    internal static std.dz* Allocate(std.ei* self, uint _Count)
    {
        return (std.dz*)AllocateElements(_Count, 60u, 71582788u);
    }

    /// <summary>
    /// Returns the first node whose unsigned key at offset 16 is not less than *_Keyval, or the
    /// head itself when every key is smaller.
    /// </summary>
    internal static std.de* LowerBound(std.ce* self, uint* _Keyval)
    {
        std.de* result = (std.de*)*(int*)self;
        // The word at offset 4 of the head is the starting node for the descent.
        std.de* node = (std.de*)*(int*)((byte*)result + 4);
        while (*(sbyte*)((byte*)node + 13) == 0)
        {
            // Smaller keys move to the child at offset 8; otherwise the node is a candidate and
            // the search continues at offset 0 for a smaller one. With keys 3, 5 and 8 and a
            // search for 4, the walk ends holding the node with key 5.
            if (*(uint*)((byte*)node + 16) < *_Keyval)
            {
                node = (std.de*)*(int*)((byte*)node + 8);
            }
            else
            {
                result = node;
                node = (std.de*)*(int*)node;
            }
        }
        return result;
    }

    /// <summary>
    /// Same descent as the std.ce overload, using Compare on the value at offset 16 in place of the
    /// integer comparison.
    /// </summary>
    internal static std.dw* LowerBound(std.bz* self, std.aj* _Keyval)
    {
        std.dw* result = (std.dw*)*(int*)self;
        std.dw* node = (std.dw*)*(int*)((byte*)result + 4);
        while (*(sbyte*)((byte*)node + 13) == 0)
        {
            if (Compare((std.aj*)((byte*)node + 16), _Keyval) < 0)
            {
                node = (std.dw*)*(int*)((byte*)node + 8);
            }
            else
            {
                result = node;
                node = (std.dw*)*(int*)node;
            }
        }
        return result;
    }

    internal static void Deallocate(std.gx* _Al, std.gq* _Ptr)
    {
        delete((void*)_Ptr, 84u);
    }

    internal static void Deallocate(std.fp* _Al, std.fm* _Ptr)
    {
        delete((void*)_Ptr, 144u);
    }

    /// <summary>
    /// Copies _Where into a local of type std.bh and lets anl fill result; the std.bt and std.bv
    /// overloads below follow the same pattern with aco and acr.
    /// </summary>
    internal static std.aw* Erase(std.ey* self, std.aw* result, std.aw _Where)
    {
        std.bh where = _Where;
        anl(self, result, where);
        return result;
    }

    internal static void Deallocate(std.eg* _Al, std.en* _Ptr)
    {
        delete((void*)_Ptr, 80u);
    }

    internal static std.bc* Erase(std.bt* self, std.bc* result, std.bc _Where)
    {
        std.bi where = _Where;
        aco(self, result, where);
        return result;
    }

    internal static std.bd* Erase(std.bv* self, std.bd* result, std.bd _Where)
    {
        std.bj where = _Where;
        acr(self, result, where);
        return result;
    }

    /// <summary>
    /// Returns a new capacity for a buffer of 24-byte elements, growing by half of the current
    /// capacity unless _Newsize asks for more.
    /// </summary>
    internal static uint CalculateGrowth(std.ci* self, uint _Newsize)
    {
        // The current capacity is the byte distance from first (offset 0) to end-of-storage
        // (offset 8) divided by 24.
        uint oldCapacity = (uint)((*(int*)((byte*)self + 8) - *(int*)self) / 24);
        uint half = oldCapacity >> 1;
        // If adding half would go past the 178956970-element limit, geometric growth is dropped
        // and exactly _Newsize is returned.
        if (oldCapacity > 178956970u - half)
            return _Newsize;
        uint geometric = half + oldCapacity;
        // With a capacity of 10, half is 5 and geometric is 15, so a request for 11 gets 15 and a
        // request for 20 gets 20.
        return geometric >= _Newsize ? geometric : _Newsize;
    }

    /// <summary>
    /// Takes over _Right's first, last and end pointers and zeroes them in _Right, so only self
    /// refers to the buffer afterwards and destroying _Right frees nothing.
    /// </summary>
    internal static std.ci* MoveConstruct(std.ci* self, std.ci* _Right)
    {
        *(int*)self = 0;
        *(int*)((byte*)self + 4) = 0;
        *(int*)((byte*)self + 8) = 0;
        *(int*)self = *(int*)_Right;
        *(int*)((byte*)self + 4) = *(int*)((byte*)_Right + 4);
        *(int*)((byte*)self + 8) = *(int*)((byte*)_Right + 8);
        *(int*)_Right = 0;
        *(int*)((byte*)_Right + 4) = 0;
        *(int*)((byte*)_Right + 8) = 0;
        return self;
    }

    /// <summary>
    /// Picks each side's inline or heap characters by the capacity at offset 20 and passes both
    /// pointers and sizes to ars, returning its result unchanged.
    /// </summary>
    internal static int Compare(std.aj* self, std.aj* _Right)
    {
        uint rightSize = (uint)*(int*)((byte*)_Right + 16);
        char* rightData = 8u <= (uint)*(int*)((byte*)_Right + 20) ? (char*)*(int*)_Right : (char*)_Right;
        uint leftSize = (uint)*(int*)((byte*)self + 16);
        char* leftData = 8u <= (uint)*(int*)((byte*)self + 20) ? (char*)*(int*)self : (char*)self;
        return ars(leftData, leftSize, rightData, rightSize);
    }

    /// <summary>
    /// Measures _Ptr by scanning to its zero terminator, then compares sizes and each character; an
    /// empty self equals an empty _Ptr.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool StringEquals(std.aj* self, char* _Ptr)
    {
        char* end = _Ptr;
        while (*end != '\0')
            end++;
        int length = (int)(end - _Ptr);
        uint size = (uint)*(int*)((byte*)self + 16);
        char* data = 8u <= (uint)*(int*)((byte*)self + 20) ? (char*)*(int*)self : (char*)self;
        // A length mismatch returns false before any characters are compared.
        if ((int)size != length)
            return false;
        for (uint index = 0u; index < size; index++)
        {
            if (data[index] != _Ptr[index])
                return false;
        }
        return true;
    }

    /// <summary>
    /// Equal only when sizes match and every 16-bit unit matches; no case folding is applied.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool StringEquals(std.aj* self, std.aj* _Right)
    {
        uint rightSize = (uint)*(int*)((byte*)_Right + 16);
        char* rightData = 8u <= (uint)*(int*)((byte*)_Right + 20) ? (char*)*(int*)_Right : (char*)_Right;
        uint size = (uint)*(int*)((byte*)self + 16);
        char* data = 8u <= (uint)*(int*)((byte*)self + 20) ? (char*)*(int*)self : (char*)self;
        if (size != rightSize)
            return false;
        for (uint index = 0u; index < size; index++)
        {
            if (data[index] != rightData[index])
                return false;
        }
        return true;
    }

    /// <summary>
    /// Exchanges only the head pointer at offset 0 and the count at offset 4; the tag argument is
    /// not read.
    /// </summary>
    internal static void Swap(std.ce* self, std.ce* _Right, std.ap tag)
    {
        int head = *(int*)self;
        *(int*)self = *(int*)_Right;
        *(int*)_Right = head;
        int size = *(int*)((byte*)self + 4);
        *(int*)((byte*)self + 4) = *(int*)((byte*)_Right + 4);
        *(int*)((byte*)_Right + 4) = size;
    }

    internal static std.fr* LowerBound(std.bt* self, std.aj* _Keyval)
    {
        std.fr* result = (std.fr*)*(int*)self;
        std.fr* node = (std.fr*)*(int*)((byte*)result + 4);
        while (*(sbyte*)((byte*)node + 13) == 0)
        {
            if (Compare((std.aj*)((byte*)node + 16), _Keyval) < 0)
            {
                node = (std.fr*)*(int*)((byte*)node + 8);
            }
            else
            {
                result = node;
                node = (std.fr*)*(int*)node;
            }
        }
        return result;
    }

    /// <summary>
    /// ajo stands in for the less-than test: when ajo holds for the node's key at offset 16 against
    /// _Keyval the walk moves to offset 8, otherwise the node becomes the candidate and the walk
    /// goes to offset 0.
    /// </summary>
    internal static std.fx* LowerBound(std.bu* self, dnsmng.core.cj.ObjectKey* _Keyval)
    {
        std.fx* result = (std.fx*)*(int*)self;
        std.fx* node = (std.fx*)*(int*)((byte*)result + 4);
        while (*(sbyte*)((byte*)node + 13) == 0)
        {
            if (ajo((dnsmng.core.cj.ObjectKey*)((byte*)node + 16), _Keyval))
            {
                node = (std.fx*)*(int*)((byte*)node + 8);
            }
            else
            {
                result = node;
                node = (std.fx*)*(int*)node;
            }
        }
        return result;
    }

    internal static std.fz* LowerBound(std.bv* self, dnsmng.core.cj.ObjectKey* _Keyval)
    {
        std.fz* result = (std.fz*)*(int*)self;
        std.fz* node = (std.fz*)*(int*)((byte*)result + 4);
        while (*(sbyte*)((byte*)node + 13) == 0)
        {
            if (ajo((dnsmng.core.cj.ObjectKey*)((byte*)node + 16), _Keyval))
            {
                node = (std.fz*)*(int*)((byte*)node + 8);
            }
            else
            {
                result = node;
                node = (std.fz*)*(int*)node;
            }
        }
        return result;
    }

    /// <summary>
    /// These Construct overloads have empty bodies, so they change nothing in the objects passed
    /// in.
    /// </summary>
    internal static void Construct(std.fa* self, std._Not_a_node_tag tag)
    {
    }

    internal static void Construct(std.ey* self, std._Not_a_node_tag tag)
    {
    }

    internal static void Construct(std.bt* self, std._Not_a_node_tag tag)
    {
    }

    internal static void Construct(std.bu* self, std._Not_a_node_tag tag)
    {
    }

    internal static void Construct(std.bv* self, std._Not_a_node_tag tag)
    {
    }

    internal static void Construct(std.bz* self, std._Not_a_node_tag tag)
    {
    }

    internal static std.jf* Allocate(std.jk* self, uint _Count)
    {
        return (std.jf*)AllocateElements(_Count, 72u, 59652323u);
    }

    /// <summary>
    /// Compares two ranges of 24-byte elements in order using Compare; the predicate and category
    /// arguments are not read.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool LexicographicalLess(std.aj* _First1, std.aj* _Last1, std.aj* _First2, std.aj* _Last2, std.bg _Pred, std.bs category)
    {
        while (_First1 != _Last1)
        {
            if (_First2 == _Last2)
                return false;
            if (Compare(_First1, _First2) < 0)
                return true;
            // Both directions are checked so that equal elements move the loop on instead of
            // deciding the result.
            if (Compare(_First2, _First1) < 0)
                return false;
            _First1 = (std.aj*)((byte*)_First1 + 24);
            _First2 = (std.aj*)((byte*)_First2 + 24);
        }
        // When the first range runs out, it is less only if the second still has elements: [a, b]
        // against [a, b, c] returns true, while two equal ranges return false.
        return _First2 != _Last2;
    }

    /// <summary>
    /// Builds a default element through zg at the pointer at offset 4, then advances that pointer
    /// by one 24-byte element.
    /// </summary>
    internal static void EmplaceDefault(std.gn* self)
    {
        zg(*(int*)((byte*)self + 4));
        *(int*)((byte*)self + 4) = *(int*)((byte*)self + 4) + 24;
    }

    internal static std.gq* LowerBound(std.fa* self, std.aj* _Keyval)
    {
        std.gq* result = (std.gq*)*(int*)self;
        std.gq* node = (std.gq*)*(int*)((byte*)result + 4);
        while (*(sbyte*)((byte*)node + 13) == 0)
        {
            if (Compare((std.aj*)((byte*)node + 16), _Keyval) < 0)
            {
                node = (std.gq*)*(int*)((byte*)node + 8);
            }
            else
            {
                result = node;
                node = (std.gq*)*(int*)node;
            }
        }
        return result;
    }

    internal static std.fm* LowerBound(std.ey* self, std.aj* _Keyval)
    {
        std.fm* result = (std.fm*)*(int*)self;
        std.fm* node = (std.fm*)*(int*)((byte*)result + 4);
        while (*(sbyte*)((byte*)node + 13) == 0)
        {
            if (Compare((std.aj*)((byte*)node + 16), _Keyval) < 0)
            {
                node = (std.fm*)*(int*)((byte*)node + 8);
            }
            else
            {
                result = node;
                node = (std.fm*)*(int*)node;
            }
        }
        return result;
    }

    /// <summary>
    /// Has an empty body, so neither self nor _Al is changed.
    /// </summary>
    internal static void ConstructWithAllocator(std.dh* self, std.eh* _Al)
    {
    }

    internal static void FreeNode(std.ef* self, std.en* _Pnode)
    {
        Deallocate((std.eg*)self, _Pnode);
    }

    internal static void FreeNode(std.gs* self, std.gq* _Pnode)
    {
        Deallocate((std.gx*)self, _Pnode);
    }

    internal static void FreeNode(std.fo* self, std.fm* _Pnode)
    {
        Deallocate((std.fp*)self, _Pnode);
    }

    internal static void DestroyZoneManager(SimpleZoneManagerEx* self)
    {
        acf((dnsmng.core.da*)self);
    }

    /// <summary>
    /// Throws with both exceptions attached; used when cleanup fails while a load failure is
    /// already being reported.
    /// </summary>
    internal static void ThrowNestedModuleLoadException(Exception innerException, Exception nestedException)
    {
        throw new c.ModuleLoadExceptionHandlerException("A nested exception occurred after the primary exception that caused the C++ module to fail to load.\n", innerException, nestedException);
    }

    internal static void ThrowModuleLoadException(string errorMessage)
    {
        throw new c.ModuleLoadException(errorMessage);
    }

    internal static void ThrowModuleLoadException(string errorMessage, Exception innerException)
    {
        throw new c.ModuleLoadException(errorMessage, innerException);
    }

    /// <summary>
    /// Adds handler to c.ModuleUninitializer._ModuleUninitializer; InitializeUninitializer
    /// registers DomainUnload this way.
    /// </summary>
    internal static void RegisterModuleUninitializer(EventHandler handler)
    {
        c.ModuleUninitializer._ModuleUninitializer.AddHandler(handler);
    }

    /// <summary>
    /// Reads the native GUID as a 4-byte field, two 2-byte fields and eight single bytes in memory
    /// order, matching the parameters of the Guid constructor.
    /// </summary>
    [SecuritySafeCritical]
    internal static Guid ToGuid(_GUID* guid)
    {
        byte* bytes = (byte*)guid;
        return new Guid(*(uint*)bytes, *(ushort*)(bytes + 4), *(ushort*)(bytes + 6), bytes[8], bytes[9], bytes[10], bytes[11], bytes[12], bytes[13], bytes[14], bytes[15]);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool __scrt_is_safe_for_managed_code()
    {
        // Returns true only for a stored reason greater than 1; values 0 and 1 give false.
        return __scrt_native_dllmain_reason > 1u;
    }

    [SecuritySafeCritical]
    internal static int DoNothing(void* cookie)
    {
        // Boxes a value and keeps it alive, then returns 0; the cookie is not read.
        GC.KeepAlive(int.MaxValue);
        return 0;
    }

    [SecuritySafeCritical]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool NeedsInitialization()
    {
        // && binds tighter than ||, so this is true when aux() holds and xu is false, or when
        // auy() holds, yb is false and the native startup state is still uninitialized.
        return aux() && !xu || auy() && !yb && __scrt_current_native_startup_state == __scrt_native_startup_state.uninitialized;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool NeedsUninitialization()
    {
        return xs;
    }

    /// <summary>
    /// These Reset methods put each progress field back to its starting value and do nothing else.
    /// </summary>
    internal static void ResetInitialized()
    {
        initialized = 0;
    }

    internal static void ResetUninitialized()
    {
        uninitialized = 0;
    }

    internal static void ResetInitializedNativeFromCctor()
    {
        initializedNativeFromCctor = false;
    }

    internal static void ResetInitializedPerAppDomain()
    {
        initializedPerAppDomain = c.Progress.NotStarted;
    }

    internal static void ResetInitializedPerProcess()
    {
        initializedPerProcess = c.Progress.NotStarted;
    }

    internal static void ResetInitializedVtables()
    {
        initializedVtables = c.Progress.NotStarted;
    }

    internal static void ResetInitializedNative()
    {
        initializedNative = c.Progress.NotStarted;
    }

    /// <summary>
    /// The message is stored before avb runs, so if avb throws, the text Initialize reads back
    /// through GetErrorMessage names this stage.
    /// </summary>
    [SecuritySafeCritical]
    internal static void InitializeDefaultAppDomain(c.LanguageSupport* self)
    {
        SetErrorMessage((jt*)self, "The C++ module failed to load while attempting to initialize the default appdomain.\n");
        avb();
    }

    /// <summary>
    /// Records a stage-specific error message first, then subscribes DomainUnload so the unload
    /// steps run when the module is torn down.
    /// </summary>
    [SecurityCritical]
    [System.Diagnostics.DebuggerStepThrough]
    internal static void InitializeUninitializer(c.LanguageSupport* self)
    {
        SetErrorMessage((jt*)self, "The C++ module failed to load during registration for the unload events.\n");
        RegisterModuleUninitializer(new EventHandler(DomainUnload));
    }

    [SecurityCritical]
    internal static void UninitializeAppDomain()
    {
        _app_exit_callback();
    }

    /// <summary>
    /// Runs _exit_callback, then clears xu; _cexit runs and the native startup state returns to
    /// uninitialized only while xy is set, and xy is cleared with it. yb is cleared in every case
    /// and 0 is returned.
    /// </summary>
    [SecurityCritical]
    internal static int UninitializeDefaultDomain(void* cookie)
    {
        _exit_callback();
        xu = false;
        if (xy)
        {
            _cexit();
            __scrt_current_native_startup_state = __scrt_native_startup_state.uninitialized;
            xy = false;
        }
        yb = false;
        return 0;
    }

    /// <summary>
    /// Undoes one domain's initialization when the unload event fires.
    /// </summary>
    [PrePrepareMethod]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [SecurityCritical]
    internal static void DomainUnload(object sender, EventArgs e)
    {
        // The exchange guarantees only the first call after initialization passes; a second event
        // sees 1 and returns without decrementing again.
        if (initialized != 0 && Interlocked.Exchange(ref uninitialized, 1) == 0)
        {
            // The count is decremented before UninitializeAppDomain runs, and avs is called only
            // by the caller that brought it to zero.
            bool lastDomain = Interlocked.Decrement(ref xv) == 0;
            UninitializeAppDomain();
            if (lastDomain)
                avs();
        }
    }

    /// <summary>
    /// Reverses the increment made in Initialize after a failed load, with the same order as
    /// DomainUnload: decrement, UninitializeAppDomain, then avs only when the count reached zero.
    /// </summary>
    [SecurityCritical]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [System.Diagnostics.DebuggerStepThrough]
    internal static void Cleanup(c.LanguageSupport* self, Exception innerException)
    {
        try
        {
            bool lastDomain = Interlocked.Decrement(ref xv) == 0;
            UninitializeAppDomain();
            if (lastDomain)
                avs();
        }
        catch (Exception nestedException)
        {
            // A failure during cleanup is thrown together with the original load exception, so
            // neither one is lost.
            ThrowNestedModuleLoadException(innerException, nestedException);
        }
        catch
        {
            // Throws that are not Exception objects land here and are reported with a null nested
            // exception.
            ThrowNestedModuleLoadException(innerException, null);
        }
    }

    /// <summary>
    /// Allocates the GCHandle that SetErrorMessage and GetErrorMessage rely on, so it must run
    /// before either of them; DestroyLanguageSupport frees it.
    /// </summary>
    [SecurityCritical]
    internal static c.LanguageSupport* ConstructLanguageSupport(c.LanguageSupport* self)
    {
        AllocateHandle((jt*)self);
        return self;
    }

    [SecurityCritical]
    internal static void DestroyLanguageSupport(c.LanguageSupport* self)
    {
        FreeHandle((jt*)self);
    }

    /// <summary>
    /// Runs the module's load steps and turns any failure into a ModuleLoadException carrying the
    /// most recent stage message.
    /// </summary>
    [System.Diagnostics.DebuggerStepThrough]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [SecurityCritical]
    internal static void Initialize(c.LanguageSupport* self)
    {
        bool entered = false;
        RuntimeHelpers.PrepareConstrainedRegions();
        try
        {
            // The general message stays in place unless a later step such as
            // InitializeDefaultAppDomain replaces it with a more specific one.
            SetErrorMessage((jt*)self, "The C++ module failed to load.\n");
            // The increment and the flag are set inside a finally block of a constrained region,
            // so under .NET Framework rules a thread abort cannot land between them and leave the
            // count raised without the flag.
            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
            }
            finally
            {
                Interlocked.Increment(ref xv);
                entered = true;
            }
            avp(self);
        }
        catch (Exception exception)
        {
            // Cleanup only runs when the count was actually raised, so a failure before the
            // increment does not lower it.
            if (entered)
                Cleanup(self, exception);
            ThrowModuleLoadException(GetErrorMessage((jt*)self), exception);
        }
        catch
        {
            if (entered)
                Cleanup(self, null);
            ThrowModuleLoadException(GetErrorMessage((jt*)self), (Exception)null);
        }
    }

    /// <summary>
    /// The word at offset 0 holds a GCHandle as a 32-bit value; the message is that handle's
    /// target.
    /// </summary>
    [SecuritySafeCritical]
    internal static string GetErrorMessage(jt* self)
    {
        IntPtr pointer = new IntPtr(*(int*)self);
        GCHandle handle = (GCHandle)pointer;
        return (string)handle.Target;
    }

    /// <summary>
    /// Replaces the handle's target in place and returns self, so the message can change at each
    /// stage without allocating a new handle.
    /// </summary>
    [SecurityCritical]
    [System.Diagnostics.DebuggerStepThrough]
    internal static jt* SetErrorMessage(jt* self, string message)
    {
        IntPtr pointer = new IntPtr(*(int*)self);
        GCHandle handle = (GCHandle)pointer;
        handle.Target = message;
        return self;
    }

    /// <summary>
    /// Frees the handle and zeroes the stored word, so the object no longer refers to the released
    /// handle.
    /// </summary>
    [SecurityCritical]
    [System.Diagnostics.DebuggerStepThrough]
    internal static void FreeHandle(jt* self)
    {
        IntPtr pointer = new IntPtr(*(int*)self);
        GCHandle handle = (GCHandle)pointer;
        handle.Free();
        *(int*)self = 0;
    }

    /// <summary>
    /// Creates a handle whose target is null and stores its address in the first word; later
    /// SetErrorMessage calls fill in the target.
    /// </summary>
    [SecuritySafeCritical]
    [System.Diagnostics.DebuggerStepThrough]
    internal static jt* AllocateHandle(jt* self)
    {
        IntPtr pointer = (IntPtr)GCHandle.Alloc(null);
        *(int*)self = (int)pointer.ToPointer();
        return self;
    }

    /// <summary>
    /// Returns the handle boxed as a GCHandle, or null when lockHandle is null.
    /// </summary>
    [SecurityCritical]
    [System.Diagnostics.DebuggerStepThrough]
    internal static ValueType GetLockHandle()
    {
        if (lockHandle != null)
            return GCHandle.FromIntPtr(new IntPtr(lockHandle));
        return null;
    }

    /// <summary>
    /// Clears lockHandle before awe stores the new lock object.
    /// </summary>
    [System.Diagnostics.DebuggerStepThrough]
    [SecurityCritical]
    internal static void SetLockObject(object value)
    {
        lockHandle = null;
        awe(value);
    }

    [System.Diagnostics.DebuggerStepThrough]
    [SecurityCritical]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsLockInitialized()
    {
        return awf() != null;
    }

    /// <summary>
    /// Creates a lock object and restarts the count at 0 when none exists, then counts this
    /// reference, so the first call leaves the count at 1.
    /// </summary>
    [SecurityCritical]
    [System.Diagnostics.DebuggerStepThrough]
    internal static void AddLockReference()
    {
        if (!IsLockInitialized())
        {
            SetLockObject(new object());
            lockReferenceCount = 0;
        }
        lockReferenceCount = lockReferenceCount + 1;
    }

    /// <summary>
    /// Lowers the count and calls awg when it reaches zero; calls must pair with AddLockReference
    /// for the count to reach zero at the right time.
    /// </summary>
    [System.Diagnostics.DebuggerStepThrough]
    [SecurityCritical]
    internal static void RemoveLockReference()
    {
        lockReferenceCount = lockReferenceCount - 1;
        if (lockReferenceCount == 0)
            awg();
    }

    [SecurityCritical]
    [System.Diagnostics.DebuggerStepThrough]
    internal static void EnterLock()
    {
        Monitor.Enter(awf());
    }

    [System.Diagnostics.DebuggerStepThrough]
    [SecurityCritical]
    internal static void ExitLock()
    {
        Monitor.Exit(awf());
    }

    /// <summary>
    /// Enters the monitor only when a lock exists and reports whether it did, so callers run
    /// TryExitLock only after a true result.
    /// </summary>
    [SecurityCritical]
    [System.Diagnostics.DebuggerStepThrough]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool TryEnterLock()
    {
        bool entered = false;
        if (IsLockInitialized())
        {
            EnterLock();
            entered = true;
        }
        return entered;
    }

    [System.Diagnostics.DebuggerStepThrough]
    [SecurityCritical]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool TryExitLock()
    {
        bool exited = false;
        if (IsLockInitialized())
        {
            ExitLock();
            exited = true;
        }
        return exited;
    }

    /// <summary>
    /// Counts a reference, creating the lock if needed, and returns whether a lock exists
    /// afterwards.
    /// </summary>
    [SecurityCritical]
    [System.Diagnostics.DebuggerStepThrough]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool InitializeLock()
    {
        AddLockReference();
        return IsLockInitialized();
    }

    [SecurityCritical]
    [System.Diagnostics.DebuggerStepThrough]
    internal static void ReleaseLock()
    {
        RemoveLockReference();
    }

    /// <summary>
    /// Appends func to an exit list given by pointers to its size and its encoded begin and end,
    /// and returns 0 on success or -1 otherwise.
    /// </summary>
    [SecurityCritical]
    internal static int _atexit_helper(delegate*<void> func, uint* __pexit_list_size, delegate*<void>** __ponexitend_e, delegate*<void>** __ponexitbegin_e)
    {
        delegate*<void> registered = null;
        // A null callback is rejected before any lock is taken.
        if (func == null)
            return -1;
        // Without a lock nothing is registered and the method falls through to -1.
        if (TryEnterLock())
        {
            try
            {
                try
                {
                    // Both pointers are kept in encoded form, so they are decoded before the
                    // arithmetic below.
                    delegate*<void>* begin = (delegate*<void>*)DecodePointer(*__ponexitbegin_e);
                    delegate*<void>* end = (delegate*<void>*)DecodePointer(*__ponexitend_e);
                    // Bytes in use; shifting right by 2 gives the entry count, since each entry is
                    // 4 bytes.
                    int used = (int)((byte*)end - (byte*)begin);
                    // The list is full once the entry count reaches the size: with size 32 and 31
                    // entries, 31 < 31 is false and the new entry takes the last slot; with 32
                    // entries, 31 < 32 is true and the list grows first.
                    if (*__pexit_list_size - 1u < (uint)used >> 2)
                    {
                        try
                        {
                            // Current capacity in bytes; the list grows by that amount again, up
                            // to 2048 extra bytes.
                            uint bytes = *__pexit_list_size * 4u;
                            // With size 32 the buffer goes from 128 to 256 bytes and size becomes
                            // 64; with size 600 it goes from 2400 to 4448 bytes and size becomes
                            // 1112.
                            uint extra = bytes < 2048u ? bytes : 2048u;
                            IntPtr grown = Marshal.ReAllocHGlobal(new IntPtr(begin), new IntPtr((int)(bytes + extra)));
                            // end is rebuilt from the new base plus the saved byte count, because
                            // the reallocation may move the block.
                            end = (delegate*<void>*)((byte*)grown.ToPointer() + used);
                            begin = (delegate*<void>*)grown.ToPointer();
                            uint size = *__pexit_list_size;
                            *__pexit_list_size = size + (512u < size ? 512u : size);
                        }
                        catch (OutOfMemoryException)
                        {
                            // If the larger growth runs out of memory, a retry adds only 16 bytes,
                            // four more entries; a failure here is caught by the outer handler and
                            // the method returns -1.
                            IntPtr grown = Marshal.ReAllocHGlobal(new IntPtr(begin), new IntPtr((int)(*__pexit_list_size * 4u + 16u)));
                            end = (delegate*<void>*)((byte*)grown.ToPointer() + used);
                            begin = (delegate*<void>*)grown.ToPointer();
                            *__pexit_list_size = *__pexit_list_size + 4u;
                        }
                    }
                    *end = func;
                    // Both pointers are re-encoded after the append and stored back through the
                    // caller's pointers.
                    end = end + 1;
                    registered = func;
                    *__ponexitbegin_e = (delegate*<void>*)EncodePointer(begin);
                    *__ponexitend_e = (delegate*<void>*)EncodePointer(end);
                }
                catch (OutOfMemoryException)
                {
                }
            }
            finally
            {
                TryExitLock();
            }
            // Only a completed append sets registered, so a swallowed out-of-memory error leads to
            // -1 after the lock has been released in the finally block.
            if (registered != null)
                return 0;
        }
        return -1;
    }

    /// <summary>
    /// Allocates a 128-byte list, room for 32 four-byte entries, stores its encoded address as both
    /// begin and end in yl and yp, sets ym to 32, and returns 1; it returns 0 when no lock is
    /// available.
    /// </summary>
    [System.Diagnostics.DebuggerStepThrough]
    [SecurityCritical]
    internal static int _initatexit_m()
    {
        int result = 0;
        if (InitializeLock())
        {
            IntPtr memory = Marshal.AllocHGlobal(128);
            yl = (delegate*<void>*)EncodePointer(memory.ToPointer());
            yp = yl;
            ym = 32u;
            result = 1;
        }
        return result;
    }

    /// <summary>
    /// Same setup as _initatexit_m for the app-domain list fields, except it returns 1 whether or
    /// not a lock exists, leaving the list pointers untouched when there is none.
    /// </summary>
    [System.Diagnostics.DebuggerStepThrough]
    [SecurityCritical]
    internal static int _initatexit_app_domain()
    {
        if (InitializeLock())
        {
            IntPtr memory = Marshal.AllocHGlobal(128);
            __onexitbegin_app_domain = (delegate*<void>*)EncodePointer(memory.ToPointer());
            __onexitend_app_domain = __onexitbegin_app_domain;
            __exit_list_size_app_domain = 32u;
        }
        return 1;
    }

    /// <summary>
    /// Returns the handle of the module that declares c.ThisModule, which is the module
    /// ResolveMethodPointer resolves tokens in.
    /// </summary>
    [System.Diagnostics.DebuggerStepThrough]
    internal static ModuleHandle GetThisModuleHandle()
    {
        return typeof(c.ThisModule).Module.ModuleHandle;
    }

    /// <summary>
    /// Treats the value passed in as a metadata method token, resolves it in this module and
    /// returns the runtime's function pointer for that method.
    /// </summary>
    [SecurityCritical]
    [System.Diagnostics.DebuggerStepThrough]
    internal static delegate*<void*> ResolveMethodPointer(delegate*<void*> methodToken)
    {
        ModuleHandle module = GetThisModuleHandle();
        RuntimeMethodHandle method = module.ResolveMethodHandle((int)methodToken);
        IntPtr pointer = method.GetFunctionPointer();
        return (delegate*<void*>)pointer.ToPointer();
    }
}
