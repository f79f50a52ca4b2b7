/*
 * Builds the unmanaged lists that LabVIEW browses: assemblies, namespaces with their classes,
 * methods, properties with fields, and events. The data is gathered by reflection, and names and
 * type descriptions are copied into Calloc'd blocks through DNObjUtils. The List methods and
 * NewAssemblyList allocate structures that the caller hands back to the matching Free method. That
 * Free method releases strings and type infos first, then the arrays, then the list block. For an
 * interface, property and event lists merge in members of the interfaces it inherits, through
 * TypeAndBases, and drop duplicates.
 */
using System;
using System.Collections;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

namespace NationalInstruments.LabVIEW
{
    /// <summary>
    /// The lists LabVIEW's browsers ask for: assemblies, namespaces and classes, methods,
    /// properties and events. Each list is freed by its Free* partner.
    /// </summary>
    public sealed partial class DNReflect
    {
        //*********************************************************************
        // Assemblies
        //*********************************************************************
        public static unsafe LVAssemblyList* ListGACAssemblies()
        {
            ArrayList names = new ArrayList();
            IAssemblyEnum assemblyEnum = GlobalAssemblyCache.GetAssemblyEnumerator();
            IAssemblyName assemblyName;
            // The walk stops at the first nonzero result or when no name comes back.
            while (assemblyEnum.GetNextAssembly(IntPtr.Zero, out assemblyName, 0) == 0 && assemblyName != null)
            {
                int length = 0;
                // The first call passes a null buffer only to learn the length needed; the second
                // call fills a buffer of that capacity.
                assemblyName.GetDisplayName(null, ref length, (int)AssemblyNameDisplayFlags.DISPLAY_NAME);
                StringBuilder displayName = new StringBuilder(length);
                // A name whose display name cannot be read is skipped, and the walk continues.
                if (assemblyName.GetDisplayName(displayName, ref length, (int)AssemblyNameDisplayFlags.DISPLAY_NAME) >= 0)
                {
                    // Parsing each display name into an AssemblyName gives NewAssemblyList the
                    // same input as GetReferencedAssemblies.
                    names.Add(new AssemblyName(displayName.ToString()));
                }
            }
            return NewAssemblyList((AssemblyName[])names.ToArray(typeof(AssemblyName)));
        }

        public static unsafe LVAssemblyList* GetReferencedAssemblies(Assembly assembly)
        {
            return NewAssemblyList(assembly.GetReferencedAssemblies());
        }

        private static unsafe LVAssemblyList* NewAssemblyList(AssemblyName[] names)
        {
            // Both blocks are zero-filled, and an empty names array gives a count of 0, so
            // FreeAssemblyList then frees no entries.
            LVAssemblyList* pList = (LVAssemblyList*)DNObjUtils.Calloc((uint)sizeof(LVAssemblyList));
            pList->m_assemblies = (LVAssembly*)DNObjUtils.Calloc((uint)(names.Length * sizeof(LVAssembly)));
            pList->m_numAssemblies = names.Length;
            for (int i = 0; i < names.Length; i++)
            {
                // GetAssembly fills each slot in place inside the list's own array; FreeAssembly
                // undoes that in FreeAssemblyList.
                GetAssembly(names[i], &pList->m_assemblies[i]);
            }
            return pList;
        }

        public static unsafe void FreeAssemblyList(LVAssemblyList** ppAssemblyList)
        {
            // Takes a pointer to the caller's pointer so it can null that pointer once the
            // entries, the array and the header are freed.
            LVAssemblyList* pList = *ppAssemblyList;
            for (int i = 0; i < pList->m_numAssemblies; i++)
            {
                FreeAssembly(&pList->m_assemblies[i]);
            }
            DNObjUtils.Free(pList->m_assemblies);
            DNObjUtils.Free(pList);
            *ppAssemblyList = null;
        }

