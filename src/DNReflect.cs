using System;
using System.Collections;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;


namespace NationalInstruments.LabVIEW
{
    /// <summary>
    /// This is a helper class for reflecting on dotNET assemblies.
    /// </summary>
    public sealed partial class DNReflect
    {
        // Used to determine if a type is generic. We don't have a VC7 API.
        // Same applies to generic methods.
        private static PropertyInfo m_IsGenericTypeDefinitionInfo;
        private static PropertyInfo m_IsGenericMethodDefinitionInfo;

        //*********************************************************************
        //*********************************************************************
        static DNReflect()
        {
            // .NET framework v1.1 does not have the IsGenericTypeDefinition property.
            m_IsGenericTypeDefinitionInfo = typeof(System.Type).GetProperty("IsGenericTypeDefinition",
                BindingFlags.Public | BindingFlags.Instance);

            // GetProperty returns null when the property is absent. On such runtimes both fields
            // are null, and IsGeneric reports false for every type and method.
            m_IsGenericMethodDefinitionInfo = typeof(System.Reflection.MethodBase).GetProperty("IsGenericMethodDefinition",
                BindingFlags.Public | BindingFlags.Instance);
        }

        //*********************************************************************
        // Constructors
        //*********************************************************************
        public DNReflect() { }

        // All of the methods that access deal with each individual property. We have a couple of reasons that
        // we did this. The first is that most of the properties of the assembly share the same logic about
        // setting it, so we can have less code. The second is that we        
        // have routines that work with Assembly objects and AssemblyName objects, and they
        // are derived from two different classes that do not have a common parent.

        //*********************************************************************
        //*********************************************************************
        public static unsafe void GetAssembly(Assembly assembly, LVAssembly *pAssembly)
        {
            // A null destination is ignored and nothing is allocated.
            if (pAssembly == null) return;

            try	
            {
                // Get the name of the Assembly
                pAssembly->m_name = DNObjUtils.ToUnicodeString(assembly.FullName);
                pAssembly->m_location = DNObjUtils.ToUnicodeString(DNObjUtils.GetAssemblyPath(assembly));
            }
            catch(Exception)
            {
                // Frees whatever was already set before rethrowing, so the caller never gets a
                // half-filled entry. The entry must start with null pointers, as the zeroed lists
                // give; otherwise this would free garbage.
                FreeAssembly(pAssembly);
                throw;
            }
        }

        //*********************************************************************
        //*********************************************************************
        public static unsafe void GetAssembly(AssemblyName assemblyName, LVAssembly *pAssembly)
        {
            if (pAssembly == null) return;

            try
            {
                // Get the name of the Assembly
                pAssembly->m_name = DNObjUtils.ToUnicodeString(assemblyName.FullName);
                // A name alone has no location. Null here keeps FreeAssembly from freeing it.
                pAssembly->m_location = null;
            }
            catch(Exception)
            {
                FreeAssembly(pAssembly);
                throw;
            }		
        }

        //*********************************************************************
        //*********************************************************************
        public static unsafe void FreeAssembly(LVAssembly *pAssembly)
        {
            if (pAssembly != null)
            {
                ushort* str;
                // Each pointer is cleared after it is freed, so a second call on the same entry
                // frees nothing.
                str = (*pAssembly).m_name;
                if (str != null)
                {
                    DNObjUtils.FreeUnicodeString(str);
                    (*pAssembly).m_name = null;
                }

                str = (*pAssembly).m_location;
                if (str != null)
                {
                    DNObjUtils.FreeUnicodeString(str);
                    (*pAssembly).m_location = null;
                }
            }
        }

        //*********************************************************************
        //*********************************************************************
        public static unsafe void FreeTypeInfo(LVTypeInfo *pTypeInfo)
        {
            DNObjUtils.FreeTypeInfo(pTypeInfo);
        }

