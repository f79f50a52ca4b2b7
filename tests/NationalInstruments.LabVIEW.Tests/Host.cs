/*
 * Acts as the caller of the function table for all the tests. Its static constructor has
 * CrossDomainServer.Initialize fill a native table of 33 entry pointers, which are copied into
 * Table once. Call maps a Slot to a table entry, widens the arguments to IntPtr, and invokes the
 * entry through a generated calli. Str, Asm and Text convert strings and assembly descriptors
 * between managed and native form.
 */
using System;
using System.Linq;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using System.Text;
using NationalInstruments.LabVIEW;

namespace NationalInstruments.LabVIEW.Tests
{
    // Plays LabVIEW: starts the assembly once and calls its entries through the function table.
    public static unsafe class Host
    {
        /// <summary>
        /// A slot's numeric value is its index into Table, so member order must match the table's
        /// entry order; the 33 members match the 33 entries.
        /// </summary>
        public enum Slot
        {
            ListAssembliesInGAC, GetReferencedAssemblies, FreeAssemblyList, DiscoverAssembly, FreeAssembly,
            LookupAssemblyName, ListClassesInAssembly, FreeNamespaceArray, GetClassInfo, FreeLVClassInfo,
            ListMethodsInClass, FreeLVMethList, ListPropsInClass, FreeLVPropList, ListEventsInClass,
            FreeLVEventList, ClassInheritsFrom, GetIconForType, GetRuntimeLicenseKey, SetRuntimeLicenseKey,
            CreateInstanceInDomain, InvokeProperty, GetSetField, InvokeMethod, RegisterEvent,
            GetTypeInfoForObject, FreeLVTypeInfo, GetIUnknownForObject, GetObjectForIUnknown,
            ConvertToDNType, ConvertToLVType, IsDownCastOK, CloseInstance
        }

        // Every entry returns an int and takes at most 11 integer or pointer arguments; extra
        // arguments are ignored by the callee under the C calling convention. The call is a native
        // one, through the pointer (calli), as LabVIEW makes it.
        private delegate int Caller(IntPtr entry, IntPtr a0, IntPtr a1, IntPtr a2, IntPtr a3, IntPtr a4,
            IntPtr a5, IntPtr a6, IntPtr a7, IntPtr a8, IntPtr a9, IntPtr a10);

        private static readonly Caller CallEntry = MakeCaller();

        /// <summary>
        /// Emits a method that pushes arguments 1 to 11, then the entry pointer from argument 0,
        /// and performs a cdecl calli with eleven IntPtr parameters returning int.
        /// </summary>
        private static Caller MakeCaller()
        {
            Type[] args = new Type[12];
            for (int i = 0; i < args.Length; i++)
                args[i] = typeof(IntPtr);
            DynamicMethod method = new DynamicMethod("CallEntry", typeof(int), args, typeof(Host).Module);
            ILGenerator il = method.GetILGenerator();
            for (short i = 1; i < args.Length; i++)
                il.Emit(OpCodes.Ldarg, i);
            il.Emit(OpCodes.Ldarg_0);
            il.EmitCalli(OpCodes.Calli, CallingConvention.Cdecl, typeof(int), args.Skip(1).ToArray());
            il.Emit(OpCodes.Ret);
            return (Caller)method.CreateDelegate(typeof(Caller));
        }

        public static readonly IntPtr[] Table = new IntPtr[33];

        static Host()
        {
            // Initialize gets 1 as its first argument and writes the entry pointers into this
            // buffer, which is then copied into Table.
            IntPtr table = Marshal.AllocHGlobal(Table.Length * IntPtr.Size);
            new CrossDomainServer().Initialize(1, table);
            Marshal.Copy(table, Table, 0, Table.Length);
        }

        public static int Call(Slot slot, params object[] args)
        {
            IntPtr[] a = new IntPtr[11];
            for (int i = 0; i < args.Length; i++)
                a[i] = args[i] is IntPtr ? (IntPtr)args[i] : new IntPtr(Convert.ToInt64(args[i]));
            return CallEntry(Table[(int)slot], a[0], a[1], a[2], a[3], a[4], a[5], a[6], a[7], a[8], a[9], a[10]);
        }

        public static IntPtr Str(string text)
        {
            // Allocates a UTF-16, null-terminated copy on the unmanaged heap.
            return Marshal.StringToHGlobalUni(text);
        }

        public static string Str(ushort* text)
        {
            // Reads up to the first null character; a null pointer gives null.
            return text == null ? null : new string((char*)text);
        }

        public static LVAssembly* Asm(string name, string path = null)
        {
            // Only the name and location are set, and location stays null unless a path is given.
            LVAssembly* asm = (LVAssembly*)Marshal.AllocHGlobal(sizeof(LVAssembly));
            asm->m_name = (ushort*)Str(name);
            asm->m_location = path == null ? null : (ushort*)Str(path);
            return asm;
        }

        public static LVAssembly* Mscorlib = Asm(typeof(object).Assembly.FullName);
        public const string WindowsForms = "System.Windows.Forms, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089";

        public static string Text(LStr** handle)
        {
            // Decodes cnt bytes starting at str with Encoding.Default; a null handle gives null.
            return handle == null ? null : Encoding.Default.GetString(&(*handle)->str, (*handle)->cnt);
        }
    }
}
