/*
 * Provides the interop layer for an MSBuild task that drives a COM build engine. It holds P/Invoke
 * declarations, unmanaged callbacks that the engine invokes on a build-event object, and helpers
 * that work on native string, BSTR, VARIANT, GUID and smart-pointer layouts through raw byte
 * offsets. The callbacks reach the managed MinoNex task through a GCHandle. AllocMinoNexHandle
 * must store that handle in a slot after the object's four vtable pointers before any event
 * arrives, and FreeMinoNexHandle releases it. Text lives in a std.BstrString: up to 7 characters
 * inline, longer text in a heap BSTR, with the length at +16 and the capacity at +20. NativeBlock
 * and NativeText wrap such a string at +4, followed from +28 by cached ANSI and BSTR copies.
 * Appends, erases and assignments all end in ReplaceRange, and failures surface as COMException or
 * ArgumentOutOfRangeException.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Security;
using Microsoft.Build.Framework;

internal partial class Module1 {
    [DllImport("KERNEL32.dll", EntryPoint = "DecodePointer")]
    [SecurityCritical]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void* DecodePointer(void* _Ptr);

    [DllImport("KERNEL32.dll", EntryPoint = "EncodePointer")]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [SecurityCritical]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void* EncodePointer(void* _Ptr);

    /// <summary>
    /// ClearArray and FreeMemory release memory through this msvcrt import, while the ANSI
    /// conversion buffers go through FreeBlock from ucrtbase to match Malloc. Each block has to go
    /// back through the free that belongs to the allocator that made it.
    /// </summary>
    [DllImport("msvcrt.dll", EntryPoint = "free", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void free(void* p0);

    [DllImport("ole32.dll", EntryPoint = "GetErrorInfo", CallingConvention = CallingConvention.Winapi, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int GetErrorInfo(uint p0, IErrorInfo** p1);

    [DllImport("ole32.dll", EntryPoint = "CLSIDFromProgID", CallingConvention = CallingConvention.Winapi, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int CLSIDFromProgID(char* p0, _GUID* p1);

    /// <summary>
    /// Backs the FormatMessage wrapper further down, which passes every argument through unchanged
    /// and returns the character count this call reports.
    /// </summary>
    [DllImport("KERNELBASE.dll", EntryPoint = "FormatMessageA", CallingConvention = CallingConvention.Winapi, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe uint FormatMessageA(uint p0, void* p1, uint p2, uint p3, sbyte* p4, uint p5, sbyte** p6);

    /// <summary>
    /// A2WBSTR calls this twice. The first call has a null output buffer and only yields the number
    /// of UTF-16 units needed; the second converts into a BSTR of that size.
    /// </summary>
    [DllImport("KERNELBASE.dll", EntryPoint = "MultiByteToWideChar", CallingConvention = CallingConvention.Winapi, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int MultiByteToWideChar(uint p0, uint p1, sbyte* p2, int p3, char* p4, int p5);

    [DllImport("vcruntime140.dll", EntryPoint = "_mbstrlen", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe uint _mbstrlen(sbyte* p0);

    [DllImport("KERNELBASE.dll", EntryPoint = "LocalFree", CallingConvention = CallingConvention.Winapi, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void* LocalFree(void* p0);

    /// <summary>
    /// Malloc and FreeBlock, both imported from ucrtbase, allocate and release the ANSI buffers
    /// that GetAnsiBuffer and GetTextAnsiBuffer cache at +28 of a block. FreeBuffers releases them
    /// through FreeBlock when the block is destroyed.
    /// </summary>
    [DllImport("ucrtbase.dll", EntryPoint = "malloc", CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void* Malloc(uint p0);

    /// <summary>
    /// Copies UTF-16 text into a caller's byte buffer for code pages 1200 and 1201 in
    /// ConvertToCodePage and ConvertTextToCodePage. For 1201, _swab below then swaps each byte pair
    /// in place.
    /// </summary>
    [DllImport("KERNELBASE.dll", EntryPoint = "wcsncpy_s", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int wcsncpy_s(char* p0, uint p1, char* p2, uint p3);

    [DllImport("vcruntime140.dll", EntryPoint = "_swab", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void _swab(sbyte* p0, sbyte* p1, int p2);

    /// <summary>
    /// Handles every code page other than 1200 and 1201 in the two conversion routines. With a zero
    /// output size it returns the number of bytes the conversion would need.
    /// </summary>
    [DllImport("KERNELBASE.dll", EntryPoint = "WideCharToMultiByte", CallingConvention = CallingConvention.Winapi, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int WideCharToMultiByte(uint p0, uint p1, char* p2, int p3, sbyte* p4, int p5, sbyte* p6, int* p7);

    [DllImport("msvcp140.dll", EntryPoint = "__std_exception_destroy", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void __std_exception_destroy(__std_exception_data* p0);

    [DllImport("msvcp140.dll", EntryPoint = "__std_exception_copy", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void __std_exception_copy(__std_exception_data* p0, __std_exception_data* p1);

    [DllImport("vcruntime140.dll", EntryPoint = "??2@YAPAXI@Z", CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void* @new(uint p0);

    [DllImport("ATL140.dll", EntryPoint = "CoUninitialize", CallingConvention = CallingConvention.Winapi, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void CoUninitialize();

    [DllImport("ATL140.dll", EntryPoint = "CoInitializeEx", CallingConvention = CallingConvention.Winapi, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int CoInitializeEx(void* p0, uint p1);

    [DllImport("vcruntime140.dll", EntryPoint = "??3@YAXPAXAAUthrow_needs_alignment_info@std@@Z", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void DeleteAligned(void* p0, uint p1);

    [DllImport("vcruntime140.dll", EntryPoint = "??3@YAXPAX@Z", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void delete(void* p0, uint p1);

    [DllImport("USER32.dll", EntryPoint = "LoadStringA", CallingConvention = CallingConvention.Winapi, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int LoadStringA(HINSTANCE__* p0, uint p1, sbyte* p2, int p3);

    [DllImport("KERNEL32.dll", EntryPoint = "GetModuleHandleA", CallingConvention = CallingConvention.Winapi, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe HINSTANCE__* GetModuleHandleA(sbyte* p0);

    [DllImport("vcruntime140.dll", EntryPoint = "memmove", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void* memmove(void* p0, void* p1, uint p2);

    [DllImport("oleaut32.dll", EntryPoint = "#150", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void OleAutHelper150(sbyte* p0);

    /// <summary>
    /// Called with a null source, it reserves the given number of characters plus a terminator
    /// without copying anything. The BSTR allocator helpers use it for every heap string buffer.
    /// </summary>
    [DllImport("OLEAUT32.dll", EntryPoint = "SysAllocStringLen", CallingConvention = CallingConvention.Winapi, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe char* SysAllocStringLen(char* p0, uint p1);

    [DllImport("OLEAUT32.dll", EntryPoint = "SysStringLen", CallingConvention = CallingConvention.Winapi, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe uint SysStringLen(char* p0);

    [DllImport("OLEAUT32.dll", EntryPoint = "SysReAllocStringLen", CallingConvention = CallingConvention.Winapi, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int SysReAllocStringLen(char** p0, char* p1, uint p2);

    [DllImport("oleaut32.dll", EntryPoint = "#149", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void OleAutHelper149(sbyte* p0);

    [DllImport("ucrtbase.dll", EntryPoint = "_invalid_parameter_noinfo_noreturn", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void _invalid_parameter_noinfo_noreturn();

    /// <summary>
    /// Used to hand BSTRs to the engine through out parameters and to fill VARIANTs with a string;
    /// the receiver owns the copy.
    /// </summary>
    [DllImport("OLEAUT32.dll", EntryPoint = "SysAllocString", CallingConvention = CallingConvention.Winapi, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe char* SysAllocString(char* p0);

    [DllImport("vcruntime140.dll", EntryPoint = "_CxxThrowException", CallingConvention = CallingConvention.Winapi, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void _CxxThrowException(void* p0, _s__ThrowInfo* p1);

    /// <summary>
    /// SetLastError and GetLastError back RestoreLastError and SaveLastError, and
    /// InitCriticalSection turns the last error into an HRESULT.
    /// </summary>
    [DllImport("KERNEL32.dll", EntryPoint = "SetLastError", CallingConvention = CallingConvention.Winapi, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void SetLastError(uint p0);

    [DllImport("ucrtbase.dll", EntryPoint = "free", CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void FreeBlock(void* p0);

    /// <summary>
    /// Releases heap string buffers, cached BSTRs and VARIANT-free copies. SysFreeString returns at
    /// once on null, which is why FreeBuffers and AssignBstr call it without a check.
    /// </summary>
    [DllImport("OLEAUT32.dll", EntryPoint = "SysFreeString", CallingConvention = CallingConvention.Winapi, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void SysFreeString(char* p0);

    [DllImport("KERNEL32.dll", EntryPoint = "GetLastError", CallingConvention = CallingConvention.Winapi, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern uint GetLastError();

    [DllImport("vcruntime140.dll", EntryPoint = "__CxxUnregisterExceptionObject", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void __CxxUnregisterExceptionObject(void* p0, int p1);

    [DllImport("vcruntime140.dll", EntryPoint = "__CxxQueryExceptionSize", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern int __CxxQueryExceptionSize();

    [DllImport("vcruntime140.dll", EntryPoint = "__CxxDetectRethrow", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int __CxxDetectRethrow(void* p0);

    [DllImport("vcruntime140.dll", EntryPoint = "__CxxRegisterExceptionObject", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int __CxxRegisterExceptionObject(void* p0, void* p1);

    [DllImport("vcruntime140.dll", EntryPoint = "__CxxExceptionFilter", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int __CxxExceptionFilter(void* p0, void* p1, int p2, void* p3);

    [DllImport("vcruntime140.dll", EntryPoint = "_wcsnicmp", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int _wcsnicmp(char* p0, char* p1, uint p2);

    [DllImport("ucrtbase.dll", EntryPoint = "_wfullpath", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe char* _wfullpath(char* p0, char* p1, uint p2);

    [DllImport("SHLWAPI.dll", EntryPoint = "PathFileExistsA", CallingConvention = CallingConvention.Winapi, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int PathFileExistsA(sbyte* p0);

    /// <summary>
    /// LoadXmlDocument calls this to create the XML document object from the CLSID that
    /// CLSIDFromProgID resolved.
    /// </summary>
    [DllImport("OLE32.dll", EntryPoint = "CoCreateInstance", CallingConvention = CallingConvention.Winapi, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int CoCreateInstance(_GUID* p0, IUnknown* p1, uint p2, _GUID* p3, void** p4);

    [DllImport("KERNEL32.dll", EntryPoint = "LoadLibraryW", CallingConvention = CallingConvention.Winapi, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe HINSTANCE__* LoadLibraryW(char* p0);

    [DllImport("KERNEL32.dll", EntryPoint = "GetProcAddress", CallingConvention = CallingConvention.Winapi, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void* GetProcAddress(HINSTANCE__* p0, sbyte* p1);

    [DllImport("KERNELBASE.dll", EntryPoint = "FreeLibrary", CallingConvention = CallingConvention.Winapi, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int FreeLibrary(HINSTANCE__* p0);

    [DllImport("KERNELBASE.dll", EntryPoint = "SetCurrentDirectoryA", CallingConvention = CallingConvention.Winapi, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int SetCurrentDirectoryA(sbyte* p0);

    [DllImport("KERNELBASE.dll", EntryPoint = "GetCurrentDirectoryA", CallingConvention = CallingConvention.Winapi, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe uint GetCurrentDirectoryA(uint p0, sbyte* p1);

    [DllImport("OLEAUT32.dll", EntryPoint = "VariantClear", CallingConvention = CallingConvention.Winapi, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int VariantClear(tagVARIANT* p0);

    [DllImport("ntdll.dll", EntryPoint = "RtlEnterCriticalSection")]
    [MethodImpl(MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int InitializeCriticalSectionEx(_RTL_CRITICAL_SECTION* p0, uint p1, uint p2);

    [DllImport("ATL140.dll", EntryPoint = "?_AtlInternalConnectionTerm@_ATL_FUNC_INFO@CAtlComModule@ATL@@INIAX@Z", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe ATL.CAtlComModule* ConstructComModule(ATL.CAtlComModule* p0);

    [DllImport("ATL140.dll", EntryPoint = "?Init@CComModule@ATL@@INIAHPAUIObjectMap@2@PAUHINSTANCE__@@PAU_ATL_OBJMAP_ENTRY20@2@U_GUID@@PB_W@Z", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void InitComModule(ATL.CAtlComModule* p0);

    [DllImport("ATL140.dll", EntryPoint = "?Term@CComModule@ATL@@INIAHXZ", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void TermComModule(ATL.CAtlComModule* p0);

    /// <summary>
    /// CopyVariant calls VariantInit before VariantCopy, because VariantCopy clears its destination
    /// and needs it to be a valid variant first.
    /// </summary>
    [DllImport("OLEAUT32.dll", EntryPoint = "VariantInit", CallingConvention = CallingConvention.Winapi, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void VariantInit(tagVARIANT* p0);

    [DllImport("KERNEL32.dll", EntryPoint = "DeleteCriticalSection", CallingConvention = CallingConvention.Winapi, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void DeleteCriticalSection(_RTL_CRITICAL_SECTION* p0);

    [DllImport("OLEAUT32.dll", EntryPoint = "SysStringByteLen", CallingConvention = CallingConvention.Winapi, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe uint SysStringByteLen(char* p0);

    [DllImport("OLEAUT32.dll", EntryPoint = "SysAllocStringByteLen", CallingConvention = CallingConvention.Winapi, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe char* SysAllocStringByteLen(sbyte* p0, uint p1);

    [DllImport("vcruntime140.dll", EntryPoint = "__ExceptionPtrDestroy", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void __ExceptionPtrDestroy(void* p0);

    [DllImport("OLEAUT32.dll", EntryPoint = "VariantCopy", CallingConvention = CallingConvention.Winapi, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int VariantCopy(tagVARIANT* p0, tagVARIANT* p1);

    [DllImport("vcruntime140.dll", EntryPoint = "??3@YAXPAX@Z", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void delete(void* p0);

    [DllImport("vcruntime140.dll", EntryPoint = "__ExceptionPtrCopy", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void __ExceptionPtrCopy(void* p0, void* p1);

    /// <summary>
    /// Raises a failed HRESULT for CheckComError and CopyVariant; the other VARIANT and BSTR
    /// helpers throw through ThrowAtlError instead.
    /// </summary>
    [DllImport("vcruntime140.dll", EntryPoint = "_com_issue_error", CallingConvention = CallingConvention.Winapi, SetLastError = true)]
    [MethodImpl(MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void _com_issue_error(int p0);

    [DllImport("USER32.dll", EntryPoint = "UnregisterClassA", CallingConvention = CallingConvention.Winapi, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int UnregisterClassA(sbyte* p0, HINSTANCE__* p1);

    [DllImport("vcruntime140.dll", EntryPoint = "_getFiberPtrId", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void* _getFiberPtrId();

    [DllImport("ucrtbase.dll", EntryPoint = "_cexit", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void _cexit();

    [DllImport("ucrtbase.dll", EntryPoint = "Sleep", CallingConvention = CallingConvention.Winapi, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void Sleep(uint p0);

    [DllImport("ucrtbase.dll", EntryPoint = "abort", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void abort();

    [DllImport("ucrtbase.dll", EntryPoint = "__security_init_cookie", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void __security_init_cookie();

    [DllImport("vcruntime140.dll", EntryPoint = "__FrameUnwindFilter", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int __FrameUnwindFilter(_EXCEPTION_POINTERS* p0);

    [DllImport("vcruntime140.dll", EntryPoint = "__current_exception_context", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void** __current_exception_context();

    [DllImport("ucrtbase.dll", EntryPoint = "terminate", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void terminate();

    [DllImport("vcruntime140.dll", EntryPoint = "__current_exception", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void** __current_exception();

    /// <summary>
    /// Copies the 16-bit VARIANT_BOOL held at the start of a CComBool and returns the target so
    /// assignments can be chained.
    /// </summary>
    [SpecialName]
    internal static unsafe CComBool* CopyComBool(CComBool* b, CComBool* rhs)
    {
        *(short*)b = *(short*)rhs;
        return b;
    }

    /// <summary>
    /// No reference count is kept. AddRef always answers 2 and Release 1, so the object is never
    /// freed through Release and must outlive every call the engine makes on it.
    /// </summary>
    [UnmanagedCallersOnly]
    internal static unsafe uint AddRefEvent(CTaskBuildEvent* b)
    {
        return 2U;
    }

    /// <summary>
    /// See AddRefEvent: the fixed 1 keeps the engine from treating the object as released.
    /// </summary>
    [UnmanagedCallersOnly]
    internal static unsafe uint ReleaseEvent(CTaskBuildEvent* b)
    {
        return 1U;
    }

    /// <summary>
    /// Forwards every status message to the task's Note and always clears *pbCancel, so the engine
    /// is never asked to stop the build from this callback.
    /// </summary>
    [UnmanagedCallersOnly]
    internal static unsafe int NotifyStatus(CTaskBuildEvent* b, char* sMessage, short* pbCancel)
    {
        // The engine passes a pointer to one of the interfaces this object implements, not to the
        // object's start. The GC handle slot therefore sits at a different offset in each
        // callback: 32 here, 24 for warnings and errors, 16 for output groups and 8 for path
        // variables. These offsets must change together with the object layout.
        ResolveMinoNex((TaskRef*)((nint)b + 32)).Note(sMessage);
        *pbCancel = 0;
        return 0;
    }

    /// <summary>
    /// The progress and cancel callbacks report success and do nothing else. *pbCancel is left as
    /// the engine passed it.
    /// </summary>
    [UnmanagedCallersOnly]
    internal static unsafe int SetProgressMax(CTaskBuildEvent* b, int lMax, short* pbCancel)
    {
        return 0;
    }

    [UnmanagedCallersOnly]
    internal static unsafe int StepProgress(CTaskBuildEvent* b, int lIncrement, short* pbCancel)
    {
        return 0;
    }

    /// <summary>
    /// Same as the progress callbacks: S_OK without looking at or writing *pbCancel.
    /// </summary>
    [UnmanagedCallersOnly]
    internal static unsafe int CheckCancel(CTaskBuildEvent* b, short* pbCancel)
    {
        return 0;
    }

    /// <summary>
    /// Returns S_OK without writing *ppVal.
    /// </summary>
    [UnmanagedCallersOnly]
    internal static unsafe int GetExtension(CTaskBuildEvent* b, IDispatch** ppVal)
    {
        return 0;
    }

    /// <summary>
    /// Reached through the IBuildEvent2 pointer, one slot past IBuildEvent, so the handle slot lies
    /// 24 bytes on instead of 32. The message goes to the task's Warn.
    /// </summary>
    [UnmanagedCallersOnly]
    internal static unsafe int NotifyWarning(CTaskBuildEvent* b, char* sMessage)
    {
        ResolveMinoNex((TaskRef*)((nint)b + 24)).Warn(sMessage);
        return 0;
    }

    /// <summary>
    /// Same pointer and offset as NotifyWarning. The message goes to the task's Error.
    /// </summary>
    [UnmanagedCallersOnly]
    internal static unsafe int NotifyError(CTaskBuildEvent* b, char* sMessage)
    {
        ResolveMinoNex((TaskRef*)((nint)b + 24)).Error(sMessage);
        return 0;
    }

    /// <summary>
    /// The tagged message and its VARIANT tag are dropped; only the cancel flag is cleared.
    /// </summary>
    [UnmanagedCallersOnly]
    internal static unsafe int NotifyTaggedMessage(CTaskBuildEvent* b, char* sMessage, tagVARIANT vTag, short* pbCancel)
    {
        *pbCancel = 0;
        return 0;
    }

    /// <summary>
    /// Always answers VARIANT_FALSE (0) and S_OK.
    /// </summary>
    [UnmanagedCallersOnly]
    internal static unsafe int GetShowError(CTaskBuildEvent* b, short* vbShowError)
    {
        *vbShowError = 0;
        return 0;
    }

    /// <summary>
    /// Tells the engine how many outputs a project's output group has, so that it can then fetch
    /// each one by index through GetProjectOutput.
    /// </summary>
    [UnmanagedCallersOnly]
    internal static unsafe int CountProjectOutputs(CTaskBuildEvent* b, char* sProject, char* sGroup, int* plCount)
    {
        if (plCount == null)
        {
            // E_POINTER when the engine gives no place to put the count.
            return -2147467261;
        }
        TaskRef* task = (TaskRef*)((nint)b + 16);
        string group = new string(sGroup);
        string project = new string(sProject);
        // The group is looked up by project and group name on every call. GetProjectOutput repeats
        // the lookup, so both calls must see the same list for the indexes to line up.
        List<ITaskItem> list = ResolveMinoNex(task).ResolveProjectOutputGroup(project, group);
        // An unknown project or group gives E_INVALIDARG and leaves *plCount untouched.
        if (null == list)
        {
            return -2147024809;
        }
        // Message 142 is noted only for a non-empty group. An empty group still succeeds, with a
        // count of zero.
        if (list.Count > 0)
        {
            ResolveMinoNex(task).Note(142, project, group);
        }
        *plCount = list.Count;
        return 0;
    }

    [UnmanagedCallersOnly]
    internal static unsafe int GetProjectOutput(CTaskBuildEvent* b, char* sProject, char* sGroup, int lIndex, char** psFile)
    {
        // Output lIndex of the group that CountProjectOutputs counted, as a BSTR. A null out
        // pointer yields E_POINTER; a group that cannot be resolved, or an index outside it,
        // E_INVALIDARG.
        if (psFile == null)
        {
            return -2147467261;
        }
        *psFile = null;
        // *psFile was cleared just above, so a failed lookup or a bad index hands back null rather
        // than whatever the engine left there.
        List<ITaskItem> list = ResolveMinoNex((TaskRef*)((nint)b + 16)).ResolveProjectOutputGroup(new string(sProject), new string(sGroup));
        if (null == list || lIndex < 0 || lIndex >= list.Count)
        {
            return -2147024809;
        }
        // The file is the one validation checked: FinalOutputPath when that file exists, else
        // FullPath.
        string file = list[lIndex].GetMetadata("FinalOutputPath");
        if (String.IsNullOrEmpty(file) || !System.IO.File.Exists(file))
        {
            file = list[lIndex].GetMetadata("FullPath");
        }
        // The BSTR copy belongs to the engine once it is returned.
        fixed (char* ptr = file)
        {
            *psFile = SysAllocString(ptr);
        }
        return 0;
    }

    [UnmanagedCallersOnly]
    internal static unsafe int GetPathVariable(CTaskBuildEvent* b, char* sPathVariable, char** psValue)
    {
        // The folder of one path variable, or every name for an empty one, as a BSTR. An unknown
        // name succeeds with a null BSTR.
        if (psValue == null)
        {
            return -2147467261;
        }
        // The IBuildDataOverrides pointer sits three slots past the object's start, so 8 more
        // bytes reach the same handle slot that the other callbacks use.
        string value = ResolveMinoNex((TaskRef*)((nint)b + 8)).GetPathVariable(new string(sPathVariable));
        fixed (char* ptr = value)
        {
            *psValue = SysAllocString(ptr);
        }
        return 0;
    }

    [UnmanagedCallersOnly]
    internal static unsafe int QueryInterface(CTaskBuildEvent* b, _GUID* riid, void** ppv)
    {
        // One function serves all four interfaces: the offset stored just before each vtable
        // leads from the interface pointer back to the object's start. IUnknown is answered
        // with IBuildEvent.
        if (ppv == null)
        {
            return -2147467261;
        }
        // Each vtable is preceded by its interface's distance from the object's start. With 8-byte
        // pointers, a call through IBuildProjectOutputGroup gets b = top + 16 and reads 16, so top
        // = b - 16. The callbacks' offsets 32, 24, 16 and 8 all land on top + 32, the handle slot
        // after the four vtable pointers.
        nint top = (nint)b - *(nint*)(*(nint*)b - sizeof(nint));
        void* result = null;
        Guid iidUnknown = IUnknown.IID;
        Guid iid = ISWIBuild.IBuildEvent.IID;
        // The returned pointer gets no AddRef, which matches AddRefEvent and ReleaseEvent keeping
        // no count.
        if (IsEqualGUID(riid, (_GUID*)&iidUnknown) != 0 || IsEqualGUID(riid, (_GUID*)&iid) != 0)
        {
            result = AsInterface((ISWIBuild.IBuildEvent*)top);
        }
        iid = ISWIBuild.IBuildEvent2.IID;
        if (IsEqualGUID(riid, (_GUID*)&iid) != 0)
        {
            result = AsInterface((ISWIBuild.IBuildEvent2*)(top + sizeof(nint)));
        }
        iid = ISWIBuild.IBuildProjectOutputGroup.IID;
        if (IsEqualGUID(riid, (_GUID*)&iid) != 0)
        {
            result = AsInterface((ISWIBuild.IBuildProjectOutputGroup*)(top + 2 * sizeof(nint)));
        }
        iid = ISWIBuild.IBuildDataOverrides.IID;
        if (IsEqualGUID(riid, (_GUID*)&iid) != 0)
        {
            result = AsInterface((ISWIBuild.IBuildDataOverrides*)(top + 3 * sizeof(nint)));
        }
        *ppv = result;
        // E_NOINTERFACE for any other interface.
        return result != null ? 0 : -2147467262;
    }

    /// <summary>
    /// The AsInterface overloads only retype the pointer. QueryInterface applies the slot offsets
    /// before calling them.
    /// </summary>
    internal static unsafe ISWIBuild.IBuildEvent* AsInterface(ISWIBuild.IBuildEvent* b)
    {
        return b;
    }

    internal static unsafe ISWIBuild.IBuildEvent2* AsInterface(ISWIBuild.IBuildEvent2* b)
    {
        return b;
    }

    internal static unsafe ISWIBuild.IBuildProjectOutputGroupTrice* AsInterface(ISWIBuild.IBuildProjectOutputGroupTrice* b)
    {
        return b;
    }

    internal static unsafe ISWIBuild.IBuildProjectOutputGroup* AsInterface(ISWIBuild.IBuildProjectOutputGroup* b)
    {
        return b;
    }

    internal static unsafe ISWIBuild.IBuildDataOverrides* AsInterface(ISWIBuild.IBuildDataOverrides* b)
    {
        return b;
    }

    /// <summary>
    /// Joins a single-threaded apartment (COINIT_APARTMENTTHREADED, 2) and keeps the HRESULT in the
    /// ComInit, so that UninitializeCom balances only a call that succeeded.
    /// </summary>
    internal static unsafe ComInit* InitializeCom(ComInit* b)
    {
        *(int*)b = CoInitializeEx(null, 2U);
        return b;
    }

    internal static unsafe void UninitializeCom(ComInit* b)
    {
        // S_FALSE, returned when COM was already initialized on this thread, is not negative and
        // is balanced too. A failure, such as a clash with an existing apartment model, is not.
        if (*(int*)b >= 0)
        {
            CoUninitialize();
        }
    }

    /// <summary>
    /// The smart-pointer helpers come in sets per interface. InitPointerBase and InitPointer null
    /// the slot, GetAddress exposes the slot for out parameters, and GetPointer and GetNoRef read
    /// the raw pointer without touching its reference count.
    /// </summary>
    internal static unsafe ATL.LocalSettingsMajestyPtrBase* InitPointerBase(ATL.LocalSettingsMajestyPtrBase* b)
    {
        *(int*)b = 0;
        return b;
    }

    internal static unsafe ATL.LocalSettingsMajestyNoRef* GetNoRef(ATL.LocalSettingsMajestyPtr* b)
    {
        return *(ATL.LocalSettingsMajestyNoRef**)b;
    }

    internal static unsafe ISAppServices.ILocalSettingsMajesty** GetAddress(ATL.LocalSettingsMajestyPtr* b)
    {
        return (ISAppServices.ILocalSettingsMajesty**)b;
    }

    internal static unsafe ATL.UserSettingsMajestyPtrBase* InitPointerBase(ATL.UserSettingsMajestyPtrBase* b)
    {
        *(int*)b = 0;
        return b;
    }

    internal static unsafe ATL.UserSettingsMajestyNoRef* GetNoRef(ATL.UserSettingsMajestyPtr* b)
    {
        return *(ATL.UserSettingsMajestyNoRef**)b;
    }

    internal static unsafe ISAppServices.IUserSettingsMajesty** GetAddress(ATL.UserSettingsMajestyPtr* b)
    {
        return (ISAppServices.IUserSettingsMajesty**)b;
    }

    internal static unsafe ATL.BuildUdupiPtrBase* InitPointerBase(ATL.BuildUdupiPtrBase* b)
    {
        *(int*)b = 0;
        return b;
    }

    internal static unsafe ATL.BuildUdupiNoRef* GetNoRef(ATL.BuildUdupiPtr* b)
    {
        return *(ATL.BuildUdupiNoRef**)b;
    }

    internal static unsafe ISWIBuild.IBuildUdupiSP1** GetAddress(ATL.BuildUdupiPtr* b)
    {
        return (ISWIBuild.IBuildUdupiSP1**)b;
    }

    internal static unsafe ATL.ProjectRootPtrBase* InitPointerBase(ATL.ProjectRootPtrBase* b)
    {
        *(int*)b = 0;
        return b;
    }

    internal static unsafe IsmAuto.IProjectRoot** GetAddress(ATL.ProjectRootPtr* b)
    {
        return (IsmAuto.IProjectRoot**)b;
    }

    internal static unsafe ATL.Project2PtrBase* InitPointerBase(ATL.Project2PtrBase* b)
    {
        *(int*)b = 0;
        return b;
    }

    internal static unsafe ATL.Project2NoRef* GetNoRef(ATL.Project2Ptr* b)
    {
        return *(ATL.Project2NoRef**)b;
    }

    internal static unsafe IsmAuto.IProject2** GetAddress(ATL.Project2Ptr* b)
    {
        return (IsmAuto.IProject2**)b;
    }

    internal static unsafe IsmAuto.IProject2* GetPointer(ATL.Project2Ptr* b)
    {
        return *(IsmAuto.IProject2**)b;
    }

    internal static unsafe ATL.LocalSettingsPtrBase* InitPointerBase(ATL.LocalSettingsPtrBase* b)
    {
        *(int*)b = 0;
        return b;
    }

    internal static unsafe ATL.LocalSettingsNoRef* GetNoRef(ATL.LocalSettingsPtr* b)
    {
        return *(ATL.LocalSettingsNoRef**)b;
    }

    internal static unsafe ISAppServices.ILocalSettings** GetAddress(ATL.LocalSettingsPtr* b)
    {
        return (ISAppServices.ILocalSettings**)b;
    }

    internal static unsafe ATL.BuildTricePtrBase* InitPointerBase(ATL.BuildTricePtrBase* b)
    {
        *(int*)b = 0;
        return b;
    }

    /// <summary>
    /// True while the slot has not been filled or was nulled by InitPointer or InitPointerBase.
    /// </summary>
    internal static unsafe bool IsBuildTriceNull(ATL.BuildTricePtr* b)
    {
        return *(int*)b == 0;
    }

    internal static unsafe ISWIBuild.IBuildTrice** GetAddress(ATL.BuildTricePtr* b)
    {
        return (ISWIBuild.IBuildTrice**)b;
    }

    internal static unsafe ATL.BuildPtrBase* InitPointerBase(ATL.BuildPtrBase* b)
    {
        *(int*)b = 0;
        return b;
    }

    internal static unsafe ATL.BuildNoRef* GetNoRef(ATL.BuildPtr* b)
    {
        return *(ATL.BuildNoRef**)b;
    }

    internal static unsafe ISWIBuild.IBuild** GetAddress(ATL.BuildPtr* b)
    {
        return (ISWIBuild.IBuild**)b;
    }

    internal static unsafe ISWIBuild.IBuild* GetPointer(ATL.BuildPtr* b)
    {
        return *(ISWIBuild.IBuild**)b;
    }

    [SecuritySafeCritical]
    internal static unsafe MinoNex.Tasks.MinoNex ResolveMinoNex(TaskRef* b)
    {
        // The slot holds a GCHandle in one pointer-sized field. Every reader and writer (Resolve,
        // Store, Free, Alloc) uses that width, and the slot must have been filled by
        // AllocMinoNexHandle before any callback arrives.
        GCHandle handle = (GCHandle)(*(nint*)b);
        // Target is cast to the task type, so a handle to any other object throws
        // InvalidCastException.
        return (MinoNex.Tasks.MinoNex)handle.Target;
    }

    /// <summary>
    /// Swaps the object that the existing handle points to. No new handle is made, so the slot must
    /// already hold one from AllocMinoNexHandle.
    /// </summary>
    [SecurityCritical]
    [DebuggerStepThrough]
    internal static unsafe TaskRef* StoreMinoNex(TaskRef* b, MinoNex.Tasks.MinoNex t)
    {
        GCHandle handle = (GCHandle)(*(nint*)b);
        handle.Target = t;
        return b;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal static unsafe void FreeMinoNexHandle(TaskRef* b)
    {
        GCHandle handle = (GCHandle)(*(nint*)b);
        // Zeroing the slot below keeps it from naming a released handle. Converting the zero back
        // into a GCHandle in a later callback throws InvalidOperationException instead.
        handle.Free();
        *(nint*)b = 0;
    }

    /// <summary>
    /// A normal (strong) handle keeps the task alive for the engine's callbacks, even with no
    /// managed reference left, until FreeMinoNexHandle runs. Calling this again on a filled slot
    /// overwrites it without freeing the old handle.
    /// </summary>
    internal static unsafe TaskRef* AllocMinoNexHandle(TaskRef* b, MinoNex.Tasks.MinoNex t)
    {
        *(nint*)b = (IntPtr)GCHandle.Alloc(t);
        return b;
    }

    /// <summary>
    /// Suffix test. For "abc.txt" and ".txt" the last match is at 3 and 7 - 4 = 3, so the answer is
    /// true. A str longer than b has no match and gives false. An empty str matches at size(b) and
    /// gives true.
    /// </summary>
    internal static unsafe bool EndsWithBlock(NativeBlock* b, NativeBlock* str)
    {
        // Searching from uint.MaxValue finds the last occurrence, and the test then needs that
        // occurrence to start exactly size(b) - size(str) characters in.
        uint position = FindLastString((std.BstrString*)((nint)b + 4), (std.BstrString*)((nint)str + 4), uint.MaxValue);
        return position != uint.MaxValue && (int)position == *(int*)((nint)b + 20) - *(int*)((nint)str + 20);
    }

    /// <summary>
    /// Joins two path parts with exactly one backslash between them: "C:\dir" + "file" and
    /// "C:\dir\" + "\file" both give "C:\dir\file".
    /// </summary>
    internal static unsafe bool AppendPathUnit(NativeBlock* b, NativeBlock* sNextPathUnit)
    {
        // LastChar of an empty string reads its terminator, so an empty base takes the else
        // branch.
        if (LastChar((NativeStrings.StringCore*)b) == '\\')
        {
            // AppendString then skips one leading backslash of the next unit, so the two
            // backslashes do not double.
            int skip = FirstChar((NativeStrings.StringCore*)sNextPathUnit) == '\\' ? 1 : 0;
            AppendString((std.BstrString*)((nint)b + 4), (std.BstrString*)((nint)sNextPathUnit + 4), (uint)skip, uint.MaxValue);
        }
        else
        {
            // An empty next unit adds nothing, not even a separator. An empty base with "file"
            // becomes "\file".
            if (FirstChar((NativeStrings.StringCore*)sNextPathUnit) != '\\' && *(int*)((nint)sNextPathUnit + 20) != 0)
            {
                AppendString((std.BstrString*)((nint)b + 4), 1U, '\\');
            }
            AppendCore((NativeStrings.StringCore*)b, (NativeStrings.StringCore*)sNextPathUnit);
        }
        // Always true; the result carries no error.
        return true;
    }

    /// <summary>
    /// Goes through GetBufferAddress, so an inline string is first moved into a heap BSTR. The
    /// pointer stays valid until the string is changed again.
    /// </summary>
    internal static unsafe char* GetBufferPointer(NativeBlock* b)
    {
        return *GetBufferAddress((NativeStrings.StringCore*)b);
    }

    /// <summary>
    /// +16 is the character count of a std.BstrString; the terminator is not counted.
    /// </summary>
    internal static unsafe bool IsStringEmpty(std.BstrString* b)
    {
        return *(int*)((nint)b + 16) == 0;
    }

    internal static unsafe ATL.LocalSettingsMajestyPtr* InitPointer(ATL.LocalSettingsMajestyPtr* b)
    {
        *(int*)b = 0;
        return b;
    }

    internal static unsafe ATL.UserSettingsMajestyPtr* InitPointer(ATL.UserSettingsMajestyPtr* b)
    {
        *(int*)b = 0;
        return b;
    }

    internal static unsafe ATL.BuildUdupiPtr* InitPointer(ATL.BuildUdupiPtr* b)
    {
        *(int*)b = 0;
        return b;
    }

    internal static unsafe ATL.ProjectRootPtr* InitPointer(ATL.ProjectRootPtr* b)
    {
        *(int*)b = 0;
        return b;
    }

    internal static unsafe ATL.Project2Ptr* InitPointer(ATL.Project2Ptr* b)
    {
        *(int*)b = 0;
        return b;
    }

    internal static unsafe ATL.LocalSettingsPtr* InitPointer(ATL.LocalSettingsPtr* b)
    {
        *(int*)b = 0;
        return b;
    }

    internal static unsafe ATL.BuildTricePtr* InitPointer(ATL.BuildTricePtr* b)
    {
        *(int*)b = 0;
        return b;
    }

    internal static unsafe ATL.BuildPtr* InitPointer(ATL.BuildPtr* b)
    {
        *(nint*)b = 0;
        return b;
    }

    /// <summary>
    /// For "abc" the index is 2 and the result is 'c'. For an empty string the index stays 0 and
    /// the result is the terminator, '\0'.
    /// </summary>
    internal static unsafe char LastChar(NativeStrings.StringCore* b)
    {
        uint length = *(uint*)((nint)b + 20);
        uint index;
        if (length != 0U)
        {
            index = length - 1U;
        }
        else
        {
            index = 0U;
        }
        // Inline text sits at the start of the std.BstrString, and once the capacity at +20
        // exceeds 7 a heap pointer sits there instead. Every accessor here repeats this choice.
        std.BstrString* text = (std.BstrString*)((nint)b + 4);
        char* result = (char*)text;
        if (*(uint*)((nint)text + 20) > 7U)
        {
            result = *(char**)text;
        }
        return result[index];
    }

    /// <summary>
    /// Unwraps both strings at +4 and searches backwards from _P; see FindLastString.
    /// </summary>
    internal static unsafe uint FindLast(NativeStrings.StringCore* b, NativeStrings.StringCore* _X, uint _P)
    {
        return FindLastString((std.BstrString*)((nint)b + 4), (std.BstrString*)((nint)_X + 4), _P);
    }

    /// <summary>
    /// Appends at most _M characters of _X starting at _P. An offset past _X's end throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    internal static unsafe NativeStrings.StringCore* AppendCore(NativeStrings.StringCore* b, NativeStrings.StringCore* _X, uint _P, uint _M)
    {
        AppendString((std.BstrString*)((nint)b + 4), (std.BstrString*)((nint)_X + 4), _P, _M);
        return b;
    }

    /// <summary>
    /// Appends the whole of _X, reading its buffer pointer and length directly from its
    /// std.BstrString.
    /// </summary>
    internal static unsafe NativeStrings.StringCore* AppendCore(NativeStrings.StringCore* b, NativeStrings.StringCore* _X)
    {
        std.BstrString* text = (std.BstrString*)((nint)_X + 4);
        char* ptr = (char*)text;
        if (*(uint*)((nint)text + 20) > 7U)
        {
            ptr = *(char**)text;
        }
        AppendString((std.BstrString*)((nint)b + 4), ptr, *(uint*)((nint)text + 16));
        return b;
    }

    /// <summary>
    /// For an empty block, length - 1 wraps to uint.MaxValue, which HasCharAt rejects, so the
    /// answer is false.
    /// </summary>
    internal static unsafe bool EndsWithChar(NativeBlock* b, char ch)
    {
        uint length = *(uint*)((nint)b + 20);
        return HasCharAt(b, ch, length - 1U);
    }

    /// <summary>
    /// A position at or past the length gives false rather than reading beyond the text.
    /// </summary>
    internal static unsafe bool HasCharAt(NativeBlock* b, char ch, uint nPosition)
    {
        uint length = *(uint*)((nint)b + 20);
        if (length != 0U && nPosition < length)
        {
            std.BstrString* text = (std.BstrString*)((nint)b + 4);
            char* ptr = (char*)text;
            if (*(uint*)((nint)text + 20) > 7U)
            {
                ptr = *(char**)text;
            }
            return ptr[nPosition] == ch;
        }
        return false;
    }

    /// <summary>
    /// _Right's pointer and length are read before ReplaceRange runs. ReplaceRange copies a source
    /// that lies in b's own buffer first, so appending a string to itself works: "ab" becomes
    /// "abab".
    /// </summary>
    internal static unsafe std.BstrString* AppendString(std.BstrString* b, std.BstrString* _Right)
    {
        char* ptr = (char*)_Right;
        if (*(uint*)((nint)_Right + 20) > 7U)
        {
            ptr = *(char**)_Right;
        }
        return AppendString(b, ptr, *(uint*)((nint)_Right + 16));
    }

    /// <summary>
    /// Appends one character through PushBackChar, so growth and the terminator are handled by
    /// ReplaceRange.
    /// </summary>
    internal static unsafe std.BstrString* AppendAssign(std.BstrString* b, char _Ch)
    {
        PushBackChar(b, _Ch);
        return b;
    }

    /// <summary>
    /// No bounds check is made. A _P0 equal to the length points at the terminator.
    /// </summary>
    internal static unsafe char* CharPointerAt(NativeBlock* b, uint _P0)
    {
        std.BstrString* text = (std.BstrString*)((nint)b + 4);
        char* ptr = (char*)text;
        if (*(uint*)((nint)text + 20) > 7U)
        {
            ptr = *(char**)text;
        }
        return ptr + _P0;
    }

    internal static bool CharsEqual(char _Left, char _Right)
    {
        return _Left == _Right;
    }

    /// <summary>
    /// Compares unsigned UTF-16 code units with no culture or case rules, and returns -1, 0 or 1.
    /// For example 'a' (97) against 'b' (98) gives -1, and a zero count gives 0.
    /// </summary>
    internal static unsafe int CompareChars(char* _First1, char* _First2, uint _Count)
    {
        if (0U < _Count)
        {
            char* left = _First1;
            char* right = _First2;
            uint remaining = _Count;
            do
            {
                if (*(ushort*)left != *(ushort*)right)
                {
                    int order = -1;
                    if (*(ushort*)left >= *(ushort*)right)
                    {
                        order = -order;
                    }
                    return order;
                }
                left++;
                right++;
                remaining -= 1U;
            }
            while (0U < remaining);
        }
        return 0;
    }

    /// <summary>
    /// Same buffer choice as CharPointerAt, for a StringCore; no bounds check is made.
    /// </summary>
    internal static unsafe char* CoreCharPointerAt(NativeStrings.StringCore* b, uint _P0)
    {
        std.BstrString* text = (std.BstrString*)((nint)b + 4);
        char* ptr = (char*)text;
        if (*(uint*)((nint)text + 20) > 7U)
        {
            ptr = *(char**)text;
        }
        return ptr + _P0;
    }

    /// <summary>
    /// Works directly on a std.BstrString. An _Off equal to the length points at the terminator.
    /// </summary>
    internal static unsafe char* StringCharPointerAt(std.BstrString* b, uint _Off)
    {
        char* ptr = (char*)b;
        if (*(uint*)((nint)b + 20) > 7U)
        {
            ptr = *(char**)b;
        }
        return ptr + _Off;
    }

    /// <summary>
    /// The same comparison as CompareChars under the C library name: the first differing unit
    /// decides the order.
    /// </summary>
    internal static unsafe int wmemcmp(char* _S1, char* _S2, uint _N)
    {
        if (0U < _N)
        {
            do
            {
                if (*(ushort*)_S1 != *(ushort*)_S2)
                {
                    int order = -1;
                    if (*(ushort*)_S1 >= *(ushort*)_S2)
                    {
                        order = -order;
                    }
                    return order;
                }
                _S1++;
                _S2++;
                _N -= 1U;
            }
            while (0U < _N);
        }
        return 0;
    }

    /// <summary>
    /// Writes _C into _N slots and returns the start pointer; a zero count writes nothing.
    /// </summary>
    internal static unsafe char* wmemset(char* _S, char _C, uint _N)
    {
        char* ptr = _S;
        if (0U < _N)
        {
            do
            {
                *ptr = _C;
                ptr++;
                _N -= 1U;
            }
            while (_N > 0U);
        }
        return _S;
    }

    /// <summary>
    /// Same as wmemset with the count and the character in the other order. ReplaceRange-based
    /// appends use it to fill the reserved gap.
    /// </summary>
    internal static unsafe char* FillChars(char* _First, uint _Count, char _Ch)
    {
        char* ptr = _First;
        uint remaining = _Count;
        if (0U < _Count)
        {
            do
            {
                *ptr = _Ch;
                ptr++;
                remaining -= 1U;
            }
            while (remaining > 0U);
        }
        return _First;
    }

    /// <summary>
    /// The character count as SysStringLen reports it; a null BSTR gives 0.
    /// </summary>
    internal static unsafe uint BstrLength(ATL.CComBSTR* b)
    {
        return SysStringLen(*(char**)b);
    }

    internal static unsafe ATL._ATL_SAFE_ALLOCA_IMPL.SafeAllocaState* InitSafeAlloca(ATL._ATL_SAFE_ALLOCA_IMPL.SafeAllocaState* b)
    {
        *(int*)b = 0;
        return b;
    }

    internal static unsafe void FreeMemory(void* p)
    {
        free(p);
    }

    /// <summary>
    /// Builds a CComBSTR from ANSI text in the thread's code page. A null source yields a null
    /// BSTR.
    /// </summary>
    internal static unsafe ATL.CComBSTR* ConstructBstr(ATL.CComBSTR* b, sbyte* pSrc)
    {
        if (pSrc != null)
        {
            char* ptr = A2WBSTR(pSrc, -1);
            *(char**)b = ptr;
            if (ptr != null)
            {
                return b;
            }
            // A non-null source that A2WBSTR cannot turn into a BSTR is reported as E_OUTOFMEMORY.
            ThrowAtlError(-2147024882);
        }
        *(int*)b = 0;
        return b;
    }

    internal static unsafe char* GetBstr(ATL.CComBSTR* b)
    {
        return *(char**)b;
    }

    /// <summary>
    /// +12 of the com_exception record holds its HRESULT.
    /// </summary>
    internal static unsafe int GetErrorCode(com_exception* b)
    {
        return *(int*)((nint)b + 12);
    }

    /// <summary>
    /// Stores hr and throws a COMException at once if it is a failure, so code after a successful
    /// construction can assume hr &gt;= 0.
    /// </summary>
    internal static unsafe hrx* InitHResult(hrx* b, int hr)
    {
        *(int*)b = hr;
        ThrowOnFailure(b);
        return b;
    }

    internal static unsafe ATL.ErrorInfoPtr* InitPointer(ATL.ErrorInfoPtr* b)
    {
        *(int*)b = 0;
        return b;
    }

    internal static unsafe ATL.ErrorInfoPtrBase* InitPointerBase(ATL.ErrorInfoPtrBase* b)
    {
        *(int*)b = 0;
        return b;
    }

    internal static unsafe IErrorInfo** GetAddress(ATL.ErrorInfoPtr* b)
    {
        return (IErrorInfo**)b;
    }

    internal static unsafe IErrorInfo* GetPointer(ATL.ErrorInfoPtr* b)
    {
        return *(IErrorInfo**)b;
    }

    internal static unsafe ATL.ErrorInfoNoRef* GetNoRef(ATL.ErrorInfoPtr* b)
    {
        return *(ATL.ErrorInfoNoRef**)b;
    }

    /// <summary>
    /// A thin pass-through to FormatMessageA: the same flags, source, message and language IDs,
    /// buffer and arguments.
    /// </summary>
    internal static unsafe uint FormatMessage(uint dwFlags, void* lpSource, uint dwMessageId, uint dwLanguageId, sbyte* lpBuffer, uint nSize, sbyte** Arguments)
    {
        return FormatMessageA(dwFlags, lpSource, dwMessageId, dwLanguageId, lpBuffer, nSize, Arguments);
    }

    internal static unsafe std.BstrString* PassString(std.BstrString* _Val)
    {
        return _Val;
    }

    /// <summary>
    /// The BSTR allocator has no state, so swapping two of them does nothing.
    /// </summary>
    internal static unsafe void SwapAllocators(NativeStrings.BstrAllocator* _Left, NativeStrings.BstrAllocator* _Right)
    {
    }

    internal static unsafe std.StringValue* PassStringValue(std.StringValue* _Val)
    {
        return _Val;
    }

    internal static unsafe char** PassChars(char** _Arg)
    {
        return _Arg;
    }

    /// <summary>
    /// Exchanges two raw character pointers; ownership of each buffer moves with its pointer.
    /// </summary>
    internal static unsafe void SwapChars(char** _Left, char** _Right)
    {
        char* ptr = *_Left;
        *_Left = *_Right;
        *_Right = ptr;
    }

    internal static unsafe uint* PassSize(uint* _Arg)
    {
        return _Arg;
    }

    internal static unsafe void SwapSizes(uint* _Left, uint* _Right)
    {
        uint size = *_Left;
        *_Left = *_Right;
        *_Right = size;
    }

    /// <summary>
    /// Skips self-assignment; otherwise the whole of _Right replaces b through ReplaceRange.
    /// </summary>
    internal static unsafe void AssignIfDifferent(std.BstrString* b, std.BstrString* _Right)
    {
        if (b != _Right)
        {
            AssignStringCore(b, _Right);
        }
    }

    internal static unsafe sbyte** PassBytes(sbyte** _Arg)
    {
        return _Arg;
    }

    /// <summary>
    /// Copies only the first 32-bit word of *h into the pair; the tag argument selects the overload
    /// and is not read.
    /// </summary>
    internal static unsafe std.CharBufferPair* InitCharBufferPair(std.CharBufferPair* b, std._Zero_then_variadic_args_t tag, sbyte** h)
    {
        *(int*)b = *(int*)h;
        return b;
    }

    internal static unsafe std.CharBuffer* InitCharBuffer(std.CharBuffer* b, sbyte* _Ptr)
    {
        *(sbyte**)b = _Ptr;
        return b;
    }

    /// <summary>
    /// Frees through the sized delete import, with size 1 for char buffers and 2 for the wide
    /// buffers further down.
    /// </summary>
    internal static unsafe void DeleteChars(std.CharDeleter* b, sbyte* _Ptr)
    {
        delete(_Ptr, 1U);
    }

    internal static unsafe std.CharDeleter* GetCharDeleter(std.CharBufferPair* b)
    {
        return (std.CharDeleter*)b;
    }

    /// <summary>
    /// A null buffer is skipped, so a buffer record that was never filled can be destroyed.
    /// </summary>
    internal static unsafe void DestroyCharBuffer(std.CharBuffer* b)
    {
        void* buffer = *(void**)b;
        if (buffer != null)
        {
            delete(buffer, 1U);
        }
    }

    internal static unsafe sbyte* GetCharBuffer(std.CharBuffer* b)
    {
        return *(sbyte**)b;
    }

    internal static unsafe char** ForwardChars(char** _Arg)
    {
        return _Arg;
    }

    internal static unsafe std.WideBufferPair* InitWideBufferPair(std.WideBufferPair* b, std._Zero_then_variadic_args_t tag, char** h)
    {
        *(int*)b = *(int*)h;
        return b;
    }

    internal static unsafe std.WideBuffer* InitWideBuffer(std.WideBuffer* b, char* _Ptr)
    {
        *(char**)b = _Ptr;
        return b;
    }

    internal static unsafe void DeleteWideChars(std.WideDeleter* b, char* _Ptr)
    {
        delete(_Ptr, 2U);
    }

    internal static unsafe std.WideDeleter* GetWideDeleter(std.WideBufferPair* b)
    {
        return (std.WideDeleter*)b;
    }

    internal static unsafe void DestroyWideBuffer(std.WideBuffer* b)
    {
        void* buffer = *(void**)b;
        if (buffer != null)
        {
            delete(buffer, 2U);
        }
    }

    internal static unsafe char* GetWideBuffer(std.WideBuffer* b)
    {
        return *(char**)b;
    }

    /// <summary>
    /// Throws when _Off is past the end. A _Count that reaches past the end is cut to the rest of
    /// the string, so "abcdef" erased from 2 for 10 gives "ab".
    /// </summary>
    internal static unsafe std.BstrString* EraseString(std.BstrString* b, uint _Off, uint _Count)
    {
        if (*(uint*)((nint)b + 16) < _Off)
        {
            ThrowOutOfRange();
        }
        return EraseStringCore(b, _Off, _Count);
    }

    /// <summary>
    /// The cached BSTR copy at +36 is freed and its slot cleared first, because it would no longer
    /// match the text after the erase.
    /// </summary>
    internal static unsafe NativeBlock* EraseBlock(NativeBlock* b, uint _P0, uint _M)
    {
        char* cached = *(char**)((nint)b + 36);
        if (cached != null)
        {
            SysFreeString(cached);
            *(int*)((nint)b + 36) = 0;
        }
        std.BstrString* text = (std.BstrString*)((nint)b + 4);
        if (*(uint*)((nint)text + 16) < _P0)
        {
            ThrowOutOfRange();
        }
        EraseStringCore(text, _P0, _M);
        return b;
    }

    /// <summary>
    /// 3 is CP_THREAD_ACP, the current thread's ANSI code page. Every ANSI conversion in this class
    /// uses it.
    /// </summary>
    internal static uint ThreadCodePage()
    {
        return 3U;
    }

    internal static unsafe uint StringLength(std.BstrString* b)
    {
        return *(uint*)((nint)b + 16);
    }

    /// <summary>
    /// Writes the block's text into pszBuffer in code page nCodePage and returns the number of
    /// bytes written, or needed when nbBufferSize is 0.
    /// </summary>
    internal static unsafe uint ConvertToCodePage(NativeBlock* b, sbyte* pszBuffer, int nbBufferSize, uint nCodePage)
    {
        switch (nCodePage)
        {
            case 1200U:
            case 1201U:
            {
                if (nbBufferSize == 0)
                {
                    // A size query for UTF-16 counts two bytes per character plus the terminator,
                    // so 5 characters need 12 bytes.
                    return (uint)(*(int*)((nint)b + 20) * 2 + 2);
                }
                std.BstrString* text = (std.BstrString*)((nint)b + 4);
                char* ptr = (char*)text;
                if (*(uint*)((nint)text + 20) > 7U)
                {
                    ptr = *(char**)text;
                }
                // The buffer's byte size halved gives the room in characters: 12 bytes hold 6, and
                // wcsncpy_s copies at most that many.
                uint count = (uint)nbBufferSize >> 1;
                wcsncpy_s((char*)pszBuffer, count, ptr, count);
                // 1201 is big-endian UTF-16, so each little-endian byte pair is swapped in place
                // across the whole buffer.
                if (nCodePage == 1201U)
                {
                    _swab(pszBuffer, pszBuffer, nbBufferSize);
                }
                return (uint)nbBufferSize;
            }
            default:
            {
                uint length = *(uint*)((nint)b + 20);
                std.BstrString* text = (std.BstrString*)((nint)b + 4);
                char* ptr = (char*)text;
                if (*(uint*)((nint)text + 20) > 7U)
                {
                    ptr = *(char**)text;
                }
                // length + 1 takes the terminator along, so the output is null-terminated and the
                // returned count includes it.
                return (uint)WideCharToMultiByte(nCodePage, 0U, ptr, (int)length + 1, pszBuffer, nbBufferSize, null, null);
            }
        }
    }

    /// <summary>
    /// Returns the block's text in the thread's ANSI code page, in a buffer the block owns at +28,
    /// with its size at +32.
    /// </summary>
    internal static unsafe sbyte* GetAnsiBuffer(NativeBlock* b)
    {
        sbyte** buffer = (sbyte**)((nint)b + 28);
        uint needed = (uint)(*(int*)((nint)b + 20) * 2 + 2);
        // The buffer is regrown when the worst case of two bytes per character plus two reaches
        // its current size, or when there is no buffer yet.
        if (needed >= *(uint*)((nint)b + 32) || *buffer == null)
        {
            FreeBlock(*buffer);
            // Rounds up to the next multiple of 64 above the need: 40 characters need 82 bytes and
            // get (1+1)*64 = 128. 31 characters need exactly 64 and also get 128.
            uint size = ((needed >> 6) + 1U) * 64U;
            *(int*)((nint)b + 32) = (int)size;
            *buffer = (sbyte*)Malloc(size);
        }
        // The buffer is reused on later calls, so a pointer from an earlier call shows the newest
        // text. It lives until DestroyStringCore frees it.
        ConvertToCodePage(b, *buffer, *(int*)((nint)b + 32), ThreadCodePage());
        return *buffer;
    }

    internal static unsafe sbyte* GetAnsi(NativeBlock* b)
    {
        return GetAnsiBuffer(b);
    }

    /// <summary>
    /// +48 is where a com_exception keeps its message block; the text comes back as ANSI through
    /// the block's cached buffer.
    /// </summary>
    internal static unsafe sbyte* GetExceptionMessage(com_exception* b)
    {
        return GetAnsiBuffer((NativeBlock*)((nint)b + 48));
    }

    internal static unsafe std.BstrString* ForwardString(std.BstrString* _Val)
    {
        return _Val;
    }

    internal static unsafe void SwapAllocatorsAlt(NativeStrings.BstrAllocator* _Left, NativeStrings.BstrAllocator* _Right)
    {
    }

    /// <summary>
    /// Self-assignment is skipped. Otherwise _Right's characters replace the whole of b through
    /// AssignChars.
    /// </summary>
    internal static unsafe std.BstrString* AssignString(std.BstrString* b, std.BstrString* _Right)
    {
        if (b != _Right)
        {
            char* ptr = (char*)_Right;
            if (*(uint*)((nint)_Right + 20) > 7U)
            {
                ptr = *(char**)_Right;
            }
            AssignChars(b, ptr, *(uint*)((nint)_Right + 16));
        }
        return b;
    }

    internal static unsafe NativeStrings.StringCore* AssignCore(NativeStrings.StringCore* b, NativeStrings.StringCore* _X)
    {
        AssignString((std.BstrString*)((nint)b + 4), (std.BstrString*)((nint)_X + 4));
        return b;
    }

    /// <summary>
    /// Only the text is copied. The cached ANSI and BSTR buffers stay with their own blocks and are
    /// rebuilt on demand.
    /// </summary>
    internal static unsafe NativeBlock* AssignBlock(NativeBlock* b, NativeBlock* other)
    {
        AssignString((std.BstrString*)((nint)b + 4), (std.BstrString*)((nint)other + 4));
        return b;
    }

    internal static unsafe hrx* AssignHResult(hrx* b, int hr)
    {
        *(int*)b = hr;
        ThrowOnFailure(b);
        return b;
    }

    /// <summary>
    /// The placement forms of new and delete: new returns the given address and delete does
    /// nothing, because the caller owns the storage.
    /// </summary>
    internal static unsafe void delete(void* block, void* where, PlacementUnitA.__clr_placement_new_t tag)
    {
    }

    internal static unsafe void* @new(uint _Size, void* _Where, PlacementUnitA.__clr_placement_new_t tag)
    {
        return _Where;
    }

    internal static unsafe IUnknown* AsUnknown(IUnknown* b)
    {
        return b;
    }

    /// <summary>
    /// The caller takes over the BSTR and must free it with SysFreeString. The CComBSTR is left
    /// null, so its own cleanup frees nothing.
    /// </summary>
    internal static unsafe char* DetachBstr(ATL.CComBSTR* b)
    {
        char* result = *(char**)b;
        *(int*)b = 0;
        return result;
    }

    internal static unsafe bool IsBstrNull(ATL.CComBSTR* b)
    {
        return *(nint*)b == 0;
    }

    /// <summary>
    /// Replaces the held BSTR with a fresh copy of pSrc. A null pSrc leaves it null, and a failed
    /// copy throws E_OUTOFMEMORY.
    /// </summary>
    internal static unsafe ATL.CComBSTR* AssignBstr(ATL.CComBSTR* b, char* pSrc)
    {
        char* current = *(char**)b;
        // An identical pointer skips everything. Otherwise the old string is freed before the copy
        // is made.
        if (pSrc != current)
        {
            SysFreeString(current);
            if (pSrc != null)
            {
                char* ptr = SysAllocString(pSrc);
                *(char**)b = ptr;
                if (ptr != null)
                {
                    return b;
                }
                ThrowAtlError(-2147024882);
            }
            *(int*)b = 0;
        }
        return b;
    }

    /// <summary>
    /// Frees the held BSTR but does not null the slot. Only use it when the CComBSTR is going away.
    /// </summary>
    internal static unsafe void FreeBstr(ATL.CComBSTR* b)
    {
        SysFreeString(*(char**)b);
    }

    internal static unsafe ATL.CComBSTR* ConstructBstr(ATL.CComBSTR* b)
    {
        *(nint*)b = 0;
        return b;
    }

    internal static unsafe NativeStrings.BstrAllocator* PassAllocator(NativeStrings.BstrAllocator* _Arg)
    {
        return _Arg;
    }

    internal static unsafe NativeStrings.BstrAllocator* CopyAllocator(NativeStrings.BstrAllocator* b, NativeStrings.BstrAllocator* _Al)
    {
        return b;
    }

    internal static unsafe std._Fake_proxy_ptr_impl* InitProxy(std._Fake_proxy_ptr_impl* b, std._Fake_allocator* allocator, std._Container_base0* container)
    {
        return b;
    }

    internal static unsafe void ReleaseProxy(std._Fake_proxy_ptr_impl* b)
    {
    }

    /// <summary>
    /// +4 is the written flag that ReleaseWideStringPointer checks; it is cleared here and set by
    /// GetWritablePointer. +5 records bInOut.
    /// </summary>
    internal static unsafe NativeStrings.StringCore._stringw_ptr* InitStringPointer(NativeStrings.StringCore._stringw_ptr* b, NativeStrings.StringCore* pstr, bool bInOut)
    {
        *(NativeStrings.StringCore**)b = pstr;
        *(sbyte*)((nint)b + 4) = 0;
        *(bool*)((nint)b + 5) = bInOut;
        return b;
    }

    /// <summary>
    /// Uses memmove, so overlapping ranges such as the shifts in ReplaceRange copy correctly. The
    /// count is in characters and is doubled to bytes.
    /// </summary>
    internal static unsafe char* MoveChars(char* _First1, char* _First2, uint _Count)
    {
        memmove(_First1, _First2, _Count << 1);
        return _First1;
    }

    /// <summary>
    /// The allocator's limit, int.MaxValue characters. MaxStringSize leaves one below it for the
    /// terminator.
    /// </summary>
    internal static unsafe uint MaxAllocSize(NativeStrings.BstrAllocator* b)
    {
        return 2147483647U;
    }

    internal static unsafe uint MaxAllocSizeFor(NativeStrings.BstrAllocator* _Al)
    {
        return 2147483647U;
    }

    internal static unsafe NativeStrings.BstrAllocator* GetPairAllocator(std.StringPair* b)
    {
        return (NativeStrings.BstrAllocator*)b;
    }

    internal static unsafe NativeStrings.BstrAllocator* GetStringAllocator(std.BstrString* b)
    {
        return (NativeStrings.BstrAllocator*)b;
    }

    /// <summary>
    /// Returns a pointer to the larger value. On a tie the left one wins.
    /// </summary>
    internal static unsafe uint* MaxOf(uint* _Left, uint* _Right)
    {
        uint* result;
        if (*_Left >= *_Right)
        {
            result = _Left;
        }
        else
        {
            result = _Right;
        }
        return result;
    }

    internal static int MaxInt()
    {
        return int.MaxValue;
    }

    /// <summary>
    /// ReplaceRange rejects growth beyond this size with E_OUTOFMEMORY.
    /// </summary>
    internal static unsafe uint MaxStringSize(std.BstrString* b)
    {
        return 2147483646U;
    }

    /// <summary>
    /// A null source makes SysAllocStringLen reserve _N characters, plus a terminator, without
    /// copying.
    /// </summary>
    internal static unsafe char* AllocateChars(NativeStrings.BstrAllocator* b, uint _N)
    {
        return SysAllocStringLen(null, _N);
    }

    internal static unsafe char* AllocateCount(NativeStrings.BstrAllocator* _Al, uint* _Count)
    {
        return SysAllocStringLen(null, *_Count);
    }

    /// <summary>
    /// Asks for one extra character for the terminator, then restores the caller's capacity: a
    /// capacity of 10 allocates 11 characters and still reads 10 afterwards.
    /// </summary>
    internal static unsafe char* AllocateCapacity(NativeStrings.BstrAllocator* _Al, uint* _Capacity)
    {
        *_Capacity += 1;
        char* result = SysAllocStringLen(null, *_Capacity);
        *_Capacity -= 1;
        return result;
    }

    internal static unsafe void* @new(uint _Size, void* _Where)
    {
        return _Where;
    }

    internal static unsafe char** ReturnChars(char** _Val)
    {
        return _Val;
    }

    internal static unsafe char** PassCharArgument(char** _Arg)
    {
        return _Arg;
    }

    internal static unsafe void ConstructCharPointer(char** _Obj, char** source)
    {
        *_Obj = *source;
    }

    internal static uint PassLength(uint _Len)
    {
        return _Len;
    }

    /// <summary>
    /// Counts UTF-16 units up to the first null: "ab" gives 2 and an empty string gives 0.
    /// </summary>
    internal static unsafe uint WideLength(char* _First)
    {
        char* ptr = _First;
        if (*(short*)_First != 0)
        {
            do
            {
                ptr++;
            }
            while (*(short*)ptr != 0);
        }
        return (uint)(ptr - _First);
    }

    /// <summary>
    /// Retypes the record and reuses the wide-string release, since both records share the same
    /// layout.
    /// </summary>
    internal static unsafe void ReleaseStringPointer(NativeBlock._stringx_ptr* b)
    {
        ReleaseWideStringPointer((NativeStrings.StringCore._stringw_ptr*)b);
    }

    /// <summary>
    /// An offset equal to the length is allowed; only an offset beyond it throws.
    /// </summary>
    internal static unsafe void CheckOffset(std.StringValue* b, uint _Off)
    {
        if (*(uint*)((nint)b + 16) < _Off)
        {
            ThrowOutOfRange();
        }
    }

    /// <summary>
    /// Returns a pointer to the smaller value. On a tie the left one wins.
    /// </summary>
    internal static unsafe uint* MinOf(uint* _Left, uint* _Right)
    {
        uint* result;
        if (*_Right < *_Left)
        {
            result = _Right;
        }
        else
        {
            result = _Left;
        }
        return result;
    }

    /// <summary>
    /// Marks the pointer as handed out, so ReleaseWideStringPointer re-reads the length from the
    /// buffer afterwards. The slot returned is the one GetBufferAddress moves to the heap.
    /// </summary>
    internal static unsafe char** GetWritablePointer(NativeStrings.StringCore._stringw_ptr* b)
    {
        *(sbyte*)((nint)b + 4) = 1;
        return GetBufferAddress(*(NativeStrings.StringCore**)b);
    }

    [SpecialName]
    internal static unsafe NativeStrings.BstrAllocator* AssignAllocator(NativeStrings.BstrAllocator* b, NativeStrings.BstrAllocator* other)
    {
        return b;
    }

    internal static unsafe NativeStrings.BstrAllocator* PassAllocatorArg(NativeStrings.BstrAllocator* _Arg)
    {
        return _Arg;
    }

    internal static unsafe void InitContainerBase(std._Container_base0* b, std._Fake_allocator* allocator)
    {
    }

    internal static unsafe void InitStringValue(std.StringValue* b)
    {
    }

    /// <summary>
    /// Resets to an empty inline string, with length 0, capacity 7 and a terminator, without
    /// freeing anything; ReleaseWideStringPointer uses it when the heap slot was left null.
    /// </summary>
    internal static unsafe void ResetString(std.BstrString* b)
    {
        *(int*)((nint)b + 16) = 0;
        *(int*)((nint)b + 20) = 7;
        *(short*)b = 0;
    }

    /// <summary>
    /// Nulls the ANSI pointer, its size and the cached BSTR, so FreeBuffers can run before anything
    /// is allocated.
    /// </summary>
    internal static unsafe NativeStrings._buffs* InitBuffers(NativeStrings._buffs* b)
    {
        *(int*)b = 0;
        *(int*)((nint)b + 4) = 0;
        *(int*)((nint)b + 8) = 0;
        return b;
    }

    internal static unsafe uint StringSize(std.BstrString* b)
    {
        return *(uint*)((nint)b + 16);
    }

    internal static unsafe char* PassPointer(char* _Ptr)
    {
        return _Ptr;
    }

    internal static unsafe ATL.CAtlException* InitAtlException(ATL.CAtlException* b, int hr)
    {
        *(int*)b = hr;
        return b;
    }

    /// <summary>
    /// Puts back the error code that SaveLastError stored, so intervening calls do not change what
    /// GetLastError reports.
    /// </summary>
    internal static unsafe void RestoreLastError(NativeStrings._last_error* b)
    {
        SetLastError((uint)(*(int*)b));
    }

    internal static unsafe void DestroyBxty(std.StringValue._Bxty* b)
    {
    }

    internal static unsafe void DestroyStringValue(std.StringValue* b)
    {
    }

    internal static unsafe void DestroyPair(std.StringPair* b)
    {
    }

    internal static unsafe void DestroyContainerBase(std._Container_base0* b)
    {
    }

    /// <summary>
    /// True when the text lives in a heap BSTR, meaning the capacity is above the inline 7.
    /// </summary>
    internal static unsafe bool IsLargeMode(std.StringValue* b)
    {
        return *(uint*)((nint)b + 20) > 7U;
    }

    internal static unsafe NativeStrings.BstrAllocator* GetPairAllocatorHidden(std.StringPair* b)
    {
        return (NativeStrings.BstrAllocator*)b;
    }

    internal static unsafe NativeStrings.BstrAllocator* GetStringAllocatorHidden(std.BstrString* b)
    {
        return (NativeStrings.BstrAllocator*)b;
    }

    /// <summary>
    /// The size argument is ignored, since SysFreeString needs only the pointer.
    /// </summary>
    internal static unsafe void DeallocateChars(NativeStrings.BstrAllocator* b, char* _Ptr, uint _N)
    {
        SysFreeString(_Ptr);
    }

    internal static unsafe void DeallocateCapacity(NativeStrings.BstrAllocator* _Al, char* _Old_ptr, uint _Capacity)
    {
        SysFreeString(_Old_ptr);
    }

    internal static unsafe void DestroyCharPointer(char** _Obj)
    {
    }

    internal static unsafe void DestroyBxtyAlt(std.StringValue._Bxty* b)
    {
    }

    internal static unsafe void AssignChar(char* _Left, char* _Right)
    {
        *(ushort*)_Left = *(ushort*)_Right;
    }

    /// <summary>
    /// Frees a heap buffer, but never the inline one that is part of the struct, and leaves an
    /// empty inline string ready for reuse.
    /// </summary>
    internal static unsafe void TidyString(std.BstrString* b)
    {
        if (*(uint*)((nint)b + 20) > 7U)
        {
            SysFreeString(*(char**)b);
        }
        *(int*)((nint)b + 16) = 0;
        *(int*)((nint)b + 20) = 7;
        *(short*)b = 0;
    }

    /// <summary>
    /// +0 is the ANSI buffer from Malloc, released with FreeBlock, and +8 is the cached BSTR. Both
    /// may be null.
    /// </summary>
    internal static unsafe void FreeBuffers(NativeStrings._buffs* b)
    {
        FreeBlock(*(void**)b);
        SysFreeString(*(char**)((nint)b + 8));
    }

    /// <summary>
    /// Captures GetLastError so that RestoreLastError can put the value back later.
    /// </summary>
    internal static unsafe void SaveLastError(NativeStrings._last_error* b)
    {
        *(int*)b = (int)GetLastError();
    }

    internal static unsafe void DestroyBlock(NativeBlock* b)
    {
        DestroyStringCore((NativeStrings.StringCore*)b);
    }

    internal static unsafe NativeStrings.BstrAllocator* InitAllocator(NativeStrings.BstrAllocator* b)
    {
        return b;
    }

    /// <summary>
    /// Compares the 16 bytes one at a time and returns 1 or 0, the BOOL form that QueryInterface
    /// tests against 0.
    /// </summary>
    internal static unsafe int IsEqualGUID(_GUID* rguid1, _GUID* rguid2)
    {
        uint remaining = 16U;
        byte* left = (byte*)rguid1;
        byte* right = (byte*)rguid2;
        for (;;)
        {
            if (*left != *right)
            {
                return 0;
            }
            if (remaining == 1U)
            {
                return 1;
            }
            remaining -= 1U;
            left++;
            right++;
        }
    }

    /// <summary>
    /// true stores -1 (VARIANT_TRUE). false stores ~(-1) = 0 (VARIANT_FALSE).
    /// </summary>
    internal static unsafe CComBool* SetComBool(CComBool* h, bool b)
    {
        int value = -1;
        if (!b)
        {
            value = ~value;
        }
        *(short*)h = (short)value;
        return h;
    }

    internal static unsafe bool IsComFalse(CComBool* b)
    {
        return *(short*)b == 0;
    }

    internal static unsafe short GetComBoolValue(CComBool* b)
    {
        return *(short*)b;
    }

    internal static unsafe short* GetComBoolAddress(CComBool* b)
    {
        return (short*)b;
    }

    /// <summary>
    /// The same mapping as SetComBool without a target: true gives -1 and false gives 0.
    /// </summary>
    internal static short ToVariantBool(bool b)
    {
        int value = -1;
        if (!b)
        {
            value = ~value;
        }
        return (short)value;
    }

    /// <summary>
    /// Forwards to LoadXmlDocument with version value 0 and the caller's validation choice.
    /// </summary>
    internal static unsafe int LoadXmlFile(NativeBlock* sXmlFile, XML.IXMLDOMDocument2** pXmlDoc, bool bValidateOnParse)
    {
        return LoadXmlDocument(sXmlFile, pXmlDoc, 0, bValidateOnParse);
    }

    internal static unsafe void DestroyText(NativeText* b)
    {
        DestroyTextCore((NativeStrings.TextCore*)b);
    }

    internal static unsafe NativeText* AssignText(NativeText* b, NativeText* other)
    {
        AssignTextString((std.BstrText*)((nint)b + 4), (std.BstrText*)((nint)other + 4));
        return b;
    }

    /// <summary>
    /// Builds the ANSI copy of the record's block and caches the pointer at +8 of the buffer
    /// record.
    /// </summary>
    internal static unsafe sbyte* GetAnsiBlockBuffer(NativeBlock._stringx_buffer* b)
    {
        sbyte* ptr = GetAnsiBuffer(*(NativeBlock**)b);
        *(sbyte**)((nint)b + 8) = ptr;
        return ptr;
    }

    internal static unsafe ATL.NodeListPtrBase* InitPointerBase(ATL.NodeListPtrBase* b)
    {
        *(int*)b = 0;
        return b;
    }

    internal static unsafe ATL.NodeListNoRef* GetNoRef(ATL.NodeListPtr* b)
    {
        return *(ATL.NodeListNoRef**)b;
    }

    internal static unsafe XML.IXMLDOMNodeList** GetAddress(ATL.NodeListPtr* b)
    {
        return (XML.IXMLDOMNodeList**)b;
    }

    internal static unsafe ATL.ClassFactoryPtrBase* InitPointerBase(ATL.ClassFactoryPtrBase* b)
    {
        *(int*)b = 0;
        return b;
    }

    internal static unsafe ATL.ClassFactoryNoRef* GetNoRef(ATL.ClassFactoryPtr* b)
    {
        return *(ATL.ClassFactoryNoRef**)b;
    }

    internal static unsafe IClassFactory** GetAddress(ATL.ClassFactoryPtr* b)
    {
        return (IClassFactory**)b;
    }

    internal static unsafe sbyte* GetAnsiTextBuffer(NativeText._stringx_buffer* b)
    {
        sbyte* ptr = GetTextAnsiBuffer(*(NativeText**)b);
        *(sbyte**)((nint)b + 8) = ptr;
        return ptr;
    }

    internal static unsafe ATL.NodePtrBase* InitPointerBase(ATL.NodePtrBase* b)
    {
        *(int*)b = 0;
        return b;
    }

    internal static unsafe ATL.NodeNoRef* GetNoRef(ATL.NodePtr* b)
    {
        return *(ATL.NodeNoRef**)b;
    }

    internal static unsafe XML.IXMLDOMNode** GetAddress(ATL.NodePtr* b)
    {
        return (XML.IXMLDOMNode**)b;
    }

    internal static unsafe XML.IXMLDOMNode* GetPointer(ATL.NodePtr* b)
    {
        return *(XML.IXMLDOMNode**)b;
    }

    internal static unsafe ATL.XmlDocumentPtrBase* InitPointerBase(ATL.XmlDocumentPtrBase* b)
    {
        *(int*)b = 0;
        return b;
    }

    internal static unsafe ATL.XmlDocumentNoRef* GetNoRef(ATL.XmlDocumentPtr* b)
    {
        return *(ATL.XmlDocumentNoRef**)b;
    }

    internal static unsafe XML.IXMLDOMDocument2** GetAddress(ATL.XmlDocumentPtr* b)
    {
        return (XML.IXMLDOMDocument2**)b;
    }

    internal static unsafe XML.IXMLDOMDocument2* GetPointer(ATL.XmlDocumentPtr* b)
    {
        return *(XML.IXMLDOMDocument2**)b;
    }

    internal static unsafe sbyte* GetTextAnsi(NativeText* b)
    {
        return GetTextAnsiBuffer(b);
    }

    /// <summary>
    /// Replaces every occurrence of _X in b with _Y, left to right: "a/b/c" with "/" to "\" gives
    /// "a\b\c".
    /// </summary>
    internal static unsafe NativeBlock* ReplaceAll(NativeBlock* b, NativeBlock* _X, NativeBlock* _Y)
    {
        // Equal search and replacement strings leave b unchanged without searching.
        if (CompareStrings((std.BstrString*)((nint)_Y + 4), (std.BstrString*)((nint)_X + 4)) != 0)
        {
            uint position = FindString((std.BstrString*)((nint)b + 4), (std.BstrString*)((nint)_X + 4), 0U);
            if (uint.MaxValue != position)
            {
                std.BstrString* replacement = (std.BstrString*)((nint)_Y + 4);
                do
                {
                    uint searchLength = *(uint*)((nint)_X + 20);
                    char* ptr = (char*)replacement;
                    if (*(uint*)((nint)replacement + 20) > 7U)
                    {
                        ptr = *(char**)replacement;
                    }
                    ReplaceRange((std.BstrString*)((nint)b + 4), position, searchLength, ptr, *(uint*)((nint)replacement + 16));
                    uint replacementLength = *(uint*)((nint)_Y + 20);
                    // Searching resumes just after the inserted text, so a replacement that
                    // contains the search string is not matched again: "a" to "aa" in "aXa" gives
                    // "aaXaa".
                    position = FindString((std.BstrString*)((nint)b + 4), (std.BstrString*)((nint)_X + 4), replacementLength + position);
                }
                while (uint.MaxValue != position);
            }
        }
        return b;
    }

    /// <summary>
    /// An empty path is not absolute, and a UNC path is. Otherwise a drive letter is needed: "C:"
    /// is absolute, "C:\x" is absolute and "C:x" is not.
    /// </summary>
    internal static unsafe bool IsAbsolutePath(NativeBlock* b)
    {
        if (*(int*)((nint)b + 20) == 0)
        {
            return false;
        }
        if (IsUncPath(b))
        {
            return true;
        }
        uint length = *(uint*)((nint)b + 20);
        if (length < 2U)
        {
            return false;
        }
        // Exactly two characters are absolute only as a bare drive such as "C:".
        if (length == 2U)
        {
            return HasCharAt(b, ':', 1U);
        }
        return HasCharAt(b, ':', 1U) && HasCharAt(b, '\\', 2U);
    }

    internal static unsafe NativeBlock* AppendBlock(NativeBlock* b, NativeBlock* _X)
    {
        AppendWith((NativeStrings.StringCore*)b, (NativeStrings.StringCore*)_X);
        return b;
    }

    internal static unsafe NativeStrings.TextCore* AssignTextCore(NativeStrings.TextCore* b, NativeStrings.TextCore* _X)
    {
        AssignTextString((std.BstrText*)((nint)b + 4), (std.BstrText*)((nint)_X + 4));
        return b;
    }

    internal static unsafe bool IsTextEmpty(std.BstrText* b)
    {
        return *(int*)((nint)b + 16) == 0;
    }

    internal static unsafe uint FindFrom(NativeStrings.StringCore* b, NativeStrings.StringCore* _X, uint _P)
    {
        return FindString((std.BstrString*)((nint)b + 4), (std.BstrString*)((nint)_X + 4), _P);
    }

    /// <summary>
    /// Sets up a write buffer over pstr, with the written flag and the cached ANSI pointer cleared.
    /// </summary>
    internal static unsafe NativeBlock._stringx_buffer* InitBlockBuffer(NativeBlock._stringx_buffer* b, NativeBlock* pstr, uint n)
    {
        *(NativeBlock**)b = pstr;
        *(sbyte*)((nint)b + 4) = 0;
        *(int*)((nint)b + 8) = 0;
        // Pads the string with nulls to at least n characters, so a writer has room for n. A
        // longer string is left as it is.
        if (n > *(uint*)((nint)pstr + 20))
        {
            ResizeString((std.BstrString*)((nint)pstr + 4), n, '\0');
        }
        return b;
    }

    internal static unsafe ATL.NodeListPtr* InitPointer(ATL.NodeListPtr* b)
    {
        *(int*)b = 0;
        return b;
    }

    internal static unsafe ATL.ClassFactoryPtr* InitPointer(ATL.ClassFactoryPtr* b)
    {
        *(nint*)b = 0;
        return b;
    }

    /// <summary>
    /// The NativeText twin of InitBlockBuffer, with the same pointer, flag and null padding to n
    /// characters.
    /// </summary>
    internal static unsafe NativeText._stringx_buffer* InitTextBuffer(NativeText._stringx_buffer* b, NativeText* pstr, uint n)
    {
        *(NativeText**)b = pstr;
        *(sbyte*)((nint)b + 4) = 0;
        *(int*)((nint)b + 8) = 0;
        if (n > *(uint*)((nint)pstr + 20))
        {
            ResizeText((std.BstrText*)((nint)pstr + 4), n, '\0');
        }
        return b;
    }

    /// <summary>
    /// Exchanges the raw pointers. Reference counts are untouched because each pointer only changes
    /// owner.
    /// </summary>
    internal static unsafe void SwapNodes(ATL.NodePtr* b, ATL.NodePtr* other)
    {
        XML.IXMLDOMNode* node = *(XML.IXMLDOMNode**)b;
        *(XML.IXMLDOMNode**)b = *(XML.IXMLDOMNode**)other;
        *(XML.IXMLDOMNode**)other = node;
    }

    internal static unsafe ATL.NodePtr* InitPointer(ATL.NodePtr* b)
    {
        *(int*)b = 0;
        return b;
    }

    internal static unsafe ATL.XmlDocumentPtr* InitPointer(ATL.XmlDocumentPtr* b)
    {
        *(int*)b = 0;
        return b;
    }

    /// <summary>
    /// Uses the same 64-byte rounding and buffer reuse as GetAnsiBuffer, for a NativeText.
    /// </summary>
    internal static unsafe sbyte* GetTextAnsiBuffer(NativeText* b)
    {
        sbyte** buffer = (sbyte**)((nint)b + 28);
        uint needed = (uint)(*(int*)((nint)b + 20) * 2 + 2);
        if (needed >= *(uint*)((nint)b + 32) || *buffer == null)
        {
            FreeBlock(*buffer);
            uint size = ((needed >> 6) + 1U) * 64U;
            *(int*)((nint)b + 32) = (int)size;
            *buffer = (sbyte*)Malloc(size);
        }
        ConvertTextToCodePage(b, *buffer, *(int*)((nint)b + 32), ThreadCodePage());
        return *buffer;
    }

    /// <summary>
    /// The NativeText counterpart of TidyString: it frees only a heap buffer and resets the string
    /// to empty inline.
    /// </summary>
    internal static unsafe void TidyText(std.BstrText* b)
    {
        if (*(uint*)((nint)b + 20) > 7U)
        {
            SysFreeString(*(char**)b);
        }
        *(int*)((nint)b + 16) = 0;
        *(int*)((nint)b + 20) = 7;
        *(short*)b = 0;
    }

    internal static unsafe uint TextLength(std.BstrText* b)
    {
        return *(uint*)((nint)b + 16);
    }

    internal static unsafe std.BstrText* AssignTextString(std.BstrText* b, std.BstrText* _Right)
    {
        if (b != _Right)
        {
            char* ptr = (char*)_Right;
            if (*(uint*)((nint)_Right + 20) > 7U)
            {
                ptr = *(char**)_Right;
            }
            AssignTextChars(b, ptr, *(uint*)((nint)_Right + 16));
        }
        return b;
    }

    internal static unsafe NativeStrings.StringCore* ReplaceWith(NativeStrings.StringCore* b, uint _P0, uint _N0, NativeStrings.StringCore* _X)
    {
        std.BstrString* text = (std.BstrString*)((nint)_X + 4);
        char* ptr = (char*)text;
        if (*(uint*)((nint)text + 20) > 7U)
        {
            ptr = *(char**)text;
        }
        ReplaceRange((std.BstrString*)((nint)b + 4), _P0, _N0, ptr, *(uint*)((nint)text + 16));
        return b;
    }

    internal static unsafe NativeStrings.StringCore* AppendWith(NativeStrings.StringCore* b, NativeStrings.StringCore* _X)
    {
        std.BstrString* text = (std.BstrString*)((nint)_X + 4);
        char* ptr = (char*)text;
        if (*(uint*)((nint)text + 20) > 7U)
        {
            ptr = *(char**)text;
        }
        AppendString((std.BstrString*)((nint)b + 4), ptr, *(uint*)((nint)text + 16));
        return b;
    }

    /// <summary>
    /// Works like ConvertToCodePage on a NativeText: a size query for UTF-16, a byte swap for 1201,
    /// and WideCharToMultiByte for every other code page.
    /// </summary>
    internal static unsafe uint ConvertTextToCodePage(NativeText* b, sbyte* pszBuffer, int nbBufferSize, uint nCodePage)
    {
        switch (nCodePage)
        {
            case 1200U:
            case 1201U:
            {
                if (nbBufferSize == 0)
                {
                    return (uint)(*(int*)((nint)b + 20) * 2 + 2);
                }
                std.BstrText* text = (std.BstrText*)((nint)b + 4);
                char* ptr = (char*)text;
                if (*(uint*)((nint)text + 20) > 7U)
                {
                    ptr = *(char**)text;
                }
                uint count = (uint)nbBufferSize >> 1;
                wcsncpy_s((char*)pszBuffer, count, ptr, count);
                if (nCodePage == 1201U)
                {
                    _swab(pszBuffer, pszBuffer, nbBufferSize);
                }
                return (uint)nbBufferSize;
            }
            default:
            {
                uint length = *(uint*)((nint)b + 20);
                std.BstrText* text = (std.BstrText*)((nint)b + 4);
                char* ptr = (char*)text;
                if (*(uint*)((nint)text + 20) > 7U)
                {
                    ptr = *(char**)text;
                }
                return (uint)WideCharToMultiByte(nCodePage, 0U, ptr, (int)length + 1, pszBuffer, nbBufferSize, null, null);
            }
        }
    }

    internal static unsafe bool StartsWithChar(NativeBlock* b, char ch)
    {
        return HasCharAt(b, ch, 0U);
    }

    internal static unsafe NativeStrings.BstrAllocator* GetTextAllocator(std.BstrText* b)
    {
        return (NativeStrings.BstrAllocator*)b;
    }

    internal static unsafe NativeStrings.BstrAllocator* GetTextAllocatorHidden(std.BstrText* b)
    {
        return (NativeStrings.BstrAllocator*)b;
    }

    internal static unsafe void AssignTextIfDifferent(std.BstrText* b, std.BstrText* _Right)
    {
        if (b != _Right)
        {
            AssignTextStringCore(b, _Right);
        }
    }

    /// <summary>
    /// Shrinking cuts the text and writes a terminator at the new end. Growing appends copies of
    /// _Ch through AppendTextChars.
    /// </summary>
    internal static unsafe void ResizeText(std.BstrText* b, uint _New_size, char _Ch)
    {
        uint length = *(uint*)((nint)b + 16);
        if (_New_size <= length)
        {
            *(int*)((nint)b + 16) = (int)_New_size;
            char* ptr = (char*)b;
            if (*(uint*)((nint)b + 20) > 7U)
            {
                ptr = *(char**)b;
            }
            ptr[_New_size] = '\0';
        }
        else
        {
            AppendTextChars(b, _New_size - length, _Ch);
        }
    }

    internal static unsafe uint TextSize(std.BstrText* b)
    {
        return *(uint*)((nint)b + 16);
    }

    internal static unsafe void DeallocateTextChars(NativeStrings.BstrAllocator* _Al, char* _Old_ptr, uint _Capacity)
    {
        SysFreeString(_Old_ptr);
    }

    /// <summary>
    /// "abc" resized to 5 with '\0' becomes five characters whose last two are null. Resized to 1,
    /// it becomes "a" without any buffer change.
    /// </summary>
    internal static unsafe void ResizeString(std.BstrString* b, uint _New_size, char _Ch)
    {
        uint length = *(uint*)((nint)b + 16);
        if (_New_size <= length)
        {
            *(int*)((nint)b + 16) = (int)_New_size;
            char* ptr = (char*)b;
            if (*(uint*)((nint)b + 20) > 7U)
            {
                ptr = *(char**)b;
            }
            ptr[_New_size] = '\0';
        }
        else
        {
            AppendString(b, _New_size - length, _Ch);
        }
    }

    /// <summary>
    /// Replaces _Nx characters at _Off with the whole of _Right, reading _Right's current buffer
    /// and length first.
    /// </summary>
    internal static unsafe std.BstrString* ReplaceRange(std.BstrString* b, uint _Off, uint _Nx, std.BstrString* _Right)
    {
        char* ptr = (char*)_Right;
        if (*(uint*)((nint)_Right + 20) > 7U)
        {
            ptr = *(char**)_Right;
        }
        return ReplaceRange(b, _Off, _Nx, ptr, *(uint*)((nint)_Right + 16));
    }

    internal static unsafe std.BstrString* AppendAssign(std.BstrString* b, std.BstrString* _Right)
    {
        char* ptr = (char*)_Right;
        if (*(uint*)((nint)_Right + 20) > 7U)
        {
            ptr = *(char**)_Right;
        }
        return AppendString(b, ptr, *(uint*)((nint)_Right + 16));
    }

    /// <summary>
    /// Sets the length and writes the terminator without checks, so _New_size must stay within the
    /// current capacity.
    /// </summary>
    internal static unsafe void SetTextLength(std.BstrText* b, uint _New_size)
    {
        *(int*)((nint)b + 16) = (int)_New_size;
        char* ptr = (char*)b;
        if (*(uint*)((nint)b + 20) > 7U)
        {
            ptr = *(char**)b;
        }
        ptr[_New_size] = '\0';
    }

    internal static unsafe void ResetText(std.BstrText* b)
    {
        *(int*)((nint)b + 16) = 0;
        *(int*)((nint)b + 20) = 7;
        *(short*)b = 0;
    }

    internal static unsafe void SetStringLength(std.BstrString* b, uint _New_size)
    {
        *(int*)((nint)b + 16) = (int)_New_size;
        char* ptr = (char*)b;
        if (*(uint*)((nint)b + 20) > 7U)
        {
            ptr = *(char**)b;
        }
        ptr[_New_size] = '\0';
    }

    /// <summary>
    /// Returns hr unchanged; the other arguments are not read.
    /// </summary>
    internal static unsafe int PassXmlResult(char* szServer, EnumXmlVersion eXmlVersion, int hr, XML.IXMLDOMDocument2** ppUnk, EnumXmlVersion* eXmlVersionUsed)
    {
        return hr;
    }

    internal static unsafe char* CharPointerAtIndex(NativeBlock* b, int _P0)
    {
        std.BstrString* text = (std.BstrString*)((nint)b + 4);
        char* ptr = (char*)text;
        if (*(uint*)((nint)text + 20) > 7U)
        {
            ptr = *(char**)text;
        }
        return ptr + _P0;
    }

    internal static unsafe bool TextsDiffer(NativeText* _L, NativeText* _R)
    {
        return CompareTexts((std.BstrText*)((nint)_R + 4), (std.BstrText*)((nint)_L + 4)) != 0;
    }

    /// <summary>
    /// Exact code-unit equality, so the comparison is case-sensitive; BlocksDiffer and the text
    /// variants give the same answer from CompareStrings.
    /// </summary>
    internal static unsafe bool BlocksEqual(NativeBlock* _L, NativeBlock* _R)
    {
        return CompareStrings((std.BstrString*)((nint)_R + 4), (std.BstrString*)((nint)_L + 4)) == 0;
    }

    internal static unsafe bool BlocksDiffer(NativeBlock* _L, NativeBlock* _R)
    {
        return CompareStrings((std.BstrString*)((nint)_R + 4), (std.BstrString*)((nint)_L + 4)) != 0;
    }

    internal static unsafe std.BstrText* PassText(std.BstrText* _Val)
    {
        return _Val;
    }

    /// <summary>
    /// Forward search for a needle in a haystack: "ca" in "abcabc" from 0 gives 2. A needle longer
    /// than the haystack, or a start past the last possible match, gives uint.MaxValue.
    /// </summary>
    internal static unsafe uint FindChars(char* _Haystack, uint _Hay_size, uint _Start_at, char* _Needle, uint _Needle_size)
    {
        if (_Needle_size <= _Hay_size)
        {
            uint lastStart = _Hay_size - _Needle_size;
            if (_Start_at <= lastStart)
            {
                // An empty needle matches at _Start_at as long as that start is not past the end.
                if (_Needle_size == 0U)
                {
                    return _Start_at;
                }
                // end is one past the last position where a full match could begin.
                char* end = _Haystack + lastStart + 1;
                char* next = _Haystack + _Start_at;
                for (;;)
                {
                    uint remaining = (uint)(end - next);
                    char* candidate = next;
                    if (0U >= remaining)
                    {
                        return uint.MaxValue;
                    }
                    // Scans for the needle's first unit, then compares the whole needle. A failed
                    // compare restarts one past that candidate.
                    ushort first = *(ushort*)_Needle;
                    while (*(ushort*)candidate != first)
                    {
                        candidate++;
                        remaining -= 1U;
                        if (0U >= remaining)
                        {
                            return uint.MaxValue;
                        }
                    }
                    if (CompareChars(candidate, _Needle, _Needle_size) == 0)
                    {
                        return (uint)(candidate - _Haystack);
                    }
                    next = candidate + 1;
                }
            }
        }
        return uint.MaxValue;
    }

    internal static unsafe std.BstrText* PassTextAlt(std.BstrText* _Val)
    {
        return _Val;
    }

    internal static unsafe uint MaxTextSize(std.BstrText* b)
    {
        return 2147483646U;
    }

    /// <summary>
    /// Returns a pointer to the first unit equal to *_Ch among _Count units, or null.
    /// </summary>
    internal static unsafe char* FindChar(char* _First, uint _Count, char* _Ch)
    {
        if (0U < _Count)
        {
            char* ptr = _First;
            uint remaining = _Count;
            ushort wanted = *(ushort*)_Ch;
            do
            {
                if (*(ushort*)ptr == wanted)
                {
                    return ptr;
                }
                ptr++;
                remaining -= 1U;
            }
            while (0U < remaining);
        }
        return null;
    }

    internal static unsafe bool TextsEqual(NativeText* _L, NativeText* _R)
    {
        return CompareTexts((std.BstrText*)((nint)_R + 4), (std.BstrText*)((nint)_L + 4)) == 0;
    }

    internal static unsafe char* AllocateTextCapacity(NativeStrings.BstrAllocator* _Al, uint* _Capacity)
    {
        *_Capacity += 1;
        char* result = SysAllocStringLen(null, *_Capacity);
        *_Capacity -= 1;
        return result;
    }

    /// <summary>
    /// Linear search of _N units for _C; returns the position or null, and a zero count gives null.
    /// </summary>
    internal static unsafe char* wmemchr(char* _S, char _C, uint _N)
    {
        if (0U < _N)
        {
            do
            {
                if (*(ushort*)_S == _C)
                {
                    return _S;
                }
                _S++;
                _N -= 1U;
            }
            while (0U < _N);
        }
        return null;
    }

    /// <summary>
    /// Case-insensitive compare of at most _N characters through _wcsnicmp, in contrast to the
    /// exact CompareChars.
    /// </summary>
    internal static unsafe int CompareNoCase(char* _U, char* _V, uint _N)
    {
        return _wcsnicmp(_U, _V, _N);
    }

    internal static unsafe void delete(void* block, void* where, PlacementUnitB.__clr_placement_new_t tag)
    {
    }

    internal static unsafe void* @new(uint _Size, void* _Where, PlacementUnitB.__clr_placement_new_t tag)
    {
        return _Where;
    }

    internal static unsafe int GetHResult(hrx* b)
    {
        return *(int*)b;
    }

    internal static unsafe int SetCurrentDirectory(sbyte* lpPathName)
    {
        return SetCurrentDirectoryA(lpPathName);
    }

    internal static unsafe uint GetCurrentDirectory(uint nBufferLength, sbyte* lpBuffer)
    {
        return GetCurrentDirectoryA(nBufferLength, lpBuffer);
    }

    /// <summary>
    /// ClearVariant throws on a failed clear, ClearVariantResult returns the HRESULT, and
    /// ReleaseVariant ignores it.
    /// </summary>
    internal static unsafe void ClearVariant(ATL.CComVariant* b)
    {
        int hr = VariantClear((tagVARIANT*)b);
        if (hr < 0)
        {
            ThrowAtlError(hr);
        }
    }

    /// <summary>
    /// Makes the variant a VT_BSTR holding a fresh copy of lpszSrc. A null source gives a VT_BSTR
    /// with a null value.
    /// </summary>
    internal static unsafe ATL.CComVariant* AssignVariantString(ATL.CComVariant* b, char* lpszSrc)
    {
        // A variant that is already VT_BSTR (8) and holds this very pointer is left alone, which
        // keeps self-assignment from freeing its own source.
        if (*(ushort*)b != 8 || *(char**)((nint)b + 8) != lpszSrc)
        {
            int hr = VariantClear((tagVARIANT*)b);
            if (hr < 0)
            {
                ThrowAtlError(hr);
            }
            *(short*)b = 8;
            char* ptr = SysAllocString(lpszSrc);
            *(char**)((nint)b + 8) = ptr;
            // On a failed allocation the variant becomes VT_ERROR (10) with E_OUTOFMEMORY as its
            // scode before the throw, so it is not left as a VT_BSTR with a null value for a
            // non-null source.
            if (ptr == null && lpszSrc != null)
            {
                *(short*)b = 10;
                *(int*)((nint)b + 8) = -2147024882;
                ThrowAtlError(-2147024882);
            }
        }
        return b;
    }

    /// <summary>
    /// vt is set to VT_EMPTY first, so the VariantClear inside AssignVariantString has a valid
    /// variant to clear.
    /// </summary>
    internal static unsafe ATL.CComVariant* ConstructVariant(ATL.CComVariant* b, char* lpszSrc)
    {
        *(short*)b = 0;
        AssignVariantString(b, lpszSrc);
        return b;
    }

    internal static unsafe int ClearVariantResult(ATL.CComVariant* b)
    {
        return VariantClear((tagVARIANT*)b);
    }

    internal static unsafe void ReleaseVariant(ATL.CComVariant* b)
    {
        VariantClear((tagVARIANT*)b);
    }

    /// <summary>
    /// A VT_I2 (2) variant with the value in the data field at +8.
    /// </summary>
    internal static unsafe ATL.CComVariant* ConstructVariant(ATL.CComVariant* b, short nSrc)
    {
        *(short*)b = 2;
        *(short*)((nint)b + 8) = nSrc;
        return b;
    }

    internal static unsafe void* @new(uint _Size, void* _Where, PlacementUnitC.__clr_placement_new_t tag)
    {
        return _Where;
    }

    /// <summary>
    /// Maps a Win32 error code to an HRESULT. Error 5 becomes 0x80070005 by keeping the low 16 bits
    /// and adding the failure and Win32 facility bits.
    /// </summary>
    internal static int HRESULT_FROM_WIN32(uint x)
    {
        uint result;
        // Zero stays S_OK. A value whose top bit is set reads as negative and is passed through as
        // an HRESULT already.
        if ((int)x <= 0)
        {
            result = x;
        }
        else
        {
            result = x & 65535U | 2147942400U;
        }
        return (int)result;
    }

    /// <summary>
    /// Only negative HRESULTs raise an error; S_FALSE and other success codes pass.
    /// </summary>
    internal static void CheckComError(int hr)
    {
        if (hr < 0)
        {
            _com_issue_error(hr);
        }
    }

    /// <summary>
    /// Builds a deep copy of varSrc in b; a failed copy raises through _com_issue_error.
    /// </summary>
    [SpecialName]
    internal static unsafe _variant_t* CopyVariant(_variant_t* b, _variant_t* varSrc)
    {
        // VariantCopy clears the destination first, so the destination must already be a valid,
        // empty variant.
        VariantInit((tagVARIANT*)b);
        int hr = VariantCopy((tagVARIANT*)b, (tagVARIANT*)varSrc);
        if (hr < 0)
        {
            _com_issue_error(hr);
        }
        return b;
    }

    internal static unsafe void DestroyCriticalSection(ATL.CComCriticalSection* b)
    {
    }

    /// <summary>
    /// Returns S_OK, or the thread's last error as an HRESULT when setup reports failure.
    /// </summary>
    internal static unsafe int InitCriticalSection(ATL.CComCriticalSection* b)
    {
        int result = 0;
        // A zero return means failure. The thread's last error is converted to an HRESULT.
        if (InitializeCriticalSectionEx((_RTL_CRITICAL_SECTION*)b, 0U, 0U) == 0)
        {
            result = HRESULT_FROM_WIN32(GetLastError());
        }
        return result;
    }

    internal static unsafe int TermCriticalSection(ATL.CComCriticalSection* b)
    {
        DeleteCriticalSection((_RTL_CRITICAL_SECTION*)b);
        return 0;
    }

    internal static unsafe HINSTANCE__* GetResourceInstance(ATL.CAtlBaseModule* b)
    {
        return *(HINSTANCE__**)((nint)b + 4);
    }

    /// <summary>
    /// Copies another CComBSTR. A null source stays null without error; only a failed copy of a
    /// real string throws E_OUTOFMEMORY.
    /// </summary>
    [SpecialName]
    internal static unsafe ATL.CComBSTR* ConstructBstr(ATL.CComBSTR* b, ATL.CComBSTR* src)
    {
        char* copy = CopyBstr(src);
        *(char**)b = copy;
        if (*(int*)src != 0 && copy == null)
        {
            ThrowAtlError(-2147024882);
        }
        return b;
    }

    /// <summary>
    /// Returns a new BSTR with the same contents, or null for a null source; the caller owns the
    /// copy.
    /// </summary>
    internal static unsafe char* CopyBstr(ATL.CComBSTR* b)
    {
        char* source = *(char**)b;
        if (source == null)
        {
            return null;
        }
        // Copying by byte length keeps embedded nulls and any odd trailing byte, which a
        // character-based copy would lose.
        return SysAllocStringByteLen((sbyte*)source, SysStringByteLen(source));
    }

    /// <summary>
    /// Starts from VT_EMPTY so that VariantCopy can clear the target. On failure the variant
    /// becomes VT_ERROR holding the HRESULT, and the HRESULT is thrown.
    /// </summary>
    [SpecialName]
    internal static unsafe ATL.CComVariant* ConstructVariant(ATL.CComVariant* b, ATL.CComVariant* varSrc)
    {
        *(short*)b = 0;
        int hr = VariantCopy((tagVARIANT*)b, (tagVARIANT*)varSrc);
        if (hr < 0)
        {
            *(short*)b = 10;
            *(int*)((nint)b + 8) = hr;
            ThrowAtlError(hr);
        }
        return b;
    }

    /// <summary>
    /// CopyVariantFrom returns the HRESULT. CopyVariantChecked marks the variant VT_ERROR and
    /// throws on failure.
    /// </summary>
    internal static unsafe int CopyVariantFrom(ATL.CComVariant* b, tagVARIANT* pSrc)
    {
        return VariantCopy((tagVARIANT*)b, pSrc);
    }

    internal static unsafe void CopyVariantChecked(ATL.CComVariant* b, tagVARIANT* pSrc)
    {
        int hr = VariantCopy((tagVARIANT*)b, pSrc);
        if (hr < 0)
        {
            *(short*)b = 10;
            *(int*)((nint)b + 8) = hr;
            ThrowAtlError(hr);
        }
    }

    /// <summary>
    /// Moves ownership of the handle: the source is zeroed, so only b closes it later.
    /// </summary>
    [SpecialName]
    internal static unsafe ATL.CHandle* MoveHandle(ATL.CHandle* b, ATL.CHandle* h)
    {
        void* handle = *(void**)h;
        *(int*)h = 0;
        *(void**)b = handle;
        return b;
    }

    internal static unsafe void AttachHandle(ATL.CHandle* b, void* h)
    {
        *(void**)b = h;
    }

    /// <summary>
    /// Hands the handle to the caller and zeroes the slot, so the CHandle no longer closes it.
    /// </summary>
    internal static unsafe void* DetachHandle(ATL.CHandle* b)
    {
        void* result = *(void**)b;
        *(int*)b = 0;
        return result;
    }

    internal static unsafe ATL.CAtlReleaseManagedClassFactories* PassReleaseFactories(ATL.CAtlReleaseManagedClassFactories* b)
    {
        return b;
    }

    /// <summary>
    /// Moves all three fields, the key handle, samWow64 at +4 and the transaction manager at +8,
    /// and zeroes the source, so only b owns the key afterwards.
    /// </summary>
    [SpecialName]
    internal static unsafe ATL.CRegKey* MoveRegKey(ATL.CRegKey* b, ATL.CRegKey* key)
    {
        uint samWow64 = *(uint*)((nint)key + 4);
        ATL.CAtlTransactionManager* transaction = *(ATL.CAtlTransactionManager**)((nint)key + 8);
        HKEY__* result = *(HKEY__**)key;
        *(int*)key = 0;
        *(int*)((nint)key + 4) = 0;
        *(int*)((nint)key + 8) = 0;
        *(HKEY__**)b = result;
        *(int*)((nint)b + 4) = (int)samWow64;
        *(ATL.CAtlTransactionManager**)((nint)b + 8) = transaction;
        return b;
    }

    /// <summary>
    /// Returns the key handle and clears all three fields; closing the key becomes the caller's
    /// job.
    /// </summary>
    internal static unsafe HKEY__* DetachRegKey(ATL.CRegKey* b)
    {
        HKEY__* result = *(HKEY__**)b;
        *(int*)b = 0;
        *(int*)((nint)b + 4) = 0;
        *(int*)((nint)b + 8) = 0;
        return result;
    }

    /// <summary>
    /// Takes over hKey and clears the samWow64 and transaction fields, so the key is handled
    /// without a transaction.
    /// </summary>
    internal static unsafe void AttachRegKey(ATL.CRegKey* b, HKEY__* hKey)
    {
        *(HKEY__**)b = hKey;
        *(int*)((nint)b + 4) = 0;
        *(int*)((nint)b + 8) = 0;
    }

    /// <summary>
    /// The record's first field must equal 44, or the call fails with E_INVALIDARG before anything
    /// is written. On success +28 is cleared, and the HRESULT of setting up the critical section at
    /// +4 is returned.
    /// </summary>
    internal static unsafe int InitWinModule(ATL._ATL_WIN_MODULE70* pWinModule)
    {
        if (pWinModule == null)
        {
            return -2147024809;
        }
        if (*(int*)pWinModule != 44)
        {
            return -2147024809;
        }
        *(int*)((nint)pWinModule + 28) = 0;
        return InitCriticalSection((ATL.CComCriticalSection*)((nint)pWinModule + 4));
    }

    internal static unsafe void DestroyExceptionPtr(std.exception_ptr* b)
    {
        __ExceptionPtrDestroy(b);
    }

    /// <summary>
    /// Both words start at null, so __ExceptionPtrCopy sees an empty target before it copies _Rhs.
    /// </summary>
    [SpecialName]
    internal static unsafe std.exception_ptr* CopyExceptionPtr(std.exception_ptr* b, std.exception_ptr* _Rhs)
    {
        *(int*)b = 0;
        *(int*)((nint)b + 4) = 0;
        __ExceptionPtrCopy(b, _Rhs);
        return b;
    }

    /// <summary>
    /// Copies the first field from _Right and clears the second, so the copy starts unlinked.
    /// </summary>
    [SpecialName]
    internal static unsafe std._Iterator_base12* CopyIterator(std._Iterator_base12* b, std._Iterator_base12* _Right)
    {
        *(int*)((nint)b + 4) = 0;
        *(int*)b = *(int*)_Right;
        return b;
    }

    internal static unsafe std._Iterator_base12* AssignIterator(std._Iterator_base12* b, std._Iterator_base12* _Right)
    {
        *(int*)b = *(int*)_Right;
        return b;
    }

    [SpecialName]
    internal static unsafe std.TagTypeA* AssignTag(std.TagTypeA* b, std.TagTypeA* other)
    {
        return b;
    }

    /// <summary>
    /// Copies the other record's HRESULT and, like InitHResult, throws at once if it is a failure.
    /// </summary>
    [SpecialName]
    internal static unsafe hrx* AssignHResult(hrx* b, hrx* hrx)
    {
        *(int*)b = *(int*)hrx;
        ThrowOnFailure(b);
        return b;
    }

    /// <summary>
    /// Valid indexes run from 0 to count - 1, with the count at +4. For a count of 3, index 3 or -1
    /// throws a COMException, so the null return is never reached.
    /// </summary>
    internal static unsafe ushort* GetArrayItem(ATL.UShortArray* b, int nIndex)
    {
        if (nIndex >= 0 && nIndex < *(int*)((nint)b + 4))
        {
            return *(ushort**)b + nIndex;
        }
        ThrowAtlError(-2147483637);
        return null;
    }

    /// <summary>
    /// Frees the storage if there is any, then zeroes the count and capacity fields, so the array
    /// can be reused or destroyed again.
    /// </summary>
    internal static unsafe void ClearArray(ATL.UShortArray* b)
    {
        void* items = *(void**)b;
        if (items != null)
        {
            free(items);
            *(int*)b = 0;
        }
        *(int*)((nint)b + 4) = 0;
        *(int*)((nint)b + 8) = 0;
    }

    internal static unsafe int GetArraySize(ATL.UShortArray* b)
    {
        return *(int*)((nint)b + 4);
    }

    /// <summary>
    /// Nulls the storage pointer and zeroes the count and capacity, the same state ClearArray
    /// leaves behind.
    /// </summary>
    internal static unsafe ATL.UShortArray* InitArray(ATL.UShortArray* b)
    {
        *(int*)b = 0;
        *(int*)((nint)b + 4) = 0;
        *(int*)((nint)b + 8) = 0;
        return b;
    }

    /// <summary>
    /// The trace-category constructors ignore the name and leave the object unchanged.
    /// </summary>
    internal static unsafe ATL.TraceCategoryA* InitTraceCategory(ATL.TraceCategoryA* b, sbyte* pszCategoryName)
    {
        return b;
    }

    internal static unsafe ATL.TraceCategoryB* InitTraceCategory(ATL.TraceCategoryB* b, sbyte* pszCategoryName)
    {
        return b;
    }

    internal static unsafe ATL.TraceCategoryC* InitTraceCategory(ATL.TraceCategoryC* b, sbyte* pszCategoryName)
    {
        return b;
    }

    internal static unsafe ATL.TraceCategoryD* InitTraceCategory(ATL.TraceCategoryD* b, sbyte* pszCategoryName)
    {
        return b;
    }

    internal static unsafe ATL.TraceCategoryE* InitTraceCategory(ATL.TraceCategoryE* b, sbyte* pszCategoryName)
    {
        return b;
    }

    internal static unsafe ATL.TraceCategoryF* InitTraceCategory(ATL.TraceCategoryF* b, sbyte* pszCategoryName)
    {
        return b;
    }

    internal static unsafe ATL.TraceCategoryG* InitTraceCategory(ATL.TraceCategoryG* b, sbyte* pszCategoryName)
    {
        return b;
    }

    internal static unsafe ATL.TraceCategoryH* InitTraceCategory(ATL.TraceCategoryH* b, sbyte* pszCategoryName)
    {
        return b;
    }

    internal static unsafe ATL.TraceCategoryI* InitTraceCategory(ATL.TraceCategoryI* b, sbyte* pszCategoryName)
    {
        return b;
    }

    internal static unsafe ATL.TraceCategoryJ* InitTraceCategory(ATL.TraceCategoryJ* b, sbyte* pszCategoryName)
    {
        return b;
    }

    internal static unsafe ATL.TraceCategoryK* InitTraceCategory(ATL.TraceCategoryK* b, sbyte* pszCategoryName)
    {
        return b;
    }

    internal static unsafe ATL.TraceCategoryL* InitTraceCategory(ATL.TraceCategoryL* b, sbyte* pszCategoryName)
    {
        return b;
    }

    internal static unsafe ATL.TraceCategoryM* InitTraceCategory(ATL.TraceCategoryM* b, sbyte* pszCategoryName)
    {
        return b;
    }

    internal static unsafe ATL.TraceCategoryN* InitTraceCategory(ATL.TraceCategoryN* b, sbyte* pszCategoryName)
    {
        return b;
    }

    internal static unsafe ATL.TraceCategoryO* InitTraceCategory(ATL.TraceCategoryO* b, sbyte* pszCategoryName)
    {
        return b;
    }

    internal static unsafe ATL.TraceCategoryP* InitTraceCategory(ATL.TraceCategoryP* b, sbyte* pszCategoryName)
    {
        return b;
    }

    internal static unsafe ATL.TraceCategoryQ* InitTraceCategory(ATL.TraceCategoryQ* b, sbyte* pszCategoryName)
    {
        return b;
    }

    internal static unsafe ATL.TraceCategoryR* InitTraceCategory(ATL.TraceCategoryR* b, sbyte* pszCategoryName)
    {
        return b;
    }

    internal static unsafe ATL.TraceCategoryS* InitTraceCategory(ATL.TraceCategoryS* b, sbyte* pszCategoryName)
    {
        return b;
    }

    internal static unsafe ATL.TraceCategoryT* InitTraceCategory(ATL.TraceCategoryT* b, sbyte* pszCategoryName)
    {
        return b;
    }

    internal static unsafe ATL.TraceCategoryU* InitTraceCategory(ATL.TraceCategoryU* b, sbyte* pszCategoryName)
    {
        return b;
    }

    internal static unsafe ATL.TraceCategoryV* InitTraceCategory(ATL.TraceCategoryV* b, sbyte* pszCategoryName)
    {
        return b;
    }

    internal static unsafe ATL.TraceCategoryW* InitTraceCategory(ATL.TraceCategoryW* b, sbyte* pszCategoryName)
    {
        return b;
    }

    /// <summary>
    /// Destroying an array is the same as clearing it; see ClearArray.
    /// </summary>
    internal static unsafe void DestroyArray(ATL.UShortArray* b)
    {
        ClearArray(b);
    }

    [SpecialName]
    internal static unsafe std.TagTypeB* AssignTag(std.TagTypeB* b, std.TagTypeB* other)
    {
        return b;
    }

    [SpecialName]
    internal static unsafe std.TagTypeC* AssignTag(std.TagTypeC* b, std.TagTypeC* other)
    {
        return b;
    }

    internal static void ThrowAtlError(int hr)
    {
        // A failed HRESULT is raised as an exception that carries it, the .NET form of ATL's.
        throw new COMException(null, hr);
    }

    /// <summary>
    /// Throws for an offset past the end of a string, carrying the message "invalid string
    /// position".
    /// </summary>
    internal static void ThrowOutOfRange()
    {
        throw new ArgumentOutOfRangeException(null, "invalid string position");
    }

    /// <summary>
    /// Negative HRESULTs are failures. S_FALSE and other positive codes pass without a throw.
    /// </summary>
    internal static unsafe void ThrowOnFailure(hrx* b)
    {
        if (*(int*)b < 0)
        {
            ThrowAtlError(*(int*)b);
        }
    }

    /// <summary>
    /// Replaces _Nx characters at _Off (fewer where the string ends first) with _Count characters
    /// from _Ptr, and every other change of a string's contents goes through here. A null _Ptr
    /// leaves the _Count new characters for the caller to write. An offset past the end throws.
    /// </summary>
    internal static unsafe std.BstrString* ReplaceRange(std.BstrString* b, uint _Off, uint _Nx, char* _Ptr, uint _Count)
    {
        uint size = *(uint*)((nint)b + 16);
        if (size < _Off)
        {
            ThrowOutOfRange();
        }
        // _Nx is cut to what is left after _Off, so replacing 10 characters from offset 3 of a
        // 5-character string removes 2.
        if (_Nx > size - _Off)
        {
            _Nx = size - _Off;
        }
        // Growth beyond MaxStringSize is refused as E_OUTOFMEMORY. The check is written as a
        // subtraction, so it cannot overflow itself.
        if (_Count > MaxStringSize(b) - (size - _Nx))
        {
            ThrowAtlError(-2147024882);
        }
        char* old = (char*)b;
        if (*(uint*)((nint)b + 20) > 7U)
        {
            old = *(char**)b;
        }
        // A source inside this string's own buffer is copied out first, since the moves below
        // may overwrite or free it.
        if (_Ptr != null && _Ptr >= old && _Ptr <= old + size)
        {
            // The recursive call gets a pointer into a managed copy that lies outside the buffer,
            // so it takes the normal path.
            fixed (char* copy = new string(_Ptr, 0, (int)_Count))
            {
                return ReplaceRange(b, _Off, _Nx, copy, _Count);
            }
        }
        // "hello" with (1, 3, "EY", 2) gives 5 - 3 + 2 = 4 characters, "hEYo".
        uint newSize = size - _Nx + _Count;
        // The inline buffer holds 7 characters and the terminator.
        uint capacity = *(uint*)((nint)b + 20);
        // A capacity field below 7 is treated as the inline 7.
        if (capacity < 7U)
        {
            capacity = 7U;
        }
        char* dest = old;
        if (newSize > capacity)
        {
            // A new buffer holds at least half as much again as the old one.
            uint grown = capacity + capacity / 2U;
            // Growth by half again: capacity 20 needing 25 gets 30, while capacity 7 needing 12
            // gets 12, because 10 would be too small.
            capacity = newSize > grown ? newSize : grown;
            // AllocateCapacity reserves one more character for the terminator and leaves capacity
            // at the requested figure.
            dest = AllocateCapacity(GetStringAllocator(b), &capacity);
            if (dest == null)
            {
                ThrowAtlError(-2147024882);
            }
            // Only the prefix before _Off is copied here. The tail and the new text follow below
            // on both paths.
            MoveChars(dest, old, _Off);
        }
        // The tail moves first, so that in place it is out of the way before the new characters
        // are written. In "hello" with (1, 3, "EY"), the 'o' moves from index 4 to 3.
        MoveChars(dest + _Off + _Count, old + _Off + _Nx, size - _Off - _Nx);
        // A null _Ptr leaves the gap for the caller to fill, as the appending fill and the erase
        // do.
        if (_Ptr != null)
        {
            MoveChars(dest + _Off, _Ptr, _Count);
        }
        if (dest != old)
        {
            // An inline buffer is part of the struct and is not freed; only an old heap BSTR is
            // released.
            if (*(uint*)((nint)b + 20) > 7U)
            {
                DeallocateCapacity(GetStringAllocator(b), old, *(uint*)((nint)b + 20));
            }
            *(char**)b = dest;
            *(int*)((nint)b + 20) = (int)capacity;
        }
        // Sets the new length and writes the terminator at dest[newSize].
        SetStringLength(b, newSize);
        return b;
    }

    /// <summary>
    /// Appending is a replace of zero characters at the end of the string.
    /// </summary>
    internal static unsafe std.BstrString* AppendString(std.BstrString* b, char* _Ptr, uint _Count)
    {
        return ReplaceRange(b, *(uint*)((nint)b + 16), 0U, _Ptr, _Count);
    }

    /// <summary>
    /// Reserves _Count characters, then fills them: "ab" with (3, 'x') gives "abxxx".
    /// </summary>
    internal static unsafe std.BstrString* AppendString(std.BstrString* b, uint _Count, char _Ch)
    {
        uint size = *(uint*)((nint)b + 16);
        ReplaceRange(b, size, 0U, null, _Count);
        // The pointer is taken after ReplaceRange, since growth may have moved the text to a new
        // buffer.
        FillChars(StringCharPointerAt(b, size), _Count, _Ch);
        return b;
    }

    internal static unsafe std.BstrString* AppendString(std.BstrString* b, std.BstrString* _Right, uint _Roff, uint _Count)
    {
        // The part of _Right from _Roff, at most _Count characters. An offset past its end throws.
        uint size = *(uint*)((nint)_Right + 16);
        if (size < _Roff)
        {
            ThrowOutOfRange();
        }
        if (_Count > size - _Roff)
        {
            _Count = size - _Roff;
        }
        return AppendString(b, StringCharPointerAt(_Right, _Roff), _Count);
    }

    /// <summary>
    /// Erasing is a replace with nothing; a null pointer and a zero count add no characters.
    /// </summary>
    internal static unsafe std.BstrString* EraseStringCore(std.BstrString* b, uint _Off, uint _Count)
    {
        return ReplaceRange(b, _Off, _Count, null, 0U);
    }

    /// <summary>
    /// &amp;_Ch is a stack address, never inside the buffer, so ReplaceRange makes no extra copy.
    /// </summary>
    internal static unsafe void PushBackChar(std.BstrString* b, char _Ch)
    {
        ReplaceRange(b, *(uint*)((nint)b + 16), 0U, &_Ch, 1U);
    }

    /// <summary>
    /// uint.MaxValue as _Nx is cut to the whole length, so the entire contents are replaced.
    /// </summary>
    internal static unsafe std.BstrString* AssignChars(std.BstrString* b, char* _Ptr, uint _Count)
    {
        return ReplaceRange(b, 0U, uint.MaxValue, _Ptr, _Count);
    }

    /// <summary>
    /// Unlike AssignString there is no self-check here; AssignIfDifferent does that before calling.
    /// </summary>
    internal static unsafe void AssignStringCore(std.BstrString* b, std.BstrString* _Right)
    {
        AssignChars(b, StringCharPointerAt(_Right, 0U), *(uint*)((nint)_Right + 16));
    }

    /// <summary>
    /// Forward search for _Right in b from _Off, through FindChars; the result is a character
    /// offset or uint.MaxValue.
    /// </summary>
    internal static unsafe uint FindString(std.BstrString* b, std.BstrString* _Right, uint _Off)
    {
        return FindChars(StringCharPointerAt(b, 0U), *(uint*)((nint)b + 16), _Off, StringCharPointerAt(_Right, 0U), *(uint*)((nint)_Right + 16));
    }

    /// <summary>
    /// Returns the last match that starts at or before _Off, or uint.MaxValue if none. An empty
    /// needle matches at _Off, or at the end when _Off is past it.
    /// </summary>
    internal static unsafe uint FindLastString(std.BstrString* b, std.BstrString* _Right, uint _Off)
    {
        uint size = *(uint*)((nint)b + 16);
        uint count = *(uint*)((nint)_Right + 16);
        if (count > size)
        {
            return uint.MaxValue;
        }
        // The search starts at the last position where a full match fits, or at _Off if that is
        // lower: "\" in "a\b\c" starts at 4, fails on 'c', and returns 3.
        uint position = size - count;
        if (_Off < position)
        {
            position = _Off;
        }
        char* text = StringCharPointerAt(b, 0U);
        char* needle = StringCharPointerAt(_Right, 0U);
        for (;;)
        {
            if (CompareChars(text + position, needle, count) == 0)
            {
                return position;
            }
            // Position 0 was the last candidate, so there is no match.
            if (position == 0U)
            {
                return uint.MaxValue;
            }
            position -= 1U;
        }
    }

    /// <summary>
    /// Compares code units up to the shorter length, as CompareChars does; a string that is a
    /// prefix of the other comes first. Returns -1, 0 or 1.
    /// </summary>
    internal static unsafe int CompareStrings(std.BstrString* b, std.BstrString* _Right)
    {
        uint size = *(uint*)((nint)b + 16);
        uint rightSize = *(uint*)((nint)_Right + 16);
        int order = CompareChars(StringCharPointerAt(b, 0U), StringCharPointerAt(_Right, 0U), size < rightSize ? size : rightSize);
        if (order != 0)
        {
            return order;
        }
        return size < rightSize ? -1 : (size > rightSize ? 1 : 0);
    }

    internal static unsafe char FirstChar(NativeStrings.StringCore* b)
    {
        // For an empty string this reads the terminator, so the result is '\0'.
        return *CoreCharPointerAt(b, 0U);
    }

    /// <summary>
    /// Returns the slot that holds the heap buffer, a BSTR from the BstrAllocator, so that a
    /// writer can read or replace it. An inline string is moved to the heap first.
    /// </summary>
    internal static unsafe char** GetBufferAddress(NativeStrings.StringCore* b)
    {
        // An inline string is moved to the heap first, so that a writer receives a real BSTR slot.
        std.BstrString* text = (std.BstrString*)((nint)b + 4);
        if (*(uint*)((nint)text + 20) <= 7U)
        {
            // Capacity 8, one above the inline 7, marks the string as heap-based from now on.
            // AllocateCapacity reserves 9 characters and puts the figure back to 8.
            uint capacity = 8U;
            char* buffer = AllocateCapacity(GetStringAllocator(text), &capacity);
            if (buffer == null)
            {
                ThrowAtlError(-2147024882);
            }
            // size + 1 carries the terminator over.
            MoveChars(buffer, (char*)text, *(uint*)((nint)text + 16) + 1U);
            *(char**)text = buffer;
            *(int*)((nint)text + 20) = (int)capacity;
        }
        return (char**)text;
    }

    /// <summary>
    /// Once the slot was handed out, the string takes whatever BSTR the writer left there: its text
    /// runs to the first null, and its BSTR length is the capacity. A short one moves inline.
    /// </summary>
    internal static unsafe void ReleaseWideStringPointer(NativeStrings.StringCore._stringw_ptr* b)
    {
        // There is nothing to do unless GetWritablePointer handed the slot out.
        if (*(sbyte*)((nint)b + 4) == 0)
        {
            return;
        }
        std.BstrString* text = (std.BstrString*)((nint)(*(NativeStrings.StringCore**)b) + 4);
        char* buffer = *(char**)text;
        // A writer that left the slot null empties the string.
        if (buffer == null)
        {
            ResetString(text);
            return;
        }
        uint size = WideLength(buffer);
        uint capacity = SysStringLen(buffer);
        // A buffer of 7 characters or fewer goes back inline and its BSTR is freed, which keeps
        // the rule that a capacity above 7 means a heap buffer.
        if (capacity <= 7U)
        {
            MoveChars((char*)text, buffer, size + 1U);
            SysFreeString(buffer);
            capacity = 7U;
        }
        *(int*)((nint)text + 16) = (int)size;
        *(int*)((nint)text + 20) = (int)capacity;
    }

    internal static unsafe void DestroyStringCore(NativeStrings.StringCore* b)
    {
        // The text, then the cached ANSI and BSTR copies that follow it at +28.
        TidyString((std.BstrString*)((nint)b + 4));
        FreeBuffers((NativeStrings._buffs*)((nint)b + 28));
    }

    // std.BstrText has std.BstrString's layout, so the text helpers share the string ones.

    internal static unsafe int CompareTexts(std.BstrText* b, std.BstrText* _Right)
    {
        // Retypes both texts and compares them as strings, with the same -1, 0 or 1 result.
        return CompareStrings((std.BstrString*)b, (std.BstrString*)_Right);
    }

    internal static unsafe void AppendTextChars(std.BstrText* b, uint _Count, char _Ch)
    {
        AppendString((std.BstrString*)b, _Count, _Ch);
    }

    internal static unsafe void AssignTextChars(std.BstrText* b, char* _Ptr, uint _Count)
    {
        AssignChars((std.BstrString*)b, _Ptr, _Count);
    }

    internal static unsafe void AssignTextStringCore(std.BstrText* b, std.BstrText* _Right)
    {
        AssignStringCore((std.BstrString*)b, (std.BstrString*)_Right);
    }

    /// <summary>
    /// The NativeText counterpart of DestroyStringCore: it frees the text, then the cached ANSI and
    /// BSTR copies at +28.
    /// </summary>
    internal static unsafe void DestroyTextCore(NativeStrings.TextCore* b)
    {
        TidyText((std.BstrText*)((nint)b + 4));
        FreeBuffers((NativeStrings._buffs*)((nint)b + 28));
    }

    /// <summary>
    /// Converts ANSI text in the thread's code page to a new BSTR. A length of -1 means up to the
    /// terminator, which the BSTR does not count. Returns null when nothing could be converted.
    /// </summary>
    internal static unsafe char* A2WBSTR(sbyte* lp, int nLen)
    {
        if (lp == null)
        {
            return null;
        }
        // A null output buffer asks only for the count. With nLen = -1 the count includes the
        // terminator, so "abc" gives 4.
        int length = MultiByteToWideChar(ThreadCodePage(), 0U, lp, nLen, null, 0);
        if (length <= 0)
        {
            return null;
        }
        // The BSTR length leaves the terminator out (3 for "abc"). SysAllocStringLen reserves one
        // more character, so writing all 4 units fits.
        char* bstr = SysAllocStringLen(null, (uint)(nLen == -1 ? length - 1 : length));
        if (bstr != null)
        {
            MultiByteToWideChar(ThreadCodePage(), 0U, lp, nLen, bstr, length);
        }
        return bstr;
    }

    internal static unsafe bool IsUncPath(NativeBlock* b)
    {
        // "\\server\share" form: two leading backslashes.
        return HasCharAt(b, '\\', 0U) && HasCharAt(b, '\\', 1U);
    }

    /// <summary>
    /// Creates an MSXML 6.0 document and loads the file into it synchronously. The document is
    /// handed out only when it loaded; a parse error gives S_FALSE, any other failure its HRESULT.
    /// </summary>
    internal static unsafe int LoadXmlDocument(NativeBlock* sXmlFile, XML.IXMLDOMDocument2** pXmlDoc, EnumXmlVersion eXmlVersion, bool bValidateOnParse)
    {
        *pXmlDoc = null;
        _GUID clsid;
        int hr;
        fixed (char* progId = "Msxml2.DOMDocument.6.0")
        {
            // The ProgID is resolved to a CLSID on every call, and a failure is returned unchanged
            // with *pXmlDoc still null.
            hr = CLSIDFromProgID(progId, &clsid);
        }
        if (hr < 0)
        {
            return hr;
        }
        Guid iid = XML.IXMLDOMDocument2.IID;
        XML.IXMLDOMDocument2* doc;
        // 1 is CLSCTX_INPROC_SERVER.
        hr = CoCreateInstance(&clsid, null, 1U, (_GUID*)&iid, (void**)&doc);
        if (hr < 0)
        {
            return hr;
        }
        // The document's vtable: Release at 2, load at 58, put_async at 63, put_validateOnParse
        // at 68.
        void** vtbl = *(void***)doc;
        ((delegate* unmanaged<XML.IXMLDOMDocument2*, short, int>)vtbl[63])(doc, ToVariantBool(false));
        ((delegate* unmanaged<XML.IXMLDOMDocument2*, short, int>)vtbl[68])(doc, ToVariantBool(bValidateOnParse));
        // async is set to VARIANT_FALSE, so load returns only once the file is parsed.
        // validateOnParse takes the caller's choice.
        ATL.CComVariant file;
        // The path travels as a VT_BSTR copy. Passing the struct by value lends it to load, and
        // ReleaseVariant frees the copy right after.
        ConstructVariant(&file, CharPointerAt(sXmlFile, 0U));
        short loaded = 0;
        hr = ((delegate* unmanaged<XML.IXMLDOMDocument2*, tagVARIANT, short*, int>)vtbl[58])(doc, *(tagVARIANT*)&file, &loaded);
        ReleaseVariant(&file);
        // loaded is a VARIANT_BOOL. A success HRESULT with loaded equal to 0 is turned into 1.
        if (hr == 0 && loaded == 0)
        {
            hr = 1;
        }
        // Any non-zero result, S_FALSE included, releases the document, so the caller gets null
        // and owns nothing. On success the caller owns the reference from CoCreateInstance and
        // must release it.
        if (hr != 0)
        {
            ((delegate* unmanaged<XML.IXMLDOMDocument2*, uint>)vtbl[2])(doc);
            return hr;
        }
        *pXmlDoc = doc;
        return 0;
    }
}
