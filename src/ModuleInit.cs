/*
 * Subscribes CompInfoAssemblyResolver.Resolver to the current domain's AssemblyResolve event on
 * initialize and unsubscribes on terminate.
 */
using System;
using NationalInstruments.LabVIEW;

internal partial class Module
{
    private static bool m_resolverHooked = false;

    // Once-per-process set-up of the module: the resolver that finds assemblies loaded by path.
    private static void __crt_dll_initialize()
    {
        lock (typeof(Module))
        {
            // The flag, checked under the lock, keeps the subscription single, so one removal
            // clears it.
            if (!m_resolverHooked)
            {
                AppDomain.CurrentDomain.AssemblyResolve += CompInfoAssemblyResolver.Resolver;
                m_resolverHooked = true;
            }
        }
    }

    private static void __crt_dll_terminate()
    {
        lock (typeof(Module))
        {
            if (m_resolverHooked)
            {
                AppDomain.CurrentDomain.AssemblyResolve -= CompInfoAssemblyResolver.Resolver;
                m_resolverHooked = false;
            }
        }
    }
}