        //*********************************************************************
        //*********************************************************************
        public static unsafe void GetMethodsOrConstrsInClass(System.Type type, LVMethList *pMethList, 
            bool bLoadMeths)
        {
            MethodInfo m;
            int nNumOfEntries;
            int i;
            int j;
            int iNumOfProperties;
            PropertyInfo[] piAll;

            // Get the constructors or methods.
            nNumOfEntries = 0;
            ConstructorInfo[] cs = null;

            MethodInfo[] ms = null;

            ArrayList al = new ArrayList();

            bool bCheckIsGenericMethod = true;
            
            // .NET framework v1.1 does not have the IsGenericMethodDefinition property.
            if (null == m_IsGenericMethodDefinitionInfo)
            {
                bCheckIsGenericMethod = false;
            }

            if (bLoadMeths)
            {
                if (type.IsInterface)
                {
                    int k;

                    // interface inheritance doesn't work with reflection
                    ArrayList ai = new ArrayList();
                    // The list starts with the interface itself, then adds every interface it
                    // inherits. Contains keeps a method or property reached through two paths from
                    // being listed twice.
                    ai.Add(type);
                    GetBaseClasses(type, ai);

                    ArrayList amiAll = new ArrayList();
                    ArrayList aAllProperties = new ArrayList();

                    for (i = 0; i < ai.Count; i++)
                    {
                        System.Type localType = (System.Type)ai[i];
                        MethodInfo[] mis = localType.GetMethods();
                        for (j = 0; j < mis.Length; j++)
                        {
                            if (!amiAll.Contains(mis[j]))
                            {
                                amiAll.Add(mis[j]);
                            }
                        }
                    
                        PropertyInfo[] aProperties = localType.GetProperties();
                        for (k = 0; k < aProperties.Length; k++)
                        {
                            if (!aAllProperties.Contains(aProperties[k]))
                            {
                                aAllProperties.Add(aProperties[k]);
                            }
                        }
                    }

                    ms = (MethodInfo[]) amiAll.ToArray(typeof(System.Reflection.MethodInfo));
                    nNumOfEntries = ms.Length;

                    piAll = (PropertyInfo[]) aAllProperties.ToArray(typeof(PropertyInfo));
                    iNumOfProperties = piAll.Length;
                }
                else
                {
                    ms = type.GetMethods();
                    nNumOfEntries = ms.Length;
                    piAll = type.GetProperties();
                    iNumOfProperties = piAll.Length;
                }

                // Any method properties?
                for (j = 0; j < iNumOfProperties; j++)
                {
                    PropertyInfo pr;

                    pr = piAll[j];
                    // Only indexed properties are kept. Their accessors go into al so they pass
                    // the special-name filter below, while plain property accessors stay out of
                    // the method list.
                    if (pr.GetIndexParameters().Length == 0)
                        continue;

                    MethodInfo miSet;
                    MethodInfo miGet = pr.GetGetMethod();
                    if (miGet != null)
                    {
                        al.Add(miGet);
                    }

                    miSet = pr.GetSetMethod();
                    if (miSet != null)
                    {
                        al.Add(miSet);
                    }
                }
            }
            else
            {
                // Find the constructors.
                cs = type.GetConstructors();
                nNumOfEntries = cs.Length;
            }

            // Allocate the handle.
            pMethList->m_listHandle = 0;
            // Value types get one extra slot for the parameterless constructor, which is added
            // first with no parameters. A struct with no declared constructors therefore still
            // lists one.
            if ((bLoadMeths == false) && (type.IsValueType))
            {
                // All Value types have a default constructor that is not implemented in reflection code.
                // To make it easier for the LabVIEW programmer, add a constructor to the list, and to
                // the code that will call the object constructor.
                pMethList->m_pArray = DNObjUtils.Malloc((uint)((nNumOfEntries * sizeof(IntPtr)) 
                                    + sizeof(IntPtr)));
                // List Name and Object Name are the same
                AddMethod(pMethList, type.Name, type, null, 0);
            }
            else
            {
                // The array is sized for every entry, although filtering may add fewer.
                // m_listHandle, reset to 0 above, counts what AddMethod actually stores, and
                // FreeMethodList walks that count.
                pMethList->m_pArray = DNObjUtils.Malloc((uint)(nNumOfEntries * sizeof(IntPtr)));
            }            
            for (i=0; i < nNumOfEntries; i++)
            {
                if (bLoadMeths)
                {
                    m = ms[i];
                    // Keeps public, non-generic methods. Special names, such as property, event
                    // and operator methods, pass only when they are indexer accessors collected in
                    // al.
                    if (m.IsPublic && !m.IsConstructor && (!m.IsSpecialName || al.IndexOf(m) >= 0) &&
                        (!bCheckIsGenericMethod || !DNReflect.IsGeneric(m)))
                    {
                        AddMethod(pMethList, 
                            m.Name, 
                            m.ReturnType,
                            m.GetParameters(), 
                                m.IsStatic ? (int) MethodFlags.Static : 0);
                    }
                }
                else
                {
                    ConstructorInfo cInfo;
                    cInfo = cs[i];
                    if (cInfo.IsPublic)
                    {
                        if (!bCheckIsGenericMethod || !DNReflect.IsGeneric(cInfo))
                        {
                            AddMethod(pMethList, 
                                type.Name, 
                                type, 
                                cInfo.GetParameters(), 
                                cInfo.IsStatic ? (int) MethodFlags.Static : 0);
                        }
                    }
                }
            }
        }

