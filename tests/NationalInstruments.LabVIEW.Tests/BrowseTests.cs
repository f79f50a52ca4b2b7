/*
 * Exercises the browsing entries: methods, properties, events, class info, inheritance, namespace
 * listings, type info and icons. Methods and Properties each call a list entry, copy what they
 * need into managed strings or a dictionary, and free the native list before they return. Every
 * native list they make is therefore released inside the helper that made it. Assembly descriptors
 * come from Host.Asm and type names from Host.Str. Every entry must return 0.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NationalInstruments.LabVIEW;
using Xunit;
using static NationalInstruments.LabVIEW.Tests.Host;

namespace NationalInstruments.LabVIEW.Tests
{
    public unsafe class BrowseTests
    {
        /// <summary>
        /// Formats one method as "return name(type name flags, ...) flags", using busName for types
        /// and the raw integer flags, so tests can match whole signatures as strings. A method with
        /// no parameters gives empty parentheses, for example "Guid Guid() 0".
        /// </summary>
        private static string Signature(LVMethInfo* method)
        {
            List<string> parameters = new List<string>();
            for (int i = 0; i < method->m_numParams; i++)
            {
                LVParamInfo* p = method->m_params[i];
                parameters.Add(string.Format("{0} {1} {2}", Str(p->m_paramType.busName), Str(p->m_paramName), p->m_paramFlags));
            }
            return string.Format("{0} {1}({2}) {3}", Str(method->m_returnType.busName), Str(method->m_name), string.Join(", ", parameters), method->m_flags);
        }

        /// <summary>
        /// bLoadMeths is passed through as the last argument; the tests below expect constructors
        /// only with 0 and ordinary methods with 1.
        /// </summary>
        private static string[] Methods(LVAssembly* asm, string type, int bLoadMeths)
        {
            LVMethList* list = null;
            Assert.Equal(0, Call(Slot.ListMethodsInClass, (IntPtr)asm, Str(type), (IntPtr)(&list), bLoadMeths));
            LVMethList* l = list;
            // m_listHandle is read as the element count and m_pArray as an array of LVMethInfo
            // pointers. The signatures are built before the free below, because the list memory is
            // not read after it.
            string[] methods = Enumerable.Range(0, l->m_listHandle).Select(i => Signature(((LVMethInfo**)l->m_pArray)[i])).ToArray();
            Assert.Equal(0, Call(Slot.FreeLVMethList, (IntPtr)list));
            return methods;
        }

        private static Dictionary<string, int> Properties(LVAssembly* asm, string type)
        {
            LVPropList* list = null;
            Assert.Equal(0, Call(Slot.ListPropsInClass, (IntPtr)asm, Str(type), (IntPtr)(&list)));
            LVPropList* l = list;
            // Maps each property name to its raw flag integer, which the tests compare against
            // PropertyFlags combinations cast to int.
            Dictionary<string, int> properties = Enumerable.Range(0, l->m_numProps).ToDictionary(i => Str(l->m_props[i].m_name), i => l->m_props[i].m_flags);
            Assert.Equal(0, Call(Slot.FreeLVPropList, (IntPtr)list));
            return properties;
        }

        [Fact]
        public void ListMethodsInClassGivesConstructorsAndMethodsWithTheirParameters()
        {
            string[] constructors = Methods(Mscorlib, "System.Text.StringBuilder", 0);
            // Exactly six entries with 0 must come back, so no ordinary methods may be mixed into
            // the constructor list.
            Assert.Equal(6, constructors.Length);
            Assert.Contains("StringBuilder StringBuilder(String value 1, Int32 capacity 1) 0", constructors);

            string[] methods = Methods(Mscorlib, "System.Text.StringBuilder", 1);
            Assert.Contains("StringBuilder Append(String value 1) 0", methods);
            // Array parameters carry a different flag value (33) than plain ones (1). TryParse's
            // out parameter carries 2, and TryParse itself has method flags 1 where the instance
            // methods above have 0.
            Assert.Contains("StringBuilder Append(Char[] value 33, Int32 startIndex 1, Int32 charCount 1) 0", methods);
            Assert.Contains("Char get_Chars(Int32 index 1) 0", methods);
            Assert.Contains("Void set_Chars(Int32 index 1, Char value 1) 0", methods);
            // Property accessors such as get_Length are left out of the method list, while the
            // indexer accessors get_Chars and set_Chars stay in.
            Assert.DoesNotContain(methods, m => m.Contains("get_Length"));
            Assert.Contains("Boolean TryParse(String s 1, Int32& result 2) 1", Methods(Mscorlib, "System.Int32", 1));
        }

        [Fact]
        public void AValueTypeListsItsDefaultConstructor()
        {
            string[] constructors = Methods(Mscorlib, "System.Guid", 0);
            Assert.Contains("Guid Guid() 0", constructors);
            // A struct must report one more constructor than reflection returns, because
            // reflection has no entry for the parameterless default that the list adds.
            Assert.Equal(typeof(Guid).GetConstructors().Length + 1, constructors.Length);
        }

        [Fact]
        public void ListPropsInClassGivesPropertiesAndFieldsWithTheirFlags()
        {
            Dictionary<string, int> properties = Properties(Mscorlib, "System.Text.StringBuilder");
            // Read-write properties carry both CanRead and CanWrite, and the indexer Chars must
            // not appear as a property.
            Assert.Equal((int)(PropertyFlags.CanRead | PropertyFlags.CanWrite), properties["Length"]);
            Assert.Equal((int)(PropertyFlags.CanRead | PropertyFlags.CanWrite), properties["Capacity"]);
            Assert.False(properties.ContainsKey("Chars"));

            // A static field reports Static and Field along with CanRead. A static get-only
            // property such as Environment.NewLine has no Field and no CanWrite. Properties
            // declared on an interface, like IList.Count, are listed too.
            Assert.Equal((int)(PropertyFlags.CanRead | PropertyFlags.Static | PropertyFlags.Field), Properties(Mscorlib, "System.String")["Empty"]);
            Assert.Equal((int)(PropertyFlags.CanRead | PropertyFlags.Static), Properties(Mscorlib, "System.Environment")["NewLine"]);
            Assert.Contains("Count", Properties(Mscorlib, "System.Collections.IList").Keys);
        }

        [Fact]
        public void ListEventsInClassGivesEventsWithTheirHandlerType()
        {
            LVEventList* list = null;
            Assert.Equal(0, Call(Slot.ListEventsInClass, (IntPtr)Asm(WindowsForms), Str("System.Windows.Forms.Button"), (IntPtr)(&list)));
            LVEventInfo* click = null;
            // If several events are named Click, the last one wins; its handler type is then
            // checked as a bare name and a separate namespace.
            for (int i = 0; i < list->m_numEvents; i++)
                if (Str(list->m_events[i].m_name) == "Click")
                    click = &list->m_events[i];
            Assert.Equal("EventHandler", Str(click->m_handlerType.busName));
            Assert.Equal("System", Str(click->m_handlerType.busNS));
            Assert.Equal(0, Call(Slot.FreeLVEventList, (IntPtr)list));
        }

        [Fact]
        public void ClassInfoAndInheritance()
        {
            // The same LVClassInfo is filled three times. Its flags are compared to exact
            // ClassFlags combinations, so any extra bit fails the check.
            LVClassInfo info;
            Assert.Equal(0, Call(Slot.GetClassInfo, (IntPtr)Asm(WindowsForms), Str("System.Windows.Forms.Button"), (IntPtr)(&info)));
            Assert.Equal("System.Windows.Forms.Button", Str(info.m_name));
            Assert.Equal((int)(ClassFlags.Control | ClassFlags.Creatable), info.m_flags);
            Assert.Equal(0, Call(Slot.FreeLVClassInfo, (IntPtr)(&info)));
            Assert.Equal(0, Call(Slot.GetClassInfo, (IntPtr)Mscorlib, Str("System.DayOfWeek"), (IntPtr)(&info)));
            Assert.Equal((int)(ClassFlags.Creatable | ClassFlags.Enum | ClassFlags.ValueType), info.m_flags);
            Assert.Equal(0, Call(Slot.GetClassInfo, (IntPtr)Mscorlib, Str("System.IDisposable"), (IntPtr)(&info)));
            Assert.Equal((int)ClassFlags.Interface, info.m_flags);

            // Starts at -1 so the test can see that the entry wrote a result: 1 when the first
            // class derives from the second, 0 for the reversed pair.
            int inherits = -1;
            LVAssembly* forms = Asm(WindowsForms);
            Assert.Equal(0, Call(Slot.ClassInheritsFrom, (IntPtr)forms, Str("System.Windows.Forms.Button"), (IntPtr)forms, Str("System.Windows.Forms.Control"), (IntPtr)(&inherits)));
            Assert.Equal(1, inherits);
            Assert.Equal(0, Call(Slot.ClassInheritsFrom, (IntPtr)forms, Str("System.Windows.Forms.Control"), (IntPtr)forms, Str("System.Windows.Forms.Button"), (IntPtr)(&inherits)));
            Assert.Equal(0, inherits);
        }

        [Fact]
        public void ListClassesInAssemblySortsNamespacesAndClassesAndKeepsThoseWithEveryFlag()
        {
            // nameChars is the input, the full display name as a wide string; the entry fills
            // m_numNameSpaces and m_nameSpaces. pInfo lets the lambdas below read the struct,
            // because a local whose address is taken with & cannot also be captured by a lambda.
            LVAssemblyInfo info = new LVAssemblyInfo();
            LVAssemblyInfo* pInfo = &info;
            info.nameChars = (ushort*)Str("System.Xml, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089");
            // A mask of 0 puts no flag requirement on the classes listed.
            Assert.Equal(0, Call(Slot.ListClassesInAssembly, (IntPtr)(&info), 0));
            string[] spaces = Enumerable.Range(0, info.m_numNameSpaces).Select(i => Str(pInfo->m_nameSpaces[i].m_name)).ToArray();
            // Both the namespaces and the classes within each must already be in current-culture
            // order.
            Assert.Equal(spaces.OrderBy(s => s, StringComparer.CurrentCulture), spaces);
            LVNamespaceInfo* xml = &info.m_nameSpaces[Array.IndexOf(spaces, "System.Xml")];
            string[] classes = Enumerable.Range(0, xml->m_numClasses).Select(i => Str(xml->m_classes[i].m_name)).ToArray();
            Assert.Equal(classes.OrderBy(s => s, StringComparer.CurrentCulture), classes);
            Assert.Contains("System.Xml.XmlDocument", classes);
            // FreeNamespaceArray takes the address of the array pointer plus the count and must
            // null the pointer, so the same struct can be filled again below.
            Assert.Equal(0, Call(Slot.FreeNamespaceArray, (IntPtr)(&info.m_nameSpaces), info.m_numNameSpaces));
            Assert.True(info.m_nameSpaces == null);

            info.nameChars = (ushort*)Str(WindowsForms);
            // Only classes having both Control and Creatable may be listed. Button qualifies; the
            // abstract ButtonBase and Timer, which is not a control, must be absent.
            int controlFlags = (int)(ClassFlags.Control | ClassFlags.Creatable);
            Assert.Equal(0, Call(Slot.ListClassesInAssembly, (IntPtr)(&info), controlFlags));
            LVClassInfo[] controls = Enumerable.Range(0, info.m_numNameSpaces).SelectMany(i => Enumerable.Range(0, pInfo->m_nameSpaces[i].m_numClasses).Select(j => pInfo->m_nameSpaces[i].m_classes[j])).ToArray();
            Assert.All(controls, c => Assert.Equal(controlFlags, c.m_flags & controlFlags));
            string[] names = controls.Select(c => Str(c.m_name)).ToArray();
            Assert.Contains("System.Windows.Forms.Button", names);
            Assert.DoesNotContain("System.Windows.Forms.Timer", names);
            Assert.DoesNotContain("System.Windows.Forms.ButtonBase", names);
        }

        [Fact]
        public void TypeInfoDescribesEnumsAndArrays()
        {
            LVTypeInfo info;
            LStr** error = null;
            // ObjectId wraps a managed object, and ToNative gives the integer id the entries take.
            // An enum reports its underlying TypeCode as kind and rank 0, with names and values in
            // enumPtr: DayOfWeek has seven items, and item 6 is Saturday with value 6.
            Assert.Equal(0, Call(Slot.GetTypeInfoForObject, new ObjectId(DayOfWeek.Friday).ToNative(), (IntPtr)(&info), (IntPtr)(&error)));
            Assert.Equal((int)TypeCode.Int32, info.kind);
            Assert.Equal(0, info.rank);
            Assert.Equal(7, info.enumPtr->m_numItems);
            Assert.Equal("Saturday", Str(info.enumPtr->m_names[6]));
            Assert.Equal(6, info.enumPtr->m_values[6]);
            // FreeLVTypeInfo must null enumPtr and busName so the struct can be filled again.
            Assert.Equal(0, Call(Slot.FreeLVTypeInfo, (IntPtr)(&info)));
            Assert.True(info.enumPtr == null && info.busName == null);

            // An int[3] reports its element kind Int32 with rank 1. busName keeps the brackets,
            // while langType is the element type's name.
            Assert.Equal(0, Call(Slot.GetTypeInfoForObject, new ObjectId(new int[3]).ToNative(), (IntPtr)(&info), (IntPtr)(&error)));
            Assert.Equal((int)TypeCode.Int32, info.kind);
            Assert.Equal(1, info.rank);
            Assert.Equal("Int32[]", Str(info.busName));
            Assert.Equal("Int32", Str(info.langType));
            Assert.Equal(typeof(int).Assembly.FullName, Str(info.asmName));
        }

        [Fact]
        public void GetIconForTypeGivesAnIconOrNoneWithoutError()
        {
            IntPtr icon;
            LStr** error = null;
            // Only the return code is checked; whether icon is set is left open.
            Assert.Equal(0, Call(Slot.GetIconForType, (IntPtr)Asm(WindowsForms), Str("System.Windows.Forms.Button"), (IntPtr)(&icon), (IntPtr)(&error)));
        }
    }
}
