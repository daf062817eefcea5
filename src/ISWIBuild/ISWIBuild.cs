using System;

#pragma warning disable CS0649

// The interfaces that the task and the MinoNex build engine (IsWiBuild.dll) share. Each vtable
// starts with IUnknown's QueryInterface, AddRef and Release; the fields keep the vtable order,
// and the engine lays its tables out the same way. HRESULTs are returned, strings are BSTRs.
namespace ISWIBuild
{
    /// <summary>
    /// The build object: the settings are handed over, Build runs against the task's event sink,
    /// and the results are read back.
    /// </summary>
    internal unsafe struct IBuild
    {
        internal static readonly Guid IID = new Guid("876382cf-efc8-4d8c-858e-123db7dec066");

        /// <summary>
        /// The class whose objects IsWiBuild.dll's class factory creates.
        /// </summary>
        internal static readonly Guid CLSID = new Guid("b2115f4c-a6d3-425a-b2c6-b06d122ac8b0");

        internal Vtbl* lpVtbl;

        internal struct Vtbl
        {
            internal delegate* unmanaged<IBuild*, _GUID*, void**, int> QueryInterface;
            internal delegate* unmanaged<IBuild*, uint> AddRef;
            internal delegate* unmanaged<IBuild*, uint> Release;
            internal delegate* unmanaged<IBuild*, char*, int> put_ProjectFile;
            internal delegate* unmanaged<IBuild*, char*, int> put_ProductConfiguration;
            internal delegate* unmanaged<IBuild*, char*, int> put_ReleaseConfiguration;
            internal delegate* unmanaged<IBuild*, char*, int> put_PatchConfiguration;
            internal delegate* unmanaged<IBuild*, char*, int> put_BuildName;
            internal delegate* unmanaged<IBuild*, char*, int> put_OutDir;
            internal delegate* unmanaged<IBuild*, char*, int> put_ReleaseFlags;
            internal delegate* unmanaged<IBuild*, char*, int> AddMergeModulePath;
            internal delegate* unmanaged<IBuild*, char*, int> AddPrerequisitePath;
            internal delegate* unmanaged<IBuild*, char*, char*, int> AddPreprocessorDefine;
            internal delegate* unmanaged<IBuild*, char*, char*, int> AddPropertyOverride;
            internal delegate* unmanaged<IBuild*, char*, int> put_BuildType;
            internal delegate* unmanaged<IBuild*, short, int> put_Compressed;
            internal delegate* unmanaged<IBuild*, short, int> put_SetupExe;
            internal delegate* unmanaged<IBuild*, char*, int> put_MsiValidators;
            internal delegate* unmanaged<IBuild*, char*, int> put_MsiVersion;
            internal delegate* unmanaged<IBuild*, char*, int> put_DotNetFrameworkVersion;
            internal delegate* unmanaged<IBuild*, char*, int> put_RegAsm;
            internal delegate* unmanaged<IBuild*, char*, int> put_InstallUtilLib;
            internal delegate* unmanaged<IBuild*, char*, int> put_ProductVersion;
            internal delegate* unmanaged<IBuild*, short, int> put_RunUpgradeValidation;
            internal delegate* unmanaged<IBuild*, short, int> put_StopOnFirstError;
            internal delegate* unmanaged<IBuild*, char*, int> put_DigitalCertificatePassword;
            internal delegate* unmanaged<IBuild*, IBuildEvent*, int> Build;
            internal delegate* unmanaged<IBuild*, char**, int> get_Disk1Folder;
            internal delegate* unmanaged<IBuild*, char**, int> get_MsiPackageFileName;
            internal delegate* unmanaged<IBuild*, char**, int> get_SummaryInfoComments;
        }
    }

    // The task's sink implements the four interfaces below (CTaskBuildEvent); their methods are
    // the callbacks in Module1, which take the interface pointer as CTaskBuildEvent*.

    /// <summary>
    /// Build progress; the engine passes its sink as this interface and asks for the others.
    /// </summary>
    internal unsafe struct IBuildEvent
    {
        internal static readonly Guid IID = new Guid("cbd1f856-e8cf-43e3-9e16-071efccbf841");

        internal struct Vtbl
        {
            internal delegate* unmanaged<CTaskBuildEvent*, _GUID*, void**, int> QueryInterface;
            internal delegate* unmanaged<CTaskBuildEvent*, uint> AddRef;
            internal delegate* unmanaged<CTaskBuildEvent*, uint> Release;
            internal delegate* unmanaged<CTaskBuildEvent*, char*, short*, int> NotifyStatus;
            internal delegate* unmanaged<CTaskBuildEvent*, int, short*, int> SetProgressMax;
            internal delegate* unmanaged<CTaskBuildEvent*, int, short*, int> StepProgress;
            internal delegate* unmanaged<CTaskBuildEvent*, short*, int> CheckCancel;
            internal delegate* unmanaged<CTaskBuildEvent*, IDispatch**, int> GetExtension;
        }
    }

    /// <summary>
    /// Warnings and errors.
    /// </summary>
    internal unsafe struct IBuildEvent2
    {
        internal static readonly Guid IID = new Guid("f1696744-7cc0-41fc-b827-548a2e161c09");

        internal struct Vtbl
        {
            internal delegate* unmanaged<CTaskBuildEvent*, _GUID*, void**, int> QueryInterface;
            internal delegate* unmanaged<CTaskBuildEvent*, uint> AddRef;
            internal delegate* unmanaged<CTaskBuildEvent*, uint> Release;
            internal delegate* unmanaged<CTaskBuildEvent*, char*, int> NotifyWarning;
            internal delegate* unmanaged<CTaskBuildEvent*, char*, int> NotifyError;
            internal delegate* unmanaged<CTaskBuildEvent*, char*, tagVARIANT, short*, int> NotifyTaggedMessage;
            internal delegate* unmanaged<CTaskBuildEvent*, short*, int> GetShowError;
        }
    }

    /// <summary>
    /// The files of a project's output group: their count, then the file of each (a BSTR).
    /// </summary>
    internal unsafe struct IBuildProjectOutputGroup
    {
        internal static readonly Guid IID = new Guid("88fae655-4d7c-44a7-a9e7-8d2e5b870ba9");

        internal struct Vtbl
        {
            internal delegate* unmanaged<CTaskBuildEvent*, _GUID*, void**, int> QueryInterface;
            internal delegate* unmanaged<CTaskBuildEvent*, uint> AddRef;
            internal delegate* unmanaged<CTaskBuildEvent*, uint> Release;
            internal delegate* unmanaged<CTaskBuildEvent*, char*, char*, int*, int> CountProjectOutputs;
            internal delegate* unmanaged<CTaskBuildEvent*, char*, char*, int, char**, int> GetProjectOutput;
        }
    }

    /// <summary>
    /// Values the build takes from the task: the folder of a path variable (a BSTR).
    /// </summary>
    internal unsafe struct IBuildDataOverrides
    {
        internal static readonly Guid IID = new Guid("29850867-0178-483e-9d7a-cc965a09616e");

        internal struct Vtbl
        {
            internal delegate* unmanaged<CTaskBuildEvent*, _GUID*, void**, int> QueryInterface;
            internal delegate* unmanaged<CTaskBuildEvent*, uint> AddRef;
            internal delegate* unmanaged<CTaskBuildEvent*, uint> Release;
            internal delegate* unmanaged<CTaskBuildEvent*, char*, char**, int> GetPathVariable;
        }
    }

    internal struct IBuildTrice { }
    internal struct IBuildUdupiSP1 { }
    internal struct IBuildProjectOutputGroupTrice { }
}
