/*
 * Allocates unmanaged blocks, one of them zero-filled, and describes a .NET type to LabVIEW by
 * filling an LVTypeInfo record with wide strings, an array rank and a type code. For enums it also
 * builds a zero-filled LVEnumInfo block of item names and 64-bit values. FreeLVEnumInfo releases
 * that enum block in the reverse order: each name, then the name and value arrays, then the block
 * itself.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;

namespace NationalInstruments.LabVIEW
{
    public sealed partial class DNObjUtils
    {
        unsafe public static void* Malloc(uint size)
        {
            // Returns the block from Module.malloc as it is, without clearing its contents.
            return (Module.malloc(size));
        }

        unsafe public static void* Calloc(uint size)
        {
            byte* block = (byte*)Module.malloc(size);
            // Clears the block byte by byte after allocating it, so all size bytes read as zero; a
            // size of 0 runs no iterations.
            for (uint i = 0; i < size; i++)
            {
                block[i] = 0;
            }
            return (block);
        }

        /// <summary>
        /// Compare an assembly's simple name with the simple name in assemblyName, whatever its version.
        /// </summary>
        public static bool AssemblyEqualsIgnoreVersion(Assembly assembly, string assemblyName)
        {
            return string.Equals(assembly.GetName().Name, new AssemblyName(assemblyName).Name, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Describe a type to LabVIEW. The element is the type less by-ref and less one array level.
        /// </summary>
        /// <param name="type">The type to describe</param>
        /// <param name="pTypeInfo">Filled here; freed by FreeTypeInfo</param>
        unsafe public static void FillTypeInfo(Type type, LVTypeInfo* pTypeInfo)
        {
            // Strips one by-ref level, so a ref int[] parameter is described as int[].
            Type element = type.IsByRef ? type.GetElementType() : type;
            pTypeInfo->rank = 0;
            if (element.IsArray)
            {
                // Only one array level is removed: int[,] gives rank 2 with element int, but
                // int[][] gives rank 1 with element int[].
                pTypeInfo->rank = element.GetArrayRank();
                element = element.GetElementType();
            }
            // Holds the System.TypeCode of the element, so an enum reports its underlying integer
            // code and any class or nested array reports Object.
            pTypeInfo->kind = (int)Type.GetTypeCode(element);
            // The bus fields describe the declared type, array and by-ref included, while the lang
            // fields describe the element.
            pTypeInfo->busName = ToUnicodeString(DNReflect.NestedName(type));
            pTypeInfo->busNS = ToUnicodeString(type.Namespace);
            pTypeInfo->langType = ToUnicodeString(DNReflect.NestedName(element));
            pTypeInfo->langNS = ToUnicodeString(element.Namespace);
            pTypeInfo->asmName = ToUnicodeString(type.Assembly.FullName);
            pTypeInfo->asmVersion = ToUnicodeString(type.Assembly.GetName().Version.ToString());
            pTypeInfo->enumPtr = null;
            if (element.IsEnum)
            {
                string[] names = Enum.GetNames(element);
                Array values = Enum.GetValues(element);
                // The enum block and both of its arrays come from Calloc, so any slot the loop
                // does not set reads as zero.
                LVEnumInfo* pEnumInfo = (LVEnumInfo*)Calloc((uint)sizeof(LVEnumInfo));
                pEnumInfo->m_numItems = names.Length;
                pEnumInfo->m_names = (ushort**)Calloc((uint)(names.Length * sizeof(IntPtr)));
                pEnumInfo->m_values = (long*)Calloc((uint)(names.Length * sizeof(long)));
                for (int i = 0; i < names.Length; i++)
                {
                    object value = values.GetValue(i);
                    pEnumInfo->m_names[i] = ToUnicodeString(names[i]);
                    // Values of a UInt64-based enum go through an unchecked cast, so values above
                    // long.MaxValue wrap instead of overflowing Convert.ToInt64; ulong.MaxValue is
                    // stored as -1.
                    pEnumInfo->m_values[i] = Type.GetTypeCode(element) == TypeCode.UInt64 ?
                        unchecked((long)Convert.ToUInt64(value)) : Convert.ToInt64(value);
                }
                pTypeInfo->enumPtr = pEnumInfo;
            }
        }

        unsafe public static void FreeLVEnumInfo(LVEnumInfo* pEnumInfo)
        {
            // Walks m_numItems names, so that count must still match the arrays that FillTypeInfo
            // built.
            for (int i = 0; i < pEnumInfo->m_numItems; i++)
            {
                FreeUnicodeString(pEnumInfo->m_names[i]);
            }
            Free(pEnumInfo->m_names);
            Free(pEnumInfo->m_values);
            Free(pEnumInfo);
        }
    }
}
