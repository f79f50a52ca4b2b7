// Plays LabVIEW's part: starts NationalInstruments.LabVIEW as LabVIEW does and browses or calls
// through its function table.
//   LabVIEWHost.exe <assembly name or .dll path> [<type> [<method> <argument>...]]
using System;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using System.Text;
using NationalInstruments.LabVIEW;

/// <summary>
/// Stands in for LabVIEW as host: it gets CrossDomainServer's entry points through Initialize and
/// calls them through a cdecl thunk. Depending on the argument count, it prints an assembly's
/// classes, one type's members, or the text of one call's result.
/// </summary>
unsafe static class Program
{
    // Slots of the entries used, in the order CrossDomainServer declares them.
    const int ListAssembliesInGAC = 0, LookupAssemblyName = 5, ListClassesInAssembly = 6, GetClassInfo = 8, ListMethodsInClass = 10,
        ListPropsInClass = 12, ListEventsInClass = 14, CreateInstanceInDomain = 20, InvokeMethod = 23,
        ConvertToDNType = 29, ConvertToLVType = 30;
    /// <summary>
    /// These repeat the values of MethodInvokeType, ParameterFlags and MethodFlags; StringCode
    /// fills the typeCode half of the two-short descriptor Main builds for string conversions.
    /// </summary>
    const int FromVI = 0, FromScript = 1, IsIn = 1, IsRetVal = 4, Static = 1, StringCode = 0x30;

    static IntPtr[] table = new IntPtr[33];
    /// <summary>
    /// The target entry comes first and eleven pointer-sized arguments follow, matching the twelve
    /// IntPtr parameters of the dynamic method Main emits.
    /// </summary>
    delegate int Caller(IntPtr entry, IntPtr a0, IntPtr a1, IntPtr a2, IntPtr a3, IntPtr a4, IntPtr a5,
        IntPtr a6, IntPtr a7, IntPtr a8, IntPtr a9, IntPtr a10);
    static Caller caller;

    /// <summary>
    /// The returned handle's first pointer-sized value points at the data block, which LVString
    /// then writes into.
    /// </summary>
    [DllImport("LabVIEW")] static extern IntPtr DSNewHandle(uint size);

    // A native call through the table, as LabVIEW makes it; unused trailing arguments are ignored.
    static int Call(int slot, params object[] args)
    {
        // Eleven slots fit the longest call here, InvokeMethod with eleven arguments; unset slots
        // stay zero, and a twelfth argument would throw IndexOutOfRangeException.
        IntPtr[] a = new IntPtr[11];
        for (int i = 0; i < args.Length; i++)
            a[i] = args[i] is IntPtr ? (IntPtr)args[i] : new IntPtr(Convert.ToInt64(args[i]));
        return caller(table[slot], a[0], a[1], a[2], a[3], a[4], a[5], a[6], a[7], a[8], a[9], a[10]);
    }

    /// <summary>
    /// The copy is NUL-terminated UTF-16 in unmanaged memory, and nothing here frees it.
    /// </summary>
    static IntPtr Str(string text) { return Marshal.StringToHGlobalUni(text); }
    static string Str(ushort* text) { return text == null ? null : new string((char*)text); }
    /// <summary>
    /// busNS "System" with busName "String" gives "System.String"; a null busNS leaves just the
    /// name, the form Main compares against.
    /// </summary>
    static string TypeName(LVTypeInfo* t) { return (t->busNS == null ? "" : Str(t->busNS) + ".") + Str(t->busName); }

    /// <summary>
    /// The handle points at a pointer to the block, which holds a 32-bit byte count and then that
    /// many UTF-8 bytes from offset 4.
    /// </summary>
    static string LVText(IntPtr handle)
    {
        IntPtr block = Marshal.ReadIntPtr(handle);
        byte[] bytes = new byte[Marshal.ReadInt32(block)];
        Marshal.Copy(block + 4, bytes, 0, bytes.Length);
        return Encoding.UTF8.GetString(bytes);
    }

