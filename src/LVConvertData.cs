/*
 * Converts between LabVIEW data in memory and .NET objects, guided by a flattened type descriptor
 * whose low byte names the LabVIEW type. ConvertToObject reads scalars through From* helpers,
 * strings and paths from LabVIEW handles, arrays element by element through ToArray, and refnums
 * by resolving a cookie to its object. It then checks or casts the result against the requested
 * type. ConvertToLVType and ToLVData go the other way: they convert numbers with range checks,
 * create or resize handles through the LabVIEW memory manager, and allocate refnum cookies. Array
 * conversion recurses through the element descriptor, with a bulk copy when primitive element
 * types match.
 */
using System;
using System.Text;

namespace NationalInstruments.LabVIEW
{
    /// <summary>
    /// Conversion of LabVIEW data, described by its flattened type descriptor, to .NET objects and back.
    /// Strings, arrays and paths live in the LabVIEW memory manager; refnums are cookies.
    /// </summary>
    partial class LVConvert
    {
        // LabVIEW type codes
        private enum LVTypeCode
        {
            I8 = 0x01, I16 = 0x02, I32 = 0x03, I64 = 0x04, U8 = 0x05, U16 = 0x06, U32 = 0x07, U64 = 0x08,
            SGL = 0x09, DBL = 0x0A, EnumU8 = 0x15, EnumU16 = 0x16, EnumU32 = 0x17, Boolean = 0x21,
            String = 0x30, Path = 0x32, Array = 0x40, Refnum = 0x70
        }

        unsafe private static LVTypeCode TypeCodeOf(IlvTypeDescriptor* td)
        {
            // Only the low 8 bits of typeCode name the type; the upper bits are ignored.
            return ((LVTypeCode)(td->typeCode & 0xFF));
        }

        // An array descriptor: header, int16 dimension count, int32 size per dimension, element descriptor.
        unsafe private static short NumDims(IlvTypeDescriptor* td)
        {
            // The dimension count sits right after the fixed header, so td + 1 skips exactly
            // sizeof(IlvTypeDescriptor) bytes.
            return (*(short*)(td + 1));
        }

        unsafe private static IlvTypeDescriptor* ElementTD(IlvTypeDescriptor* td)
        {
            // For a 2D array, the element descriptor starts 2 + 2 * 4 = 10 bytes after the header;
            // for 1D it starts 6 bytes after.
            return ((IlvTypeDescriptor*)((byte*)(td + 1) + sizeof(short) + NumDims(td) * sizeof(int)));
        }

        // Bytes that one value of the descriptor takes in LabVIEW's data.
        unsafe private static int DataSize(IlvTypeDescriptor* td)
        {
            // Strings, paths and arrays are stored as one handle pointer, which is IntPtr.Size
            // bytes (8 in a 64-bit process). A refnum is a 4-byte cookie, and any unlisted code
            // throws.
            switch (TypeCodeOf(td))
            {
                case LVTypeCode.I8: case LVTypeCode.U8: case LVTypeCode.EnumU8: case LVTypeCode.Boolean: return (1);
                case LVTypeCode.I16: case LVTypeCode.U16: case LVTypeCode.EnumU16: return (2);
                case LVTypeCode.I32: case LVTypeCode.U32: case LVTypeCode.EnumU32: case LVTypeCode.SGL: case LVTypeCode.Refnum: return (4);
                case LVTypeCode.I64: case LVTypeCode.U64: case LVTypeCode.DBL: return (8);
                case LVTypeCode.String: case LVTypeCode.Path: case LVTypeCode.Array: return (IntPtr.Size);
            }
            throw (new NotSupportedException(string.Format("LabVIEW type 0x{0:X2} is not supported", (int)TypeCodeOf(td))));
        }

