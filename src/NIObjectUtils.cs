using System;
using System.Collections;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace NationalInstruments.LabVIEW
{
    /// <summary>
    /// C# equivalent of the unmanaged .net object.h structure definition
    /// It is treated like an integer and passed "as is"
    /// </summary>

    [Serializable, StructLayout(LayoutKind.Explicit, CharSet=CharSet.Ansi, Pack=8)]
    public struct ObjectId : IDisposable
    {
        public static readonly ObjectId Zero = new ObjectId(IntPtr.Zero);

        [FieldOffset(0)]
        private IntPtr m_ref;

        /// <summary>
        /// Each call allocates a new GCHandle, which keeps obj alive until Dispose frees it. A null
        /// obj allocates nothing and yields the same value as Zero.
        /// </summary>
        public ObjectId(object obj)
        {
            m_ref = IntPtr.Zero;
            if (null != obj)
            {
                GCHandle h = GCHandle.Alloc(obj);
                // take the address of the GCHandle table entry
                m_ref = (IntPtr)h;
            }
        }

        public ObjectId(IntPtr reference)
        {
            m_ref = reference;
        }

        /// <summary>
        /// On a 64-bit process a negative int is sign-extended into the pointer.
        /// </summary>
        public ObjectId(int reference)
        {
            m_ref = new IntPtr(reference);
        }

        /// <summary>
        /// In a 64-bit process this keeps only the low 32 bits of the handle address.
        /// </summary>
        public int ToNative()
        {
            return ((int)m_ref.ToInt64());
        }

        public IntPtr ToIntPtr()
        {
            return (m_ref);
        }

        public string ToString(string format)
        {
            // A negative address formats as two's complement. For example, -1 with "X" gives
            // FFFFFFFFFFFFFFFF.
            return (m_ref.ToInt64().ToString(format));		// take the HEX value in hex (Treat it as unsigned)
        }

        public bool IsNull
        {
            get
            {
                return (m_ref == IntPtr.Zero);
            }
        }

        public bool IsNonNull
        {
            get
            {
                return (m_ref != IntPtr.Zero);
            }
        }

        /// <summary>
        /// The Target Property takes the object reference which is stored as an internal structure in the unmanaged portion of the ObjectId
        /// and returns the actual reference to the kept object.
        /// </summary>
        /// <exception cref="System.Exception">Throws an exception if ObjectId.Target failed to succeed</exception>
        public object Target
        {
            get
            {
                object obj;
                StringBuilder text;
                if (m_ref == IntPtr.Zero)
                {
                    return null;
                }
                try
                {
                    // Casting an address that is not a live GCHandle fails here. The wrapped
                    // exception records the handle, AppDomain and thread so the failure can be
                    // traced.
                    GCHandle h = (GCHandle)m_ref;
                    obj = h.Target;
                }
                catch (Exception e)
                {
                    text = new StringBuilder();
                    text.AppendFormat("TARGET handle: 0x{0} ", m_ref.ToInt32().ToString("X"));
                    int threadId = AppDomain.GetCurrentThreadId();
                    text.AppendFormat(" in domain [{0}] and thread {1}", AppDomain.CurrentDomain.FriendlyName, threadId.ToString());
                    throw (new Exception(text.ToString(), e));
                }
                return (obj);
            }
        }

        /// <summary>
        /// The method Dispose disposes/frees the GCHandle that was allocated to keep the object from being garbage collected
        /// prior to flushing it from the ObjCache.
        /// </summary>
        /// <exception cref="System.Exception">A System.Exception is thrown if freeing the handle has an error during execution</exception>
        public void Dispose()
        {
            if (m_ref == IntPtr.Zero)
            {
                // nothing to do
            }
            else
            {
                GCHandle h;
                int threadId;
                StringBuilder text;
                h = (GCHandle)m_ref;
                try
                {
                    h.Free();
                }
                catch (Exception e)
                {
                    text = new StringBuilder();
                    text.AppendFormat("DISPOSE handle: 0x{0} ", m_ref.ToInt32().ToString("X"));
                    threadId = AppDomain.GetCurrentThreadId();
                    text.AppendFormat(" in domain [{0}] and thread {1}", AppDomain.CurrentDomain.FriendlyName, threadId.ToString());
                    throw (new System.Exception(text.ToString(), e));
                }
            }
        }

        public override int GetHashCode()
        {
            return (m_ref.GetHashCode());
        }

        /// <summary>
        /// Equality compares handle addresses, not targets. Two ObjectIds built from the same
        /// object by separate constructor calls hold different handles and compare unequal.
        /// </summary>
        public static bool operator ==(ObjectId a, ObjectId b)
        {
            return ((a.m_ref == b.m_ref));
        }

        public static bool operator !=(ObjectId a, ObjectId b)
        {
            return ((a.m_ref != b.m_ref));
        }

    }

    /// <summary>
    /// Per-dimension bounds. numElems is the element count of that dimension, and index arithmetic
    /// is relative to lBound.
    /// </summary>
    class ArrayBounds
    {
        public int lBound;
        public int uBound;
        public int numElems;
    }

    partial class LVConvert
    {
        // Reference Global Data 
        private int m_appDomain;
        private bool m_lvFreesCookies;
        private ArrayList m_cookieList;

        public LVConvert(int appDomain)
        {
            m_appDomain = appDomain;
            // LabVIEW is assumed to free cookies unless a caller clears this flag.
            m_lvFreesCookies = true;
            m_cookieList = new ArrayList();
        }

        unsafe public bool LVFreesCookies
        {
            set
            {
               m_lvFreesCookies = value;
            }

            get
            {
               return (m_lvFreesCookies);
            }
        }

        
        /// <summary>
        /// A null pLvData yields Zero with no handle allocated. Otherwise the caller owns the
        /// returned handle and must Dispose it. A conversion that produces null also yields Zero.
        /// </summary>
        unsafe public ObjectId ConvertToDNType(
               // reference parm
               // typeinfo parm
               void* pLvData, IlvTypeDescriptor* td, Type type)
        {
            if (pLvData == null)
            {
                // immediate return if there is no input
                return (ObjectId.Zero);
            }

            return (new ObjectId(ConvertToObject(pLvData, td, type)));
        }

        /// <summary>Returns whether the value returned from ConvertToDNType(ObjectId.???) would
        /// be affected by the ignoreCopyable parameter of PutDNType</summary>
        /// <param name="type">System.Type of the value</param>
        /// <returns>True if a copy of the value is created. Note that this
        /// method may return true in more cases than strictly necessary.</returns>
        static public bool CreatesCopy(Type type)
        {
            if (type == null)
            {
                throw (new ArgumentNullException("type"));
            }
            else if (type.IsPrimitive)
            {
                return (true);
            }
            else if (type.Equals(typeof(decimal)))
            {
                return (true);
            }
            else if (type.Equals(typeof(DateTime)))
            {
                return (true);
            }
            else if (type.Equals(typeof(String)))
            {
                return (true);
            }
            else if (type.IsArray)
            {
                return (true);
            }
            else if (type.IsEnum)
            {
                return (true);
            }

            return (false);
        }

        /// <summary> A Method to convert from Basic Types to object must be completed for each
        /// Basic Type. There are property types listed with each method to help
        /// diagnose marshalling problems
        /// </summary>
        static public uint FromUL(uint data)
        {
            return (data);
        }

        static public int FromIL(int data)
        {
            return (data);
        }

        static public byte FromUB(byte data)
        {
            return (data);
        }

        /// <summary>
        /// The value is taken as a single UTF-16 code unit with no validation, so a lone surrogate
        /// passes through unchanged.
        /// </summary>
        static public char FromChar(ushort data)
        {
            return ((char) data);
        }

        static public sbyte FromIB(sbyte data)
        {
            return (data);
        }

        static public ushort FromUW(ushort data)
        {
            return (data);
        }

        static public short FromIW(short data)
        {
            return (data);
        }

        static public ulong FromU64(ulong data)
        {
            return (data);
        }

        static public long FromI64(long data)
        {
            return (data);
        }

        static public float FromFS(float data)
        {
            return (data);
        }

        static public double FromFD(double data)
        {
            return (data);
        }
        
        /// <summary>
        /// new decimal(double) keeps at most 15 significant digits and throws OverflowException for
        /// NaN, infinities or values outside the decimal range. For example, 0.1 becomes 0.1m.
        /// </summary>
        static public decimal FromFDDec(double data)
        {
            return (new decimal(data));
        }

        /// <summary>
        /// Only the byte 1 maps to true. Any other nonzero code, such as 2 or 255, maps to false.
        /// </summary>
        static public bool FromBoolCode(byte data)
        {
            return (data == 1);
        }

        /// <summary>
        /// The bytes are decoded with the system ANSI code page. Exactly length bytes are read, so
        /// the source need not be NUL-terminated.
        /// </summary>
        unsafe static public string FromSubStringCode(SubStringRec* data)
        {
            // convert the (const) substring to a C# string
            return (new string((sbyte*)data->start, 0, data->length));
        }

        /// <summary>
        /// A null or non-path input yields an empty string, never null. The buffer from
        /// PathToCString is released in the finally block, even if building the string throws.
        /// </summary>
        unsafe static public string FromPathCode(PathRef* data)
        {
            byte** string_t;
            string dataPath;

            string_t = null;
            dataPath = null;
            try
            {
                // file paths are sent as pointers
                if (data != null && Module.FIsAPath(data) != (byte) 0) // Do not convert non/empty paths
                {
                    string_t = Module.PathToCString(data);
                    dataPath = new string((sbyte*)*string_t);
                }
                else
                {
                    dataPath = "";
                }
            }
            finally
            {
                // if the LabVIEW path was converted to a newly allocated string
                // release it from the LabVIEW manager
                if (string_t != null)
                {
                    Module.DSDisposeHandle(string_t);
                }
            }

            return (dataPath);
        }                  

        
        /// <summary>
        /// Odometer-style increment over a multi-dimensional index. With fromLeftMost the leftmost
        /// dimension changes fastest and a carry moves right; otherwise the rightmost changes
        /// fastest and a carry moves left. Example: numElems {2,3}, lBound 0, leftmost: {1,0}
        /// becomes {0,1}, and {1,1} becomes {0,2}.
        /// </summary>
        static private void IncIndices(int[] indices, int numDims, int curDim, ArrayBounds[] boundsArray,
                                        bool fromLeftMost)
        {

            if ((indices[curDim] - boundsArray[curDim].lBound) >= (boundsArray[curDim].numElems - 1))
            {
                // Move to dimension with remaining elments by incrementing indices to wrap around
                // current index to lBound and doing a carry on next index

                do
                {
                    // stop once the last dimension is reached
                    if (fromLeftMost)
                    {
                        // At the outermost dimension this returns without incrementing. So {1,2}
                        // in a {2,3} array becomes {0,2}, not a wrapped {0,0}. Callers must stop
                        // after the total element count rather than waiting for the indices to
                        // wrap.
                        if (curDim == (numDims - 1))
                            return;
                    }
                    else if (curDim == 0)
                        return;

                    indices[curDim] = boundsArray[curDim].lBound;

                    // Carry 
                    if (fromLeftMost)
                        curDim += 1;
                    else
                        curDim += -1;

                } while ((indices[curDim] - boundsArray[curDim].lBound) >= (boundsArray[curDim].numElems - 1));
            }
            indices[curDim] = indices[curDim] + 1;

        }

        
        /// <summary>
        /// Only arrayBounds[0].numElems is read, so the result is always one-dimensional. arrP must
        /// point to at least numElems elements of elementType. Element types without a branch here,
        /// such as Boolean or Decimal, return null.
        /// </summary>
        unsafe static private Array CopyToPrimativeArray(byte* arrP, Type elementType,
                                         ArrayBounds[] arrayBounds)
        {
            Array rarr = null;

            
            if (elementType.Equals(typeof(System.Int32)))
            {
                int[] pArray = null;

                pArray = new int[arrayBounds[0].numElems];
                pArray.Initialize();
                if (pArray != null)
                {
                    IntPtr pSrc = new IntPtr(arrP);
                    Marshal.Copy(pSrc, pArray, 0, pArray.Length);
                }
                rarr = pArray;
            }
            else if (elementType.Equals(typeof(System.UInt32)))
            {
                uint[] pArray = null;

                pArray = new uint[arrayBounds[0].numElems];
                pArray.Initialize();
                if (pArray != null)
                {
                    IntPtr pSrc = new IntPtr(arrP);
                    // The CLR lets a uint[] reference be treated as int[] because the element
                    // sizes match. The unsigned branches use this to reach Marshal.Copy overloads
                    // that exist only for signed types.
                    Marshal.Copy(pSrc, (int[])(object)pArray, 0, pArray.Length);
                }
                rarr = pArray;
            }
            else if (elementType.Equals(typeof(System.Double)))
            {
                double[] pArray = null;

                pArray = new double[arrayBounds[0].numElems];
                pArray.Initialize();
                if (pArray != null)
                {
                    IntPtr pSrc = new IntPtr(arrP);
                    Marshal.Copy(pSrc, pArray, 0, pArray.Length);
                }
                rarr = pArray;
            }
            else if (elementType.Equals(typeof(System.Single)))
            {
                float[] pArray = null;

                pArray = new float[arrayBounds[0].numElems];
                pArray.Initialize();
                if (pArray != null)
                {
                    IntPtr pSrc = new IntPtr(arrP);
                    Marshal.Copy(pSrc, pArray, 0, pArray.Length);
                }
                rarr = pArray;
            }
            else if (elementType.Equals(typeof(System.Int16)))
            {
                short[] pArray = null;

                pArray = new short[arrayBounds[0].numElems];
                pArray.Initialize();
                if (pArray != null)
                {
                    IntPtr pSrc = new IntPtr(arrP);
                    Marshal.Copy(pSrc, pArray, 0, pArray.Length);
                }
                rarr = pArray;                
            }
            else if (elementType.Equals(typeof(System.UInt16)))
            {
                UInt16[] pArray = null;

                pArray = new UInt16[arrayBounds[0].numElems];
                pArray.Initialize();
                if (pArray != null)
                {
                    IntPtr pSrc = new IntPtr(arrP);
                    Marshal.Copy(pSrc, (short[])(object)pArray, 0, pArray.Length);
                }
                rarr = pArray;                
            }
            else if (elementType.Equals(typeof(System.Int64)))
            {
                Int64[] pArray = null;

                pArray = new Int64[arrayBounds[0].numElems];
                pArray.Initialize();
                if (pArray != null)
                {
                    IntPtr pSrc = new IntPtr(arrP);
                    Marshal.Copy(pSrc, pArray, 0, pArray.Length);
                }
                rarr = pArray;   
            }
            else if (elementType.Equals(typeof(System.UInt64)))
            {
                UInt64[] pArray = null;

                pArray = new UInt64[arrayBounds[0].numElems];
                pArray.Initialize();
                if (pArray != null)
                {
                    IntPtr pSrc = new IntPtr(arrP);
                    Marshal.Copy(pSrc, (long[])(object)pArray, 0, pArray.Length);
                }
                rarr = pArray;
            }
            else if (elementType.Equals(typeof(System.Char)))
            {
                Char[] pArray = null;

                pArray = new Char[arrayBounds[0].numElems];
                pArray.Initialize();
                if (pArray != null)
                {
                    IntPtr pSrc = new IntPtr(arrP);
                    Marshal.Copy(pSrc, pArray, 0, pArray.Length);
                }
                rarr = pArray;
            }
            else if (elementType.Equals(typeof(System.Byte)))
            {
                Byte[] pArray = null;

                pArray = new Byte[arrayBounds[0].numElems];
                pArray.Initialize();
                if (pArray != null)
                {
                    IntPtr pSrc = new IntPtr(arrP);
                    Marshal.Copy(pSrc, pArray, 0, pArray.Length);
                }
                rarr = pArray;
            }
            else if (elementType.Equals(typeof(System.SByte)))
            {
                SByte[] pArray = null;

                pArray = new SByte[arrayBounds[0].numElems];
                pArray.Initialize();
                if (pArray != null)
                {
                    IntPtr pSrc = new IntPtr(arrP);
                    Marshal.Copy(pSrc, (byte[])(object)pArray, 0, pArray.Length);
                }
                rarr = pArray;
            }

            return (rarr);
        }
        
        
        /// <summary>
        /// Element 0 picks the branch, so pArray must hold at least one element. The result is
        /// false for non-primitive or unsupported element types, and for any array that is not a
        /// one-dimensional array of that exact element type. arrP must have room for pArray.Length
        /// elements.
        /// </summary>
        unsafe static private bool CopyFromPrimativeArray(Array pArray, byte* arrP)
        {
            Type elementType;
            bool ok = false;
            
            elementType = pArray.GetValue(0).GetType();
            
            if (elementType.IsPrimitive)
            {
                if (elementType.Equals(typeof(System.Int32)))
                {
                    int[] copyArray = pArray as int[];

                    if (copyArray != null)
                    {
                        IntPtr pDst = new IntPtr(arrP);
                        Marshal.Copy(copyArray, 0, pDst, copyArray.Length);
                        ok = true;
                    }
                }
                else if (elementType.Equals(typeof(System.UInt32)))
                {
                    uint[] copyArray = pArray as uint[];

                    if (copyArray != null)
                    {
                        IntPtr pDst = new IntPtr(arrP);
                        Marshal.Copy((int[])(object)copyArray, 0, pDst, copyArray.Length);
                        ok = true;
                    }
                }
                else if (elementType.Equals(typeof(System.Double)))
                {
                    double[] copyArray = pArray as double[];

                    if (copyArray != null)
                    {
                        IntPtr pDst = new IntPtr(arrP);
                        Marshal.Copy(copyArray, 0, pDst, copyArray.Length);
                        ok = true;
                    }
                }
                else if (elementType.Equals(typeof(System.Single)))
                {
                    float[] copyArray = pArray as float[];

                    if (copyArray != null)
                    {
                        IntPtr pDst = new IntPtr(arrP);
                        Marshal.Copy(copyArray, 0, pDst, copyArray.Length);
                        ok = true;
                    }
                }
                else if (elementType.Equals(typeof(System.Int16)))
                {
                    short[] copyArray = pArray as short[];

                    if (copyArray != null)
                    {
                        IntPtr pDst = new IntPtr(arrP);
                        Marshal.Copy(copyArray, 0, pDst, copyArray.Length);
                        ok = true;
                    }
                }
                else if (elementType.Equals(typeof(System.UInt16)))
                {
                    UInt16[] copyArray = pArray as UInt16[];

                    if (copyArray != null)
                    {
                        IntPtr pDst = new IntPtr(arrP);
                        Marshal.Copy((short[])(object)copyArray, 0, pDst, copyArray.Length);
                        ok = true;
                    }
                }
                else if (elementType.Equals(typeof(System.Int64)))
                {
                    Int64[] copyArray = pArray as Int64[];

                    if (copyArray != null)
                    {
                        IntPtr pDst = new IntPtr(arrP);
                        Marshal.Copy(copyArray, 0, pDst, copyArray.Length);
                        ok = true;
                    }
                }
                else if (elementType.Equals(typeof(System.UInt64)))
                {
                    UInt64[] copyArray = pArray as UInt64[];

                    if (copyArray != null)
                    {
                        IntPtr pDst = new IntPtr(arrP);
                        Marshal.Copy((long[])(object)copyArray, 0, pDst, copyArray.Length);
                        ok = true;
                    }
                }
                else if (elementType.Equals(typeof(System.Char)))
                {
                    Char[] copyArray = pArray as Char[];

                    if (copyArray != null)
                    {
                        IntPtr pDst = new IntPtr(arrP);
                        Marshal.Copy(copyArray, 0, pDst, copyArray.Length);
                        ok = true;
                    }
                }
                else if (elementType.Equals(typeof(System.Byte)))
                {
                    Byte[] copyArray = pArray as Byte[];

                    if (copyArray != null)
                    {
                        IntPtr pDst = new IntPtr(arrP);
                        Marshal.Copy(copyArray, 0, pDst, copyArray.Length);
                        ok = true;
                    }
                }
                else if (elementType.Equals(typeof(System.SByte)))
                {
                    SByte[] copyArray = pArray as SByte[];

                    if (copyArray != null)
                    {
                        IntPtr pDst = new IntPtr(arrP);
                        Marshal.Copy((byte[])(object)copyArray, 0, pDst, copyArray.Length);
                        ok = true;
                    }
                }
            }

            return (ok);
        }
    }

    public sealed partial class DNObjUtils
    {
        /// <summary>
        /// Load the specified assembly. If necessary this will save the assembly path for later use in the assembly resolver.
        /// </summary>
        /// <param name="assemblyName">Name of the assembly to load. This is a fully qualified name.</param>
        /// <param name="assemblyPath">If not null or empty, the path to the assembly is saved and associated with the assembly name</param>
        /// <returns>The loaded assembly, or null if it could not be loaded. If the specified assemblyName can not be loaded,
        /// this method will fail. On failure the returned assembly will be null.
        /// </returns>
        public static Assembly LoadAnAssembly(string assemblyName, string assemblyPath)
        {
            Assembly assembly = null;

            if (assemblyPath == null)
            {
                assemblyPath = "";
            }
            else
            {
                assemblyPath = assemblyPath.Trim();
            }

            if (assemblyName == null)
            {
                assemblyName = "";
            }
            else
            {
                assemblyName = assemblyName.Trim();
            }
            try
            {
                if (assemblyName.Length > 0)
                {
                    // The path is registered before Assembly.Load so the resolver can find it if
                    // Load raises AssemblyResolve. An empty name returns null without registering
                    // anything.
                    if (assemblyPath.Length > 0)
                    {
                        CompInfoAssemblyResolver.RegisterAssemblyPath(assemblyName, assemblyPath);
                    }
                    assembly = Assembly.Load(assemblyName);
                }
            }
            catch (Exception)
            {
                // we don't want error message from the failure to become confused with the
                // error from trying to use the class that should have been loaded. just set assembly to null so that a diagnostic
                // is returned that mentions the TYPE and perhaps the assembly path.
                assembly = null;
            }
            return (assembly);
        }

        public static unsafe string GetAssemblyPath(Assembly assembly)
        {
            string path = null;


            // GAC assemblies and mscorlib always return null. For the rest, CodeBase is a URI, and
            // only file URIs yield a path.
            if (!assembly.GlobalAssemblyCache && string.Compare(assembly.GetName().Name, "mscorlib", true) != 0)
            {
                // this is a hack. I know of no other way to get ahold of the assembly path, though.
                // the problem is that the Location string might not be an ASCII string.
                path = assembly.CodeBase;
                if (path != null)
                {
                    Uri uri = new Uri(path);
                    if (uri.IsFile)
                    {
                        // The round trip through an unmanaged UTF-16 buffer produces a separate
                        // copy of LocalPath. The buffer is freed straight after the copy.
                        ushort* unicodePath = ToUnicodeString(uri.LocalPath);
                        path = new string((char*)unicodePath);
                        FreeUnicodeString(unicodePath);
                    }
                    else
                    {
                        path = null;
                    }
                }
            }
            return (path);
        }

        /// <summary>
        /// Compare a type's fully qualified name and assembly name without considering the assembly version.
        /// </summary>
        /// <param name="full">Type to compare</param>
        /// <param name="typeName">Simple name of the type. This should include any namespaces.</param>
        /// <param name="assemblyName">Simple name of the assembly</param>
        /// <returns>True if the type's fullname matches the typeName and the type's assembly name matches the
        /// assemblyName.</returns>
        public static bool TypeEqualsIgnoreVersion(Type full, string typeName, string assemblyName)
        {
            // Compare the type names by value
            if (!string.Equals(typeName, full.FullName))
                return false;

            // string.Equals is ordinal and case-sensitive, so the type name must match FullName
            // exactly, including namespace and nesting.
            return AssemblyEqualsIgnoreVersion(full.Assembly, assemblyName);

        }

        /// <summary>
        /// Free memory used while retrieving information about a class.
        /// </summary>
        /// <param name="pTypeInfo">The address of a LVTypeInfo structure. All pointer members will be freed</param>
        unsafe public static void FreeTypeInfo(LVTypeInfo* pTypeInfo)
        {
            if (pTypeInfo != null)
            {
                ushort* busName, busNS, langType, langNS, asmName, asmVer;
                LVEnumInfo* enumPtr;

                busName = pTypeInfo->busName;
                busNS = pTypeInfo->busNS;
                langType = pTypeInfo->langType;
                langNS = pTypeInfo->langNS;
                asmName = pTypeInfo->asmName;
                asmVer = pTypeInfo->asmVersion;
                enumPtr = pTypeInfo->enumPtr;

                if (busName != null)
                {
                    FreeUnicodeString(busName);
                    pTypeInfo->busName = null;
                }
                if (busNS != null)
                {
                    FreeUnicodeString(busNS);
                    pTypeInfo->busNS = null;
                }
                if (langType != null)
                {
                    FreeUnicodeString(langType);
                    pTypeInfo->langType = null;
                }
                if (langNS != null)
                {
                    FreeUnicodeString(langNS);
                    pTypeInfo->langNS = null;
                }
                if (asmVer != null)
                {
                    FreeUnicodeString(asmVer);
                    pTypeInfo->asmVersion = null;
                }
                if (asmName != null)
                {
                    FreeUnicodeString(asmName);
                    pTypeInfo->asmName = null;
                }
                if (enumPtr != null)
                {
                    FreeLVEnumInfo(enumPtr);
                    pTypeInfo->enumPtr = null;
                }
            }
        }


        // BitConverter.ToString makes 02-4D for ToString[2]
        // This makes no sense for their intended purpose so
        // Ths is an alternative coding devevloped for the old Dnerrors.cpp which expects
        // a pure hex pair string
        unsafe static public string BytesToHexString(byte[] bytes)
        {
            int i;
            StringBuilder hexString = new StringBuilder(255);

            hexString.Length = 0;

            if (bytes != null && (bytes.Length > 0))
            {
                for(i = 0; i < bytes.Length; i++)
                {
                    hexString.Append(bytes[i].ToString("x2"));
                }
                return (hexString.ToString());
            }
            else
            {
                return("null");
            }
        }

        /// <summary>
        /// Only for memory obtained from the Module allocator. Buffers from the Marshal helpers in
        /// this class have their own free methods.
        /// </summary>
        unsafe public static void Free(void* arg)
        {
            if (arg != null)
            {
                Module.free(arg);
            }
        }

        /// <summary>
        /// Only for memory from Marshal.AllocHGlobal.
        /// </summary>
        unsafe public static void HFree(IntPtr arg)
        {
            if (arg != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(arg);
            }
        }

        /// <summary>
        /// Memory comes from the COM task allocator, so it must be released with FreeAnsiString,
        /// not Free or HFree. A null string yields a null pointer.
        /// </summary>
        unsafe public static sbyte* ToAnsiString(string arg)
        {
            IntPtr valueParam;

            valueParam = Marshal.StringToCoTaskMemAnsi(arg);		// get the ansi representation
            return ((sbyte *) (valueParam.ToPointer()));
        }

        unsafe public static void FreeAnsiString(sbyte* arg)
        {
            IntPtr valueParam;

            valueParam = (IntPtr) (void*) arg;
            Marshal.FreeCoTaskMem(valueParam);
        }

        /// <summary>
        /// Returns a NUL-terminated UTF-16 buffer from the COM task allocator. It must be released
        /// with FreeUnicodeString.
        /// </summary>
        unsafe public static ushort* ToUnicodeString(string arg)
        {
            IntPtr valueParam;

            valueParam = Marshal.StringToCoTaskMemUni(arg);		// get the wide rep
            return ((ushort *) (valueParam.ToPointer()));

        }

        unsafe public static void FreeUnicodeString(ushort* arg)
        {
            IntPtr valueParam;

            valueParam = (IntPtr)(void*)arg;
            Marshal.FreeCoTaskMem(valueParam);
        }

        /// <summary>
        /// The BSTR must be released with FreeBSTR. The CoTaskMem free routines do not handle it.
        /// </summary>
        public static IntPtr ToBSTR(string arg)
        {
            return (Marshal.StringToBSTR(arg));		// place this into a BSTR
        }

        public static void FreeBSTR(IntPtr arg)
        {
            Marshal.FreeBSTR(arg);
        }
    }

    /// <summary>
    /// Helper class used to resolve assembly names specified in the workspace by searching for
    /// associated paths saved by either the IDisplay::GetCompInfo or the LoadAnAssembly methods.
    /// This class binds over the assembly resolver.
    /// </summary>
    internal sealed class CompInfoAssemblyResolver
    {
        // because this resolver outlives the AppDomains that use it, the only object that it can hold
        // onto are instance of System.Object or subclasses thereof. that is why this uses string objects
        // instead of some custom class. note that if this did try to keep a custom class, the class will
        // not be available (assemblies are unloaded as soon as they are no longer in use).
        private static System.Collections.Hashtable m_pathRegistry = new System.Collections.Hashtable();

        /* This method is called once per process rather than once per AppDomain. This means
         *  that all AppDomains in a process share the same resolver and thus methods like
         * this to register cohersions between appDomain-specific state.  If each AppDomain had its own
         * way of knowing what assembly paths to try, all threads of all AppDomains would piggyback on
         * one anothers.
         */
        public static void RegisterAssemblyPath(string assemblyName, string assemblyPath)
        {
            // the registry only consumes lower case keys
            string key = assemblyName.ToLower();

            Monitor.Enter(m_pathRegistry);
            try
            {
                m_pathRegistry[key] = assemblyPath;
            }
            finally
            {
                Monitor.Exit(m_pathRegistry);
            }
        }

        public static Assembly Resolver(Object sender, ResolveEventArgs args)
        {
            string asmName;
            Assembly assembly = null;

            try
            {
                asmName = args.Name;
                if (asmName != null && asmName.Length > 0)
                {
                    asmName = asmName.Trim();
                    // The trailing comma restricts the match to this exact simple name. For
                    // example, "NationalInstruments.LabVIEW.Interop, ..." does not match and falls
                    // through to the path registry.
                    if (string.Compare(asmName.ToLower(), 0, "nationalinstruments.labview,",
                            0, "nationalinstruments.labview,".Length) == 0)
                    {
                        // The glue assembly is whichever one I happen to be in.
                        // This avoids failures if a second copy of NationalInstruments.LabVIEW is loaded.
                        assembly = Assembly.GetExecutingAssembly();
                    }
                    else
                    {
                        string asmNameL = asmName.ToLower();
                        string asmPath;

                        // Monitor is reentrant, so a nested resolve on the same thread triggered
                        // by LoadFrom does not deadlock on this lock.
                        Monitor.Enter(m_pathRegistry);
                        try
                        {
                            asmPath = m_pathRegistry[asmNameL] as string;
                            if (asmPath != null && asmPath.Length > 0)
                            {
                                // this is more robust than Assembly.Load, which could go looking through
                                // the device drivers for an assembly of the same name. its .Net version resolution is probably
                                // better, too.
                                assembly = Assembly.LoadFrom(asmPath);
                            }
                        }
                        finally
                        {
                            Monitor.Exit(m_pathRegistry);
                        }
                    }
                }
            }
            catch (Exception)
            {
                assembly = null;
                // no matter what the error is, it will be reported as an error to the managed app
                // and the diagnostic that we add here will not get lost.
            }
            return (assembly);
        }
    }
}
