using System;
using NationalInstruments.LabVIEW.Fusion;

namespace NationalInstruments.LabVIEW
{
	/// <summary>
	///  Exposes an enumerator which allows iteration over assemblies in the GAC.
	/// </summary>	
	public sealed class GlobalAssemblyCache
	{	
		/// <summary>
		/// Each call returns a new enumerator over GAC assemblies, which the caller walks with
		/// GetNextAssembly.
		/// </summary>
		public static IAssemblyEnum GetAssemblyEnumerator()
		{
			IAssemblyEnum ret = null;
			int hr = FusionFunctions.CreateAssemblyEnum(
                out ret,
				IntPtr.Zero,
				null,
				AssemblyCacheFlags.GAC,
				IntPtr.Zero);
			// A negative HRESULT means failure. It is rethrown as the matching .NET exception
			// rather than returned.
			if (hr < 0)
				System.Runtime.InteropServices.Marshal.ThrowExceptionForHR(hr);

			return ret;
		}
	}
}