        // The .NET type a descriptor converts to when no type is asked for.
        unsafe private static Type NaturalType(IlvTypeDescriptor* td)
        {
            // The enum codes map to their unsigned storage types, because the descriptor alone
            // names no .NET enum; Refnum and any other unlisted code fall back to object.
            switch (TypeCodeOf(td))
            {
                case LVTypeCode.I8: return (typeof(sbyte));
                case LVTypeCode.I16: return (typeof(short));
                case LVTypeCode.I32: return (typeof(int));
                case LVTypeCode.I64: return (typeof(long));
                case LVTypeCode.U8: case LVTypeCode.EnumU8: return (typeof(byte));
                case LVTypeCode.U16: case LVTypeCode.EnumU16: return (typeof(ushort));
                case LVTypeCode.U32: case LVTypeCode.EnumU32: return (typeof(uint));
                case LVTypeCode.U64: return (typeof(ulong));
                case LVTypeCode.SGL: return (typeof(float));
                case LVTypeCode.DBL: return (typeof(double));
                case LVTypeCode.Boolean: return (typeof(bool));
                case LVTypeCode.String: case LVTypeCode.Path: return (typeof(string));
                case LVTypeCode.Array:
                    Type element = NaturalType(ElementTD(td));
                    // Rank 1 uses MakeArrayType() to get a vector such as int[]; MakeArrayType(1)
                    // would give the non-vector type int[*]. Nested arrays recurse through
                    // ElementTD.
                    return (NumDims(td) == 1 ? element.MakeArrayType() : element.MakeArrayType(NumDims(td)));
            }
            return (typeof(object));
        }

        // Where the elements start in an array handle: after the sizes, at the next multiple
        // of the element size, at most 8.
        private static int ElementOffset(int numDims, int elementSize)
        {
            // Rounds the header of int32 lengths up to the alignment. One dimension of doubles
            // gives (4 + 7) / 8 * 8 = 8; two dimensions of int16 give (8 + 1) / 2 * 2 = 8; three
            // dimensions of doubles give 16.
            int align = Math.Min(elementSize, 8);
            return ((numDims * sizeof(int) + align - 1) / align * align);
        }

        unsafe private static bool IsPrimativeCopy(Type elementType, IlvTypeDescriptor* elementTd, int numDims)
        {
            // Bulk copy applies only to 1D arrays of a primitive other than bool whose type equals
            // the descriptor's natural type, or to char against U16. int[] against I32 qualifies;
            // long[] against I32, or any enum array, goes element by element.
            return (numDims == 1 && elementType.IsPrimitive && elementType != typeof(bool) &&
                (elementType == NaturalType(elementTd) || (elementType == typeof(char) && TypeCodeOf(elementTd) == LVTypeCode.U16)));
        }

        private static InvalidCastException WrongKind(object value, LVTypeCode typeCode)
        {
            return (new InvalidCastException(string.Format("Cannot convert {0} to LabVIEW type 0x{1:X2}",
                value == null ? "null" : value.GetType().FullName, (int)typeCode)));
        }

        /// <summary>
        /// Convert the LabVIEW data at pLvData to an object of the given type, or of its natural type when type is null.
        /// </summary>
        unsafe public object ConvertToObject(void* pLvData, IlvTypeDescriptor* td, Type type)
        {
            // A by-ref type is replaced by its element, so ref int converts like int.
            if (type != null && type.IsByRef)
            {
                type = type.GetElementType();
            }
            LVTypeCode typeCode = TypeCodeOf(td);
            object value;
            switch (typeCode)
            {
                case LVTypeCode.I8: value = FromIB(*(sbyte*)pLvData); break;
                case LVTypeCode.I16: value = FromIW(*(short*)pLvData); break;
                case LVTypeCode.I32: value = FromIL(*(int*)pLvData); break;
                case LVTypeCode.I64: value = FromI64(*(long*)pLvData); break;
                case LVTypeCode.U8: case LVTypeCode.EnumU8: value = FromUB(*(byte*)pLvData); break;
                case LVTypeCode.U16: case LVTypeCode.EnumU16:
                    // A char is returned straight away, skipping the type check at the end.
                    if (type == typeof(char))
                        return (FromChar(*(ushort*)pLvData));
                    value = FromUW(*(ushort*)pLvData);
                    break;
                case LVTypeCode.U32: case LVTypeCode.EnumU32: value = FromUL(*(uint*)pLvData); break;
                case LVTypeCode.U64: value = FromU64(*(ulong*)pLvData); break;
                case LVTypeCode.SGL: value = FromFS(*(float*)pLvData); break;
                case LVTypeCode.DBL:
                    // A decimal is likewise returned straight away, without reaching the final
                    // check.
                    if (type == typeof(decimal))
                        return (FromFDDec(*(double*)pLvData));
                    value = FromFD(*(double*)pLvData);
                    break;
                case LVTypeCode.Boolean: value = FromBoolCode(*(byte*)pLvData); break;
                case LVTypeCode.String:
                    {
                        // A string value is a handle to an LStr, a count followed by bytes; a null
                        // handle reads as zero-length text.
                        LStr** hString = *(LStr***)pLvData;
                        SubStringRec text;
                        text.start = (hString == null) ? null : &(*hString)->str;
                        text.length = (hString == null) ? 0 : (*hString)->cnt;
                        value = FromSubStringCode(&text);
                        break;
                    }
                case LVTypeCode.Path: value = FromPathCode(*(PathRef**)pLvData); break;
                // The requested type is passed on so that ToArray can choose the element type from
                // it.
                case LVTypeCode.Array: value = ToArray(*(byte***)pLvData, td, type); break;
                case LVTypeCode.Refnum:
                    {
                        int appDomain, objectId;
                        // A nonzero error means the cookie names no live object, and it becomes a
                        // DNError.
                        int err = Module.DNGetClassInstanceFromCookie(null, *(uint*)pLvData, &appDomain, &objectId);
                        if (err != 0)
                            throw (new DNError(err, "The .NET refnum is not valid"));
                        value = new ObjectId(objectId).Target;
                        break;
                    }
                default:
                    throw (new NotSupportedException(string.Format("LabVIEW type 0x{0:X2} is not supported", (int)typeCode)));
            }

