/*
 * MyClassInfo and NSpaceInfo are name records that sort and compare by their string name, and each
 * NSpaceInfo keeps a list of MyClassInfo entries under one namespace string. LVLicenseContext
 * stores license keys by full type name for a fixed usage mode. SyncInvokeTable maps keys to
 * ISynchronizeInvoke objects through weak handles under one lock. FusionFunctions exposes the
 * native CreateAssemblyEnum call that yields an IAssemblyEnum.
 */
using System;
using Microsoft.Win32.SafeHandles;
using System.Collections;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Security;
using System.Security.Policy;
using System.Threading;
using System.Resources ;

using System.Runtime.CompilerServices ;
using System.Runtime.ConstrainedExecution ;
using System.Runtime.Versioning ;

namespace NationalInstruments.LabVIEW
{
	#region MyClassInfo
	/// <summary>
	/// Sorts and matches on the name alone, so two entries with equal names but different flags
	/// count as equal.
	/// </summary>
	internal sealed class MyClassInfo : IComparable
	{
		private string m_name;
		private int m_flags;

		public string Name { get {return m_name;}}
		public int Flags { get {return m_flags;}}
		public MyClassInfo(string name, int flag)
		{
			m_name = name;
			m_flags = flag;
		}

		/// <summary>
		/// Uses string.CompareTo, which is culture-sensitive; a null or non-MyClassInfo argument
		/// throws ArgumentException, so a list mixing types cannot be sorted.
		/// </summary>
		public int CompareTo(object obj)
		{
			MyClassInfo other = obj as MyClassInfo;
			if (other != null) 
				return m_name.CompareTo(other.m_name);
			throw new System.ArgumentException();
		}

		/// <summary>
		/// Unlike CompareTo, a null or foreign object returns false rather than throwing.
		/// </summary>
		public override bool Equals(Object obj)
		{
			MyClassInfo other = obj as MyClassInfo;
			if (other != null) 
				return (m_name.CompareTo(other.m_name)==0);
			return false;
		}
	}
	#endregion

	#region NSpaceInfo
	internal sealed class NSpaceInfo : IComparable
	{
		private string m_namespace;
		private System.Collections.ArrayList m_classInformationList;

		public string NameSpace { get { return m_namespace; } }
		public System.Collections.ArrayList ClassInformationList { get { return m_classInformationList; } }

		/// <summary>
		/// The list starts out holding the given class, so a namespace entry never has an empty
		/// list.
		/// </summary>
		public NSpaceInfo(string namespaceString, MyClassInfo classInfo)
		{
			m_namespace = namespaceString;
			m_classInformationList = new System.Collections.ArrayList();
			m_classInformationList.Add(classInfo);
		}

		public void Append(MyClassInfo classInfo)
		{
			m_classInformationList.Add(classInfo);
		}

		public int CompareTo(object obj)
		{
			NSpaceInfo other = obj as NSpaceInfo;
			if (other != null) 
				return m_namespace.CompareTo(other.m_namespace);
			throw new System.ArgumentException();
		}

		public override bool Equals(Object obj)
		{
			NSpaceInfo other = obj as NSpaceInfo;
			if (other != null) 
				return (m_namespace.CompareTo(other.m_namespace)==0);
			return false;
		}
	}

	#endregion

	#region LVLicenseContext
	internal sealed class LVLicenseContext : LicenseContext
	{
		/// <summary>
		/// Created on the first SetSavedLicenseKey, so any lookup before a key is set returns null
		/// without touching a table.
		/// </summary>
		private Hashtable m_savedLicenseKeys;
		private LicenseUsageMode m_usageMode;

		public LVLicenseContext(LicenseUsageMode mode)
		{
			m_savedLicenseKeys = null;
			m_usageMode = mode;
		}

		/// <summary>
		/// Returns null when nothing is stored yet and also when the name is absent, since the
		/// Hashtable indexer yields null for a missing key.
		/// </summary>
		public string GetSavedLicenseKey(string typeName)
		{
			if (m_savedLicenseKeys == null)
				return null;
			return (string) m_savedLicenseKeys[typeName];
		}

		/// <summary>
		/// Only the type's full name is used as the key, so this overload and the string overload
		/// read the same entries.
		/// </summary>
		public override string GetSavedLicenseKey(Type type, Assembly resourceAssembly) 
		{
			return GetSavedLicenseKey(type.FullName);
		}

		public override LicenseUsageMode UsageMode
		{
			get
			{
				return m_usageMode;
			}
		}

		public void SetSavedLicenseKey(string typeName, string key)
		{
			if (m_savedLicenseKeys == null)
				m_savedLicenseKeys = new Hashtable();

			m_savedLicenseKeys[typeName] = key;
		}
		
		public override void SetSavedLicenseKey(Type type, string key)
		{
			SetSavedLicenseKey(type.FullName, key);
		}
	}

	#endregion

	#region SyncInvokeTable
	internal sealed class SyncInvokeTable
	{
		private System.Object m_lock;
		private System.Collections.Hashtable m_syncInvokeTable;

		public SyncInvokeTable()
		{
			m_syncInvokeTable = new System.Collections.Hashtable();
			m_lock = new System.Object();
		}

		public void AddControl(Object key, System.ComponentModel.ISynchronizeInvoke control)
		{
			// A weak handle lets the control be collected while it is still listed; LookupControl
			// then finds a null Target.
			System.Runtime.InteropServices.GCHandle handle = System.Runtime.InteropServices.GCHandle.Alloc(control, System.Runtime.InteropServices.GCHandleType.Weak);
			Monitor.Enter(m_lock);
			try 
			{
				m_syncInvokeTable[key]=handle;
			} 
			finally 
			{
				Monitor.Exit(m_lock);
			}
		}

		// The control that owns key, while it lives; else null.
		public System.ComponentModel.ISynchronizeInvoke LookupControl(Object key)
		{
			// Hashtable throws on a null key, so a null key returns early, before the lock is
			// taken.
			if (key == null)
				return null;
			Monitor.Enter(m_lock);
			try 
			{
				object handle = m_syncInvokeTable[key];
				if (handle == null)
					return null;
				return ((System.Runtime.InteropServices.GCHandle)handle).Target as System.ComponentModel.ISynchronizeInvoke;
			} 
			finally 
			{
				Monitor.Exit(m_lock);
			}
		}

		public void RemoveControl(Object key)
		{
			if (key == null)
				return;
			Monitor.Enter(m_lock);
			try 
			{
				object handle = m_syncInvokeTable[key];
				// Free runs before Remove so the weak handle is released, and removing the entry
				// keeps a later call from freeing it again.
				if (handle != null)
				{
					((System.Runtime.InteropServices.GCHandle)handle).Free();
					m_syncInvokeTable.Remove(key);
				}
			} 
			finally 
			{
				Monitor.Exit(m_lock);
			}
		}
	}
	#endregion
}

namespace NationalInstruments.LabVIEW.Fusion
{
	// FusionFunctions
	internal sealed class FusionFunctions
	{
		/// <summary>
		/// Returns the HRESULT as an int; on success ppEnum holds an enumerator that is walked with
		/// GetNextAssembly.
		/// </summary>
		[System.Runtime.InteropServices.DllImport("fusion.dll", EntryPoint = "CreateAssemblyEnum")]
		[System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.ForwardRef)]
		public static extern int CreateAssemblyEnum(out NationalInstruments.LabVIEW.IAssemblyEnum ppEnum, IntPtr pUnkReserved, NationalInstruments.LabVIEW.IAssemblyName pName, AssemblyCacheFlags flags, IntPtr pvReserved);
	}
}
