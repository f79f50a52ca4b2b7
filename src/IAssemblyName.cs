/*
 * Declares the COM assembly-name object and the two enums that feed it. AssemblyNamePropertyFlags
 * values are ids passed to SetProperty and GetProperty, while AssemblyNameDisplayFlags bits pick
 * which parts GetDisplayName writes.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;

namespace NationalInstruments.LabVIEW
{
	// --------------------------
	// AssemblyNameDisplayFlags
	// --------------------------
	[Flags()]
	public enum AssemblyNameDisplayFlags
	{
		/// <summary>
		/// ALL is 0xA7, the OR of VERSION 1, CULTURE 2, PUBLIC_KEY_TOKEN 4, PROCESSORARCHITECTURE
		/// 32 and RETARGETABLE 128.
		/// </summary>
		ALL = 167, // 0x000000A7
		/// <summary>
		/// DISPLAY_NAME is 7, that is VERSION, CULTURE and PUBLIC_KEY_TOKEN together, without the
		/// architecture or retargetable bits.
		/// </summary>
		DISPLAY_NAME = 7, // 0x00000007
		RETARGETABLE = 128, // 0x00000080
		PROCESSORARCHITECTURE = 32, // 0x00000020
		PUBLIC_KEY_TOKEN = 4, // 0x00000004
		CULTURE = 2, // 0x00000002
		VERSION = 1, // 0x00000001
	}

	// --------------------------
	// AssemblyNamePropertyFlags
	// --------------------------
	public enum AssemblyNamePropertyFlags
	{
		/// <summary>
		/// These are plain ids, not bits, so this enum lacks the Flags attribute; MAX_PARAMS at 20
		/// is one past the last id, MVID at 19.
		/// </summary>
		MAX_PARAMS = 20, // 0x00000014
		MVID = 19, // 0x00000013
		NULL_CUSTOM = 18, // 0x00000012
		CUSTOM = 17, // 0x00000011
		NULL_PUBLIC_KEY_TOKEN = 16, // 0x00000010
		NULL_PUBLIC_KEY = 15, // 0x0000000F
		CODEBASE_LASTMOD = 14, // 0x0000000E
		CODEBASE_URL = 13, // 0x0000000D
		ALIAS = 12, // 0x0000000C
		HASH_ALGID = 11, // 0x0000000B
		OSINFO_ARRAY = 10, // 0x0000000A
		PROCESSOR_ID_ARRAY = 9, // 0x00000009
		CULTURE = 8, // 0x00000008
		REVISION_NUMBER = 7, // 0x00000007
		BUILD_NUMBER = 6, // 0x00000006
		MINOR_VERSION = 5, // 0x00000005
		MAJOR_VERSION = 4, // 0x00000004
		NAME = 3, // 0x00000003
		HASH_VALUE = 2, // 0x00000002
		PUBLIC_KEY_TOKEN = 1, // 0x00000001
		PUBLIC_KEY = 0, // 0x00000000
	}

	// --------------------------
	// IAssemblyName
	// --------------------------
	[Guid("CD193BC0-B4BC-11d2-9833-00C04FC31D2E")]
	[ComImport()]
	[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface IAssemblyName
	{

		/// <summary>
		/// The methods must stay in this order, since a ComImport interface binds each one to its
		/// slot in the native vtable.
		/// </summary>
		[MethodImpl(MethodImplOptions.PreserveSig)]
		int SetProperty(int PropertyId, IntPtr pvProperty, int cbProperty);

		[MethodImpl(MethodImplOptions.PreserveSig)]
		int GetProperty(int PropertyId, IntPtr pvProperty, ref int pcbProperty);

		[MethodImpl(MethodImplOptions.PreserveSig)]
		int Finalize();

		[MethodImpl(MethodImplOptions.PreserveSig)]
		int GetDisplayName([MarshalAs(UnmanagedType.LPWStr)] StringBuilder pDisplayName, ref int pccDisplayName, int displayFlags);

		/// <summary>
		/// Reserved still fills its vtable slot so that the methods after it line up.
		/// </summary>
		[MethodImpl(MethodImplOptions.PreserveSig)]
		int Reserved(ref Guid guid, object obj1, object obj2, string string1, long llFlags, IntPtr pvReserved,
			int cbReserved, ref IntPtr ppv);

		[MethodImpl(MethodImplOptions.PreserveSig)]
		int GetName(ref int pccBuffer, [MarshalAs(UnmanagedType.LPWStr)] StringBuilder pwzName);

		[MethodImpl(MethodImplOptions.PreserveSig)]
		int GetVersion(ref int versionHi, ref int versionLow);

		[MethodImpl(MethodImplOptions.PreserveSig)]
		int IsEqual(IAssemblyName pAsmName, int cmpFlags);

		[MethodImpl(MethodImplOptions.PreserveSig)]
		int Clone(ref IAssemblyName ppAsmName);
	}
}