        //*********************************************************************
        // Namespaces and classes
        //*********************************************************************
        public static unsafe void ListNameSpaces(Assembly assembly, int flags, LVAssemblyInfo* pAsmInfo)
        {
            // byName finds an existing namespace entry, and spaces keeps the entries in first-seen
            // order until it is sorted. Types with no namespace are grouped under the empty name.
            Hashtable byName = new Hashtable();
            ArrayList spaces = new ArrayList();
            foreach (Type type in assembly.GetExportedTypes())
            {
                int classFlags = GetClassFlags(type);
                // A type is kept only when its flags contain every bit of flags. With flags 0,
                // every non-generic exported type passes; with Control|Creatable, an abstract
                // control is skipped.
                if (IsGeneric(type) || (classFlags & flags) != flags)
                    continue;

                string nameSpace = type.Namespace == null ? "" : type.Namespace;
                MyClassInfo classInfo = new MyClassInfo(type.FullName, classFlags);
                NSpaceInfo spaceInfo = (NSpaceInfo)byName[nameSpace];
                if (spaceInfo == null)
                {
                    spaceInfo = new NSpaceInfo(nameSpace, classInfo);
                    byName[nameSpace] = spaceInfo;
                    spaces.Add(spaceInfo);
                }
                else
                {
                    spaceInfo.Append(classInfo);
                }
            }
            // ArrayList.Sort uses the elements' own comparison, so the order is whatever
            // NSpaceInfo and, below, MyClassInfo define.
            spaces.Sort();

            pAsmInfo->m_numNameSpaces = spaces.Count;
            // Gives one zero-filled LVNamespaceInfo per namespace; FreeNamespaceArray later walks
            // them by the count the caller passes back.
            pAsmInfo->m_nameSpaces = (LVNamespaceInfo*)DNObjUtils.Calloc((uint)(spaces.Count * sizeof(LVNamespaceInfo)));
            for (int i = 0; i < spaces.Count; i++)
            {
                NSpaceInfo spaceInfo = (NSpaceInfo)spaces[i];
                ArrayList classes = spaceInfo.ClassInformationList;
                // Classes are sorted within each namespace just before they are copied out.
                classes.Sort();

                LVNamespaceInfo* pSpace = &pAsmInfo->m_nameSpaces[i];
                pSpace->m_name = DNObjUtils.ToUnicodeString(spaceInfo.NameSpace);
                pSpace->m_numClasses = classes.Count;
                pSpace->m_classes = (LVClassInfo*)DNObjUtils.Calloc((uint)(classes.Count * sizeof(LVClassInfo)));
                for (int j = 0; j < classes.Count; j++)
                {
                    MyClassInfo classInfo = (MyClassInfo)classes[j];
                    pSpace->m_classes[j].m_name = DNObjUtils.ToUnicodeString(classInfo.Name);
                    pSpace->m_classes[j].m_flags = classInfo.Flags;
                }
            }
        }

        public static unsafe void FreeNamespaceArray(LVNamespaceInfo** ppNameSpaceArray, int numElems)
        {
            LVNamespaceInfo* pSpaces = *ppNameSpaceArray;
            // Once a previous call has nulled the caller's pointer, a later call returns here and
            // does nothing.
            if (pSpaces == null) return;

            // numElems must be the m_numNameSpaces that ListNameSpaces stored; otherwise entries
            // are missed or read past the array.
            for (int i = 0; i < numElems; i++)
            {
                for (int j = 0; j < pSpaces[i].m_numClasses; j++)
                {
                    // FreeClassInfo frees only the name, so it serves both these embedded entries
                    // and the records filled by GetClassInfoForType.
                    FreeClassInfo(&pSpaces[i].m_classes[j]);
                }
                DNObjUtils.Free(pSpaces[i].m_classes);
                DNObjUtils.FreeUnicodeString(pSpaces[i].m_name);
            }
            DNObjUtils.Free(pSpaces);
            *ppNameSpaceArray = null;
        }

        public static unsafe void GetClassInfoForType(System.Type type, LVClassInfo* pClassInfo)
        {
            pClassInfo->m_name = DNObjUtils.ToUnicodeString(type.FullName);
            pClassInfo->m_flags = GetClassFlags(type);
        }

        public static unsafe void FreeClassInfo(LVClassInfo* pClassInfo)
        {
            DNObjUtils.FreeUnicodeString(pClassInfo->m_name);
            // Nulling the name keeps the record from pointing at freed text.
            pClassInfo->m_name = null;
        }

        /// <summary>
        /// Combines independent bits. A struct gets Creatable and ValueType; an enum gets
        /// Creatable, Enum and ValueType; an interface gets only Interface. A class is Creatable
        /// only if it is not abstract and has at least one public constructor. Control is added for
        /// anything assignable to System.Windows.Forms.Control.
        /// </summary>
        private static int GetClassFlags(System.Type type)
        {
            int flags = 0;
            if (typeof(System.Windows.Forms.Control).IsAssignableFrom(type))
                flags |= (int)ClassFlags.Control;
            if (!type.IsAbstract && !type.IsInterface && (type.IsValueType || type.GetConstructors().Length > 0))
                flags |= (int)ClassFlags.Creatable;
            if (type.IsInterface)
                flags |= (int)ClassFlags.Interface;
            if (type.IsEnum)
                flags |= (int)ClassFlags.Enum;
            if (type.IsValueType)
                flags |= (int)ClassFlags.ValueType;
            return flags;
        }

