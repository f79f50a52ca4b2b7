/*
 * Declares sequential-layout structures whose field order fixes the binary layout shared with
 * native callers, plus the flag enums their flag fields use. Most lists pair a count with a
 * pointer to that many entries. LVMethList instead holds an array of slot pointers, and LVMethInfo
 * holds pointers to parameters. The empty structs exist only as pointer targets.
 */
using System;
using System.Runtime.InteropServices;

// The native contract between LabVIEW and this assembly: the structures LabVIEW passes in and
// takes back. Strings are UTF-16, NUL-terminated (DNObjUtils.ToUnicodeString); blocks come from
// DNObjUtils.Malloc/Calloc and go back through DNObjUtils.Free.

[StructLayout(LayoutKind.Sequential)]
public unsafe struct LVAssembly
{
    public ushort* m_name;
    /// <summary>
    /// Null when the assembly is given by name only, as Program passes it for type assemblies.
    /// </summary>
    public ushort* m_location;
}

[StructLayout(LayoutKind.Sequential)]
public unsafe struct LVAssemblyList
{
    public int m_numAssemblies;
    public LVAssembly* m_assemblies;
}

[StructLayout(LayoutKind.Sequential)]
public unsafe struct LVAssemblyInfo
{
    public ushort* nameChars;
    public ushort* pathChars;
    public int m_numNameSpaces;
    public LVNamespaceInfo* m_nameSpaces;
}

[StructLayout(LayoutKind.Sequential)]
public unsafe struct LVNamespaceInfo
{
    public ushort* m_name;
    public int m_numClasses;
    public LVClassInfo* m_classes;
}

[StructLayout(LayoutKind.Sequential)]
public unsafe struct LVClassInfo
{
    public ushort* m_name;
    public int m_flags;
}

[StructLayout(LayoutKind.Sequential)]
public unsafe struct LVTypeInfo
{
    /// <summary>
    /// Program joins busNS and busName into a dotted type name and builds an LVAssembly from
    /// asmName when passing values of this type.
    /// </summary>
    public int kind;
    public int rank;
    public ushort* busName;
    public ushort* busNS;
    public ushort* langType;
    public ushort* langNS;
    public ushort* asmName;
    public ushort* asmVersion;
    public LVEnumInfo* enumPtr;
}

[StructLayout(LayoutKind.Sequential)]
public unsafe struct LVEnumInfo
{
    public int m_numItems;
    /// <summary>
    /// Parallel arrays of m_numItems entries: name i goes with value i.
    /// </summary>
    public ushort** m_names;
    public long* m_values;
}

[StructLayout(LayoutKind.Sequential)]
public unsafe struct LVParamInfo
{
    public ushort* m_paramName;
    public int m_paramFlags;
    /// <summary>
    /// Embedded by value, so each parameter record carries a whole LVTypeInfo; LVMethInfo reaches
    /// these records through m_params, an array of pointers.
    /// </summary>
    public LVTypeInfo m_paramType;
}

[StructLayout(LayoutKind.Sequential)]
public unsafe struct LVMethInfo
{
    public ushort* m_name;
    public int m_flags;
    public LVTypeInfo m_returnType;
    public int m_numParams;
    public LVParamInfo** m_params;
}

[StructLayout(LayoutKind.Sequential)]
public unsafe struct LVMethList
{
    public int m_listHandle;    // number of slots filled
    public void* m_pArray;      // LVMethInfo* slots
}

[StructLayout(LayoutKind.Sequential)]
public unsafe struct LVPropInfo
{
    public ushort* m_name;
    public int m_flags;
    public LVTypeInfo m_type;
}

[StructLayout(LayoutKind.Sequential)]
public unsafe struct LVPropList
{
    public int m_numProps;
    public LVPropInfo* m_props;
}

[StructLayout(LayoutKind.Sequential)]
public unsafe struct LVEventInfo
{
    public ushort* m_name;
    public int m_flags;
    public LVTypeInfo m_handlerType;
}

[StructLayout(LayoutKind.Sequential)]
public unsafe struct LVEventList
{
    public int m_numEvents;
    public LVEventInfo* m_events;
}

// LabVIEW string: a count, then cnt bytes starting at str.
[StructLayout(LayoutKind.Sequential)]
public struct LStr
{
    public int cnt;
    /// <summary>
    /// Only the first byte is declared; the rest follow in the same block, so sizeof(LStr) does not
    /// cover the text. Program reads the count at offset 0 and the bytes from offset 4.
    /// </summary>
    public byte str;
}

[StructLayout(LayoutKind.Sequential)]
public unsafe struct SubStringRec
{
    public byte* start;
    public int length;
}

// Header of LabVIEW's flattened type descriptor; the type's own data follows it.
[StructLayout(LayoutKind.Sequential)]
public struct IlvTypeDescriptor
{
    /// <summary>
    /// Program's string descriptor sets this to 4, the size of this header alone.
    /// </summary>
    public short size;
    public short typeCode;
}

[StructLayout(LayoutKind.Sequential)]
public struct Int128
{
    /// <summary>
    /// The value is high times 2^64 plus low, with the sign carried by high.
    /// </summary>
    public ulong low;
    public long high;
}

// Only pointed to.
public struct PathRef { }
public struct LVContext { }
public struct LvVariant { }
public struct HICON__ { }
public struct IUnknown { }

namespace NationalInstruments.LabVIEW
{
    [Flags]
    public enum MethodFlags
    {
        /// <summary>
        /// Program's Static constant tests this bit in m_flags.
        /// </summary>
        Static = 1
    }

    [Flags]
    public enum ParameterFlags
    {
        IsIn = 1,
        IsOut = 2,
        IsRetVal = 4,
        IsLcid = 8,
        IsOptional = 16,
        DNObject = 32
    }

    public enum MethodInvokeType
    {
        FromVI = 0,
        /// <summary>
        /// Program passes FromScript for static methods and FromVI otherwise.
        /// </summary>
        FromScript = 1
    }

    [Flags]
    public enum PropertyFlags
    {
        CanRead = 1,
        CanWrite = 2,
        Static = 4,
        Field = 8
    }

    [Flags]
    public enum ClassFlags
    {
        Control = 1,
        Creatable = 2,
        Interface = 4,
        Enum = 8,
        ValueType = 16
    }
}
