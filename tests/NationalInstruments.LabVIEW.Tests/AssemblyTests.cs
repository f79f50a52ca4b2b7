/*
 * Checks the entries that list assemblies. Each test passes the address of a null list pointer and
 * lets the entry fill it. It then reads the names through Names and hands the same address to
 * FreeAssemblyList, which must return 0 and set the pointer back to null.
 */
using System;
using System.Linq;
using NationalInstruments.LabVIEW;
using Xunit;
using static NationalInstruments.LabVIEW.Tests.Host;

namespace NationalInstruments.LabVIEW.Tests
{
    public unsafe class AssemblyTests
    {
        /// <summary>
        /// Turns each of the m_numAssemblies wide-string names into a managed string, in list
        /// order; an empty list gives an empty array.
        /// </summary>
        private static string[] Names(LVAssemblyList* list)
        {
            return Enumerable.Range(0, list->m_numAssemblies).Select(i => Str(list->m_assemblies[i].m_name)).ToArray();
        }

        [Fact]
        public void ListAssembliesInGACListsMonosGAC()
        {
            LVAssemblyList* list = null;
            Assert.Equal(0, Call(Slot.ListAssembliesInGAC, (IntPtr)(&list)));
            string[] names = Names(list);
            // Counts the folders two levels under the Mono GAC root, one per assembly version, and
            // expects exactly that many listed names.
            int folders = System.IO.Directory.GetDirectories("/usr/lib/mono/gac").Sum(d => System.IO.Directory.GetDirectories(d).Length);
            Assert.Equal(folders, names.Length);
            Assert.Contains("System.Xml, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089", names);
            Assert.Contains(WindowsForms, names);
            Assert.Equal(0, Call(Slot.FreeAssemblyList, (IntPtr)(&list)));
            Assert.True(list == null);
        }

        [Fact]
        public void GetReferencedAssembliesListsWhatAnAssemblyReferences()
        {
            LVAssemblyList* list = null;
            Assert.Equal(0, Call(Slot.GetReferencedAssemblies, (IntPtr)Asm(WindowsForms), (IntPtr)(&list)));
            // Keeps only the simple name before the first comma, so version, culture and key do
            // not matter to the checks.
            string[] names = Names(list).Select(n => n.Split(',')[0]).ToArray();
            Assert.Contains("mscorlib", names);
            Assert.Contains("System", names);
            Assert.Contains("System.Drawing", names);
            Assert.Equal(0, Call(Slot.FreeAssemblyList, (IntPtr)(&list)));
            Assert.True(list == null);
        }
    }
}