        //*********************************************************************
        // Methods and constructors
        //*********************************************************************
        public static unsafe void ListMethodsInClass(System.Type type, LVMethList** ppMethodList,
            bool bLoadMeths)
        {
            *ppMethodList = (LVMethList*)DNObjUtils.Calloc((uint)sizeof(LVMethList));
            // The header was zero-filled just above, so m_listHandle starts at 0; bLoadMeths is
            // passed on unchanged.
            GetMethodsOrConstrsInClass(type, *ppMethodList, bLoadMeths);
        }

        private static unsafe void AddMethod(LVMethList* pMethList, string name, System.Type returnType,
            ParameterInfo[] parameters, int flags)
        {
            // m_listHandle is both the next free slot and the entry count, so m_pArray must have
            // room for one more pointer; FreeMethodList walks exactly m_listHandle entries.
            LVMethInfo* pMethInfo = (LVMethInfo*)DNObjUtils.Calloc((uint)sizeof(LVMethInfo));
            ((LVMethInfo**)pMethList->m_pArray)[pMethList->m_listHandle++] = pMethInfo;

            pMethInfo->m_name = DNObjUtils.ToUnicodeString(name);
            pMethInfo->m_flags = flags;
            DNObjUtils.FillTypeInfo(returnType, &pMethInfo->m_returnType);
            // A null parameter array counts as zero parameters.
            pMethInfo->m_numParams = parameters == null ? 0 : parameters.Length;
            pMethInfo->m_params = (LVParamInfo**)DNObjUtils.Calloc((uint)(pMethInfo->m_numParams * sizeof(IntPtr)));
            for (int i = 0; i < pMethInfo->m_numParams; i++)
            {
                pMethInfo->m_params[i] = GetParameterInfo(parameters[i]);
            }
        }

        public static unsafe void FreeMethodList(LVMethList* pMethList)
        {
            // Frees in the reverse of AddMethod's allocation: each parameter's name, type info and
            // block, then each method's pointer array, name, return type and block, then the
            // pointer array and the header.
            LVMethInfo** pMethods = (LVMethInfo**)pMethList->m_pArray;
            for (int i = 0; i < pMethList->m_listHandle; i++)
            {
                LVMethInfo* pMethInfo = pMethods[i];
                for (int j = 0; j < pMethInfo->m_numParams; j++)
                {
                    LVParamInfo* pParamInfo = pMethInfo->m_params[j];
                    DNObjUtils.FreeUnicodeString(pParamInfo->m_paramName);
                    DNObjUtils.FreeTypeInfo(&pParamInfo->m_paramType);
                    DNObjUtils.Free(pParamInfo);
                }
                DNObjUtils.Free(pMethInfo->m_params);
                DNObjUtils.FreeUnicodeString(pMethInfo->m_name);
                DNObjUtils.FreeTypeInfo(&pMethInfo->m_returnType);
                DNObjUtils.Free(pMethInfo);
            }
            DNObjUtils.Free(pMethods);
            DNObjUtils.Free(pMethList);
        }

        public static bool IsGeneric(MethodBase method)
        {
            // Reads the flag through the stored reflection member; while that member is null, the
            // answer is always false.
            return m_IsGenericMethodDefinitionInfo != null && (bool)m_IsGenericMethodDefinitionInfo.GetValue(method, null);
        }

        public static bool IsGeneric(System.Type type)
        {
            // Same rule as the method overload: a null m_IsGenericTypeDefinitionInfo makes every
            // type non-generic.
            return m_IsGenericTypeDefinitionInfo != null && (bool)m_IsGenericTypeDefinitionInfo.GetValue(type, null);
        }

        //*********************************************************************
        // Properties, fields and events
        //*********************************************************************
        public static unsafe void ListPropsInClass(System.Type type, LVPropList** ppPropList)
        {
            ArrayList properties = new ArrayList();
            // Merges properties from each type TypeAndBases yields; Contains compares PropertyInfo
            // objects, so a property seen twice is listed once.
            foreach (System.Type localType in TypeAndBases(type))
            {
                foreach (PropertyInfo property in localType.GetProperties())
                {
                    // Indexers are left out, because they take index parameters.
                    if (property.GetIndexParameters().Length == 0 && !properties.Contains(property))
                        properties.Add(property);
                }
            }
            // Fields come only from the type itself, not from the inherited interfaces.
            FieldInfo[] fields = type.GetFields();

            LVPropList* pPropList = (LVPropList*)DNObjUtils.Calloc((uint)sizeof(LVPropList));
            *ppPropList = pPropList;
            // Room is reserved for every property plus every field; AddProperty advances
            // m_numProps as it fills each slot, so the count covers only written entries.
            pPropList->m_props = (LVPropInfo*)DNObjUtils.Calloc((uint)((properties.Count + fields.Length) * sizeof(LVPropInfo)));
            foreach (PropertyInfo property in properties)
            {
                MethodInfo getter = property.GetGetMethod();
                MethodInfo setter = property.GetSetMethod();
                int flags = (getter != null ? (int)PropertyFlags.CanRead : 0) | (setter != null ? (int)PropertyFlags.CanWrite : 0);
                // Static is taken from the getter when there is one, else from the setter, so the
                // property must expose at least one of them publicly.
                if ((getter != null ? getter : setter).IsStatic)
                    flags |= (int)PropertyFlags.Static;
                AddProperty(pPropList, property.Name, property.PropertyType, flags);
            }
            foreach (FieldInfo field in fields)
            {
                // Fields are always readable; readonly and const fields are not writable. A static
                // readonly field therefore gets Field, CanRead and Static.
                int flags = (int)(PropertyFlags.Field | PropertyFlags.CanRead);
                if (!field.IsInitOnly && !field.IsLiteral)
                    flags |= (int)PropertyFlags.CanWrite;
                if (field.IsStatic)
                    flags |= (int)PropertyFlags.Static;
                AddProperty(pPropList, field.Name, field.FieldType, flags);
            }
        }

