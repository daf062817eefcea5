using System;

// The native types that src/Module1.cs reaches through pointers. Module1 reads and writes them at
// raw offsets, so a type that is only pointed at holds nothing here; a type that new code
// allocates or passes by value has its real size on this machine.
#pragma warning disable CS0169, CS0649

/// <summary>
/// An HRESULT that throws as soon as it holds a failure (InitHResult, AssignHResult).
/// </summary>
internal struct hrx
{
    internal int m_hr;
}

/// <summary>
/// The HRESULT of CoInitializeEx, kept so that UninitializeCom balances only a successful start.
/// </summary>
internal struct ComInit
{
    internal int m_hr;
}

/// <summary>
/// VARIANT: the type tag and three reserved words, then a value two pointers wide.
/// </summary>
internal struct tagVARIANT
{
    internal ushort vt;
    internal ushort wReserved1;
    internal ushort wReserved2;
    internal ushort wReserved3;
    internal nint m_nValue;
    internal nint m_nRecord;
}

/// <summary>
/// GUID in its native layout, which is also System.Guid's.
/// </summary>
public struct _GUID
{
    public uint Data1;
    public ushort Data2;
    public ushort Data3;
    public unsafe fixed byte Data4[8];
}

/// <summary>
/// The handle slot of a CTaskBuildEvent: a GCHandle to the task, one pointer wide.
/// </summary>
internal struct TaskRef
{
    internal nint m_hTask;
}

/// <summary>
/// IClassFactory: IUnknown's three methods, then CreateInstance.
/// </summary>
internal unsafe struct IClassFactory
{
    internal static readonly Guid IID = new Guid("00000001-0000-0000-c000-000000000046");

    internal Vtbl* lpVtbl;

    internal struct Vtbl
    {
        internal delegate* unmanaged<IClassFactory*, _GUID*, void**, int> QueryInterface;
        internal delegate* unmanaged<IClassFactory*, uint> AddRef;
        internal delegate* unmanaged<IClassFactory*, uint> Release;
        internal delegate* unmanaged<IClassFactory*, IUnknown*, _GUID*, void**, int> CreateInstance;
    }
}

/// <summary>
/// The version of MSXML that LoadXmlDocument creates.
/// </summary>
internal enum EnumXmlVersion
{
    Msxml60 = 0
}

internal struct CComBool { }
internal struct _variant_t { }
internal struct HINSTANCE__ { }
internal struct HKEY__ { }
internal struct IUnknown
{
    internal static readonly Guid IID = new Guid("00000000-0000-0000-c000-000000000046");
}

internal struct IDispatch { }
internal struct IErrorInfo { }
internal struct com_exception { }
internal struct __std_exception_data { }
internal struct _RTL_CRITICAL_SECTION { }
internal struct _EXCEPTION_POINTERS { }
internal struct _s__ThrowInfo { }

/// <summary>
/// A wide string with its cached ANSI and BSTR copies (NativeStrings.StringCore, then _buffs).
/// </summary>
internal struct NativeBlock
{
    internal struct _stringx_buffer { }
    internal struct _stringx_ptr { }
}

/// <summary>
/// The text counterpart of NativeBlock, over NativeStrings.TextCore.
/// </summary>
internal struct NativeText
{
    internal struct _stringx_buffer { }
}

internal struct PlacementUnitA
{
    internal struct __clr_placement_new_t { }
}

internal struct PlacementUnitB
{
    internal struct __clr_placement_new_t { }
}

internal struct PlacementUnitC
{
    internal struct __clr_placement_new_t { }
}

namespace ATL
{
    /// <summary>
    /// A BSTR owned by its wrapper.
    /// </summary>
    internal unsafe struct CComBSTR
    {
        internal char* m_str;
    }

    /// <summary>
    /// A VARIANT cleared by its wrapper.
    /// </summary>
    internal struct CComVariant
    {
        internal tagVARIANT m_var;
    }

    /// <summary>
    /// Smart pointers to the engine's build object and to a class factory: one interface pointer.
    /// </summary>
    internal unsafe struct BuildPtr
    {
        internal ISWIBuild.IBuild* m_pInterface;
    }

    internal unsafe struct ClassFactoryPtr
    {
        internal IClassFactory* m_pInterface;
    }

