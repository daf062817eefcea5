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
        /// Module names map to numbers; keys are unique, so a duplicate Add throws.
        /// </summary>
        protected readonly Dictionary<String, int> m_dModules;

        protected String m_strBasePath;




        #region CONSTRUCTION

        public IsCoCreator(String strBasePath)
        {
            m_dModules = new Dictionary<String, int>();

            m_strBasePath = strBasePath;

        }

        #endregion
    }
}
