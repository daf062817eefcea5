using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

#pragma warning disable CA1303

namespace IsCoCreate
{
    public partial class IsCoCreator : IDisposable
    {

        #region DISPOSING

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] Boolean disposing)
        {
            // Cleanup runs only on an explicit Dispose call, never from a finalizer path.
            if (disposing)
            {
                DisposeUnmanagedResources();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
            // Keeps this instance reachable until suppression completes.
            GC.KeepAlive(this);
        }

        #endregion
        /// <summary>
        /// Module names map to their module handles; keys are unique, so a duplicate Add throws.
        /// </summary>
        protected readonly Dictionary<String, nint> m_dModules;

        protected String m_strBasePath;




        #region CONSTRUCTION

        public IsCoCreator(String strBasePath)
        {
            m_dModules = new Dictionary<String, nint>();

            m_strBasePath = strBasePath;

        }

        #endregion

        #region CREATION

        /// <summary>
        /// Creates an object of class rclsid from the module strModule in the base folder, through
        /// the module's own class factory, so that nothing needs to be registered. A module is
        /// loaded once and stays loaded until Dispose. Returns the HRESULT of the step that failed.
        /// </summary>
        public unsafe int CreateInstance(String strModule, _GUID* rclsid, _GUID* riid, void** ppv)
        {
            *ppv = null;
            nint hModule;
            if (!m_dModules.TryGetValue(strModule, out hModule))
            {
                fixed (char* path = System.IO.Path.Combine(m_strBasePath, strModule))
                {
                    hModule = (nint)Module1.LoadLibraryW(path);
                }
                if (hModule == 0)
                {
                    return Module1.HRESULT_FROM_WIN32(Module1.GetLastError());
                }
                m_dModules.Add(strModule, hModule);
            }

            void* getClassObject;
            fixed (byte* name = "DllGetClassObject\0"u8)
            {
                getClassObject = Module1.GetProcAddress((HINSTANCE__*)hModule, (sbyte*)name);
            }
            if (getClassObject == null)
            {
                return Module1.HRESULT_FROM_WIN32(Module1.GetLastError());
            }

            ATL.ClassFactoryPtr factory;
            Module1.InitPointer(&factory);
            Guid iidFactory = IClassFactory.IID;
            int hr = ((delegate* unmanaged<_GUID*, _GUID*, void**, int>)getClassObject)(rclsid, (_GUID*)&iidFactory, (void**)Module1.GetAddress(&factory));
            if (hr < 0)
            {
                return hr;
            }
            IClassFactory* pFactory = *Module1.GetAddress(&factory);
            hr = pFactory->lpVtbl->CreateInstance(pFactory, null, riid, ppv);
            pFactory->lpVtbl->Release(pFactory);
            return hr;
        }

        /// <summary>
        /// Frees every module that CreateInstance loaded.
        /// </summary>
        protected unsafe void DisposeUnmanagedResources()
        {
            foreach (nint hModule in m_dModules.Values)
            {
                Module1.FreeLibrary((HINSTANCE__*)hModule);
            }
            m_dModules.Clear();
        }

        #endregion
    }
}