    internal struct BuildPtrBase { }
    internal struct BuildNoRef { }
    internal struct BuildTricePtr { }
    internal struct BuildTricePtrBase { }
    internal struct BuildUdupiPtr { }
    internal struct BuildUdupiPtrBase { }
    internal struct BuildUdupiNoRef { }
    internal struct ProjectRootPtr { }
    internal struct ProjectRootPtrBase { }
    internal struct Project2Ptr { }
    internal struct Project2PtrBase { }
    internal struct Project2NoRef { }
    internal struct LocalSettingsPtr { }
    internal struct LocalSettingsPtrBase { }
    internal struct LocalSettingsNoRef { }
    internal struct LocalSettingsMajestyPtr { }
    internal struct LocalSettingsMajestyPtrBase { }
    internal struct LocalSettingsMajestyNoRef { }
    internal struct UserSettingsMajestyPtr { }
    internal struct UserSettingsMajestyPtrBase { }
    internal struct UserSettingsMajestyNoRef { }
    internal struct NodePtr { }
    internal struct NodePtrBase { }
    internal struct NodeNoRef { }
    internal struct NodeListPtr { }
    internal struct NodeListPtrBase { }
    internal struct NodeListNoRef { }
    internal struct XmlDocumentPtr { }
    internal struct XmlDocumentPtrBase { }
    internal struct XmlDocumentNoRef { }
    internal struct ClassFactoryPtrBase { }
    internal struct ClassFactoryNoRef { }
    internal struct ErrorInfoPtr { }
    internal struct ErrorInfoPtrBase { }
    internal struct ErrorInfoNoRef { }
    internal struct CComCriticalSection { }
    internal struct CAtlException { }
    internal struct CAtlBaseModule { }
    internal struct CAtlComModule { }
    internal struct CHandle { }
    internal struct CRegKey { }
    internal struct CAtlTransactionManager { }
    internal struct CAtlReleaseManagedClassFactories { }
    internal struct UShortArray { }
    internal struct _ATL_WIN_MODULE70 { }
    internal struct TraceCategoryA { }
    internal struct TraceCategoryB { }
    internal struct TraceCategoryC { }
    internal struct TraceCategoryD { }
    internal struct TraceCategoryE { }
    internal struct TraceCategoryF { }
    internal struct TraceCategoryG { }
    internal struct TraceCategoryH { }
    internal struct TraceCategoryI { }
    internal struct TraceCategoryJ { }
    internal struct TraceCategoryK { }
    internal struct TraceCategoryL { }
    internal struct TraceCategoryM { }
    internal struct TraceCategoryN { }
    internal struct TraceCategoryO { }
    internal struct TraceCategoryP { }
    internal struct TraceCategoryQ { }
    internal struct TraceCategoryR { }
    internal struct TraceCategoryS { }
    internal struct TraceCategoryT { }
    internal struct TraceCategoryU { }
    internal struct TraceCategoryV { }
    internal struct TraceCategoryW { }

    internal struct _ATL_SAFE_ALLOCA_IMPL
    {
        internal struct SafeAllocaState { }
    }
}

namespace std
{
    /// <summary>
    /// Wide strings whose heap buffers come from NativeStrings.BstrAllocator: the text inline or a
    /// heap pointer in the first 16 bytes, the length at +16 and the capacity at +20.
    /// </summary>
    internal struct BstrString { }
    internal struct BstrText { }

    internal struct StringValue
    {
        internal struct _Bxty { }
    }

    internal struct StringPair { }
    internal struct CharBuffer { }
    internal struct CharBufferPair { }
    internal struct CharDeleter { }
    internal struct WideBuffer { }
    internal struct WideBufferPair { }
    internal struct WideDeleter { }
    internal struct TagTypeA { }
    internal struct TagTypeB { }
    internal struct TagTypeC { }
    internal struct exception_ptr { }
    internal struct _Container_base0 { }
    internal struct _Fake_allocator { }
    internal struct _Fake_proxy_ptr_impl { }
    internal struct _Iterator_base12 { }
    internal struct _Zero_then_variadic_args_t { }
}

namespace NativeStrings
{
    /// <summary>
    /// A four-byte header, then a std.BstrString at +4.
    /// </summary>
    internal struct StringCore
    {
        /// <summary>
        /// Hands out a string's buffer slot to a writer: the string at 0, a flag at +4 that the
        /// slot was handed out, and the in/out flag at +5.
        /// </summary>
        internal struct _stringw_ptr { }
    }

    internal struct TextCore { }
    internal struct BstrAllocator { }
    internal struct _buffs { }
    internal struct _last_error { }
}

namespace IsmAuto
{
    internal struct IProjectRoot { }
    internal struct IProject2 { }
}

namespace ISAppServices
{
    internal struct ILocalSettings { }
    internal struct ILocalSettingsMajesty { }
    internal struct IUserSettingsMajesty { }
}

namespace XML
{
    internal struct IXMLDOMDocument2
    {
        internal static readonly Guid IID = new Guid("2933bf95-7b36-11d2-b20e-00c04f983e60");
    }

    internal struct IXMLDOMNode { }
    internal struct IXMLDOMNodeList { }
}