            // The value is returned unchanged when no type is asked for, when it is null, or when
            // it already fits; an I32 asked for as object passes because a boxed int is an object.
            if (type == null || value == null || type.IsInstanceOfType(value))
                return (value);
            // Integer codes up to U64 and the three enum codes may become a .NET enum: U16 value 3
            // with type DayOfWeek gives Wednesday. SGL to an enum falls through to the cast error.
            if (type.IsEnum && (typeCode <= LVTypeCode.U64 || typeCode >= LVTypeCode.EnumU8 && typeCode <= LVTypeCode.EnumU32))
                return (Enum.ToObject(type, value));
            throw (new InvalidCastException(string.Format("Cannot convert LabVIEW type 0x{0:X2} to {1}", (int)typeCode, type.FullName)));
        }

        unsafe private Array ToArray(byte** hArray, IlvTypeDescriptor* td, Type type)
        {
            int numDims = NumDims(td);
            IlvTypeDescriptor* elementTd = ElementTD(td);
            int elementSize = DataSize(elementTd);
            // The element type comes from the requested array type when one is given, else from
            // the descriptor.
            Type elementType = (type != null && type.IsArray) ? type.GetElementType() : NaturalType(elementTd);

            int[] lengths = new int[numDims];
            ArrayBounds[] bounds = new ArrayBounds[numDims];
            int total = 1;
            for (int i = 0; i < numDims; i++)
            {
                // The handle starts with one int32 length per dimension. A null handle gives zero
                // lengths, so total is 0 and an empty array results.
                lengths[i] = (hArray == null) ? 0 : ((int*)*hArray)[i];
                bounds[i] = new ArrayBounds();
                bounds[i].numElems = lengths[i];
                bounds[i].uBound = lengths[i] - 1;
                total *= lengths[i];
            }
            byte* elements = (hArray == null) ? null : *hArray + ElementOffset(numDims, elementSize);

            // Requiring total > 0 keeps the bulk path away from the null elements pointer of a
            // null handle.
            if (total > 0 && IsPrimativeCopy(elementType, elementTd, numDims))
                return (CopyToPrimativeArray(elements, elementType, bounds));

            // CreateInstance with these lengths makes a zero-based array; each element is
            // converted by recursing into ConvertToObject, so nested arrays, strings and refnums
            // convert too.
            Array array = Array.CreateInstance(elementType, lengths);
            int[] indices = new int[numDims];
            for (int k = 0; k < total; k++)
            {
                // Element k is read at k * elementSize and stored at indices, which IncIndices
                // advances from the last dimension after each store.
                array.SetValue(ConvertToObject(elements + k * elementSize, elementTd, elementType), indices);
                IncIndices(indices, numDims, numDims - 1, bounds, false);
            }
            return (array);
        }

