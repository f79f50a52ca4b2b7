/*
 * Round-trips values between native flattened data and managed objects through ConvertToDNType and
 * ConvertToLVType. TD and ArrayTD build type descriptors, Handle and LStr build native handles
 * through DSNewHandle, and Content reads a handle's bytes back. A test writes a managed value out
 * with ToLV, reads it in with ToDN, and compares the bytes or values. Objects cross the boundary
 * as ObjectId integers.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using NationalInstruments.LabVIEW;
using Xunit;
using static NationalInstruments.LabVIEW.Tests.Host;

namespace NationalInstruments.LabVIEW.Tests
{
    public unsafe class ConvertTests
    {
        [DllImport("LabVIEW")] private static extern IntPtr DSNewHandle(uint size);
        [DllImport("LabVIEW")] private static extern int FTextToPath(byte[] text, int length, IntPtr* path);

        // Flattened type descriptors: int16 size, int16 type code, then an array's dimensions and element.
        private static byte[] TD(int code)
        {
            // Only codes below 256 fit, since the high byte of the code is written as 0; for
            // example, TD(0x30) gives 04 00 30 00.
            return new byte[] { 4, 0, (byte)code, 0 };
        }

        private static byte[] ArrayTD(short dims, byte[] element)
        {
            // The header is 6 zero bytes plus 4 per dimension, followed by the element descriptor.
            // For example, ArrayTD(1, TD(0x0A)) is 10 + 4 = 14 bytes, so the size field becomes
            // 14.
            byte[] td = new byte[6 + 4 * dims].Concat(element).ToArray();
            BitConverter.GetBytes((short)td.Length).CopyTo(td, 0);
            // The array code goes in the type-code field and the dimension count right after it;
            // the per-dimension slots stay zero.
            BitConverter.GetBytes((short)0x40).CopyTo(td, 2);
            BitConverter.GetBytes(dims).CopyTo(td, 4);
            return td;
        }

        private static IntPtr Handle(byte[] content)
        {
            // DSNewHandle returns a pointer to a pointer to the block, so the bytes are copied
            // through the inner pointer read with ReadIntPtr.
            IntPtr handle = DSNewHandle((uint)content.Length);
            Marshal.Copy(content, 0, Marshal.ReadIntPtr(handle), content.Length);
            return handle;
        }

        private static byte[] Content(IntPtr handle, int length)
        {
            byte[] content = new byte[length];
            Marshal.Copy(Marshal.ReadIntPtr(handle), content, 0, length);
            return content;
        }

        private static IntPtr LStr(string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            // A native string here is an int32 byte count followed by the UTF-8 bytes, with no
            // terminator. For example, "ü" gives 02 00 00 00 C3 BC.
            return Handle(BitConverter.GetBytes(bytes.Length).Concat(bytes).ToArray());
        }

        /// <summary>
        /// Returns the entry's code without asserting, so failure tests can check it. The result id
        /// is turned back into an object even on failure, and err is read as the message. A null
        /// type is passed as a zero pointer.
        /// </summary>
        private static int ToDN(byte[] td, void* data, string type, out object value, out string error)
        {
            int id = 0;
            LStr** err = null;
            // The descriptor array is pinned for the call, since the entry reads it through pTd.
            fixed (byte* pTd = td)
            {
                int code = Call(Slot.ConvertToDNType, (IntPtr)data, (IntPtr)pTd, (IntPtr)Mscorlib, type == null ? IntPtr.Zero : Str(type), (IntPtr)(&id), (IntPtr)(&err));
                value = new ObjectId(id).Target;
                error = Text(err);
                return code;
            }
        }

        private static object ToDN(byte[] td, void* data, string type = null)
        {
            object value;
            string error;
            Assert.Equal(0, ToDN(td, data, type, out value, out error));
            return value;
        }

        /// <summary>
        /// freeData is passed on to the entry. When it is nonzero and the call succeeds, the id
        /// variable must come back 0.
        /// </summary>
        private static int ToLV(object value, byte[] td, void* data, int freeData, out string error)
        {
            int id = new ObjectId(value).ToNative();
            LStr** err = null;
            fixed (byte* pTd = td)
            {
                int code = Call(Slot.ConvertToLVType, (IntPtr)(&id), (IntPtr)data, (IntPtr)pTd, freeData, (IntPtr)(&err));
                error = Text(err);
                if (code == 0 && freeData != 0)
                    Assert.Equal(0, id); // disposed after writing
                return code;
            }
        }

        /// <summary>
        /// Passes freeData 1 and expects success.
        /// </summary>
        private static void ToLV(object value, byte[] td, void* data)
        {
            string error;
            Assert.Equal(0, ToLV(value, td, data, 1, out error));
        }

        [Fact]
        public void NumbersAndBooleansComeBackEqual()
        {
            // Each value pairs by index with a type code below. Each is written out, read back as
            // an equal boxed value of the same type, and written again to the same bytes.
            object[] natural = { (sbyte)-5, (short)-300, -70000, -5000000000L, (byte)200, (ushort)60000, 4000000000u, 18000000000000000000ul, 1.5f, -2.25, true };
            int[] codes = { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 0x21 };
            for (int i = 0; i < codes.Length; i++)
            {
                // A ulong gives an 8-byte zeroed buffer, large enough for every scalar here.
                // Narrower writes leave the upper bytes zero, so the two buffers compare exactly.
                ulong data = 0, back = 0;
                ToLV(natural[i], TD(codes[i]), &data);
                object value = ToDN(TD(codes[i]), &data);
                Assert.Equal(natural[i], value);
                ToLV(value, TD(codes[i]), &back);
                Assert.Equal(data, back);
            }
        }

        [Fact]
        public void EnumsDecimalsAndCharsAreMadeWhenTheTypeAsks()
        {
            // The type name decides the managed type. The 32-bit value 5 becomes DayOfWeek.Friday
            // under two different codes, the double 2.5 becomes 2.5m, and the 16-bit 65 becomes
            // 'A'.
            uint friday = 5;
            Assert.Equal(DayOfWeek.Friday, ToDN(TD(0x17), &friday, "System.DayOfWeek"));
            Assert.Equal(DayOfWeek.Friday, ToDN(TD(0x03), &friday, "System.DayOfWeek"));
            double dbl = 2.5;
            Assert.Equal(2.5m, ToDN(TD(0x0A), &dbl, "System.Decimal"));
            ushort u16 = 'A';
            Assert.Equal('A', ToDN(TD(0x06), &u16, "System.Char"));

            uint back = 0;
            // Going the other way, an enum is written as its number (Saturday gives 6) and a char
            // as its code (65.0 for 'A').
            ToLV(DayOfWeek.Saturday, TD(0x17), &back);
            Assert.Equal(6u, back);
            double code = 0;
            ToLV('A', TD(0x0A), &code);
            Assert.Equal(65.0, code);
        }

        [Fact]
        public void AStringWithNonAsciiTextComesBackEqual()
        {
            // Reading the UTF-8 text gives the same string. Writing the string into a fresh handle
            // must give byte-identical content, including the 4-byte count.
            IntPtr handle = LStr("Grüße, ∑ 42");
            Assert.Equal("Grüße, ∑ 42", ToDN(TD(0x30), &handle));
            IntPtr back = IntPtr.Zero;
            ToLV("Grüße, ∑ 42", TD(0x30), &back);
            int length = Marshal.ReadInt32(Marshal.ReadIntPtr(handle));
            Assert.Equal(Content(handle, 4 + length), Content(back, 4 + length));

            // An empty string is written with a count of 0.
            ToLV("", TD(0x30), &back);
            Assert.Equal(0, Marshal.ReadInt32(Marshal.ReadIntPtr(back)));
        }

        [Fact]
        public void APathComesBackEqual()
        {
            byte[] text = Encoding.UTF8.GetBytes("/tmp/Grüße/data.txt");
            IntPtr path = IntPtr.Zero, back = IntPtr.Zero;
            // FTextToPath builds a native path from UTF-8 text. The path is read as a string, and
            // a path written from that string reads back the same, so non-ASCII names survive both
            // ways.
            Assert.Equal(0, FTextToPath(text, text.Length, &path));
            Assert.Equal("/tmp/Grüße/data.txt", ToDN(TD(0x32), &path));
            ToLV("/tmp/Grüße/data.txt", TD(0x32), &back);
            Assert.Equal("/tmp/Grüße/data.txt", ToDN(TD(0x32), &back));
        }

        [Fact]
        public void ArraysComeBackEqual()
        {
            // 1-D DBL: the size, then the elements from offset 8.
            byte[] dbl = new byte[] { 3, 0, 0, 0, 0, 0, 0, 0 }.Concat(new[] { 1.5, -2.0, 3.25 }.SelectMany(BitConverter.GetBytes)).ToArray();
            // back starts as a zero handle; after ToLV it holds a handle the entry created.
            IntPtr handle = Handle(dbl), back = IntPtr.Zero;
            Assert.Equal(new[] { 1.5, -2.0, 3.25 }, ToDN(ArrayTD(1, TD(0x0A)), &handle));
            ToLV(new[] { 1.5, -2.0, 3.25 }, ArrayTD(1, TD(0x0A)), &back);
            Assert.Equal(dbl, Content(back, dbl.Length));

            // 2-D I32, row by row.
            byte[] i32 = new[] { 2, 3, 1, 2, 3, 4, 5, 6 }.SelectMany(BitConverter.GetBytes).ToArray();
            handle = Handle(i32);
            // The two leading int32 values are the dimension sizes 2 and 3, giving a 2×3 int[,]
            // filled in row order: 1 2 3, then 4 5 6.
            int[,] matrix = (int[,])ToDN(ArrayTD(2, TD(0x03)), &handle);
            Assert.Equal(new[,] { { 1, 2, 3 }, { 4, 5, 6 } }, matrix);
            back = IntPtr.Zero;
            ToLV(matrix, ArrayTD(2, TD(0x03)), &back);
            Assert.Equal(i32, Content(back, i32.Length));

            // 1-D strings: element handles from offset 8.
            byte[] strings = new byte[] { 2, 0, 0, 0, 0, 0, 0, 0 }.Concat(new[] { LStr("a"), LStr("ü") }.SelectMany(h => BitConverter.GetBytes(h.ToInt64()))).ToArray();
            handle = Handle(strings);
            Assert.Equal(new[] { "a", "ü" }, ToDN(ArrayTD(1, TD(0x30)), &handle));
            // Writing three strings over the existing two-element handle must leave a handle that
            // reads back as three.
            ToLV(new[] { "b", "c", "d" }, ArrayTD(1, TD(0x30)), &handle);
            Assert.Equal(new[] { "b", "c", "d" }, ToDN(ArrayTD(1, TD(0x30)), &handle));

            // Booleans go element by element; an empty array has size 0.
            back = IntPtr.Zero;
            ToLV(new[] { true, false }, ArrayTD(1, TD(0x21)), &back);
            // The int32 count 2 is followed by one byte per boolean: 02 00 00 00 01 00.
            Assert.Equal(new byte[] { 2, 0, 0, 0, 1, 0 }, Content(back, 6));
            ToLV(new double[0], ArrayTD(1, TD(0x0A)), &back);
            Assert.Equal(new double[0], ToDN(ArrayTD(1, TD(0x0A)), &back));
        }

        [Fact]
        public void ARefnumCookieGivesBackTheSameObject()
        {
            StringBuilder builder = new StringBuilder();
            uint cookie = 0;
            // A refnum stores a nonzero 32-bit cookie. Reading that cookie gives back the very
            // same object, with or without a type name.
            ToLV(builder, TD(0x70), &cookie);
            Assert.NotEqual(0u, cookie);
            Assert.Same(builder, ToDN(TD(0x70), &cookie));
            Assert.Same(builder, ToDN(TD(0x70), &cookie, "System.Text.StringBuilder"));
        }

        [Fact]
        public void AValueOfTheWrongKindGivesAnErrorAndMessage()
        {
            string error;
            int data = 0;
            // freeData 0 keeps the ids alive. A class instance where a number is wanted gives 1172
            // with the class name in the message. An int where a string is wanted also gives 1172,
            // and 300 under code 0x05 gives an Overflow message.
            Assert.Equal(1172, ToLV(new StringBuilder(), TD(0x03), &data, 0, out error));
            Assert.Contains("System.Text.StringBuilder", error);
            Assert.Equal(1172, ToLV(3, TD(0x30), &data, 0, out error));
            Assert.Equal(1172, ToLV(300, TD(0x05), &data, 0, out error));
            Assert.Contains("Overflow", error);

            object value;
            // Reading a number as System.String and reading under code 0x50 also give 1172; an
            // unknown cookie only has to give some nonzero code.
            Assert.Equal(1172, ToDN(TD(0x03), &data, "System.String", out value, out error));
            Assert.Contains("System.String", error);
            Assert.Equal(1172, ToDN(TD(0x50), &data, null, out value, out error));
            uint cookie = 12345;
            Assert.NotEqual(0, ToDN(TD(0x70), &cookie, null, out value, out error));
        }
    }
}