        //********************************************************************
        // Finds all the interfaces that the object inherits from and adds
        // them to the ArrayList.
        //********************************************************************
        private static void GetBaseClasses(System.Type myType, ArrayList collection)
        {
            if (myType == null)
                return;

            // Interfaces have no BaseType, so for them only the interface loop below runs. Base
            // classes are added without a duplicate check.
            System.Type baseType = myType.BaseType;
            if (baseType != null)
            {
                collection.Add(baseType);
                DNReflect.GetBaseClasses(baseType, collection);
            }
            
            // Interfaces are added individually, if we haven't seen them before
            Type[] interfaces = myType.GetInterfaces();
            for(int i=0;i<interfaces.Length;i++)
            {                
                // GetInterfaces already returns inherited interfaces, so the recursion mostly
                // finds entries already present. Contains keeps each interface in the list once.
                if (!collection.Contains(interfaces[i]))
                {
                    collection.Add(interfaces[i]);
                }
                // Interfaces implement interfaces, climb the rabbit hole.
                DNReflect.GetBaseClasses(interfaces[i], collection);
            }
        }
        
        //*********************************************************************
        // Configure nested types backwards.
        //*********************************************************************
        private static void GetNestedType(System.Type declaringType, ref string nestedTypeName)
        {
            if (declaringType == null) return;

            // Prepends each declaring type with '+'. For Leaf inside Inner inside Outer, the name
            // becomes "Inner+Leaf", then "Outer+Inner+Leaf", and stops at Outer because Outer is
            // not nested.
            do
            {
                nestedTypeName = declaringType.Name + "+" + nestedTypeName;
                if ((declaringType.MemberType & MemberTypes.NestedType) == 0)
                    break;

                declaringType = declaringType.DeclaringType;
            } while (declaringType != null);
        }

        //*********************************************************************
        //*********************************************************************
        private static unsafe LVParamInfo* GetParameterInfo(string parameterName, 
            System.Type parameterType, int parameterFlags)
        {
            LVParamInfo *pParamInfo;
            // Zeroed so any field not set here starts null or zero.
            pParamInfo = (LVParamInfo *)DNObjUtils.Calloc((uint)Marshal.SizeOf(typeof(LVParamInfo)));

            // Set the Parameter Name
            pParamInfo->m_paramName = DNObjUtils.ToUnicodeString(parameterName);
            (*pParamInfo).m_paramFlags = parameterFlags;

            DNObjUtils.FillTypeInfo(parameterType, &pParamInfo->m_paramType);
            return pParamInfo;
        }

        //*********************************************************************
        //*********************************************************************
        private static unsafe LVParamInfo* GetParameterInfo(ParameterInfo parameterInfo)
        {
            System.Type paramType;
            int flags = 0;
            string parameterName = parameterInfo.Name;
            // Positions are zero-based, so an unnamed third parameter is called "p2".
            if ((parameterName == null) || (parameterName.Length == 0))
            {
                // If we don't have a Name, use p# where # represents the position
                int position = parameterInfo.Position;
                parameterName = "p" + position.ToString();
            }

            paramType = parameterInfo.ParameterType;

            //------------------------------------------
            // Attributes Adjust Flags
            //------------------------------------------
            if (paramType.IsByRef)
            {
                // ParameterFlags.IsOut, ParameterFlags.IsIn, ParameterFlags.IsRetVal
                // even if the attributes are not defined, when we have a ByRef we want to at least have
                // In or Out, if both are not defined, then we will default to both
                if (parameterInfo.IsOut)
                {
                    flags |= (int) ParameterFlags.IsOut;
                }
                if (parameterInfo.IsIn)
                {
                    flags |= (int) ParameterFlags.IsIn;
                }
                // So a ref parameter with neither attribute is In and Out, an out parameter is Out
                // only, and a by-value parameter is always In.
                if (flags == 0)
                {
                    flags |= (int) (ParameterFlags.IsIn | ParameterFlags.IsOut);
                }
            }
            else
            {
                flags |= (int) ParameterFlags.IsIn;
            }

            // Configure the object so we do not need to copy it
            // we do not want to try to mess with references
            if (!((flags & (int) ParameterFlags.IsOut) == (int) ParameterFlags.IsOut))
            {
                // DNObject is set only for a parameter that is not Out, is a reference type other
                // than string, and for which LVConvert.CreatesCopy is true.
                if (!paramType.IsValueType && LVConvert.CreatesCopy(paramType) &&
                    !paramType.Equals(typeof(string)))
                {
                    flags |= (int) ParameterFlags.DNObject;
                }
            }
            // The Lcid and optional flags are added whatever the direction.
            if (parameterInfo.IsLcid)
            {
                flags |= (int) ParameterFlags.IsLcid;
            }
            if (parameterInfo.IsOptional)
            {
                flags |= (int) ParameterFlags.IsOptional;
            }

            return DNReflect.GetParameterInfo(parameterName, paramType, flags);
        }
    }
}