        /// <summary>
        /// Write the object behind pDNDataObject into the LabVIEW data at pLvData; with freeData the ID is disposed after.
        /// </summary>
        unsafe public void ConvertToLVType(ref ObjectId pDNDataObject, void* pLvData, IlvTypeDescriptor* td, int freeData)
        {
            // Conversion runs first; only afterwards, and only when freeData is nonzero, is the ID
            // disposed and the caller's ID set to ObjectId.Zero.
            ToLVData(pDNDataObject.Target, pLvData, td);
            if (freeData != 0)
            {
                pDNDataObject.Dispose();
                pDNDataObject = ObjectId.Zero;
            }
        }

        unsafe private void ToLVData(object value, void* pLvData, IlvTypeDescriptor* td)
        {
            LVTypeCode typeCode = TypeCodeOf(td);
            // Strings, paths, arrays and refnums are handled first, because they write handles or
            // cookies rather than numbers.
            if (typeCode == LVTypeCode.String)
            {
                // null is accepted and written as empty text; any value that is not a string
                // throws InvalidCastException.
                if (value != null && !(value is string))
                    throw (WrongKind(value, typeCode));
                *(LStr***)pLvData = ToLStr((string)value, *(LStr***)pLvData);
                return;
            }
            if (typeCode == LVTypeCode.Path)
            {
                if (value != null && !(value is string))
                    throw (WrongKind(value, typeCode));
                // The text is encoded with Encoding.Default and parsed by FTextToPath into the
                // path handle at pLvData, while fixed pins the bytes for the native call.
                byte[] text = Encoding.Default.GetBytes(value == null ? "" : (string)value);
                fixed (byte* pText = text)
                {
                    int err = Module.FTextToPath(pText, text.Length, (PathRef**)pLvData);
                    if (err != 0)
                        throw (new DNError(err, "Cannot convert the text to a LabVIEW path"));
                }
                return;
            }
            if (typeCode == LVTypeCode.Array)
            {
                if (value != null && !(value is Array))
                    throw (WrongKind(value, typeCode));
                FromArray((Array)value, (byte***)pLvData, td);
                return;
            }
            if (typeCode == LVTypeCode.Refnum)
            {
                // A null object writes cookie 0; otherwise a new ObjectId for the object gets a
                // cookie allocated in m_appDomain.
                uint cookie = 0;
                if (value != null)
                {
                    int err = Module.DNAllocCookieForObject(m_appDomain, new ObjectId(value).ToNative(), 0, &cookie);
                    if (err != 0)
                        throw (new DNError(err, "Cannot make a refnum for the .NET object"));
                }
                *(uint*)pLvData = cookie;
                return;
            }

            // Numbers and Booleans: any .NET number, enum, char or Boolean, converted in range.
            TypeCode valueCode = (value == null) ? TypeCode.Empty : Type.GetTypeCode(value.GetType());
            // Only TypeCode values from Boolean through Decimal pass: bool, char, every integer
            // type, float, double, decimal, and enums through their underlying code. null,
            // DateTime, string and other objects throw.
            if (valueCode < TypeCode.Boolean || valueCode > TypeCode.Decimal)
                throw (WrongKind(value, typeCode));
            // A char is widened to ushort first, because Convert throws for char to double,
            // single, decimal or bool.
            if (value is char)
                value = (ushort)(char)value;
            switch (typeCode)
            {
                // Convert checks the range and throws OverflowException, as for 300 into I8. It
                // rounds floating values to the nearest integer with ties to even, so 2.5 into I32
                // writes 2.
                case LVTypeCode.I8: *(sbyte*)pLvData = Convert.ToSByte(value); break;
                case LVTypeCode.I16: *(short*)pLvData = Convert.ToInt16(value); break;
                case LVTypeCode.I32: *(int*)pLvData = Convert.ToInt32(value); break;
                case LVTypeCode.I64: *(long*)pLvData = Convert.ToInt64(value); break;
                case LVTypeCode.U8: case LVTypeCode.EnumU8: *(byte*)pLvData = Convert.ToByte(value); break;
                case LVTypeCode.U16: case LVTypeCode.EnumU16: *(ushort*)pLvData = Convert.ToUInt16(value); break;
                case LVTypeCode.U32: case LVTypeCode.EnumU32: *(uint*)pLvData = Convert.ToUInt32(value); break;
                case LVTypeCode.U64: *(ulong*)pLvData = Convert.ToUInt64(value); break;
                case LVTypeCode.SGL: *(float*)pLvData = Convert.ToSingle(value); break;
                case LVTypeCode.DBL: *(double*)pLvData = Convert.ToDouble(value); break;
                // Writes byte 1 or 0; any nonzero number counts as true.
                case LVTypeCode.Boolean: *(byte*)pLvData = (byte)(Convert.ToBoolean(value) ? 1 : 0); break;
                default:
                    throw (new NotSupportedException(string.Format("LabVIEW type 0x{0:X2} is not supported", (int)typeCode)));
            }
        }

