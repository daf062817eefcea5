using System.Runtime.InteropServices;

/// <summary>
/// The native event sink that the engine calls back into. Four interface pointers sit in
/// pointer-sized slots 0..3 (IBuildEvent, IBuildEvent2, IBuildProjectOutputGroup,
/// IBuildDataOverrides), the TaskRef handle in slot 4. The vtables follow in the same block, each
/// preceded by its interface's offset from the object's start, which lets QueryInterface find the
/// object from whichever interface the engine holds.
/// </summary>
public unsafe struct CTaskBuildEvent
{
    internal ISWIBuild.IBuildEvent.Vtbl* m_pEvent;
    internal ISWIBuild.IBuildEvent2.Vtbl* m_pEvent2;
    internal ISWIBuild.IBuildProjectOutputGroup.Vtbl* m_pOutputGroup;
    internal ISWIBuild.IBuildDataOverrides.Vtbl* m_pDataOverrides;
    internal TaskRef m_Task;

    internal nint m_nEventOffset;
    internal ISWIBuild.IBuildEvent.Vtbl m_EventVtbl;
    internal nint m_nEvent2Offset;
    internal ISWIBuild.IBuildEvent2.Vtbl m_Event2Vtbl;
    internal nint m_nOutputGroupOffset;
    internal ISWIBuild.IBuildProjectOutputGroup.Vtbl m_OutputGroupVtbl;
    internal nint m_nDataOverridesOffset;
    internal ISWIBuild.IBuildDataOverrides.Vtbl m_DataOverridesVtbl;

    /// <summary>
    /// Builds the sink for a task and fills its handle slot; ReleaseNativeResources frees both
    /// through Delete.
    /// </summary>
    internal static CTaskBuildEvent* Create(MinoNex.Tasks.MinoNex task)
    {
        CTaskBuildEvent* b = (CTaskBuildEvent*)NativeMemory.AllocZeroed((nuint)sizeof(CTaskBuildEvent));

        b->m_pEvent = &b->m_EventVtbl;
        b->m_nEventOffset = 0;
        b->m_EventVtbl.QueryInterface = &Module1.QueryInterface;
        b->m_EventVtbl.AddRef = &Module1.AddRefEvent;
        b->m_EventVtbl.Release = &Module1.ReleaseEvent;
        b->m_EventVtbl.NotifyStatus = &Module1.NotifyStatus;
        b->m_EventVtbl.SetProgressMax = &Module1.SetProgressMax;
        b->m_EventVtbl.StepProgress = &Module1.StepProgress;
        b->m_EventVtbl.CheckCancel = &Module1.CheckCancel;
        b->m_EventVtbl.GetExtension = &Module1.GetExtension;

        b->m_pEvent2 = &b->m_Event2Vtbl;
        b->m_nEvent2Offset = sizeof(nint);
        b->m_Event2Vtbl.QueryInterface = &Module1.QueryInterface;
        b->m_Event2Vtbl.AddRef = &Module1.AddRefEvent;
        b->m_Event2Vtbl.Release = &Module1.ReleaseEvent;
        b->m_Event2Vtbl.NotifyWarning = &Module1.NotifyWarning;
        b->m_Event2Vtbl.NotifyError = &Module1.NotifyError;
        b->m_Event2Vtbl.NotifyTaggedMessage = &Module1.NotifyTaggedMessage;
        b->m_Event2Vtbl.GetShowError = &Module1.GetShowError;

        b->m_pOutputGroup = &b->m_OutputGroupVtbl;
        b->m_nOutputGroupOffset = 2 * sizeof(nint);
        b->m_OutputGroupVtbl.QueryInterface = &Module1.QueryInterface;
        b->m_OutputGroupVtbl.AddRef = &Module1.AddRefEvent;
        b->m_OutputGroupVtbl.Release = &Module1.ReleaseEvent;
        b->m_OutputGroupVtbl.CountProjectOutputs = &Module1.CountProjectOutputs;
        b->m_OutputGroupVtbl.GetProjectOutput = &Module1.GetProjectOutput;

        b->m_pDataOverrides = &b->m_DataOverridesVtbl;
        b->m_nDataOverridesOffset = 3 * sizeof(nint);
        b->m_DataOverridesVtbl.QueryInterface = &Module1.QueryInterface;
        b->m_DataOverridesVtbl.AddRef = &Module1.AddRefEvent;
        b->m_DataOverridesVtbl.Release = &Module1.ReleaseEvent;
        b->m_DataOverridesVtbl.GetPathVariable = &Module1.GetPathVariable;

        Module1.AllocMinoNexHandle(&b->m_Task, task);
        return b;
    }

    internal static void Delete(CTaskBuildEvent* b)
    {
        Module1.FreeMinoNexHandle(&b->m_Task);
        NativeMemory.Free(b);
    }
}
