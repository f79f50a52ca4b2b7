/*
 * Exposes a fixed table of native-callable entry points through which the LabVIEW host inspects
 * assemblies and types and drives objects inside one application domain. Initialize wraps each
 * private DN* method in a delegate, turns each delegate into a function pointer and writes the
 * pointers into a caller-supplied table, which the host then calls through. The entry points turn
 * raw UTF-16 names and LVAssembly records into Assembly and Type objects via GetAssembly and
 * GetType. They then pass the work to DNReflect for reflection listings, or to the DNRuntime built
 * in Initialize for object operations, and catch exceptions so they can report an int status code.
 * Objects cross the boundary as integer ids wrapped in ObjectId, and the listing and info entries
 * have matching Free entries that the host calls later. Initialize must run before any entry
 * point, since the runtime field and the table are only set there.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Drawing;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Lifetime;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.IO;
using NationalInstruments.LabVIEW;

namespace NationalInstruments.LabVIEW
{
  /// <summary>
  /// Deriving from MarshalByRefObject lets another application domain hold a proxy to this object
  /// instead of a copy, so calls such as Initialize run in the domain where the object was created.
  /// </summary>
  public class CrossDomainServer : MarshalByRefObject
  {
    /// <summary>
    /// Domain number given to Initialize, 0 until then; it is only stored, handed to DNRuntime and
    /// reported by AppDomainId.
    /// </summary>
    private int m_appDomain;
    /// <summary>
    /// Target of the instance, license, event and conversion entry points; it stays null until
    /// Initialize, so those entries depend on Initialize having run first.
    /// </summary>
    private DNRuntime m_runtime;
    /// <summary>
    /// Static, so one value is shared by the whole domain: the object most recently passed through
    /// Initialize.
    /// </summary>
    private static CrossDomainServer m_instance = null;
    /// <summary>
    /// The delegate fields below keep each delegate reachable for as long as this object lives; the
    /// function table only holds raw pointers to their marshalled thunks, and a collected delegate
    /// would leave its slot pointing at freed code.
    /// </summary>
    private dListAssembliesInGAC m_dListAssembliesInGAC;
    private dGetReferencedAssemblies m_dGetReferencedAssemblies;
    private dFreeAssemblyList m_dFreeAssemblyList;
    private dDiscoverAssembly m_dDiscoverAssembly;
    private dFreeAssembly m_dFreeAssembly;
    private dLookupAssemblyName m_dLookupAssemblyName;
    private dListClassesInAssembly m_dListClassesInAssembly;
    private dFreeNamespaceArray m_dFreeNamespaceArray;
    private dGetClassInfo m_dGetClassInfo;
    private dFreeLVClassInfo m_dFreeLVClassInfo;
    private dListMethodsInClass m_dListMethodsInClass;
    private dFreeLVMethList m_dFreeLVMethList;
    private dListPropsInClass m_dListPropsInClass;
    private dFreeLVPropList m_dFreeLVPropList;
    private dListEventsInClass m_dListEventsInClass;
    private dFreeLVEventList m_dFreeLVEventList;
    private dClassInheritsFrom m_dClassInheritsFrom;
    private dGetIconForType m_dGetIconForType;
    private dGetRuntimeLicenseKey m_dGetRuntimeLicenseKey;
    private dSetRuntimeLicenseKey m_dSetRuntimeLicenseKey;
    private dCreateInstanceInDomain m_dCreateInstanceInDomain;
    private dInvokeProperty m_dInvokeProperty;
    private dGetSetField m_dGetSetField;
    private dInvokeMethod m_dInvokeMethod;
    private dRegisterEvent m_dRegisterEvent;
    private dGetTypeInfoForObject m_dGetTypeInfoForObject;
    private dFreeLVTypeInfo m_dFreeLVTypeInfo;
    private dGetIUnknownForObject m_dGetIUnknownForObject;
    private dGetObjectForIUnknown m_dGetObjectForIUnknown;
    private dConvertToDNType m_dConvertToDNType;
    private dConvertToLVType m_dConvertToLVType;
    private dIsDownCastOK m_dIsDownCastOK;
    private dCloseInstance m_dCloseInstance;

    #region Inits
    /// <summary>
    /// Leaves the object unusable for the entry points until Initialize runs: no runtime and domain
    /// 0.
    /// </summary>
    public CrossDomainServer()
    {
      m_appDomain = 0;
      m_runtime = null;
    }

    // What LabVIEW calls at start: sets the module up, creates the runtime and writes the
    // entry points into functionTable, one pointer-sized slot per entry in declaration order.
    public unsafe void Initialize(int appDomain, IntPtr functionTable)
    {
      Module.DllEnsureInit();
      m_appDomain = appDomain;
      m_runtime = new DNRuntime(appDomain);
      // Published before the table is filled, so Instance is already non-null by the time the host
      // can call any slot.
      m_instance = this;

      // Each entry, in declaration order: slot 0 m_dListAssembliesInGAC ... slot 32 m_dCloseInstance.
      Delegate[] entries = new Delegate[] {
        m_dListAssembliesInGAC = new dListAssembliesInGAC(DNListAssembliesInGAC),
        m_dGetReferencedAssemblies = new dGetReferencedAssemblies(DNGetReferencedAssemblies),
        m_dFreeAssemblyList = new dFreeAssemblyList(DNFreeAssemblyList),
        m_dDiscoverAssembly = new dDiscoverAssembly(DNDiscoverAssembly),
        m_dFreeAssembly = new dFreeAssembly(DNFreeAssembly),
        m_dLookupAssemblyName = new dLookupAssemblyName(DNLookupAssemblyName),
        m_dListClassesInAssembly = new dListClassesInAssembly(DNListClassesInAssembly),
        m_dFreeNamespaceArray = new dFreeNamespaceArray(DNFreeNamespaceArray),
        m_dGetClassInfo = new dGetClassInfo(DNGetClassInfo),
        m_dFreeLVClassInfo = new dFreeLVClassInfo(DNFreeLVClassInfo),
        m_dListMethodsInClass = new dListMethodsInClass(DNListMethodsInClass),
        m_dFreeLVMethList = new dFreeLVMethList(DNFreeLVMethList),
        m_dListPropsInClass = new dListPropsInClass(DNListPropsInClass),
        m_dFreeLVPropList = new dFreeLVPropList(DNFreeLVPropList),
        m_dListEventsInClass = new dListEventsInClass(DNListEventsInClass),
        m_dFreeLVEventList = new dFreeLVEventList(DNFreeLVEventList),
        m_dClassInheritsFrom = new dClassInheritsFrom(DNClassInheritsFrom),
        m_dGetIconForType = new dGetIconForType(DNGetIconForType),
        m_dGetRuntimeLicenseKey = new dGetRuntimeLicenseKey(DNGetRuntimeLicenseKey),
        m_dSetRuntimeLicenseKey = new dSetRuntimeLicenseKey(DNSetRuntimeLicenseKey),
        m_dCreateInstanceInDomain = new dCreateInstanceInDomain(DNCreateInstanceInDomain),
        m_dInvokeProperty = new dInvokeProperty(DNInvokeProperty),
        m_dGetSetField = new dGetSetField(DNGetSetField),
        m_dInvokeMethod = new dInvokeMethod(DNInvokeMethod),
        m_dRegisterEvent = new dRegisterEvent(DNRegisterEvent),
        m_dGetTypeInfoForObject = new dGetTypeInfoForObject(DNGetTypeInfoForObject),
        m_dFreeLVTypeInfo = new dFreeLVTypeInfo(DNFreeLVTypeInfo),
        m_dGetIUnknownForObject = new dGetIUnknownForObject(DNGetIUnknownForObject),
        m_dGetObjectForIUnknown = new dGetObjectForIUnknown(DNGetObjectForIUnknown),
        m_dConvertToDNType = new dConvertToDNType(DNConvertToDNType),
        m_dConvertToLVType = new dConvertToLVType(DNConvertToLVType),
        m_dIsDownCastOK = new dIsDownCastOK(DNIsDownCastOK),
        m_dCloseInstance = new dCloseInstance(DNCloseInstance)
      };
      // 33 delegates fill slots 0 to 32, so the table must have room for 33 pointers, e.g. 264
      // bytes with 8-byte pointers or 132 with 4-byte ones; reordering the array shifts every
      // later slot and misroutes the host's calls.
      for (int i = 0; i < entries.Length; i++)
      {
        // Slot i sits at byte offset i * IntPtr.Size; for example slot 21, DNInvokeProperty, is at
        // byte 168 in a 64-bit process and byte 84 in a 32-bit one.
        Marshal.WriteIntPtr(functionTable, i * IntPtr.Size, GetFunctionPointerForDelegate(entries[i]));
      }
    }

    #endregion

    /// <summary>
    /// Returns the object stored by the latest Initialize in this domain, or null if none has run.
    /// </summary>
    public static CrossDomainServer Instance
    {
      get
      {
        return m_instance;
      }
    }

    /// <summary>
    /// Under .NET Remoting a lease whose InitialLeaseTime is TimeSpan.Zero never expires, so a
    /// proxy held by the host is not disconnected after idle time; only a lease still in its
    /// Initial state can be changed, hence the check.
    /// </summary>
    public override object InitializeLifetimeService()
    {
      ILease lease = (ILease)base.InitializeLifetimeService();
      if (lease.CurrentState == LeaseState.Initial)
      {
        lease.InitialLeaseTime = TimeSpan.Zero;
      }
      return lease;
    }

    /// <summary>
    /// Returns the value passed to Initialize as given, or 0 before Initialize.
    /// </summary>
    public int AppDomainId
    {
      get
      {
        return m_appDomain;
      }
    }

    /// <summary>
    /// Evaluated in the domain where this object lives, so a caller going through a proxy gets that
    /// domain, not its own.
    /// </summary>
    public AppDomain AppDomain
    {
      get
      {
        return AppDomain.CurrentDomain;
      }
    }

    /// <summary>
    /// Loads from the name and path strings of an LVAssemblyInfo, each read as zero-terminated
    /// UTF-16. A null record throws DNError 1 and a failed load throws DNError 3; the callers'
    /// catch blocks turn these into return codes.
    /// </summary>
    public unsafe Assembly GetAssembly(LVAssemblyInfo* assembly)
    {
      if (assembly == null)
      {
        throw new DNError(1);
      }

      Assembly ret = DNObjUtils.LoadAnAssembly(new string((char*)(assembly->nameChars)), new string((char*)(assembly->pathChars)));
      if (ret == null)
      {
        throw new DNError(3);
      }
      return ret;
    }

    /// <summary>
    /// Same as the overload above but reads m_name and m_location from an LVAssembly record; the
    /// result feeds GetType and most entry points.
    /// </summary>
    public unsafe Assembly GetAssembly(LVAssembly* assembly)
    {
      if (assembly == null)
      {
        throw new DNError(1);
      }
      Assembly ret = DNObjUtils.LoadAnAssembly(new string((char*)(assembly->m_name)), new string((char*)(assembly->m_location)));
      if (ret == null)
      {
        throw new DNError(3);
      }
      return ret;
    }

    /// <summary>
    /// Resolves a type name inside the assembly described by the record. A null record or name
    /// gives 1, a failed load 3 (from GetAssembly), and a name the assembly does not define 4,
    /// because Assembly.GetType(string) returns null instead of throwing. Names use the runtime's
    /// form, e.g. a nested type as Outer+Inner.
    /// </summary>
    public unsafe Type GetType(LVAssembly* assembly, string typeName)
    {
      if (assembly != null && typeName != null)
      {
        Type ret = GetAssembly(assembly).GetType(typeName);
        if (ret == null)
        {
          throw new DNError(4);
        }
        return ret;
      }
      throw new DNError(1);
    }

    //
    // Assembly Management Routines
    //

    #region Assembly Management Routines

    // List the assemblies present in the GAC
    private unsafe int DNListAssembliesInGAC(LVAssemblyList** ppAssemblyList)
    {
      // Status scheme shared by most entry points: 0 on success, 1 for a null out-pointer,
      // otherwise the code of the DNError built from the exception, or 2 when no DNError could be
      // built.
      int err = 0;
      // Checked before any write; the out slot is then cleared so a failure does not leave a stale
      // pointer in it.
      if (ppAssemblyList == null)
      {
        return 1;
      }
      *ppAssemblyList = null;

      try
      {
        *ppAssemblyList = DNReflect.ListGACAssemblies();
      }
      catch (Exception e)
      {
        DNError err0 = DNError.DNErrorFromException(e);
        if (err0 != null)
        {
          err = err0.ErrorCode;
        }
        else
        {
          err = 2;
        }
      }
      finally
      {
        // A list that exists when an error was recorded is released and the slot cleared, so on a
        // non-zero return the host owns no list; on success the host keeps the list and must later
        // pass it to DNFreeAssemblyList.
        if (err != 0 && *ppAssemblyList != null)
        {
          DNFreeAssemblyList(ppAssemblyList);
          *ppAssemblyList = null;
        }
      }

      return err;
    }

    // List the assemblies referenced by this specific assembly
    private unsafe int DNGetReferencedAssemblies(LVAssembly* assembly, LVAssemblyList** ppAssemblyList)
    {
      int err = 0;
      if (ppAssemblyList == null)
      {
        return 1;
      }
      *ppAssemblyList = null;

      try
      {
        // Throws 1 or 3 before any list is built, so for a bad assembly record the slot stays
        // null.
        Assembly asm = GetAssembly(assembly);
        *ppAssemblyList = DNReflect.GetReferencedAssemblies(asm);
      }
      catch (Exception e)
      {
        DNError err0 = DNError.DNErrorFromException(e);
        if (err0 != null)
        {
          err = err0.ErrorCode;
        }
        else
        {
          err = 2;
        }
      }
      finally
      {
        // Same cleanup rule as the GAC listing: a non-zero return always comes with an empty slot.
        if (err != 0 && *ppAssemblyList != null)
        {
          DNFreeAssemblyList(ppAssemblyList);
          *ppAssemblyList = null;
        }
      }

      return err;
    }

    // Free an assembly list - this applies to *both* lists we create (list of assemblies
    // in the GAC, and list of referenced assemblies)
    private unsafe int DNFreeAssemblyList(LVAssemblyList** ppAssemblyList)
    {
      // A null pointer or an already-empty slot returns 0 without calling DNReflect, so the
      // cleanup paths above can call this without their own checks.
      if (ppAssemblyList != null && *ppAssemblyList != null)
      {
        int err = 0;
        try
        {
          DNReflect.FreeAssemblyList(ppAssemblyList);
        }
        catch (Exception e)
        {
          DNError err0 = DNError.DNErrorFromException(e);
          if (err0 != null)
          {
            err = err0.ErrorCode;
          }
          else
          {
            err = 2;
          }
        }
        return err;
      }
      return 0;
    }

    // Load the assembly LabVIEW names and report what was loaded
    private unsafe int DNDiscoverAssembly(LVAssembly* lvAssemblyIn, LVAssembly* lvAssemblyOut, int* pIsDifferentAssembly)
    {
      int err = 0;
      try
      {
        // lvAssemblyOut is filled from the assembly actually loaded, which may not be the exact
        // one the name asked for.
        Assembly asm = GetAssembly(lvAssemblyIn);
        DNReflect.GetAssembly(asm, lvAssemblyOut);
        *pIsDifferentAssembly = (asm.FullName == new string((char*)lvAssemblyIn->m_name)) ? 0 : 1;
      }
      catch (Exception e)
      {
        DNError err0 = DNError.DNErrorFromException(e);
        if (err0 != null)
        {
          err = err0.ErrorCode;
        }
        else
        {
          err = 2;
        }
      }
      return err;
    }

    // Free a specific assembly
    private unsafe int DNFreeAssembly(LVAssembly* pAssembly)
    {
      // Null is accepted and returns 0, so the host can free a record that was never filled.
      if (pAssembly == null)
      {
        return 0;
      }

      int err = 0;
      try
      {
        DNReflect.FreeAssembly(pAssembly);
      }
      catch (Exception e)
      {
        DNError err0 = DNError.DNErrorFromException(e);
        if (err0 != null)
        {
          err = err0.ErrorCode;
        }
        else
        {
          err = 2;
        }
      }
      return err;
    }

    // Determine assembly name from full path to assembly file name
    private unsafe int DNLookupAssemblyName(ushort* absolutePath, ushort** pBstr)
    {
      int err = 0;
      try
      {
        // A null path returns 1 without touching pBstr.
        if (absolutePath != null)
        {
          // AssemblyName.GetAssemblyName reads the identity from the file's metadata without
          // loading the assembly into this domain.
          AssemblyName assemblyName = AssemblyName.GetAssemblyName(new string((char*)absolutePath));
          // The BSTR is handed to the caller through pBstr and is not released here.
          IntPtr bstrPtr = DNObjUtils.ToBSTR(assemblyName.FullName);
          *pBstr = (ushort*)(bstrPtr.ToPointer());
        }
        else
        {
          err = 1;
        }
      }
      catch (FileNotFoundException)
      {
        // A missing file maps to 3, the same code GetAssembly uses for a failed load.
        err = 3;
      }
      catch (Exception e)
      {
        DNError err0 = DNError.DNErrorFromException(e);
        if (err0 != null)
        {
          err = err0.ErrorCode;
        }
        else
        {
          err = 2;
        }
      }

      return err;
    }

    #endregion

    //
    // Class Management Routines
    //

    #region Class Management Routines

    private unsafe int DNGetClassInfo(LVAssembly* lvAssembly, ushort* typeName, LVClassInfo* pClassInfo)
    {
      int err = 0;
      try
      {
        // The type is resolved first, so lookup errors 1, 3 and 4 come back before DNReflect
        // writes anything into pClassInfo.
        DNReflect.GetClassInfoForType(GetType(lvAssembly, new string((char*)typeName)), pClassInfo);
      }
      catch (Exception e)
      {
        DNError err0 = DNError.DNErrorFromException(e);
        if (err0 != null)
        {
          err = err0.ErrorCode;
        }
        else
        {
          err = 2;
        }
      }

      return err;
    }

    /// <summary>
    /// Null is ignored with status 0, matching the other Free entries.
    /// </summary>
    private unsafe int DNFreeLVClassInfo(LVClassInfo* pClassInfo)
    {
      if (pClassInfo == null)
      {
        return 0;
      }

      int err = 0;
      try
      {
        DNReflect.FreeClassInfo(pClassInfo);
      }
      catch (Exception e)
      {
        DNError err0 = DNError.DNErrorFromException(e);
        if (err0 != null)
        {
          err = err0.ErrorCode;
        }
        else
        {
          err = 2;
        }
      }

      return err;
    }

    private unsafe int DNListClassesInAssembly(LVAssemblyInfo* pAsmInfo, int flags)
    {
      int err = 0;
      try
      {
        // pAsmInfo supplies the assembly name and path and is also the destination passed to
        // ListNameSpaces, so results land in the caller's own record rather than in a returned
        // pointer.
        DNReflect.ListNameSpaces(GetAssembly(pAsmInfo), flags, pAsmInfo);
      }
      catch (Exception e)
      {
        DNError err0 = DNError.DNErrorFromException(e);
        // Every failure here, including a null pAsmInfo, is reported as 5.
        err = 5;
      }

      return err;
    }

    /// <summary>
    /// numElems is forwarded as is; the array itself is not inspected here, and a null array
    /// returns 0.
    /// </summary>
    private unsafe int DNFreeNamespaceArray(LVNamespaceInfo** ppNameSpaceArray, int numElems)
    {
      if (ppNameSpaceArray == null)
      {
        return 0;
      }

      int err = 0;
      try
      {
        DNReflect.FreeNamespaceArray(ppNameSpaceArray, numElems);
      }
      catch (Exception e)
      {
        DNError err0 = DNError.DNErrorFromException(e);
        if (err0 != null)
        {
          err = err0.ErrorCode;
        }
        else
        {
          err = 2;
        }
      }
      return err;
    }

    #endregion

    //
    // Methods Management Routines
    //

    #region Methods Management Routines

    private unsafe int DNListMethodsInClass(LVAssembly* lvAssembly, ushort* typeName, LVMethList** ppMethodList, int bLoadMeths)
    {
      int err = 0;

      try
      {
        *ppMethodList = null;

        // bLoadMeths nonzero is passed as true.
        DNReflect.ListMethodsInClass(GetType(lvAssembly, new string((char*)typeName)), ppMethodList, bLoadMeths != 0);
      }
      catch (Exception e)
      {
        DNError.DNErrorFromException(e);
        // Any failure reports 6; the return here still runs the finally block after err is set, so
        // a partly built list is freed and the slot cleared before the caller sees 6.
        err = 6;
        return err;
      }
      finally
      {
        if (err != 0)
        {
          LVMethList* methList = *ppMethodList;
          if (methList != null)
          {
            DNFreeLVMethList(methList);
            *ppMethodList = null;
          }
        }
      }

      return err;
    }

    /// <summary>
    /// Null returns 0, so it is callable from the cleanup above and by the host alike.
    /// </summary>
    private unsafe int DNFreeLVMethList(LVMethList* pMethodList)
    {
      if (pMethodList == null)
      {
        return 0;
      }

      int err = 0;
      try
      {
        DNReflect.FreeMethodList(pMethodList);
      }
      catch (Exception e)
      {
        DNError err0 = DNError.DNErrorFromException(e);
        if (err0 != null)
        {
          err = err0.ErrorCode;
        }
        else
        {
          err = 2;
        }
      }

      return err;
    }

    #endregion

    //
    // Properties Management Routines
    //

    #region Properties Management Routines

    private unsafe int DNListPropsInClass(LVAssembly* lvAssembly, ushort* typeName, LVPropList** ppPropList)
    {
      int err = 0;

      try
      {
        *ppPropList = null;

        // Same out-slot pattern as the method list: cleared first, then filled by DNReflect.
        DNReflect.ListPropsInClass(GetType(lvAssembly, new string((char*)typeName)), ppPropList);
      }
      catch (Exception e)
      {
        DNError.DNErrorFromException(e);
        // Any failure reports 7, and the finally block below releases a partial list before
        // returning.
        err = 7;
        return err;
      }
      finally
      {
        if (err != 0)
        {
          LVPropList* propList = *ppPropList;
          if (propList != null)
          {
            DNFreeLVPropList(propList);
            *ppPropList = null;
          }
        }
      }

      return err;
    }

    /// <summary>
    /// Null returns 0; other failures use the shared DNError scheme.
    /// </summary>
    private unsafe int DNFreeLVPropList(LVPropList* pPropList)
    {
      if (pPropList == null)
      {
        return 0;
      }

      int err = 0;
      try
      {
        DNReflect.FreePropertyList(pPropList);
      }
      catch (Exception e)
      {
        DNError err0 = DNError.DNErrorFromException(e);
        if (err0 != null)
        {
          err = err0.ErrorCode;
        }
        else
        {
          err = 2;
        }
      }

      return err;
    }

    #endregion

    //
    // Event Management Routines
    //

    #region Event Management Routines

    private unsafe int DNListEventsInClass(LVAssembly* lvAssembly, ushort* typeName, LVEventList** ppEventList)
    {
      int err = 0;

      try
      {
        *ppEventList = null;

        // Same out-slot pattern as the method and property lists.
        DNReflect.ListEventsInClass(GetType(lvAssembly, new string((char*)typeName)), ppEventList);
      }
      catch (Exception e)
      {
        DNError.DNErrorFromException(e);
        // Any failure reports 8, and the finally block releases a partial list.
        err = 8;
        return err;
      }
      finally
      {
        if (err != 0)
        {
          LVEventList* eventList = *ppEventList;
          if (eventList != null)
          {
            DNFreeLVEventList(eventList);
            *ppEventList = null;
          }
        }
      }

      return err;
    }

    /// <summary>
    /// Null returns 0; other failures use the shared DNError scheme.
    /// </summary>
    private unsafe int DNFreeLVEventList(LVEventList* pEventList)
    {
      if (pEventList == null)
      {
        return 0;
      }

      int err = 0;
      try
      {
        DNReflect.FreeEventList(pEventList);
      }
      catch (Exception e)
      {
        DNError err0 = DNError.DNErrorFromException(e);
        if (err0 != null)
        {
          err = err0.ErrorCode;
        }
        else
        {
          err = 2;
        }
      }

      return err;
    }

    #endregion

    //
    // Miscellaneous APIs
    //

    #region Miscellaneous APIs

    private unsafe int DNClassInheritsFrom
        (LVAssembly* childAssembly, ushort* childTypeName, LVAssembly* parentAssembly,
        ushort* parentTypeName, int* retval)
    {
      int err = 0;
      try
      {
        Type childType, parentType;

        childType = GetType(childAssembly, new string((char*)childTypeName));
        // IsAssignableFrom is true for the same type, a subclass or an implemented interface:
        // child System.String with parent System.Object or System.IComparable gives 1, while the
        // reversed pair gives 0. retval is not written on failure.
        parentType = GetType(parentAssembly, new string((char*)parentTypeName));

        *retval = (parentType.IsAssignableFrom(childType) ? 1 : 0);
      }
      catch (Exception e)
      {
        DNError err0 = DNError.DNErrorFromException(e);
        if (err0 != null)
        {
          err = err0.ErrorCode;
        }
        else
        {
          err = 2;
        }
      }
      return err;
    }

    private unsafe int DNGetIconForType(LVAssembly* lvAssembly, ushort* typeName, HICON__** phIcon, LStr*** errStrOut)
    {
      int err = 0;
      try
      {
        Type type = GetType(lvAssembly, new string((char*)typeName));

        Image image = null;
        // The true argument also finds a ToolboxBitmapAttribute declared on a base class, so a
        // subclass without its own attribute uses its base's bitmap.
        Object[] attributes = type.GetCustomAttributes(typeof(ToolboxBitmapAttribute), true);
        if (attributes != null && attributes.Length > 0)
        {
          image = (((ToolboxBitmapAttribute)attributes[0]).GetImage(type));
        }
        else
        {
          image = System.Drawing.ToolboxBitmapAttribute.GetImageFromResource(type, null, false);
        }

        // If we couldn't get an icon via the GetImageFromResource code path, go
        // get the icon associated with the System.Windows.Forms.Control type
        // embedded in System.Windows.Forms.dll.
        if (image == null)
        {
          // Fallback used whenever both lookups above yield null.
          image = System.Drawing.ToolboxBitmapAttribute.GetImageFromResource(typeof(Control), "DefaultControl.bmp", false);
        }

        // Stays zero when no image was found at all, so the caller then gets a null icon with
        // status 0.
        IntPtr phIconIntPtr = IntPtr.Zero;
        if (image != null)
        {
          // GetHicon is a Bitmap method, so any other Image kind is copied into a new Bitmap and
          // the original released.
          Bitmap bitmap = image as Bitmap;
          if (bitmap == null)
          {
            bitmap = new System.Drawing.Bitmap(image);
            image.Dispose();
          }

          // The HICON survives bitmap.Dispose and is not kept here; it belongs to whoever receives
          // phIcon, and DestroyIcon releases it, not Dispose.
          phIconIntPtr = bitmap.GetHicon();
          bitmap.Dispose();
        }

        *phIcon = (HICON__*)phIconIntPtr.ToPointer();
      }
      catch (Exception e)
      {
        DNError err0 = DNError.DNErrorFromException(e);
        if (err0 != null)
        {
          // Entry points that take errStrOut get their status from ExtractErrorMsg, which is also
          // handed errStrOut; without a DNError they return 2.
          err = DNError.ExtractErrorMsg(err0, errStrOut);
        }
        else
        {
          err = 2;
        }
      }

      return err;
    }

    #endregion

    //
    // Control Specific Routines
    //

    #region Control Specific Routines

    private unsafe int DNGetRuntimeLicenseKey(LVAssembly* lvAssembly, ushort* typeName, ushort** pbstrLicenseKey, LStr*** errStrOut)
    {
      // Checked before the type is resolved, so a null out-pointer returns 1 without loading
      // anything.
      if (pbstrLicenseKey == null)
      {
        return 1;
      }

      int err = 0;
      try
      {
        Type type = GetType(lvAssembly, new string((char*)typeName));

        // The key is looked up by the type's full name in the DNRuntime built by Initialize and
        // returned as a BSTR that is not freed here.
        IntPtr BStrPtr = DNObjUtils.ToBSTR(m_runtime.GetRuntimeLicenseKey(type.FullName));
        *pbstrLicenseKey = (ushort*)(BStrPtr.ToPointer());
      }
      catch (Exception e)
      {
        DNError err0 = DNError.DNErrorFromException(e);
        if (err0 != null)
        {
          err = DNError.ExtractErrorMsg(err0, errStrOut);
        }
        else
        {
          err = 2;
        }
      }
      return err;
    }

    private unsafe int DNSetRuntimeLicenseKey(LVAssembly* lvAssembly, ushort* typeName, ushort* bstrLicenseKey, LStr*** errStrOut)
    {
      // A null key returns 1 before any assembly or type lookup.
      if (bstrLicenseKey == null)
      {
        return 1;
      }

      int err = 0;
      try
      {
        Type type = GetType(lvAssembly, new string((char*)typeName));

        IntPtr handle = new IntPtr(bstrLicenseKey);
        // PtrToStringBSTR takes the length from the prefix stored before the characters, so the
        // argument must be a real BSTR, not just a zero-terminated string.
        string licenseKey = Marshal.PtrToStringBSTR(handle);
        m_runtime.SetRuntimeLicenseKey(type.FullName, licenseKey);
      }
      catch (Exception e)
      {
        DNError err0 = DNError.DNErrorFromException(e);
        if (err0 != null)
        {
          err = DNError.ExtractErrorMsg(err0, errStrOut);
        }
        else
        {
          err = 2;
        }
      }
      return err;
    }

    #endregion

    #region Instance Routines

    /// <summary>
    /// This routine creates an instance.
    /// </summary>
    private unsafe int DNCreateInstanceInDomain(int isDesigntime, LVAssembly* lvAssembly, ushort* typeName, int numParams, int* paramFlagArray, int* paramDataArray, int* pInstance, LStr*** errStrOut)
    {
      int err = 0;
      ObjectId[] paramIdArray = null;
      try
      {
        Type type = GetType(lvAssembly, new string((char*)typeName));

        ObjectId instance = new ObjectId();
        // pInstance is optional: when null a default ObjectId is used and nothing is written back.
        if (pInstance != null)
        {
          instance = new ObjectId(*pInstance);
        }

        // paramFlagArray and paramDataArray must each hold numParams ints; both are read before
        // the call, and paramDataArray is overwritten afterwards. With numParams 0 both arrays are
        // empty and neither pointer is read.
        paramIdArray = new ObjectId[numParams];
        paramIdArray.Initialize();

        int[] flags = new int[numParams];
        flags.Initialize();

        // unpack the params
        for (int i = 0; i < numParams; i++)
        {
          // Each int is wrapped as an object id; flags[i] stays paired with the id at the same
          // index.
          ObjectId param = new ObjectId(paramDataArray[i]);
          paramIdArray[i] = param;
          flags[i] = paramFlagArray[i];
        }

        // create a new instance
        m_runtime.CreateInstance(isDesigntime != 0, type, flags, ref paramIdArray, ref instance);

        // Results are written back only after CreateInstance returns; if it throws, pInstance and
        // paramDataArray keep their input values.
        if (pInstance != null)
        {
          *pInstance = instance.ToNative();
        }

        // Each parameter id is written back, so any id the runtime replaced in paramIdArray
        // reaches the caller; with numParams 2 both slots are rewritten even if unchanged.
        for (int i = 0; i < numParams; i++)
        {
          paramDataArray[i] = paramIdArray[i].ToNative();
        }
      }
      catch (Exception e)
      {
        DNError err0 = DNError.DNErrorFromException(e);
        if (err0 != null)
        {
          err = DNError.ExtractErrorMsg(err0, errStrOut);
        }
        else
        {
          err = 2;
        }
      }
      return err;
    }

    /// <summary>
    /// Invoke a property.
    /// </summary>
    private unsafe int DNInvokeProperty(int invokeType, LVAssembly* lvAssembly, ushort* typeName, int objectId, ushort* propertyName, int* pParam, LVAssembly* lvPropTypeAssembly, ushort* propTypeName, int getProp, LStr*** errStrOut)
    {
      int err = 0;

      try
      {
        ObjectId param;
        ObjectId id;

        // Both the declaring type and the property type are resolved before the runtime is called,
        // so a bad name for either fails with 1, 3 or 4 first.
        Type type = GetType(lvAssembly, new string((char*)typeName));
        Type propType = GetType(lvPropTypeAssembly, new string((char*)propTypeName));

        // pParam is in-out: it carries the value id in, and it is replaced by the id the runtime
        // leaves in param, which is how a get returns its value. getProp nonzero is passed as
        // true.
        param = new ObjectId(*pParam);
        id = new ObjectId(objectId);

        // invokeType is forwarded unchanged; this class does not interpret it.
        m_runtime.InvokeProperty(invokeType, type, id, new string((char*)propertyName), propType, getProp != 0, ref param);

        *pParam = param.ToNative();
      }
      catch (Exception e)
      {
        DNError err0 = DNError.DNErrorFromException(e);
        if (err0 != null)
        {
          err = DNError.ExtractErrorMsg(err0, errStrOut);
        }
        else
        {
          err = 2;
        }
      }
      return err;
    }

    /// <summary>
    /// Get/Set a Field.
    /// </summary>
    private unsafe int DNGetSetField(int invokeType, LVAssembly* lvAssembly, ushort* typeName, int objectId, ushort* fieldName,
        int* pParam, int getField, LStr*** errStrOut)
    {
      int err = 0;

      try
      {
        ObjectId param;

        Type type = GetType(lvAssembly, new string((char*)typeName));

        // Same in-out use of pParam as DNInvokeProperty, but no field type is resolved; getField
        // nonzero is passed as true.
        param = new ObjectId(*pParam);
        ObjectId id = new ObjectId(objectId);

        m_runtime.GetSetField(invokeType, type, id, new string((char*)fieldName), getField != 0, ref param);

        *pParam = param.ToNative();
      }
      catch (Exception e)
      {
        DNError err0 = DNError.DNErrorFromException(e);
        if (err0 != null)
        {
          err = DNError.ExtractErrorMsg(err0, errStrOut);
        }
        else
        {
          err = 2;
        }
      }
      return err;
    }

    /// <summary>
    /// Invoke a method.
    /// </summary>
    private unsafe int DNInvokeMethod(int invokeType, LVAssembly* lvAssembly, ushort* typeName, int objectId, ushort* methodName,
        int numParams, LVAssembly** paramTypeAssemblies, ushort** paramTypeNames,
        int* paramFlagArray, int* paramDataArray, LStr*** errStrOut)
    {
      int err = 0;

      ObjectId[] paramIdArray = null;
      try
      {
        Type type = GetType(lvAssembly, new string((char*)typeName));

        // paramTypeAssemblies and paramTypeNames are parallel arrays of numParams entries; all
        // types are resolved before any argument is unpacked, so one bad type name fails the call
        // before the runtime runs.
        Type[] paramTypeArray = new Type[numParams];
        for (int i = 0; i < numParams; i++)
        {
          paramTypeArray[i] = GetType(paramTypeAssemblies[i], new string((char*)paramTypeNames[i]));
        }

        paramIdArray = new ObjectId[numParams];
        paramIdArray.Initialize();

        int[] flags = new int[numParams];
        flags.Initialize();

        // unpack the params
        for (int i = 0; i < numParams; i++)
        {
          // paramDataArray and paramFlagArray are read at the same index as the type arrays, so
          // all four must line up.
          ObjectId param = new ObjectId(paramDataArray[i]);
          paramIdArray[i] = param;
          flags[i] = paramFlagArray[i];
        }

        ObjectId id = new ObjectId(objectId);
        m_runtime.InvokeMethod(invokeType, type, id, new string((char*)methodName),
            paramTypeArray, flags, ref paramIdArray);

        // Written back only if InvokeMethod returned; each slot gets the id the runtime left in
        // paramIdArray.
        for (int i = 0; i < numParams; i++)
        {
          paramDataArray[i] = paramIdArray[i].ToNative();
        }
      }
      catch (Exception e)
      {
        DNError err0 = DNError.DNErrorFromException(e);
        if (err0 != null)
        {
          err = DNError.ExtractErrorMsg(err0, errStrOut);
        }
        else
        {
          err = 2;
        }
      }
      return err;
    }

    private unsafe int DNRegisterEvent(int bReg, LVAssembly* lvAssembly, ushort* typeName, int objectId,
        uint eType, uint eFlags, ushort* szEventName, void* viCBRef, void* cookie, void* userParam,
        LStr*** errStrOut)
    {
      int err = 0;

      try
      {
        Type type = GetType(lvAssembly, new string((char*)typeName));
        string name = new string((char*)szEventName);

        // The callback reference, cookie and user parameter are only wrapped as IntPtr and passed
        // to the runtime; this class never reads them.
        IntPtr pUserParam = new IntPtr(userParam);
        IntPtr pCookie = new IntPtr(cookie);
        IntPtr pViCallbackRef = new IntPtr(viCBRef);

        // bReg nonzero is passed as true. eType and eFlags are cast from uint to int keeping the
        // same bits, so 0x80000000 arrives as -2147483648.
        ObjectId id = new ObjectId(objectId);

        m_runtime.RegisterEvent(bReg != 0, type, id, (int)eType, (int)eFlags, name,
                    pViCallbackRef, pCookie, pUserParam);
      }
      catch (Exception e)
      {
        DNError err0 = DNError.DNErrorFromException(e);
        if (err0 != null)
        {
          err = DNError.ExtractErrorMsg(err0, errStrOut);
        }
        else
        {
          err = 2;
        }
      }
      return err;
    }

    //
    // Type Info
    //

    /// <summary>
    /// Type information routines
    /// </summary>
    private unsafe int DNGetTypeInfoForObject(int objectId, LVTypeInfo* pTypeInfo, LStr*** errStrOut)
    {
      int err = 0;

      try
      {
        // pTypeInfo is caller memory that the runtime fills; it must later be given to
        // DNFreeLVTypeInfo.
        IntPtr typeInfo = new IntPtr(pTypeInfo);

        ObjectId id = new ObjectId(objectId);
        m_runtime.GetTypeInfoForObject(id, typeInfo);
      }
      catch (Exception e)
      {
        DNError err0 = DNError.DNErrorFromException(e);
        if (err0 != null)
        {
          err = DNError.ExtractErrorMsg(err0, errStrOut);
        }
        else
        {
          err = 2;
        }
      }
      return err;
    }

    private unsafe int DNFreeLVTypeInfo(LVTypeInfo* pTypeInfo)
    {
      // Null returns 0 without calling the runtime.
      if (pTypeInfo == null)
      {
        return 0;
      }

      int err = 0;

      try
      {
        IntPtr typeInfo = new IntPtr(pTypeInfo);

        m_runtime.FreeTypeInfo(typeInfo);
      }
      catch (Exception e)
      {
        DNError err0 = DNError.DNErrorFromException(e);
        if (err0 != null)
        {
          // This Free entry has no errStrOut, so like the other Free routines it returns the
          // DNError code directly.
          err = err0.ErrorCode;
        }
        else
        {
          err = 2;
        }
      }
      return err;
    }

    /// <summary>
    /// Get an IUnknown interface pointer to the COM component
    /// </summary>
    private unsafe int DNGetIUnknownForObject(int objectId, IUnknown** ppIUnknown, LStr*** errStrOut)
    {
      int err = 0;

      try
      {
        ObjectId id = new ObjectId(objectId);
        // objectId is the same integer id produced by CreateInstance and the conversion entries;
        // the runtime maps it to the COM pointer written out below.
        IntPtr ptr = m_runtime.GetIUnknownForObject(id);

        *ppIUnknown = (IUnknown*)ptr.ToPointer();
      }
      catch (Exception e)
      {
        DNError err0 = DNError.DNErrorFromException(e);
        if (err0 != null)
        {
          err = DNError.ExtractErrorMsg(err0, errStrOut);
        }
        else
        {
          err = 2;
        }
      }
      return err;
    }

    /// <summary>
    /// Query a COM object to find the Obj ID
    /// </summary>
    private unsafe int DNGetObjectForIUnknown(IUnknown* pIUnknown, int* pObjectId, LStr*** errStrOut)
    {
      int err = 0;

      try
      {
        IntPtr iptrIUnknown = new IntPtr(pIUnknown);

        // Reverse of DNGetIUnknownForObject: an interface pointer comes back as an object id that
        // the other entry points accept.
        ObjectId id = m_runtime.GetObjectForIUnknown(iptrIUnknown);
        *pObjectId = id.ToNative();
      }
      catch (Exception e)
      {
        DNError err0 = DNError.DNErrorFromException(e);
        if (err0 != null)
        {
          err = DNError.ExtractErrorMsg(err0, errStrOut);
        }
        else
        {
          err = 2;
        }
      }
      return err;
    }

    /// <summary>
    /// Convert the incoming IlvTypeDescriptor and pLvData to a boxed DN type.
    /// </summary>
    private unsafe int DNConvertToDNType(void* pLvData, IlvTypeDescriptor* td, LVAssembly* lvAssembly, ushort* typeName, int* pDNData, LStr*** errStrOut)
    {
      int err = 0;

      try
      {
        Type type = null;
        // A null typeName skips the lookup and passes a null Type to the runtime; lvAssembly is
        // then not read.
        if (typeName != null)
        {
          type = GetType(lvAssembly, new string((char*)typeName));
        }

        IntPtr typeDesc = new IntPtr(td);
        IntPtr lvData = new IntPtr(pLvData);

        // The result is an object id written to pDNData only on success.
        ObjectId id = m_runtime.ConvertToDNType(lvData, typeDesc, type);
        *pDNData = id.ToNative();
      }
      catch (Exception e)
      {
        DNError err0 = DNError.DNErrorFromException(e);
        if (err0 != null)
        {
          err = DNError.ExtractErrorMsg(err0, errStrOut);
        }
        else
        {
          err = 2;
        }
      }
      return err;
    }

    /// <summary>
    /// Do any required data type conversions for converting a value returned from
    /// the runtime back into an LV type.
    /// </summary>
    private unsafe int DNConvertToLVType(int* pDNDataObject, void* pLvData, IlvTypeDescriptor* td, int bFreeData, LStr*** errStrOut)
    {
      int err = 0;

      try
      {
        // A null pDNDataObject does nothing and returns 0.
        if (pDNDataObject != null)
        {
          IntPtr lvData, typeDesc;

          ObjectId id = new ObjectId(*pDNDataObject);

          // Wrap stuff into new type to pass across app boundary
          typeDesc = new IntPtr(td);
          lvData = new IntPtr(pLvData);

          // id is passed by reference and written back afterwards, so the caller sees any id the
          // runtime substitutes; bFreeData nonzero is passed as true.
          m_runtime.ConvertToLVType(ref id, lvData, typeDesc, bFreeData != 0);

          *pDNDataObject = id.ToNative();
        }
      }
      catch (Exception e)
      {
        DNError err0 = DNError.DNErrorFromException(e);
        if (err0 != null)
        {
          err = DNError.ExtractErrorMsg(err0, errStrOut);
        }
        else
        {
          err = 2;
        }
      }
      return err;
    }

    private unsafe int DNIsDownCastOK(int objectId, LVAssembly* lvAssembly, ushort* typeName, int* isOK, LStr*** errStrOut)
    {
      int err = 0;

      try
      {
        // isOK is written only on success; on failure it keeps whatever it held before.
        Type type = GetType(lvAssembly, new string((char*)typeName));

        ObjectId id = new ObjectId(objectId);
        *isOK = m_runtime.IsDownCastOK(id, type) ? 1 : 0;
      }
      catch (Exception e)
      {
        DNError err0 = DNError.DNErrorFromException(e);
        if (err0 != null)
        {
          err = DNError.ExtractErrorMsg(err0, errStrOut);
        }
        else
        {
          err = 2;
        }
      }
      return err;
    }

    private unsafe int DNCloseInstance(int instance, int removeObjFromSyncInvokeTable)
    {
      int err = 0;
      // Id 0 is treated as no object and returns 0 without touching the runtime.
      if (instance != 0)
      {
        try
        {
          ObjectId objId = new ObjectId(instance);
          // removeObjFromSyncInvokeTable is forwarded as an int unchanged.
          m_runtime.FreeInstance(objId, removeObjFromSyncInvokeTable);
        }
        catch (Exception e)
        {
          DNError err0 = DNError.DNErrorFromException(e);
          if (err0 != null)
          {
            // There is no errStrOut on this entry, so ExtractErrorMsg gets null.
            err = DNError.ExtractErrorMsg(err0, null);
          }
          else
          {
            err = 2;
          }
        }
      }

      return err;
    }

    #endregion

    #region Private Methods

    // Hack to mask that this is a pointer to a managed, dynamically created 
    // function thunk
    [DllImport("MSVCRT.dll", EntryPoint = "strncpy")]
    private unsafe static extern void* strncpy([MarshalAs(UnmanagedType.FunctionPtr)] Delegate pd, IntPtr src, int size);

    /// <summary>
    /// C strncpy returns its destination argument and copies nothing when the count is 0, so the
    /// call only returns the native thunk the marshaller built for the delegate passed as
    /// destination; that pointer stays valid while the delegate is referenced by the fields above.
    /// </summary>
    private unsafe IntPtr GetFunctionPointerForDelegate(Delegate d)
    {
      return new IntPtr(strncpy(d, IntPtr.Zero, 0));
    }

    #endregion

    #region Delegates

    /// <summary>
    /// Delegate types are listed alphabetically, not in slot order; only the array in Initialize
    /// fixes the order. Each signature must match what the host expects at its slot, because
    /// nothing checks the match once it is a raw pointer, and the marshaller applies its default
    /// calling convention for delegates.
    /// </summary>
    private unsafe delegate int dClassInheritsFrom(LVAssembly* childAssembly, ushort* childTypeName, LVAssembly* parentAssembly, ushort* parentTypeName, int* retval);
    private delegate int dCloseInstance(int instance, int removeObjFromSyncInvokeTable);
    private unsafe delegate int dConvertToDNType(void* pLvData, IlvTypeDescriptor* td, LVAssembly* lvAssembly, ushort* typeName, int* pDNData, LStr*** errStrOut);
    private unsafe delegate int dConvertToLVType(int* pDNDataObject, void* pLvData, IlvTypeDescriptor* td, int bFreeData, LStr*** errStrOut);
    private unsafe delegate int dCreateInstanceInDomain(int isDesigntime, LVAssembly* lvAssembly, ushort* typeName, int numParams, int* paramFlagArray, int* paramDataArray, int* pInstance, LStr*** errStrOut);
    private unsafe delegate int dDiscoverAssembly(LVAssembly* lvAssemblyIn, LVAssembly* lvAssemblyOut, int* pIsDifferentAssembly);
    private unsafe delegate int dFreeAssembly(LVAssembly* pAssembly);
    private unsafe delegate int dFreeAssemblyList(LVAssemblyList** ppAssemblyList);
    private unsafe delegate int dFreeLVClassInfo(LVClassInfo* pClassInfo);
    private unsafe delegate int dFreeLVEventList(LVEventList* pEventList);
    private unsafe delegate int dFreeLVMethList(LVMethList* pMethodList);
    private unsafe delegate int dFreeLVPropList(LVPropList* pPropList);
    private unsafe delegate int dFreeLVTypeInfo(LVTypeInfo* pTypeInfo);
    private unsafe delegate int dFreeNamespaceArray(LVNamespaceInfo** ppNameSpaceArray, int numElems);
    private unsafe delegate int dGetClassInfo(LVAssembly* pAsmInfo, ushort* typeName, LVClassInfo* pClassInfo);
    private unsafe delegate int dGetIUnknownForObject(int objectId, IUnknown** ppIUnknown, LStr*** errStrOut);
    private unsafe delegate int dGetIconForType(LVAssembly* lvAssembly, ushort* typeName, HICON__** phIcon, LStr*** errStrOut);
    private unsafe delegate int dGetObjectForIUnknown(IUnknown* pIUnknown, int* pObjectId, LStr*** errStrOut);
    private unsafe delegate int dGetReferencedAssemblies(LVAssembly* assembly, LVAssemblyList** ppAssemblyList);
    private unsafe delegate int dGetRuntimeLicenseKey(LVAssembly* lvAssembly, ushort* typeName, ushort** pbstrLicenseKey, LStr*** errStrOut);
    private unsafe delegate int dGetSetField(int invokeType, LVAssembly* lvAssembly, ushort* typeName, int objectId, ushort* fieldName, int* pParam, int getField, LStr*** errStrOut);
    private unsafe delegate int dGetTypeInfoForObject(int objectId, LVTypeInfo* pTypeInfo, LStr*** errStrOut);
    private unsafe delegate int dInvokeMethod(int invokeType, LVAssembly* lvAssembly, ushort* typeName, int objectId, ushort* methodName, int numParams, LVAssembly** paramTypeAssemblies, ushort** paramTypeNames, int* paramFlagArray, int* paramDataArray, LStr*** errStrOut);
    private unsafe delegate int dInvokeProperty(int invokeType, LVAssembly* lvAssembly, ushort* typeName, int objectId, ushort* propertyName, int* pParam, LVAssembly* lvPropTypeAssembly, ushort* propTypeName, int getProp, LStr*** errStrOut);
    private unsafe delegate int dIsDownCastOK(int objectId, LVAssembly* lvAssembly, ushort* typeName, int* isOK, LStr*** errStrOut);
    private unsafe delegate int dListAssembliesInGAC(LVAssemblyList** ppAssemblyList);
    private unsafe delegate int dListClassesInAssembly(LVAssemblyInfo* pAsmInfo, int flags);
    private unsafe delegate int dListEventsInClass(LVAssembly* lvAssembly, ushort* typeName, LVEventList** ppEventList);
    private unsafe delegate int dListMethodsInClass(LVAssembly* lvAssembly, ushort* typeName, LVMethList** ppMethodList, int bLoadMeths);
    private unsafe delegate int dListPropsInClass(LVAssembly* lvAssembly, ushort* typeName, LVPropList** ppPropList);
    private unsafe delegate int dLookupAssemblyName(ushort* absolutePath, ushort** pBstr);
    private unsafe delegate int dRegisterEvent(int bReg, LVAssembly* lvAssembly, ushort* typeName, int objectId, uint eType, uint eFlags, ushort* szEventName, void* viCBRef, void* cookie, void* userParam, LStr*** errStrOut);
    private unsafe delegate int dSetRuntimeLicenseKey(LVAssembly* lvAssembly, ushort* typeName, ushort* bstrLicenseKey, LStr*** errStrOut);

    #endregion
  }

}