        unsafe private void FromArray(Array array, byte*** phArray, IlvTypeDescriptor* td)
        {
            int numDims = NumDims(td);
            // A non-null array must have the same rank as the descriptor, or WrongKind is thrown.
            if (array != null && array.Rank != numDims)
                throw (WrongKind(array, LVTypeCode.Array));
            IlvTypeDescriptor* elementTd = ElementTD(td);
            int elementSize = DataSize(elementTd);

            ArrayBounds[] bounds = new ArrayBounds[numDims];
            int total = 1;
            for (int i = 0; i < numDims; i++)
            {
                bounds[i] = new ArrayBounds();
                // Lower bounds are kept, so an array that is not zero-based is read from its first
                // index.
                bounds[i].lBound = (array == null) ? 0 : array.GetLowerBound(i);
                bounds[i].numElems = (array == null) ? 0 : array.GetLength(i);
                bounds[i].uBound = bounds[i].lBound + bounds[i].numElems - 1;
                total *= bounds[i].numElems;
            }

            int offset = ElementOffset(numDims, elementSize);
            // The size is the aligned header plus the packed elements; three doubles in 1D need 8
            // + 24 = 32 bytes.
            uint size = (uint)(offset + total * elementSize);
            // A null handle is replaced by one from DSNewHClr; an existing handle is resized by
            // DSSetHSzClr, and a nonzero result throws OutOfMemoryException.
            if (*phArray == null)
            {
                *phArray = Module.DSNewHClr(size);
            }
            else if (Module.DSSetHSzClr(*phArray, size) != 0)
            {
                throw (new OutOfMemoryException());
            }

            // The header gets each dimension's length, which ToArray reads back the same way.
            byte* data = **phArray;
            for (int i = 0; i < numDims; i++)
            {
                ((int*)data)[i] = bounds[i].numElems;
            }
            // With total 0, including a null array, only the lengths are written, so the
            // right-hand side never touches a null array. If CopyFromPrimativeArray returns false,
            // the element loop runs instead.
            if (total == 0 || (IsPrimativeCopy(array.GetType().GetElementType(), elementTd, numDims) &&
                CopyFromPrimativeArray(array, data + offset)))
                return;

            int[] indices = new int[numDims];
            for (int i = 0; i < numDims; i++)
            {
                // Indices start at each dimension's lower bound, matching the bounds that
                // IncIndices steps within.
                indices[i] = bounds[i].lBound;
            }
            for (int k = 0; k < total; k++)
            {
                // Each element recurses into ToLVData at its own slot, so nested strings, paths
                // and arrays write their handles into the slot.
                ToLVData(array.GetValue(indices), data + offset + k * elementSize, elementTd);
                IncIndices(indices, numDims, numDims - 1, bounds, false);
            }
        }

        /// <summary>
        /// Put text into a LabVIEW string handle: the one given, resized, or a new one when it is null.
        /// </summary>
        unsafe static public LStr** ToLStr(string data, LStr** hString)
        {
            // null becomes empty text; the bytes come from Encoding.Default with no terminator
            // added.
            byte[] text = Encoding.Default.GetBytes(data == null ? "" : data);
            // An LStr block is an int32 count followed by the bytes, so "abc" needs 4 + 3 = 7
            // bytes.
            uint size = (uint)(sizeof(int) + text.Length);
            // A null handle gets a new one from DSNewHandle; an existing one is resized, and a
            // nonzero result throws.
            if (hString == null)
            {
                hString = (LStr**)Module.DSNewHandle(size);
            }
            else if (Module.DSSetHSzClr(hString, size) != 0)
            {
                throw (new OutOfMemoryException());
            }
            (*hString)->cnt = text.Length;
            fixed (byte* pText = text)
            {
                // Copies the pinned bytes into str. The handle may be new, so it is returned for
                // the caller to store back, as ToLVData does.
                Module.MoveBlock(pText, &(*hString)->str, (uint)text.Length);
            }
            return (hString);
        }
    }
}
