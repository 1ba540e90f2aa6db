/*
 * Connects native C++ objects to managed mail-provider archive and restore nodes, and keeps the
 * load, unload and exit-table state of the C++ module. Extern declarations expose native string,
 * list, iterator, exception, database and tracing routines, plus a few entries in KERNEL32,
 * vcruntime140 and ucrtbase. The forwarders read an int id at offset 4 of a native proxy, fetch
 * the managed node from MailProviderProxy, copy native strings into System.String and call the
 * node. InitializeLanguageSupport counts a load in ahs and reports failures through a message held
 * in a GCHandle. DomainUnload later undoes that count, and default-domain reference counting gates
 * the exit tables that the _initatexit methods allocate.
 */
using System;

internal partial class Module1 {
    /// <summary>
    /// Progress marker for one start-up stage. This class only ever sets it back to
    /// b.Progress.NotStarted, through ResetVtableProgress. FixedAddressValueType keeps each of
    /// these statics at a fixed address that does not move during garbage collection.
    /// </summary>
    [System.Runtime.CompilerServices.FixedAddressValueType]
    internal static b.Progress vtableInitProgress;
    /// <summary>
    /// Latch that lets DomainUnload's body run at most once: Interlocked.Exchange sets it to 1, and
    /// only the caller that saw 0 goes on. ResetUninitializeStarted is the only code here that
    /// clears it.
    /// </summary>
    [System.Runtime.CompilerServices.FixedAddressValueType]
    internal static int uninitializeStarted;
    /// <summary>
    /// Progress marker reset to NotStarted by ResetNativeProgress; nothing else in this class
    /// writes it.
    /// </summary>
    [System.Runtime.CompilerServices.FixedAddressValueType]
    internal static b.Progress nativeInitProgress;
    /// <summary>
    /// DomainUnload skips all of its cleanup while this is 0, and ResetInitialized puts it back to
    /// 0.
    /// </summary>
    [System.Runtime.CompilerServices.FixedAddressValueType]
    internal static int isInitialized;
    /// <summary>
    /// Progress marker reset to NotStarted by ResetPerProcessProgress.
    /// </summary>
    [System.Runtime.CompilerServices.FixedAddressValueType]
    internal static b.Progress perProcessInitProgress;
    /// <summary>
    /// Cleared by ResetDefaultDomainFlag; no other code in this class reads or writes it.
    /// </summary>
    [System.Runtime.CompilerServices.FixedAddressValueType]
    internal static bool isDefaultDomain;
    /// <summary>
    /// Progress marker reset to NotStarted by ResetPerAppDomainProgress.
    /// </summary>
    [System.Runtime.CompilerServices.FixedAddressValueType]
    internal static b.Progress perAppDomainInitProgress;
    /// <summary>
    /// Raw GCHandle value, or null when none is recorded. GetDefaultDomainHandle turns it back into
    /// a boxed GCHandle, and SetDefaultDomainObject clears it before handing the object to alg.
    /// </summary>
    [System.Runtime.CompilerServices.FixedAddressValueType]
    internal static unsafe void* defaultDomainHandle;
    /// <summary>
    /// Number of outstanding default-domain references. AddDefaultDomainRef restarts it from 0
    /// whenever no default-domain object exists, and ReleaseDefaultDomainRef calls ali when it
    /// falls to exactly 0.
    /// </summary>
    [System.Runtime.CompilerServices.FixedAddressValueType]
    internal static int defaultDomainRefCount;
    /// <summary>
    /// End of the used part of the per-domain exit table. _initatexit_app_domain sets it equal to
    /// __onexitbegin_app_domain, so a fresh table holds no entries.
    /// </summary>
    [System.Runtime.CompilerServices.FixedAddressValueType]
    internal static unsafe delegate*<void>* __onexitend_app_domain;
    /// <summary>
    /// Capacity of the per-domain exit table in entries: 32 slots in a 128-byte block, which is 4
    /// bytes per slot.
    /// </summary>
    [System.Runtime.CompilerServices.FixedAddressValueType]
    internal static uint __exit_list_size_app_domain;
    /// <summary>
    /// Start of the per-domain exit table, kept as the encoded value returned by EncodePointer. It
    /// must pass through DecodePointer before the memory behind it can be read.
    /// </summary>
    [System.Runtime.CompilerServices.FixedAddressValueType]
    internal static unsafe delegate*<void>* __onexitbegin_app_domain;
    /// <summary>
    /// Windows pointer-encoding pair: EncodePointer returns an encoded form of a pointer and
    /// DecodePointer restores it. The exit-table pointers stored below in encoded form are only
    /// usable after decoding in the same process.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("KERNEL32.dll", EntryPoint = "DecodePointer")]
    [System.Security.SecurityCritical]
    [System.Runtime.ConstrainedExecution.ReliabilityContract(System.Runtime.ConstrainedExecution.Consistency.WillNotCorruptState, System.Runtime.ConstrainedExecution.Cer.Success)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    public static extern unsafe void* DecodePointer(void* _Ptr);
    [System.Runtime.InteropServices.DllImport("KERNEL32.dll", EntryPoint = "EncodePointer")]
    [System.Security.SuppressUnmanagedCodeSecurity]
    [System.Security.SecurityCritical]
    [System.Runtime.ConstrainedExecution.ReliabilityContract(System.Runtime.ConstrainedExecution.Consistency.WillNotCorruptState, System.Runtime.ConstrainedExecution.Cer.Success)]
    public static extern unsafe void* EncodePointer(void* _Ptr);
    /// <summary>
    /// Externs without DllImport are marked MethodImplOptions.Unmanaged and called as native
    /// functions. PreserveSig keeps their return values as they are instead of turning failure
    /// codes into exceptions. Constructor-style externs take the storage to fill as their first
    /// pointer and return a pointer of that type.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe std.bg* ConstructMailNameList(std.bg* p0);
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe std.bh* ConstructDomainList(std.bh* p0);
    /// <summary>
    /// Overload that also takes a MailName, the same element type that AddMailName, FirstMailName
    /// and LastMailName work with.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe std.bg* ConstructMailNameList(std.bg* p0, mailmng.imailmngprovider.MailName* p1);
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void AddDomain(std.bh* p0, mailmng.imailmngprovider.Domain* p1);
    /// <summary>
    /// GetDomain takes only the list pointer, so which Domain it returns is decided on the native
    /// side.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe mailmng.imailmngprovider.Domain* GetDomain(std.bh* p0);
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void DestroyDomainList(std.bh* p0);
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void AddMailName(std.bg* p0, mailmng.imailmngprovider.MailName* p1);
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe mailmng.imailmngprovider.MailName* FirstMailName(std.bg* p0);
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe mailmng.imailmngprovider.MailName* LastMailName(std.bg* p0);
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void DestroyMailNameList(std.bg* p0);
    /// <summary>
    /// Destroy and copy externs for bd and bc storage. Each copy variant takes two pointers of the
    /// same type and returns one of that type.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void DestroyRecord(bd* p0);
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe bd* CopyRecord(bd* p0, bd* p1);
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void DestroyEntry(bc* p0);
    /// <summary>
    /// The iterator signatures fit together: StringListBegin and StringListEnd fill bj iterators
    /// over a bf list, CompareIterators tests two bj values, IteratorValue yields the be at one,
    /// and IncrementIterator advances it.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe std.be* IteratorValue(std.bj* p0);
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void AddString(std.bf* p0, std.be* p1);
    /// <summary>
    /// The count comes back unsigned, so an empty list reads as 0 and never as a negative value.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe uint StringListSize(std.bf* p0);
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void DestroyStringList(std.bf* p0);
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe std.bf* ConstructStringList(std.bf* p0);
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe bc* CopyEntry(bc* p0, bc* p1);
    /// <summary>
    /// The byte count is a uint, so no request larger than uint.MaxValue can be expressed.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void* AllocateNative(uint p0);
    /// <summary>
    /// U1 marshaling means the native side returns a one-byte bool, and any nonzero byte reads as
    /// true.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static extern unsafe bool OpenDatabase(PSADatabase* p0, std.be* p1);
    /// <summary>
    /// The bool argument of ConstructDatabase is also passed as a single byte.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe PSADatabase* ConstructDatabase(PSADatabase* p0, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool p1);
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe std.be* AssignString(std.be* p0, std.be* p1);
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe std.be* CopyString(std.be* p0, std.be* p1);
    /// <summary>
    /// Begin and end overloads exist for two iterator types: bq, which ConstructConstIterator
    /// builds, and bj, which ConstructIterator builds.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe std.bq* StringListBegin(std.bf* p0, std.bq* p1);
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe std.bq* StringListEnd(std.bf* p0, std.bq* p1);
    /// <summary>
    /// Takes an HINSTANCE__** slot the callee can write a module handle into. FreeLibrary below
    /// accepts that same handle type.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe mailmng.imailmngprovider* LoadMailProvider(HINSTANCE__** p0);
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void DestroyRestoreNode(mailmng.IRestoreNode* p0);
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe std.bj* StringListBegin(std.bf* p0, std.bj* p1);
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static extern unsafe bool CompareIterators(std.bj* p0, std.bj* p1);
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe std.bj* IncrementIterator(std.bj* p0);
    /// <summary>
    /// Shared base constructor that ConstructConstIterator and ConstructIterator call after casting
    /// their iterator to bu.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe std.bu* ConstructIteratorBase(std.bu* p0, std.bk* p1, std.bl* p2);
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe std.bj* StringListEnd(std.bf* p0, std.bj* p1);
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void DestroyArchiveNode(mailmng.IArchiveNode* p0);
    /// <summary>
    /// ConstructString overloads build a be from a char pointer with a uint length, from a
    /// null-terminated char pointer, from another be, or with no source at all.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe std.be* ConstructString(std.be* p0, char* p1, uint p2);
    /// <summary>
    /// Win32 conversion from UTF-16 to a multibyte code page. Passing 0 as the output size asks
    /// only for the needed byte count, and -1 as the input length reads the source up to its
    /// terminating null. Because SetLastError = true, Marshal.GetLastWin32Error reports why a 0
    /// result failed.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("KERNEL32.dll", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int WideCharToMultiByte(uint p0, uint p1, char* p2, int p3, sbyte* p4, int p5, sbyte* p6, int* p7);
    /// <summary>
    /// Like LoadMailProvider, LoadPackage takes an HINSTANCE__** slot beside its be argument.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe VPackage* LoadPackage(std.be* p0, HINSTANCE__** p1);
    /// <summary>
    /// Takes a be, a char pointer and a one-byte bool flag, and returns an int.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int strcompare(std.be* p0, char* p1, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool p2);
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void DestroyVDatabase(VDatabase* p0);
    /// <summary>
    /// ConstructException overloads build a vexception from a be; from a _com_error with extra be,
    /// br and int arguments; from another vexception; or from a be plus a CallStackInfo.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe vexception* ConstructException(vexception* p0, std.be* p1);
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe std.be* GetWrappedMessage(cwrpexception* p0, std.be* p1);
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe vexception* ConstructException(vexception* p0, _com_error* p1, std.be* p2, std.br* p3, int p4);
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe char* ComErrorMessage(_com_error* p0);
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe vexception* AddCallStackInfo(vexception* p0, vexception.CallStackInfo* p1);
    /// <summary>
    /// tstr returns a be and takes a br with a uint, while cstr returns a br and takes a be with a
    /// uint.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe std.be* tstr(std.be* p0, std.br* p1, uint p2);
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe std.be* GetExceptionMessage(vexception* p0, std.be* p1);
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe std.be* AppendString(std.be* p0, std.be* p1);
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe std.be* AppendChars(std.be* p0, char* p1);
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe std.br* cstr(std.br* p0, std.be* p1, uint p2);
    /// <summary>
    /// Tracing externs: ConstructSpan builds a ca from two br values and an int,
    /// GetSpanContextProvider reads a provider from a ca, and DestroySpan tears one down.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe OpenTracingDriver.ISpanContextProvider* GetSpanContextProvider(std.ca* p0);
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void DestroyCancelationPoint(ThreadCancelation.CancelationPoint* p0);
    /// <summary>
    /// Takes an eCancelationType; DestroyCancelationPoint is its matching teardown.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe ThreadCancelation.CancelationPoint* ConstructCancelationPoint(ThreadCancelation.CancelationPoint* p0, ThreadCancelation.eCancelationType p1);
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void DestroySeTranslator(SeTranslatorLocal* p0);
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void DestroySpan(std.ca* p0);
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe std.ca* ConstructSpan(std.ca* p0, std.br* p1, int p2, std.br* p3);
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static extern unsafe bool IsStringEmpty(std.be* p0);
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe std.be* ConstructString(std.be* p0, char* p1);
    /// <summary>
    /// vcruntime140 routines for C++ exception objects, imported with the C calling convention.
    /// __CxxRegisterExceptionObject and __CxxUnregisterExceptionObject form a register and
    /// unregister pair.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("vcruntime140.dll", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void __CxxUnregisterExceptionObject(void* p0, int p1);
    [System.Runtime.InteropServices.DllImport("vcruntime140.dll", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern int __CxxQueryExceptionSize();
    [System.Runtime.InteropServices.DllImport("vcruntime140.dll", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int __CxxDetectRethrow(void* p0);
    [System.Runtime.InteropServices.DllImport("vcruntime140.dll", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int __CxxRegisterExceptionObject(void* p0, void* p1);
    [System.Runtime.InteropServices.DllImport("vcruntime140.dll", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int __CxxExceptionFilter(void* p0, void* p1, int p2, void* p3);
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe std.be* ConcatWithChars(std.be* p0, std.be* p1, char* p2);
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe std.be* ConstructString(std.be* p0, std.be* p1);
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe _bstr_t* CopyBstr(_bstr_t* p0, _bstr_t* p1);
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void DestroyException(vexception* p0);
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe vexception* ConstructException(vexception* p0, vexception* p1);
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void DestroyCallStackInfo(vexception.CallStackInfo* p0);
    /// <summary>
    /// ConstructAnsiString builds a br from a null-terminated sbyte string or from another br;
    /// DestroyAnsiString releases one.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe std.br* ConstructAnsiString(std.br* p0, sbyte* p1);
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe std.be* MoveString(std.be* p0, std.be* p1);
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe std.br* ConstructAnsiString(std.br* p0, std.br* p1);
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void DestroyAnsiString(std.br* p0);
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe vexception.CallStackInfo* ConstructCallStackInfo(vexception.CallStackInfo* p0, std.be* p1, std.br* p2, int p3);
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe vexception* ConstructException(vexception* p0, std.be* p1, vexception.CallStackInfo* p2);
    /// <summary>
    /// Exposes a be's characters as a char pointer. The forwarders below copy from it at once with
    /// new string(char*), which reads up to the first null char.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe char* StringChars(std.be* p0);
    /// <summary>
    /// Two DeleteNative overloads exist, one taking a uint size. FreeMarshalBuffer uses the
    /// single-argument form.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void DeleteNative(void* p0, uint p1);
    /// <summary>
    /// Uses the stdcall convention, unlike the other vcruntime140 imports here.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("vcruntime140.dll", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void _CxxThrowException(void* p0, _s__ThrowInfo* p1);
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void DestroyString(std.be* p0);
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe std.be* ConstructString(std.be* p0);
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void* AdjustPointer(void* p0);
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void* @new(uint p0);
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void DeleteNative(void* p0);
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void delete(void* p0, uint p1);
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void DestroyBstr(_bstr_t* p0);
    /// <summary>
    /// Returns nonzero on success. SetLastError = true keeps the Win32 error for
    /// Marshal.GetLastWin32Error.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("KERNEL32.dll", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int FreeLibrary(HINSTANCE__* p0);
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void* _getFiberPtrId();
    /// <summary>
    /// Runs the C runtime's exit-time cleanup without ending the process. ExitCallback calls it
    /// only when ahv is set.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("ucrtbase.dll", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern void _cexit();
    /// <summary>
    /// Pauses the calling thread for the given number of milliseconds.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("KERNEL32.dll", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern void Sleep(uint p0);
    /// <summary>
    /// Ends the process at once, without normal exit-time cleanup.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("ucrtbase.dll", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern void abort();
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern void __security_init_cookie();
    [System.Runtime.InteropServices.DllImport("vcruntime140.dll", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int __FrameUnwindFilter(_EXCEPTION_POINTERS* p0);
    /// <summary>
    /// Destroys only the VDatabase part found 4 bytes into the PSADatabase and leaves the first 4
    /// bytes alone. This offset has to match the PSADatabase layout, and the method itself frees no
    /// memory.
    /// </summary>
    internal static unsafe void DestroyDatabase(PSADatabase* database) {
        DestroyVDatabase((VDatabase*)((nint)database + 4));
    }
    /// <summary>
    /// The int at offset 4 of the native proxy is the key MailProviderProxy.getArchiveNode uses to
    /// find the managed node. Every archive and restore forwarder in this class reads that id the
    /// same way.
    /// </summary>
    internal static unsafe void SetArchiveAttribute(MailProviderProxy.MailArchiveNodeProxy* proxy, std.be* name, std.be* value) {
        PSA.mailmng.IArchiveNode archiveNode = MailProviderProxy.MailProviderProxy.getArchiveNode(*(int*)((nint)proxy + 4));
        string attrName;
        // new string(char*) copies characters up to the first null, so these managed strings stay
        // valid after the native be values are destroyed. Both strings are ready before
        // setAttribute runs.
        string attrValue = new string(StringChars(value));
        attrName = new string(StringChars(name));
        archiveNode.setAttribute(attrName, attrValue);
    }
    /// <summary>
    /// Parent and child are both looked up by the int at offset 4, the child through its
    /// IArchiveNode pointer. Any native node passed here must keep its id at that same offset. For
    /// example, a proxy holding id 7 and a node holding id 12 make managed node 7 append node 12.
    /// </summary>
    internal static unsafe void AppendArchiveChild(MailProviderProxy.MailArchiveNodeProxy* proxy, mailmng.IArchiveNode* node) {
        PSA.mailmng.IArchiveNode parentNode = MailProviderProxy.MailProviderProxy.getArchiveNode(*(int*)((nint)proxy + 4));
        PSA.mailmng.IArchiveNode childNode = MailProviderProxy.MailProviderProxy.getArchiveNode(*(int*)((nint)node + 4));
        parentNode.appendChild(childNode);
    }
    /// <summary>
    /// Copies the file path and the in-archive name into managed strings, then appends that file to
    /// the node found through the proxy's id. appendFile gets the archive name first and the path
    /// second, the reverse of the conversion order.
    /// </summary>
    internal static unsafe void AppendArchiveFile(MailProviderProxy.MailArchiveNodeProxy* proxy, std.be* arcName, std.be* fileName) {
        PSA.mailmng.IArchiveNode archiveNode = MailProviderProxy.MailProviderProxy.getArchiveNode(*(int*)((nint)proxy + 4));
        string archiveName;
        string filePath = new string(StringChars(fileName));
        archiveName = new string(StringChars(arcName));
        archiveNode.appendFile(archiveName, filePath);
    }
    /// <summary>
    /// Same pattern as AppendArchiveFile for a directory: dirName becomes the source path and
    /// arcName the in-archive name, which appendDir receives first.
    /// </summary>
    internal static unsafe void AppendArchiveDir(MailProviderProxy.MailArchiveNodeProxy* proxy, std.be* arcName, std.be* dirName) {
        PSA.mailmng.IArchiveNode archiveNode = MailProviderProxy.MailProviderProxy.getArchiveNode(*(int*)((nint)proxy + 4));
        string archiveName;
        string dirPath = new string(StringChars(dirName));
        archiveName = new string(StringChars(arcName));
        archiveNode.appendDir(archiveName, dirPath);
    }
    /// <summary>
    /// Restore-side forwarder: the id at offset 4 of a MailRestoreNodeProxy is resolved through
    /// getRestoreNode. extractDir then gets the archive name first and the target directory second.
    /// </summary>
    internal static unsafe void ExtractRestoreDir(MailProviderProxy.MailRestoreNodeProxy* proxy, std.be* arcName, std.be* toDir) {
        PSA.mailmng.IRestoreNode restoreNode = MailProviderProxy.MailProviderProxy.getRestoreNode(*(int*)((nint)proxy + 4));
        string archiveName;
        string targetDir = new string(StringChars(toDir));
        archiveName = new string(StringChars(arcName));
        restoreNode.extractDir(archiveName, targetDir);
    }
    /// <summary>
    /// Like ExtractRestoreDir for a single entry: arcName names the entry and toFile is passed as
    /// the destination path to extractFile.
    /// </summary>
    internal static unsafe void ExtractRestoreFile(MailProviderProxy.MailRestoreNodeProxy* proxy, std.be* arcName, std.be* toFile) {
        PSA.mailmng.IRestoreNode restoreNode = MailProviderProxy.MailProviderProxy.getRestoreNode(*(int*)((nint)proxy + 4));
        string archiveName;
        string targetFile = new string(StringChars(toFile));
        archiveName = new string(StringChars(arcName));
        restoreNode.extractFile(archiveName, targetFile);
    }
    /// <summary>
    /// The first 4 bytes of the buffer hold a native pointer, read as an int and widened back to
    /// void*, which the one-argument DeleteNative releases. The buffer object itself is not freed
    /// here.
    /// </summary>
    internal static unsafe void FreeMarshalBuffer(msclr.interop.details.bi* buffer) {
        DeleteNative((void*)*(int*)buffer);
    }
    /// <summary>
    /// Runs the be destructor, then frees 24 bytes of storage only when bit 0 of flags is set. For
    /// example, flags 1 or 3 destroy and free, while flags 0 or 2 destroy and leave the memory to
    /// its owner. The same pointer is returned either way and must not be read after a free.
    /// </summary>
    internal static unsafe void* DeleteString(std.be* text, uint flags) {
        DestroyString(text);
        if ((flags & 1u) != 0u) {
            delete((void*)text, 24u);
        }
        return (void*)text;
    }
    /// <summary>
    /// Builds a bq iterator by running the shared bu base constructor on it, which relies on bq
    /// beginning with a bu. The given iterator, not the cast pointer, is returned.
    /// </summary>
    internal static unsafe std.bq* ConstructConstIterator(std.bq* iterator, std.bk* node, std.bl* container) {
        ConstructIteratorBase((std.bu*)iterator, node, container);
        return iterator;
    }
    /// <summary>
    /// Same as ConstructConstIterator, for the bj type that StringListBegin, CompareIterators and
    /// IncrementIterator use.
    /// </summary>
    internal static unsafe std.bj* ConstructIterator(std.bj* iterator, std.bk* node, std.bl* container) {
        ConstructIteratorBase((std.bu*)iterator, node, container);
        return iterator;
    }
    /// <summary>
    /// Destroy-and-maybe-free helper like DeleteString, for 52-byte CallStackInfo storage. Bit 0 of
    /// flags decides whether delete releases the memory after DestroyCallStackInfo.
    /// </summary>
    internal static unsafe void* DeleteCallStackInfo(vexception.CallStackInfo* info, uint flags) {
        DestroyCallStackInfo(info);
        if ((flags & 1u) != 0u) {
            delete((void*)info, 52u);
        }
        return (void*)info;
    }
    /// <summary>
    /// Carries both the exception that stopped loading and the one raised while cleaning up, so
    /// neither is lost. CleanupAfterFailure throws through here.
    /// </summary>
    internal static void ThrowNestedModuleLoadException(Exception innerException, Exception nestedException) {
        throw new b.ModuleLoadExceptionHandlerException("A nested exception occurred after the primary exception that caused the C++ module to fail to load.\n", innerException, nestedException);
    }
    /// <summary>
    /// Raises a load failure with only a message. The overload below also keeps the cause as the
    /// inner exception, which is the form InitializeLanguageSupport uses.
    /// </summary>
    internal static void ThrowModuleLoadException(string errorMessage) {
        throw new b.ModuleLoadException(errorMessage);
    }
    internal static void ThrowModuleLoadException(string errorMessage, Exception innerException) {
        throw new b.ModuleLoadException(errorMessage, innerException);
    }
    /// <summary>
    /// Adds the handler to b.ModuleUninitializer._ModuleUninitializer. RegisterUnloadHandler passes
    /// DomainUnload through here.
    /// </summary>
    internal static void RegisterModuleUninitializer(EventHandler handler) {
        b.ModuleUninitializer._ModuleUninitializer.AddHandler(handler);
    }
    /// <summary>
    /// Reads a native 16-byte GUID field by field in the machine's byte order: a 4-byte value at
    /// offset 0, 2-byte values at offsets 4 and 6, then single bytes at 8 through 15. On a
    /// little-endian machine, memory bytes 78 56 34 12 at offset 0 give a Guid whose first part is
    /// 12345678.
    /// </summary>
    [System.Security.SecuritySafeCritical]
    internal static unsafe Guid ToManagedGuid(_GUID* guid) {
        Guid result = new((uint)(*(int*)guid), *(ushort*)((nint)guid + 4), *(ushort*)((nint)guid + 6), *(byte*)((nint)guid + 8), *(byte*)((nint)guid + 9), *(byte*)((nint)guid + 10), *(byte*)((nint)guid + 11), *(byte*)((nint)guid + 12), *(byte*)((nint)guid + 13), *(byte*)((nint)guid + 14), *(byte*)((nint)guid + 15));
        return result;
    }
    /// <summary>
    /// Returns false when __scrt_native_dllmain_reason is 0 or 1, and true for every other value.
    /// </summary>
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static bool __scrt_is_safe_for_managed_code() {
        uint reason = __scrt_native_dllmain_reason;
        switch (reason) {
        case 0:
        case 1:
            return false;
        }
        return true;
    }
    /// <summary>
    /// Ignores cookie, keeps a boxed int alive through GC.KeepAlive and returns 0; it has no other
    /// effect.
    /// </summary>
    [System.Security.SecuritySafeCritical]
    internal static unsafe int DefaultDomainCallback(void* cookie) {
        GC.KeepAlive(int.MaxValue);
        return 0;
    }
    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, the test reads (ajz() and not ahr) or (aka() and
    /// not ahy and native start-up state uninitialized). For example, ajz() true with ahr false
    /// gives true whatever the second half says. With ahr true, aka() must be true, ahy false and
    /// the state uninitialized.
    /// </summary>
    [System.Security.SecuritySafeCritical]
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static bool NeedsInitialization() {
        int result;
        if (ajz() && !ahr || aka() && !ahy && __scrt_current_native_startup_state == __scrt_native_startup_state.uninitialized) {
            result = 1;
        } else {
            result = 0;
        }
        return (byte)result != 0;
    }
    /// <summary>
    /// Reports ahp as it is; no other start-up flag is consulted.
    /// </summary>
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static bool QueryStartupFlag() {
        return ahp;
    }
    /// <summary>
    /// Each Reset method writes one field back to its starting value (0, false or NotStarted) and
    /// touches nothing else. Returning all of the start-up state to its starting point takes every
    /// one of them.
    /// </summary>
    internal static void ResetInitialized() {
        isInitialized = 0;
    }
    internal static void ResetUninitializeStarted() {
        uninitializeStarted = 0;
    }
    internal static void ResetDefaultDomainFlag() {
        isDefaultDomain = false;
    }
    internal static void ResetPerAppDomainProgress() {
        perAppDomainInitProgress = b.Progress.NotStarted;
    }
    internal static void ResetPerProcessProgress() {
        perProcessInitProgress = b.Progress.NotStarted;
    }
    internal static void ResetVtableProgress() {
        vtableInitProgress = b.Progress.NotStarted;
    }
    internal static void ResetNativeProgress() {
        nativeInitProgress = b.Progress.NotStarted;
    }
    /// <summary>
    /// The failure text is stored before akd runs. If akd throws, anyone who reads GetErrorMessage
    /// on this support afterwards sees this stage named.
    /// </summary>
    [System.Security.SecuritySafeCritical]
    internal static unsafe void InitializeDefaultDomain(b.LanguageSupport* support) {
        SetErrorMessage((cj*)support, "The C++ module failed to load while attempting to initialize the default appdomain.\n");
        akd();
    }
    /// <summary>
    /// Stores the message first, as InitializeDefaultDomain does, and then adds DomainUnload
    /// through RegisterModuleUninitializer so that unloading reaches the shared counters.
    /// </summary>
    [System.Diagnostics.DebuggerStepThrough]
    [System.Security.SecurityCritical]
    internal static unsafe void RegisterUnloadHandler(b.LanguageSupport* support) {
        SetErrorMessage((cj*)support, "The C++ module failed to load during registration for the unload events.\n");
        RegisterModuleUninitializer(DomainUnload);
    }
    /// <summary>
    /// Thin wrapper over _app_exit_callback. DomainUnload and CleanupAfterFailure call it after
    /// their ahs decrement and before deciding on aku.
    /// </summary>
    [System.Security.SecurityCritical]
    internal static void InvokeAppExitCallback() {
        _app_exit_callback();
    }
    /// <summary>
    /// Runs _exit_callback, clears ahr and ahy, and runs _cexit and resets the native start-up
    /// state only when ahv is set. With those flags cleared and the state reset,
    /// NeedsInitialization can later return true again if ajz() or aka() does. The cookie is
    /// ignored and the result is 0.
    /// </summary>
    [System.Security.SecurityCritical]
    internal static unsafe int ExitCallback(void* cookie) {
        _exit_callback();
        ahr = false;
        // ahv is cleared together with the _cexit call, so _cexit runs at most once each time ahv
        // is set.
        if (ahv) {
            _cexit();
            __scrt_current_native_startup_state = __scrt_native_startup_state.uninitialized;
            ahv = false;
        }
        ahy = false;
        return 0;
    }
    /// <summary>
    /// Does nothing until isInitialized is nonzero, and the Exchange on uninitializeStarted lets
    /// only one caller through. That caller decrements ahs, runs the app exit callback, and calls
    /// aku only if its decrement reached zero. For example, ahs going from 2 to 1 skips aku, while
    /// 1 to 0 runs it.
    /// </summary>
    [System.Runtime.ConstrainedExecution.PrePrepareMethod]
    [System.Runtime.ConstrainedExecution.ReliabilityContract(System.Runtime.ConstrainedExecution.Consistency.WillNotCorruptState, System.Runtime.ConstrainedExecution.Cer.Success)]
    [System.Security.SecurityCritical]
    internal static void DomainUnload(object sender, EventArgs e) {
        if (isInitialized != 0 && System.Threading.Interlocked.Exchange(ref uninitializeStarted, 1) == 0) {
            // The decrement result is captured before the callback runs. Interlocked keeps the
            // count exact alongside InitializeLanguageSupport's Interlocked.Increment.
            bool lastDomain = System.Threading.Interlocked.Decrement(ref ahs) == 0;
            InvokeAppExitCallback();
            if (lastDomain) {
                aku();
            }
        }
    }
    /// <summary>
    /// Undoes a counted load that failed, with the same decrement, callback and aku steps as
    /// DomainUnload but without the isInitialized and uninitializeStarted checks. An exception from
    /// these steps is rethrown as a nested load exception holding both innerException and the new
    /// one. That exception then takes the place of the ModuleLoadException that
    /// InitializeLanguageSupport would throw.
    /// </summary>
    [System.Runtime.ConstrainedExecution.ReliabilityContract(System.Runtime.ConstrainedExecution.Consistency.WillNotCorruptState, System.Runtime.ConstrainedExecution.Cer.Success)]
    [System.Security.SecurityCritical]
    [System.Diagnostics.DebuggerStepThrough]
    internal static unsafe void CleanupAfterFailure(b.LanguageSupport* support, Exception innerException) {
        try {
            bool lastDomain = System.Threading.Interlocked.Decrement(ref ahs) == 0;
            InvokeAppExitCallback();
            if (lastDomain) {
                aku();
            }
        } catch (Exception nestedException) {
            ThrowNestedModuleLoadException(innerException, nestedException);
        }
    }
    /// <summary>
    /// Allocates the GCHandle that stores the error message, so it must run before any
    /// SetErrorMessage or GetErrorMessage on the same support. Returns the pointer it was given.
    /// </summary>
    [System.Security.SecurityCritical]
    internal static unsafe b.LanguageSupport* ConstructLanguageSupport(b.LanguageSupport* support) {
        AllocMessageHandle((cj*)support);
        return support;
    }
    /// <summary>
    /// Frees that GCHandle and zeroes its slot, so the support's message cannot be read or set
    /// afterwards.
    /// </summary>
    [System.Security.SecurityCritical]
    internal static unsafe void DestroyLanguageSupport(b.LanguageSupport* support) {
        FreeMessageHandle((cj*)support);
    }
    /// <summary>
    /// Sets a generic failure message, counts the load in ahs, then runs akr. If anything throws,
    /// the count is undone only when it was taken. The message current at that moment becomes the
    /// ModuleLoadException text, with the cause as inner exception, and it may have been replaced
    /// by a later stage.
    /// </summary>
    [System.Runtime.ConstrainedExecution.ReliabilityContract(System.Runtime.ConstrainedExecution.Consistency.WillNotCorruptState, System.Runtime.ConstrainedExecution.Cer.Success)]
    [System.Diagnostics.DebuggerStepThrough]
    [System.Security.SecurityCritical]
    internal static unsafe void InitializeLanguageSupport(b.LanguageSupport* support) {
        bool counted = false;
        System.Runtime.CompilerServices.RuntimeHelpers.PrepareConstrainedRegions();
        try {
            SetErrorMessage((cj*)support, "The C++ module failed to load.\n");
            System.Runtime.CompilerServices.RuntimeHelpers.PrepareConstrainedRegions();
            // Putting the increment and the counted flag in the finally of an empty try inside a
            // constrained region keeps them from being separated by an asynchronous thread abort.
            try {
            } finally {
                System.Threading.Interlocked.Increment(ref ahs);
                counted = true;
            }
            akr(support);
        } catch (Exception ex) {
            // The counted check matters when SetErrorMessage throws before the increment: without
            // it, the cleanup would lower ahs below the number of loads actually counted.
            if (counted) {
                CleanupAfterFailure(support, ex);
            }
            // If CleanupAfterFailure threw a nested exception, that one has already left and this
            // line is not reached.
            ThrowModuleLoadException(GetErrorMessage((cj*)support), ex);
        }
    }
    /// <summary>
    /// Reads the first 4 bytes of the holder as a GCHandle value and returns the handle's target as
    /// a string. The result is null until SetErrorMessage stores a message, because
    /// AllocMessageHandle creates the handle with no target.
    /// </summary>
    [System.Security.SecuritySafeCritical]
    internal static unsafe string GetErrorMessage(cj* holder) {
        IntPtr pointer = new(*(int*)holder);
        System.Runtime.InteropServices.GCHandle handle = (System.Runtime.InteropServices.GCHandle)pointer;
        return (string)handle.Target;
    }
    /// <summary>
    /// Replaces the target of the existing handle rather than allocating a new one, so the holder
    /// keeps a single handle for its whole life. Returns the holder it was given.
    /// </summary>
    [System.Security.SecurityCritical]
    [System.Diagnostics.DebuggerStepThrough]
    internal static unsafe cj* SetErrorMessage(cj* holder, string message) {
        IntPtr pointer = new(*(int*)holder);
        System.Runtime.InteropServices.GCHandle handle = (System.Runtime.InteropServices.GCHandle)pointer;
        handle.Target = message;
        return holder;
    }
    /// <summary>
    /// After Free, the slot is set to 0 so the stale handle value is not left behind.
    /// AllocMessageHandle must run again before this holder is used.
    /// </summary>
    [System.Security.SecurityCritical]
    [System.Diagnostics.DebuggerStepThrough]
    internal static unsafe void FreeMessageHandle(cj* holder) {
        IntPtr pointer = new(*(int*)holder);
        System.Runtime.InteropServices.GCHandle handle = (System.Runtime.InteropServices.GCHandle)pointer;
        handle.Free();
        *(int*)holder = 0;
    }
    /// <summary>
    /// GCHandle.Alloc(null) gives a normal handle with an empty target. Its value is stored as a
    /// 4-byte int in the holder's first field, where the other message methods read it.
    /// </summary>
    [System.Security.SecuritySafeCritical]
    [System.Diagnostics.DebuggerStepThrough]
    internal static unsafe cj* AllocMessageHandle(cj* holder) {
        IntPtr pointer = (nint)System.Runtime.InteropServices.GCHandle.Alloc(null);
        *(int*)holder = (int)pointer;
        return holder;
    }
    /// <summary>
    /// Returns the GCHandle rebuilt from defaultDomainHandle, boxed as a ValueType, or null when
    /// the field is null. The ValueType result type is what allows the null case.
    /// </summary>
    [System.Diagnostics.DebuggerStepThrough]
    [System.Security.SecurityCritical]
    internal static unsafe ValueType GetDefaultDomainHandle() {
        if (defaultDomainHandle != null) {
            IntPtr pointer = new(defaultDomainHandle);
            return (ValueType)System.Runtime.InteropServices.GCHandle.FromIntPtr(pointer);
        }
        return null;
    }
    /// <summary>
    /// Clears defaultDomainHandle before handing value to alg.
    /// </summary>
    [System.Security.SecurityCritical]
    [System.Diagnostics.DebuggerStepThrough]
    internal static unsafe void SetDefaultDomainObject(object value) {
        defaultDomainHandle = null;
        alg(value);
    }
    /// <summary>
    /// True exactly when alh() returns non-null. AddDefaultDomainRef and AcquireDefaultDomain both
    /// rely on this test.
    /// </summary>
    [System.Diagnostics.DebuggerStepThrough]
    [System.Security.SecurityCritical]
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static bool HasDefaultDomainObject() {
        int result;
        if (alh() == null) {
            result = 0;
        } else {
            result = 1;
        }
        return (byte)result != 0;
    }
    /// <summary>
    /// When no default-domain object exists, stores a fresh object and restarts the count at 0
    /// before adding one. For example, the first call leaves the count at 1, and two more calls
    /// make it 3 without creating another object.
    /// </summary>
    [System.Diagnostics.DebuggerStepThrough]
    [System.Security.SecurityCritical]
    internal static void AddDefaultDomainRef() {
        if (!HasDefaultDomainObject()) {
            SetDefaultDomainObject(new object());
            defaultDomainRefCount = 0;
        }
        defaultDomainRefCount = defaultDomainRefCount + 1;
    }
    /// <summary>
    /// Lowers the count and calls ali only when it lands on exactly 0. For example, 3 becomes 2
    /// with no call, while 1 becomes 0 and ali runs.
    /// </summary>
    [System.Security.SecurityCritical]
    [System.Diagnostics.DebuggerStepThrough]
    internal static void ReleaseDefaultDomainRef() {
        defaultDomainRefCount = defaultDomainRefCount - 1;
        if (defaultDomainRefCount == 0) {
            ali();
        }
    }
    /// <summary>
    /// Takes a reference first, then reports whether a default-domain object exists. The
    /// _initatexit methods check this result before building a table.
    /// </summary>
    [System.Security.SecurityCritical]
    [System.Diagnostics.DebuggerStepThrough]
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static bool AcquireDefaultDomain() {
        AddDefaultDomainRef();
        return HasDefaultDomainObject();
    }
    /// <summary>
    /// Counterpart of AcquireDefaultDomain: drops one reference through ReleaseDefaultDomainRef.
    /// </summary>
    [System.Security.SecurityCritical]
    [System.Diagnostics.DebuggerStepThrough]
    internal static void ReleaseDefaultDomain() {
        ReleaseDefaultDomainRef();
    }
    /// <summary>
    /// When AcquireDefaultDomain succeeds, allocates a block, stores its encoded address in aii,
    /// copies it to aim, sets ail to 32 and returns 1. Otherwise it returns 0 and allocates
    /// nothing. This is the same three-field setup _initatexit_app_domain applies to its begin, end
    /// and size fields.
    /// </summary>
    [System.Diagnostics.DebuggerStepThrough]
    [System.Security.SecurityCritical]
    internal static unsafe int _initatexit_m() {
        bool expected = true;
        int result = 0;
        if (AcquireDefaultDomain() == expected) {
            // 128 bytes give 32 entries of 4 bytes each, matching the 32 written to ail.
            // AllocHGlobal throws rather than returning a zero block.
            IntPtr block = System.Runtime.InteropServices.Marshal.AllocHGlobal(128);
            // The address is kept only in encoded form, so it must go through DecodePointer before
            // the block is touched.
            aii = (delegate*<void>*)EncodePointer(block.ToPointer());
            aim = aii;
            ail = 32u;
            result = 1;
        }
        return result;
    }
    /// <summary>
    /// Same allocation as _initatexit_m, but into the per-domain table fields, and it returns 1
    /// even when AcquireDefaultDomain fails and nothing is allocated.
    /// </summary>
    [System.Security.SecurityCritical]
    [System.Diagnostics.DebuggerStepThrough]
    internal static unsafe int _initatexit_app_domain() {
        bool expected = true;
        if (AcquireDefaultDomain() == expected) {
            IntPtr block = System.Runtime.InteropServices.Marshal.AllocHGlobal(128);
            __onexitbegin_app_domain = (delegate*<void>*)EncodePointer(block.ToPointer());
            __onexitend_app_domain = __onexitbegin_app_domain;
            __exit_list_size_app_domain = 32u;
        }
        return 1;
    }
    /// <summary>
    /// Module handle of the module that declares b.ThisModule; ResolveFunctionPointer resolves
    /// method tokens against it.
    /// </summary>
    [System.Diagnostics.DebuggerStepThrough]
    internal static ModuleHandle GetThisModuleHandle() {
        return typeof(b.ThisModule).Module.ModuleHandle;
    }
    /// <summary>
    /// Treats the numeric value of methodToken as a metadata method token, resolves it in this
    /// module and returns the runtime's native entry point for that method. The value must be a
    /// valid method token of this module, or ResolveMethodHandle throws.
    /// </summary>
    [System.Diagnostics.DebuggerStepThrough]
    [System.Security.SecurityCritical]
    internal static unsafe delegate*<void*> ResolveFunctionPointer(delegate*<void*> methodToken) {
        RuntimeMethodHandle methodHandle;
        ModuleHandle module = GetThisModuleHandle();
        // The pointer value is cast to int and used directly as the token.
        methodHandle = module.ResolveMethodHandle((int)methodToken);
        IntPtr pointer = methodHandle.GetFunctionPointer();
        return (delegate*<void*>)pointer.ToPointer();
    }
}