        private static unsafe void AddProperty(LVPropList* pPropList, string name, System.Type type, int flags)
        {
            // Takes the next slot and bumps m_numProps, so the caller must have sized m_props to
            // hold it.
            LVPropInfo* pPropInfo = &pPropList->m_props[pPropList->m_numProps++];
            pPropInfo->m_name = DNObjUtils.ToUnicodeString(name);
            pPropInfo->m_flags = flags;
            DNObjUtils.FillTypeInfo(type, &pPropInfo->m_type);
        }

        public static unsafe void FreePropertyList(LVPropList* pPropList)
        {
            // Frees the name and type info of the m_numProps filled entries, then the array and
            // the header.
            for (int i = 0; i < pPropList->m_numProps; i++)
            {
                DNObjUtils.FreeUnicodeString(pPropList->m_props[i].m_name);
                DNObjUtils.FreeTypeInfo(&pPropList->m_props[i].m_type);
            }
            DNObjUtils.Free(pPropList->m_props);
            DNObjUtils.Free(pPropList);
        }

        public static unsafe void ListEventsInClass(System.Type type, LVEventList** ppEventList)
        {
            // Events are merged across TypeAndBases the same way properties are, keeping the first
            // of any duplicates.
            ArrayList events = new ArrayList();
            foreach (System.Type localType in TypeAndBases(type))
            {
                foreach (EventInfo eventInfo in localType.GetEvents())
                {
                    if (!events.Contains(eventInfo))
                        events.Add(eventInfo);
                }
            }

            LVEventList* pEventList = (LVEventList*)DNObjUtils.Calloc((uint)sizeof(LVEventList));
            *ppEventList = pEventList;
            pEventList->m_events = (LVEventInfo*)DNObjUtils.Calloc((uint)(events.Count * sizeof(LVEventInfo)));
            pEventList->m_numEvents = events.Count;
            for (int i = 0; i < events.Count; i++)
            {
                EventInfo eventInfo = (EventInfo)events[i];
                pEventList->m_events[i].m_name = DNObjUtils.ToUnicodeString(eventInfo.Name);
                // Static is judged from the add accessor and uses the MethodFlags value, not
                // PropertyFlags.
                pEventList->m_events[i].m_flags = eventInfo.GetAddMethod().IsStatic ? (int)MethodFlags.Static : 0;
                DNObjUtils.FillTypeInfo(eventInfo.EventHandlerType, &pEventList->m_events[i].m_handlerType);
            }
        }

        public static unsafe void FreeEventList(LVEventList* pEventList)
        {
            for (int i = 0; i < pEventList->m_numEvents; i++)
            {
                DNObjUtils.FreeUnicodeString(pEventList->m_events[i].m_name);
                DNObjUtils.FreeTypeInfo(&pEventList->m_events[i].m_handlerType);
            }
            DNObjUtils.Free(pEventList->m_events);
            DNObjUtils.Free(pEventList);
        }

        // The type's own name, behind the names of the types that declare it.
        internal static string NestedName(System.Type type)
        {
            string name = type.Name;
            // Starts from Type.Name, which has no namespace; FillTypeInfo stores the namespace in
            // its own field.
            GetNestedType(type.DeclaringType, ref name);
            return name;
        }

        // The type, and for an interface all it inherits: reflection does not climb interfaces.
        private static ArrayList TypeAndBases(System.Type type)
        {
            ArrayList types = new ArrayList();
            // The type itself always comes first, so its own members are listed before any merged
            // from inherited interfaces.
            types.Add(type);
            if (type.IsInterface)
                GetBaseClasses(type, types);
            return types;
        }
    }
}
