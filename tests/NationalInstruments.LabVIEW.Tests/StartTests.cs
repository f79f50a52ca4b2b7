/*
 * Tests call entries of the native-style entry table through Call with a Slot, passing pointers to
 * locals as out-parameters, and check the returned codes and written values. A small assembly is
 * saved once to a fresh temp folder when the class initializes, and the tests that look up and
 * discover assemblies by path share it. In these tests 0 means success, while 3 and 4 also write a
 * non-null error handle.
 */
using System;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using NationalInstruments.LabVIEW;
using Xunit;
using static NationalInstruments.LabVIEW.Tests.Host;

namespace NationalInstruments.LabVIEW.Tests
{
    public unsafe class StartTests
    {
        // A .dll with a public class, saved outside the application's folders.
        private static readonly string DllPath = SaveAssembly();

        private static string SaveAssembly()
        {
            // The "N" format gives 32 hex digits without hyphens, so each run saves into its own
            // new folder.
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            AssemblyName name = new AssemblyName("DiscoverMe") { Version = new Version(1, 2, 3, 4) };
            AssemblyBuilder builder = AppDomain.CurrentDomain.DefineDynamicAssembly(name, AssemblyBuilderAccess.Save, folder);
            // The module's file name matches the one passed to Save, so the .dll lands at the
            // returned path.
            builder.DefineDynamicModule("DiscoverMe", "DiscoverMe.dll").DefineType("Discover.Me", TypeAttributes.Public).CreateType();
            builder.Save("DiscoverMe.dll");
            return Path.Combine(folder, "DiscoverMe.dll");
        }

        [Fact]
        public void InitializeFillsEverySlotWithACallableEntry()
        {
            // The table is expected to hold exactly 33 entries.
            Assert.Equal(33, Table.Length);
            Assert.All(Table, slot => Assert.NotEqual(IntPtr.Zero, slot));
            Assert.Equal(0, Call(Slot.CloseInstance, 0, 0));
            Assert.Equal(1, Call(Slot.ListAssembliesInGAC, IntPtr.Zero));
        }

        [Fact]
        public void LookupAssemblyNameGivesTheFullNameOfADll()
        {
            IntPtr bstr;
            Assert.Equal(0, Call(Slot.LookupAssemblyName, Str(DllPath), (IntPtr)(&bstr)));
            Assert.Equal("DiscoverMe, Version=1.2.3.4, Culture=neutral, PublicKeyToken=null", Marshal.PtrToStringBSTR(bstr));
        }

        [Fact]
        public void DiscoverAssemblyLoadsFromThePathAndReportsADifferentName()
        {
            string fullName = "DiscoverMe, Version=1.2.3.4, Culture=neutral, PublicKeyToken=null";
            LVAssembly found;
            int different = -1;
            // Asking by the exact full name should report the name as not different (0).
            Assert.Equal(0, Call(Slot.DiscoverAssembly, (IntPtr)Asm(fullName, DllPath), (IntPtr)(&found), (IntPtr)(&different)));
            Assert.Equal(fullName, Str(found.m_name));
            Assert.Equal(DllPath, Str(found.m_location));
            Assert.Equal(0, different);
            // Freeing clears both string fields to null, so found can be reused below.
            Assert.Equal(0, Call(Slot.FreeAssembly, (IntPtr)(&found)));
            Assert.True(found.m_name == null && found.m_location == null);

            // Asking by the short name loads the same file but reports its full name, so the flag
            // becomes 1.
            Assert.Equal(0, Call(Slot.DiscoverAssembly, (IntPtr)Asm("DiscoverMe", DllPath), (IntPtr)(&found), (IntPtr)(&different)));
            Assert.Equal(fullName, Str(found.m_name));
            Assert.Equal(1, different);
        }

        [Fact]
        public void AnUnknownTypeGivesError4WithAMessageHandle()
        {
            LStr** error = null;
            IntPtr bstr;
            // Mscorlib loads, but the type lookup fails, giving code 4.
            Assert.Equal(4, Call(Slot.GetRuntimeLicenseKey, (IntPtr)Mscorlib, Str("No.Such.Type"), (IntPtr)(&bstr), (IntPtr)(&error)));
            Assert.True(error != null);
        }

        [Fact]
        public void AnAssemblyThatCannotBeLoadedGivesError3WithAMessageHandle()
        {
            LStr** error = null;
            IntPtr bstr;
            // The assembly itself cannot be loaded, so the call fails with 3 before any type
            // lookup.
            Assert.Equal(3, Call(Slot.GetRuntimeLicenseKey, (IntPtr)Asm("No.Such.Assembly"), Str("No.Such.Type"), (IntPtr)(&bstr), (IntPtr)(&error)));
            Assert.True(error != null);
            LVAssembly found;
            int different;
            Assert.Equal(3, Call(Slot.DiscoverAssembly, (IntPtr)Asm("No.Such.Assembly"), (IntPtr)(&found), (IntPtr)(&different)));
        }
    }
}
