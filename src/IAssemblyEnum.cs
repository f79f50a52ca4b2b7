/*
 * Declares the COM enumerator that CreateAssemblyEnum hands back; GetNextAssembly steps through
 * assembly names, Reset restarts it and Clone copies it.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace NationalInstruments.LabVIEW
{
	// --------------------------
	// IAssemblyEnum
	// --------------------------
	[Guid("21b8916c-f28e-11d2-a473-00c04f8ef448")]
	[ComImport()]
	[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface IAssemblyEnum
	{

		/// <summary>
		/// PreserveSig keeps each HRESULT as the int result instead of turning a failure into an
		/// exception.
		/// </summary>
		[MethodImpl(MethodImplOptions.PreserveSig)]
		int GetNextAssembly(IntPtr pvReserved, out IAssemblyName ppName, int flags);

		[MethodImpl(MethodImplOptions.PreserveSig)]
		int Reset();

		[MethodImpl(MethodImplOptions.PreserveSig)]
		int Clone(ref IAssemblyEnum ppEnum);
	}
}