    /// <summary>
    /// Builds the block LVText reads: "42" gives a 6-byte allocation holding count 2 followed by
    /// the two bytes.
    /// </summary>
    static IntPtr LVString(string text)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(text);
        IntPtr handle = DSNewHandle((uint)(4 + bytes.Length));
        Marshal.WriteInt32(Marshal.ReadIntPtr(handle), bytes.Length);
        Marshal.Copy(bytes, 0, Marshal.ReadIntPtr(handle) + 4, bytes.Length);
        return handle;
    }

    /// <summary>
    /// C# evaluates arguments left to right, so in Check(Call(..., &amp;errStr), errStr) errStr is
    /// read after the call could set it, and its text joins the message.
    /// </summary>
    static void Check(int err, LStr** errStr = null)
    {
        if (err != 0)
            throw new Exception(string.Format("error {0}{1}", err, errStr == null ? "" : ": " + LVText((IntPtr)errStr)));
    }

    static LVAssembly* Asm(string name, string path)
    {
        LVAssembly* asm = (LVAssembly*)Marshal.AllocHGlobal(sizeof(LVAssembly));
        asm->m_name = (ushort*)Str(name);
        asm->m_location = path == null ? null : (ushort*)Str(path);
        return asm;
    }

    static string Signature(LVMethInfo* m)
    {
        string[] parameters = new string[m->m_numParams];
        for (int i = 0; i < m->m_numParams; i++)
            parameters[i] = TypeName(&m->m_params[i]->m_paramType) + " " + Str(m->m_params[i]->m_paramName);
        return string.Format("{0}{1} {2}({3})", (m->m_flags & Static) != 0 ? "static " : "",
            TypeName(&m->m_returnType), Str(m->m_name), string.Join(", ", parameters));
    }

    /// <summary>
    /// Copies m_listHandle slot pointers into a managed array; Main prints the list for bLoadMeths
    /// 0 as constructors and the list for 1 as methods.
    /// </summary>
    static LVMethInfo*[] Methods(LVAssembly* asm, string type, int bLoadMeths)
    {
        LVMethList* list = null;
        Check(Call(ListMethodsInClass, (IntPtr)asm, Str(type), (IntPtr)(&list), bLoadMeths));
        LVMethInfo*[] methods = new LVMethInfo*[list->m_listHandle];
        for (int i = 0; i < methods.Length; i++)
            methods[i] = ((LVMethInfo**)list->m_pArray)[i];
        return methods;
    }

    static int Main(string[] args)
    {
        // One argument lists classes, two describe a type, four or more make a call; three are
        // rejected, so a call always carries at least one argument.
        if (args.Length < 1 || args.Length == 3)
        {
            Console.Error.WriteLine("usage: LabVIEWHost.exe <assembly name or .dll path> [<type> [<method> <argument>...]]");
            return 2;
        }
        Type[] entryArgs = Enumerable.Repeat(typeof(IntPtr), 12).ToArray();
        DynamicMethod calli = new DynamicMethod("Call", typeof(int), entryArgs, typeof(Program).Module);
        ILGenerator il = calli.GetILGenerator();
        for (short i = 1; i < 12; i++)
            il.Emit(OpCodes.Ldarg, i);
        // calli needs the function pointer on top of its arguments, so the entry in argument 0 is
        // loaded after arguments 1 to 11.
        il.Emit(OpCodes.Ldarg_0);
        il.EmitCalli(OpCodes.Calli, CallingConvention.Cdecl, typeof(int), entryArgs.Skip(1).ToArray());
        il.Emit(OpCodes.Ret);
        caller = (Caller)calli.CreateDelegate(typeof(Caller));

        // What LabVIEW does at start.
        IntPtr functionTable = Marshal.AllocHGlobal(table.Length * IntPtr.Size);
        new CrossDomainServer().Initialize(1, functionTable);
        // Call indexes this managed copy, read once, so later changes to functionTable are not
        // seen.
        Marshal.Copy(functionTable, table, 0, table.Length);

        try
        {
            string name = args[0], path = null;
            // A .dll or .exe path is made absolute and turned into the assembly's full name by
            // LookupAssemblyName; the absolute path is kept as the location.
            if (name.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) || name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            {
                ushort* fullName = null;
                path = System.IO.Path.GetFullPath(name);
                Check(Call(LookupAssemblyName, Str(path), (IntPtr)(&fullName)));
                name = Str(fullName);
            }
            else if (!name.Contains(","))
            {
                // A simple name: like LabVIEW's browser, take the newest version in the GAC list.
                LVAssemblyList* gac = null;
                Check(Call(ListAssembliesInGAC, (IntPtr)(&gac)));
                Version newest = null;
                for (int i = 0; i < gac->m_numAssemblies; i++)
                {
                    AssemblyName entry = new AssemblyName(Str(gac->m_assemblies[i].m_name));
                    // Simple names match args[0] case-insensitively: with versions 2.0 and 4.0
                    // listed, 4.0 wins and its full display name replaces name. If nothing
                    // matches, name stays as typed, and a name containing a comma skips both
                    // branches.
                    if (string.Equals(entry.Name, args[0], StringComparison.OrdinalIgnoreCase) && (newest == null || entry.Version > newest))
                    {
                        newest = entry.Version;
                        name = entry.FullName;
                    }
                }
            }
            LVAssembly* asm = Asm(name, path);
            if (args.Length == 1)
            {
                LVAssemblyInfo info = new LVAssemblyInfo { nameChars = asm->m_name, pathChars = asm->m_location };
                Check(Call(ListClassesInAssembly, (IntPtr)(&info), 0));
                for (int i = 0; i < info.m_numNameSpaces; i++)
                {
                    Console.WriteLine(Str(info.m_nameSpaces[i].m_name));
                    for (int j = 0; j < info.m_nameSpaces[i].m_numClasses; j++)
                        Console.WriteLine("  " + Str(info.m_nameSpaces[i].m_classes[j].m_name));
                }
                return 0;
            }

            LVClassInfo classInfo;
            Check(Call(GetClassInfo, (IntPtr)asm, Str(args[1]), (IntPtr)(&classInfo)));
            if (args.Length == 2)
            {
                Console.WriteLine("{0} (flags {1})", Str(classInfo.m_name), classInfo.m_flags);
                foreach (LVMethInfo* m in Methods(asm, args[1], 0))
                    Console.WriteLine("  new " + Signature(m).Substring(TypeName(&m->m_returnType).Length + 1));
                foreach (LVMethInfo* m in Methods(asm, args[1], 1))
                    Console.WriteLine("  " + Signature(m));
                LVPropList* props = null;
                Check(Call(ListPropsInClass, (IntPtr)asm, Str(args[1]), (IntPtr)(&props)));
                for (int i = 0; i < props->m_numProps; i++)
                    Console.WriteLine("  property {0} {1} (flags {2})", TypeName(&props->m_props[i].m_type), Str(props->m_props[i].m_name), props->m_props[i].m_flags);
                LVEventList* events = null;
                Check(Call(ListEventsInClass, (IntPtr)asm, Str(args[1]), (IntPtr)(&events)));
                for (int i = 0; i < events->m_numEvents; i++)
                    Console.WriteLine("  event {0} {1}", TypeName(&events->m_events[i].m_handlerType), Str(events->m_events[i].m_name));
                return 0;
            }

            // A call: the overload with as many parameters as arguments, strings first.
            int count = args.Length - 3;
            LVMethInfo* method = null;
            int fewest = int.MaxValue;
            foreach (LVMethInfo* m in Methods(asm, args[1], 1))
            {
                int others = 0;
                for (int i = 0; i < m->m_numParams; i++)
                    others += TypeName(&m->m_params[i]->m_paramType) == "System.String" ? 0 : 1;
                // Needs the same name and exact parameter count, then the fewest non-string
                // parameters win, ties keeping the first. Parse(String) scores 0 and Parse(Int32)
                // 1, so Parse(String) is chosen, since every argument arrives as text.
                if (Str(m->m_name) == args[2] && m->m_numParams == count && others < fewest)
                {
                    method = m;
                    fewest = others;
                }
            }
            if (method == null)
                throw new Exception("no method " + args[2] + " with " + count + " parameters");

            LStr** errStr = null;
            // Laid out as IlvTypeDescriptor: size 4 covers the two shorts. The same descriptor
            // serves conversion in both directions.
            short* stringTD = stackalloc short[] { 4, StringCode };
            // Each array holds one slot per parameter and a last slot, index count, for the return
            // value.
            IntPtr* assemblies = stackalloc IntPtr[count + 1];
            IntPtr* typeNames = stackalloc IntPtr[count + 1];
            int* flags = stackalloc int[count + 1];
            int* data = stackalloc int[count + 1];
            for (int i = 0; i <= count; i++)
            {
                LVTypeInfo* t = i < count ? &method->m_params[i]->m_paramType : &method->m_returnType;
                assemblies[i] = (IntPtr)Asm(Str(t->asmName), null);
                typeNames[i] = Str(TypeName(t));
                flags[i] = i < count ? IsIn : IsRetVal;
                data[i] = 0;
                if (i < count)
                {
                    // The argument becomes a LabVIEW string handle that ConvertToDNType turns into
                    // the parameter's type, leaving its int reference in data[i].
                    IntPtr text = LVString(args[3 + i]);
                    Check(Call(ConvertToDNType, (IntPtr)(&text), (IntPtr)stringTD, assemblies[i], typeNames[i], (IntPtr)(data + i), (IntPtr)(&errStr)), errStr);
                }
            }

            int instance = 0;
            bool isStatic = (method->m_flags & Static) != 0;
            // Instance methods get an object of the type first, its int reference written into
            // instance.
            if (!isStatic)
                Check(Call(CreateInstanceInDomain, 0, (IntPtr)asm, Str(args[1]), 0, IntPtr.Zero, IntPtr.Zero, (IntPtr)(&instance), (IntPtr)(&errStr)), errStr);
            Check(Call(InvokeMethod, isStatic ? FromScript : FromVI, (IntPtr)asm, Str(args[1]), instance, Str(args[2]),
                count + 1, (IntPtr)assemblies, (IntPtr)typeNames, (IntPtr)flags, (IntPtr)data, (IntPtr)(&errStr)), errStr);

            int result = data[count];
            if (TypeName(&method->m_returnType) != "System.String" && result != 0)
            {
                // Not a string: ask the result for its text.
                LVAssembly* mscorlib = Asm(typeof(object).Assembly.FullName, null);
                IntPtr stringType = Str("System.String");
                int toString = 0, retVal = IsRetVal;
                // Each array here has one return entry, given as the address of a single local, so
                // the result's text reference lands in toString.
                Check(Call(InvokeMethod, FromVI, (IntPtr)mscorlib, Str("System.Object"), result, Str("ToString"),
                    1, (IntPtr)(&mscorlib), (IntPtr)(&stringType), (IntPtr)(&retVal), (IntPtr)(&toString), (IntPtr)(&errStr)), errStr);
                result = toString;
            }
            IntPtr lvText = IntPtr.Zero;
            // The int reference becomes a LabVIEW string handle per stringTD, which LVText
            // decodes.
            Check(Call(ConvertToLVType, (IntPtr)(&result), (IntPtr)(&lvText), (IntPtr)stringTD, 1, (IntPtr)(&errStr)), errStr);
            Console.WriteLine(LVText(lvText));
            return 0;
        }
        catch (Exception e)
        {
            // Any failure prints its message to standard output and exits with 1; usage errors
            // exit with 2.
            Console.WriteLine(e.Message);
            return 1;
        }
    }
}
