/*
 * Drives object creation, method, property and field calls, down-casts, IUnknown round trips,
 * closing and license keys through the table. Objects cross as integer ids: Id registers a managed
 * object and Target looks one up. The helpers pass arrays of ids and per-argument flags to the
 * entries. EventTests also uses Invoke to fire an event.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using NationalInstruments.LabVIEW;
using Xunit;
using static NationalInstruments.LabVIEW.Tests.Host;

namespace NationalInstruments.LabVIEW.Tests
{
    /// <summary>
    /// Mode records the license usage mode current at construction, which the license test reads to
    /// see the context Create ran under. Fail always throws with the message boom.
    /// </summary>
    public class Sample
    {
        public int Count;
        public static string Label;
        public LicenseUsageMode Mode = LicenseManager.CurrentContext.UsageMode;
        public void Fail() { throw new InvalidOperationException("boom"); }
    }

    public unsafe class ObjectTests
    {
        private static readonly LVAssembly* Tests = Asm(typeof(Sample).Assembly.FullName);
        /// <summary>
        /// The tests use FromVI for instance calls and FromScript for static ones. In, Out and
        /// RetVal are separate bits for per-argument flags.
        /// </summary>
        private const int FromVI = 0, FromScript = 1, In = 1, Out = 2, RetVal = 4;

        private static int Id(object value) { return new ObjectId(value).ToNative(); }
        private static object Target(int id) { return new ObjectId(id).Target; }

        /// <summary>
        /// Every argument is marked In and passed as its object id. designtime is passed straight
        /// through, and the new instance's id is returned once code 0 is asserted.
        /// </summary>
        private static int Create(int designtime, LVAssembly* asm, string type, out string error, params object[] args)
        {
            int[] flags = args.Select(a => In).ToArray();
            int[] data = args.Select(Id).ToArray();
            int instance = 0;
            LStr** err = null;
            fixed (int* pFlags = flags, pData = data)
            {
                int code = Call(Slot.CreateInstanceInDomain, designtime, (IntPtr)asm, Str(type), args.Length, (IntPtr)pFlags, (IntPtr)pData, (IntPtr)(&instance), (IntPtr)(&err));
                error = Text(err);
                Assert.Equal(0, code);
            }
            return instance;
        }

        // Parameters are mscorlib types; data holds object IDs in and out.
        internal static int Invoke(int invokeType, LVAssembly* asm, string type, int id, string method, string[] types, int[] flags, int[] data, out string error)
        {
            // types, flags and data run in parallel, with one slot per parameter plus one for a
            // value flagged RetVal. Every slot's assembly is Mscorlib, so only mscorlib types can
            // be named.
            IntPtr* assemblies = stackalloc IntPtr[types.Length];
            IntPtr* names = stackalloc IntPtr[types.Length];
            for (int i = 0; i < types.Length; i++)
            {
                assemblies[i] = (IntPtr)Mscorlib;
                names[i] = Str(types[i]);
            }
            LStr** err = null;
            fixed (int* pFlags = flags, pData = data)
            {
                // The entry writes Out and RetVal ids back into data through the pinned pointer,
                // so callers read results from their own array afterwards.
                int code = Call(Slot.InvokeMethod, invokeType, (IntPtr)asm, Str(type), id, Str(method), types.Length, (IntPtr)assemblies, (IntPtr)names, (IntPtr)pFlags, (IntPtr)pData, (IntPtr)(&err));
                error = Text(err);
                return code;
            }
        }

        private static int Property(int invokeType, LVAssembly* asm, string type, int id, string name, string propType, int get, ref int param, out string error)
        {
            LStr** err = null;
            // A ref parameter cannot have its address taken without pinning, so a local copy is
            // passed by address and copied back. With get 1 the entry writes an id into it; with 0
            // it reads the id to store.
            int value = param;
            int code = Call(Slot.InvokeProperty, invokeType, (IntPtr)asm, Str(type), id, Str(name), (IntPtr)(&value), (IntPtr)Mscorlib, Str(propType), get, (IntPtr)(&err));
            param = value;
            error = Text(err);
            return code;
        }

        private static int Field(int invokeType, int id, string name, int get, ref int param)
        {
            LStr** err = null;
            int value = param;
            // Fields are looked up only on Sample in this test assembly, and unlike Property the
            // error text is not read.
            int code = Call(Slot.GetSetField, invokeType, (IntPtr)Tests, Str(typeof(Sample).FullName), id, Str(name), (IntPtr)(&value), get, (IntPtr)(&err));
            param = value;
            return code;
        }

        [Fact]
        public void CreateAndInvokeMethodsOnAStringBuilder()
        {
            string error;
            int builder = Create(0, Mscorlib, "System.Text.StringBuilder", out error, "abc");
            int[] data = { Id(" def"), 0 };
            // Append returns the builder itself, so the RetVal id must lead to the same object.
            Assert.Equal(0, Invoke(FromVI, Mscorlib, "System.Text.StringBuilder", builder, "Append", new[] { "System.String", "System.Text.StringBuilder" }, new[] { In, RetVal }, data, out error));
            Assert.Same(Target(builder), Target(data[1]));
            data = new[] { 0 };
            Assert.Equal(0, Invoke(FromVI, Mscorlib, "System.Text.StringBuilder", builder, "ToString", new[] { "System.String" }, new[] { RetVal }, data, out error));
            Assert.Equal("abc def", Target(data[0]));
        }

        [Fact]
        public void AStaticMethodHandsBackOutValuesAndItsReturnValue()
        {
            string error;
            int[] data = { Id("42"), 0, 0 };
            // The instance id is 0 for this static call; the Out slot gets the parsed 42 and the
            // RetVal slot true.
            Assert.Equal(0, Invoke(FromScript, Mscorlib, "System.Int32", 0, "TryParse", new[] { "System.String", "System.Int32&", "System.Boolean" }, new[] { In, Out, RetVal }, data, out error));
            Assert.Equal(42, Target(data[1]));
            Assert.Equal(true, Target(data[2]));
        }

        [Fact]
        public void CreateInstanceRunsUnderTheAskedLicenseContextAndGivesValueTypesTheirDefault()
        {
            string error;
            LicenseContext before = LicenseManager.CurrentContext;
            // designtime 1 and 0 show up in Sample.Mode, and afterwards the current license
            // context must be the same object as before. With no arguments, a value type gives its
            // default, Guid.Empty.
            Assert.Equal(LicenseUsageMode.Designtime, ((Sample)Target(Create(1, Tests, typeof(Sample).FullName, out error))).Mode);
            Assert.Equal(LicenseUsageMode.Runtime, ((Sample)Target(Create(0, Tests, typeof(Sample).FullName, out error))).Mode);
            Assert.Same(before, LicenseManager.CurrentContext);
            Assert.Equal(Guid.Empty, Target(Create(0, Mscorlib, "System.Guid", out error)));
        }

        [Fact]
        public void PropertiesAndFieldsAreReadAndWritten()
        {
            string error;
            int builder = Create(0, Mscorlib, "System.Text.StringBuilder", out error, "abc");
            int param = 0;
            // get 1 reads Length into param as the id of 3; get 0 stores the id of 100 into
            // Capacity.
            Assert.Equal(0, Property(FromVI, Mscorlib, "System.Text.StringBuilder", builder, "Length", "System.Int32", 1, ref param, out error));
            Assert.Equal(3, Target(param));
            param = Id(100);
            Assert.Equal(0, Property(FromVI, Mscorlib, "System.Text.StringBuilder", builder, "Capacity", "System.Int32", 0, ref param, out error));
            Assert.Equal(100, ((StringBuilder)Target(builder)).Capacity);
            Assert.Equal(0, Property(FromScript, Mscorlib, "System.Environment", 0, "NewLine", "System.String", 1, ref param, out error));
            Assert.Equal(Environment.NewLine, Target(param));

            Sample sample = new Sample();
            param = Id(7);
            // Count is written and read on an instance, and Label through id 0 with FromScript.
            Assert.Equal(0, Field(FromVI, Id(sample), "Count", 0, ref param));
            Assert.Equal(7, sample.Count);
            Assert.Equal(0, Field(FromVI, Id(sample), "Count", 1, ref param));
            Assert.Equal(7, Target(param));
            param = Id("static");
            Assert.Equal(0, Field(FromScript, 0, "Label", 0, ref param));
            Assert.Equal(0, Field(FromScript, 0, "Label", 1, ref param));
            Assert.Equal("static", Target(param));
        }

        [Fact]
        public void ErrorsComeBackWithTheirCodeAndMessage()
        {
            string error;
            // An exception inside the invoked method gives 1172 with a message holding both the
            // exception text and the method name. Unknown methods, properties and fields give
            // 1058.
            Assert.Equal(1172, Invoke(FromVI, Tests, typeof(Sample).FullName, Id(new Sample()), "Fail", new string[0], new int[0], new int[0], out error));
            Assert.Contains("boom", error);
            Assert.Contains("Fail", error);
            Assert.Equal(1058, Invoke(FromVI, Tests, typeof(Sample).FullName, Id(new Sample()), "NoSuchMethod", new string[0], new int[0], new int[0], out error));
            int param = 0;
            Assert.Equal(1058, Property(FromVI, Mscorlib, "System.Text.StringBuilder", Id(new StringBuilder()), "NoSuchProperty", "System.Int32", 1, ref param, out error));
            Assert.NotNull(error);
            Assert.Equal(1058, Field(FromVI, Id(new Sample()), "NoSuchField", 1, ref param));
        }

        [Fact]
        public void DownCastCloseAndIUnknown()
        {
            int builder = Id(new StringBuilder());
            int ok = -1;
            LStr** err = null;
            // The entry writes 1 when the object can be treated as the named type and 0 otherwise:
            // a StringBuilder is an Object but not a String.
            Assert.Equal(0, Call(Slot.IsDownCastOK, builder, (IntPtr)Mscorlib, Str("System.Object"), (IntPtr)(&ok), (IntPtr)(&err)));
            Assert.Equal(1, ok);
            Assert.Equal(0, Call(Slot.IsDownCastOK, builder, (IntPtr)Mscorlib, Str("System.String"), (IntPtr)(&ok), (IntPtr)(&err)));
            Assert.Equal(0, ok);

            IntPtr unknown;
            int back = 0;
            // GetIUnknownForObject followed by GetObjectForIUnknown must lead back to the same
            // managed object.
            Assert.Equal(0, Call(Slot.GetIUnknownForObject, builder, (IntPtr)(&unknown), (IntPtr)(&err)));
            Assert.Equal(0, Call(Slot.GetObjectForIUnknown, unknown, (IntPtr)(&back), (IntPtr)(&err)));
            Assert.Same(Target(builder), Target(back));

        }

        /// <summary>
        /// NoInlining keeps the StringBuilder local inside this frame, so the test method's frame
        /// holds no reference that would keep it alive across GC.Collect.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static int NewId(out WeakReference weak)
        {
            object value = new StringBuilder("closed");
            weak = new WeakReference(value);
            return Id(value);
        }

        [Fact]
        public void ACloseInstanceLetsTheObjectGo()
        {
            WeakReference weak;
            int id = NewId(out weak);
            // Before CloseInstance, the registered id alone keeps the object alive through a
            // collection; after CloseInstance it must be collectable.
            GC.Collect();
            Assert.True(weak.IsAlive);
            Assert.Equal(0, Call(Slot.CloseInstance, id, 1));
            GC.Collect();
            GC.WaitForPendingFinalizers();
            Assert.False(weak.IsAlive);
        }

        [Fact]
        public void ARuntimeLicenseKeySetForATypeIsReadBack()
        {
            LStr** err = null;
            // The key goes in as a BSTR and is read back as a BSTR for the same type name.
            IntPtr key = Marshal.StringToBSTR("key-123");
            Assert.Equal(0, Call(Slot.SetRuntimeLicenseKey, (IntPtr)Mscorlib, Str("System.Text.StringBuilder"), key, (IntPtr)(&err)));
            IntPtr read;
            Assert.Equal(0, Call(Slot.GetRuntimeLicenseKey, (IntPtr)Mscorlib, Str("System.Text.StringBuilder"), (IntPtr)(&read), (IntPtr)(&err)));
            Assert.Equal("key-123", Marshal.PtrToStringBSTR(read));
        }
    }
}
