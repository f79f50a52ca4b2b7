/*
 * Carries out LabVIEW's requests against .NET objects in one AppDomain: creating instances under a
 * license context, reading and writing properties and fields, invoking methods, hooking events to
 * handler types emitted at run time, and converting data through LVConvert. Objects arrive and
 * leave as ObjectId wrappers; each operation unwraps Target, does the reflection call, and hands
 * results and by-ref values back as new ObjectIds. The FromScript invoke type selects static
 * members on the type, while every other value works on instance members of objectId.Target, which
 * are found by the Lookup helpers and then run on the owning thread through an ISynchronizeInvoke
 * taken from the target or from the SyncInvokeTable. Any exception that is not already a DNError
 * is wrapped in one that names the type and member.
 */
using System;
using System.Collections;
using System.Text;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.ComponentModel;

namespace NationalInstruments.LabVIEW
{
    /// <summary>
    /// This is a helper class for calling .NET Assemblies.  This object is created to wrap a
    /// particular AppDomain.
    /// </summary>
    internal sealed class DNRuntime
    {
        /// <summary>
        /// Kept from the constructor; the same value is handed to the LVConvert built there.
        /// </summary>
        private int m_appDomain;
        /// <summary>
        /// Dynamic assembly for event handler types, created on the first event registration in
        /// RegisterEvent and reused by every later one; while it is null an unregister finds no
        /// type and returns without doing anything.
        /// </summary>
        private AssemblyBuilder m_asmBuilder;
        private LVConvert m_LVConvert;
        /// <summary>
        /// CreateInstance installs one of these two contexts as LicenseManager.CurrentContext,
        /// chosen by its isDesigntime argument.
        /// </summary>
        private LVLicenseContext m_runtimeLicenseContext;
        private LVLicenseContext m_designtimeLicenseContext;

        // Utilities for marshaling VI references.
        private SyncInvokeTable m_syncInvokeTable;

        // QI results.
        private Hashtable m_guidTable;
        /// <summary>
        /// Guards writes to m_guidTable, which maps a "viCBRef@cookie" key to the
        /// "viCBRef@cookie@guid" string that names that registration's emitted handler type.
        /// </summary>
        private object m_guidTableLock;

        /// <summary>
        /// Builds all state up front except m_asmBuilder, which waits for the first event
        /// registration.
        /// </summary>
        public DNRuntime(int appDomain)
        {
            m_appDomain = appDomain;
            m_asmBuilder = null;

            m_LVConvert = new LVConvert(appDomain);

            m_runtimeLicenseContext = new LVLicenseContext(LicenseUsageMode.Runtime);
            m_designtimeLicenseContext = new LVLicenseContext(LicenseUsageMode.Designtime);

            m_syncInvokeTable = new SyncInvokeTable();

            m_guidTable = new Hashtable();
            m_guidTableLock = new object();
        }

        private LVConvert Converter
        {
            get
            {
                return m_LVConvert;
            }
        }
        
        /// <summary>
        /// Returns the key saved for typeName in the design-time context; SetRuntimeLicenseKey
        /// stores each key in both contexts, so either one yields it after a set.
        /// </summary>
        public string GetRuntimeLicenseKey(string typeName)
        {
            if (m_runtimeLicenseContext == null)
                throw new DNError(1000);
            return m_designtimeLicenseContext.GetSavedLicenseKey(typeName);
        }

        public void SetRuntimeLicenseKey(string typeName, string licenseKey)
        {
            if (m_runtimeLicenseContext == null)
                throw new DNError(1000);
            m_runtimeLicenseContext.SetSavedLicenseKey(typeName, licenseKey);
            // Storing in both contexts lets a later CreateInstance find the key whichever license
            // mode it runs under.
            m_designtimeLicenseContext.SetSavedLicenseKey(typeName, licenseKey);
        }

        //*********************************************************************
        // Creates an instance of type with the public constructor that matches the
        // parameters, under the runtime or design-time license context.
        //*********************************************************************
        public void CreateInstance(bool isDesigntime, System.Type type,
            int[] flags, ref ObjectId[] parameters, ref ObjectId instance)
        {
            // LicenseManager.CurrentContext is process-wide, so the caller's context is saved here
            // and restored in the finally block even when construction throws.
            LicenseContext savedContext = LicenseManager.CurrentContext;
            try
            {
                // parameters, and flags below, are indexed in step; flags must have at least
                // parameters.Length entries.
                object[] args = new object[parameters.Length];
                for (int i = 0; i < parameters.Length; i++)
                {
                    args[i] = parameters[i].Target;
                }

                object result;
                LicenseManager.CurrentContext = isDesigntime ? m_designtimeLicenseContext : m_runtimeLicenseContext;
                // A value type with no arguments goes through the parameterless overload, matching
                // the extra default constructor that DNReflect lists for value types; any other
                // case lets Activator pick the public constructor that fits the argument objects.
                if (type.IsValueType && args.Length == 0)
                {
                    // The default constructor of a value type is not in reflection.
                    result = Activator.CreateInstance(type);
                }
                else
                {
                    result = Activator.CreateInstance(type, args);
                }

                // Hand back the by-ref results.
                for (int i = 0; i < parameters.Length; i++)
                {
                    // Only slots flagged IsOut are replaced with a new ObjectId over the value
                    // left in args; every other slot keeps the caller's ObjectId.
                    if ((flags[i] & (int)ParameterFlags.IsOut) != 0)
                    {
                        parameters[i] = new ObjectId(args[i]);
                    }
                }
                instance = new ObjectId(result);
            }
            catch (DNError)
            {
                // DNErrors pass through unchanged so their codes reach LabVIEW unwrapped.
                throw;
            }
            catch (Exception e)
            {
                // Any other failure becomes a DNError naming the type, with the original exception
                // kept as the inner exception.
                StringBuilder builder = new StringBuilder();
                builder.AppendFormat("Error creating instance of {0}", type.FullName);
                throw new DNError(builder.ToString(), e);
            }
            finally
            {
                LicenseManager.CurrentContext = savedContext;
            }
        }

        //*********************************************************************
        // Destroys the VI's object ID.
        //*********************************************************************
        public void FreeInstance(ObjectId objectId, int removeObjFromSyncInvokeTable)
        {
            // The control mapping is removed while Target is still reachable, before Dispose takes
            // the object out of the reference table; reversing the order would leave the mapping
            // behind.
            if (removeObjFromSyncInvokeTable != 0)
            {
                m_syncInvokeTable.RemoveControl(objectId.Target);
            }

            // Remove the object from the object reference table.
            objectId.Dispose();
        }

        //*********************************************************************
        // Gets the object assiciated with the specified object ID.
        //*********************************************************************
        public Object GetInstance(ObjectId objectId)
        {
            return objectId.Target;
        }

        //*********************************************************************
        //*********************************************************************
        public void InvokeProperty(int invokeType, System.Type type, 
            ObjectId objectId, string propertyName, System.Type propertyType, 
            bool getProperty, ref ObjectId pParameter)
        {
            // Stays null on the static path, which therefore always runs on the calling thread.
            ISynchronizeInvoke syncInvoke = null;
            object target;
            try
            {
                // The static path goes through type.InvokeMember and never reads objectId or
                // propertyType.
                if (invokeType == (int) MethodInvokeType.FromScript)
                {
                    // Invoke the property
                    if (getProperty)
                    {
                        BindingFlags flags = BindingFlags.GetProperty |
                            BindingFlags.FlattenHierarchy |
                            BindingFlags.Public | BindingFlags.Static;

                        // FlattenHierarchy lets a static property declared on a base class be
                        // found from the derived type.
                        object result = type.InvokeMember(propertyName, flags, null, null, null);
                        // On this path the old pParameter is disposed before being replaced; the
                        // instance get below overwrites it without disposing.
                        pParameter.Dispose();
                        pParameter = new ObjectId(result);
                    }
                    else
                    {
                        BindingFlags flags = BindingFlags.SetProperty |
                            BindingFlags.Public | BindingFlags.Static |
                            BindingFlags.FlattenHierarchy;

                        object[] values = new object[]{pParameter.Target};
                        type.InvokeMember(propertyName, flags, null, null, values);
                    }
                }
                else // MethodInvokeType.FromVI
                {
                    // Get the appropriate PropertyInfo.
                    BindingFlags flags = BindingFlags.GetProperty | BindingFlags.Public |
                        BindingFlags.Instance | BindingFlags.FlattenHierarchy;
                    // A set needs SetProperty in place of GetProperty; the other binding flags
                    // stay the same.
                    if (!getProperty)
                        flags = BindingFlags.SetProperty | BindingFlags.Public |
                            BindingFlags.Instance | BindingFlags.FlattenHierarchy;

                    // The match requires the name, the exact property type and no index
                    // parameters, so indexers never match here; no match raises a DNError.
                    PropertyInfo pInfo = LookupPropertyInfo(type, propertyName, propertyType, flags);
                    if (pInfo == null)
                        throw new DNError(1058);

                    // Invoke the property
                    target = objectId.Target;

                    // Get the SynchronizeInvoke interface if it exists and the target is not a remoting proxy.
                    // The underlying instance may be a ComControl or thin .NET control.
                    syncInvoke = null;
                    // A remoting transparent proxy is never cast to ISynchronizeInvoke, so remote
                    // objects fall through to the table lookup.
                    if (!System.Runtime.Remoting.RemotingServices.IsTransparentProxy(target))
                    {
                        syncInvoke = target as ISynchronizeInvoke;
                    }
                    
                    // The table holds objects returned by earlier property gets, each mapped to
                    // the control they came from (see the AddControl call below).
                    if (syncInvoke == null)
                    {
                        // Couldn't cast target to an explicit ISynchronizeInvoke interface, 
                        // so look up the associated Control instead.
                        syncInvoke = m_syncInvokeTable.LookupControl(target);
                    }

                    if (getProperty)
                    {
                        object result = null;

                        // InvokeRequired means the object belongs to another thread;
                        // syncInvoke.Invoke runs the delegate on that thread, waits, and returns
                        // its result.
                        if (syncInvoke != null && syncInvoke.InvokeRequired)
                        {                            
                            // The delegate is bound to pInfo.GetValue, so the two args are the
                            // target and a null index array.
                            GetValueDelegate passValues = new GetValueDelegate(pInfo.GetValue);
                            Object[] args = new Object[2] {target, null};

                            result = syncInvoke.Invoke(passValues, args);
                        }
                        else
                        {
                            result = pInfo.GetValue(target, null);
                        }
                        
                        // A null result is wrapped too, giving LabVIEW an ObjectId either way.
                        pParameter = new ObjectId(result);

                        // Map the result to the control it was obtained from.
                        if (syncInvoke != null && result != null &&
                            !typeof(ISynchronizeInvoke).IsAssignableFrom(result.GetType()))
                        {
                            // Recording the result against the control means later calls on that
                            // object are also marshalled to the control's thread; objects that
                            // implement ISynchronizeInvoke themselves are skipped because they
                            // supply their own.
                            m_syncInvokeTable.AddControl(result, syncInvoke);
                        }

                        // pParameter is cleaned up at a later time
                    }
                    else
                    {
                        object val = pParameter.Target;

                        if (syncInvoke != null && syncInvoke.InvokeRequired)
                        {
                            // Bound to pInfo.SetValue, so the args are the target, the new value
                            // and a null index array.
                            SetValueDelegate passValues = new SetValueDelegate(pInfo.SetValue);
                            Object[] args = new Object[3] {target, val, null};

                            val = syncInvoke.Invoke(passValues, args);
                        }
                        else
                        {
                            pInfo.SetValue(target, val, null);
                        }
                    }
                }
            }
            catch (DNError)
            {
                throw;
            }
            catch (Exception e)
            {
                // The message names the type and property, plus the object's ObjectId text for
                // instance access.
                StringBuilder builder = new StringBuilder();
                builder.AppendFormat("Error accessing property {0}.{1}", type.FullName, propertyName);
                if (invokeType != (int)MethodInvokeType.FromScript)
                {
                    builder.AppendFormat(" of {0}", objectId.ToString());
                }
                throw new DNError(builder.ToString(), e);
            }
        }

        //*********************************************************************
        //*********************************************************************
        public void GetSetField(int invokeType, System.Type type, 
            ObjectId objectId, string fieldName, 
            bool getField, ref ObjectId pParameter)
        {

            try
            {
                // Get the correct FieldInfo
                FieldInfo fInfo = type.GetField(fieldName);
                // The lookup runs before the branch, so even the static path fails with a DNError
                // when type.GetField finds no public field of that name.
                if (fInfo == null)
                    throw new DNError(1058);


                // Static fields go through type.InvokeMember; fInfo is only used on the instance
                // path.
                if (invokeType == (int) MethodInvokeType.FromScript)
                {
                    if (getField)
                    {
                        BindingFlags flags = BindingFlags.GetField |
                            BindingFlags.FlattenHierarchy | BindingFlags.Public | BindingFlags.Static;

                        object result = type.InvokeMember(fieldName, flags, null, null, null);
                        pParameter = new ObjectId(result);
                    }
                    else
                    {
                        BindingFlags flags = BindingFlags.SetField |
                            BindingFlags.Public | BindingFlags.FlattenHierarchy | BindingFlags.Static;
                        object[] values = new object[]{pParameter.Target};
                        type.InvokeMember(fieldName, flags, null, null, values);
                    }

                }
                else // MethodInvokeType.VI
                {
                    // Unlike properties and methods, instance fields are read and written on the
                    // calling thread with no ISynchronizeInvoke marshalling.
                    object target = objectId.Target;
                    if (getField)
                    {
                        // Get the value of the field and marshal it back through the pass back object
                        Object result = fInfo.GetValue(target);
                        // pParameter is replaced without disposing the ObjectId it held.
                        pParameter = new ObjectId(result);
                    }
                    else
                    {
                        // Get the value from pass back object and set it on the field
                        object passedValue = pParameter.Target;
                        fInfo.SetValue(target, passedValue);
                    }
                }
            }
            catch (DNError)
            {
                throw;
            }
            catch (Exception e)
            {
                // Same message shape as the property path, naming the field instead.
                StringBuilder builder = new StringBuilder();
                builder.AppendFormat("Error accessing field {0}.{1}", type.FullName, fieldName);
                if (invokeType != (int)MethodInvokeType.FromScript)
                    builder.AppendFormat(" of {0}", objectId.ToString());
                throw new DNError(builder.ToString(), e);
            }
        }

        //*********************************************************************
        // Invokes a method; the parameter flagged IsRetVal takes the return value.
        //*********************************************************************
        public void InvokeMethod(int invokeType, System.Type type, ObjectId objectId, string methodName,
            System.Type[] paramTypes, int[] flags, ref ObjectId[] parameters)
        {
            try
            {
                // -1 means no slot takes the return value; if several slots are flagged IsRetVal,
                // the last one wins. Example: parameters [a, r, b] with r flagged gives argTypes
                // [Ta, Tb] and args [a, b].
                int retValIndex = -1;
                ArrayList argTypes = new ArrayList();
                ArrayList args = new ArrayList();
                for (int i = 0; i < parameters.Length; i++)
                {
                    if ((flags[i] & (int)ParameterFlags.IsRetVal) != 0)
                    {
                        retValIndex = i;
                    }
                    else
                    {
                        // For by-ref parameters the entry in paramTypes must be the ByRef type
                        // (such as Int32&), or the exact-signature lookup below finds nothing.
                        argTypes.Add(paramTypes[i]);
                        args.Add(parameters[i].Target);
                    }
                }

                // FromScript binds static methods; every other invoke type binds instance methods.
                BindingFlags bindingFlags = BindingFlags.Public | BindingFlags.FlattenHierarchy |
                    (invokeType == (int)MethodInvokeType.FromScript ? BindingFlags.Static : BindingFlags.Instance);
                // The lookup needs an exact match of the argument types, and for interfaces it
                // also searches inherited interfaces; no match raises a DNError.
                MethodInfo mInfo = LookupMethodInfo(type, methodName,
                    (System.Type[])argTypes.ToArray(typeof(System.Type)), bindingFlags);
                if (mInfo == null)
                    throw new DNError(1058);

                object target = null;
                ISynchronizeInvoke syncInvoke = null;
                // Static calls keep target and syncInvoke null and run on the calling thread.
                if (invokeType != (int)MethodInvokeType.FromScript)
                {
                    target = objectId.Target;
                    if (!System.Runtime.Remoting.RemotingServices.IsTransparentProxy(target))
                    {
                        syncInvoke = target as ISynchronizeInvoke;
                    }
                    if (syncInvoke == null)
                    {
                        syncInvoke = m_syncInvokeTable.LookupControl(target);
                    }
                }

                // The array is kept because MethodInfo.Invoke writes by-ref results back into it;
                // the loop after the call reads them from here.
                object[] argArray = args.ToArray();
                object result;
                if (syncInvoke != null && syncInvoke.InvokeRequired)
                {
                    // The delegate is bound to mInfo.Invoke, so the two args are the target and
                    // the argument array, and by-ref writes made on the owning thread land in that
                    // same array.
                    InvokeDelegate invoke = new InvokeDelegate(mInfo.Invoke);
                    result = syncInvoke.Invoke(invoke, new Object[2] {target, argArray});
                }
                else
                {
                    result = mInfo.Invoke(target, argArray);
                }

                // By-ref and out values come back as new object IDs.
                for (int i = 0, j = 0; i < parameters.Length; i++)
                {
                    // j advances only for non-return slots, keeping it aligned with argArray.
                    // Continuing the example [a, r, b]: i=0 reads argArray[0], i=1 is skipped, i=2
                    // reads argArray[1], and the result goes into parameters[1].
                    if (i == retValIndex)
                        continue;
                    // Only by-ref parameters receive new ObjectIds; input-only slots keep the
                    // caller's.
                    if (paramTypes[i].IsByRef)
                    {
                        parameters[i] = new ObjectId(argArray[j]);
                    }
                    j++;
                }
                // With a return slot the result is always wrapped, null included.
                if (retValIndex >= 0)
                {
                    parameters[retValIndex] = new ObjectId(result);
                }
            }
            catch (DNError)
            {
                throw;
            }
            catch (Exception e)
            {
                StringBuilder builder = new StringBuilder();
                builder.AppendFormat("Error invoking method {0}.{1}", type.FullName, methodName);
                if (invokeType != (int)MethodInvokeType.FromScript)
                    builder.AppendFormat(" of {0}", objectId.ToString());
                throw new DNError(builder.ToString(), e);
            }
        }

        //*********************************************************************
        //*********************************************************************
        public void RegisterEvent(bool isRegister, 
            System.Type type, ObjectId objectId, int eType, int eFlags, 
            string eventName, IntPtr viCBRef, IntPtr cookie, IntPtr userParam)
        {
            try
            {
                // Look up the associated event info
                BindingFlags flags = BindingFlags.FlattenHierarchy |
                    BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static;
                // Instance and static events are both searched, including events of inherited
                // interfaces for interface types; no match raises a DNError.
                EventInfo eInfo = LookupEventInfo(type, eventName, flags);
                if (eInfo == null)
                    throw new DNError(1325);

                string guidString;
                // Each registration gets a fresh GUID so its handler type name is unique. Example:
                // viCBRef 1234 and cookie 5 give the key "1234@5" and a value "1234@5@" followed
                // by the new GUID.
                if (isRegister)
                {
                    // Add a mapping between the VI Refnum and the Event Registration Refnum
                    // This allows us to map the VI Refnum to the Event Registration Refnum on the invoke path.
                    Guid guid = Guid.NewGuid();
                    guidString = viCBRef.ToString() + "@" + cookie.ToString() + "@" + guid.ToString();

                    // Create a string version of the VI Ref and Cookie
                    string viCookieKey = viCBRef.ToString() + "@" + cookie.ToString();
                    lock (m_guidTableLock)
                    {
                        // Registering the same VI reference and cookie again overwrites the entry,
                        // so a later unregister finds only the newest registration's type.
                        m_guidTable[viCookieKey] = guidString;
                    }
                }
                else
                {
                    string viCookieKey = viCBRef.ToString() + "@" + cookie.ToString();
                    // With no entry guidString stays null; concatenating null adds nothing, so
                    // typeName below lacks the GUID suffix.
                    guidString = (string)m_guidTable[viCookieKey];
                    if (guidString != null)
                    {
                        // Remove the GUID from the hash
                        lock (m_guidTableLock)
                        {
                            m_guidTable.Remove(viCookieKey);
                        }
                    }
                }

                // Register or unregister the callback
                string typeName = type.Name + "_" + eventName + guidString;
                // The handler method name is shared by every registration for this type and event;
                // only the type name tells registrations apart.
                string methodName = type.Name + "_" + eventName;

                // The handler method has to match this delegate type for CreateDelegate below to
                // succeed.
                Type delegateType = eInfo.EventHandlerType;
                Type t = null;
                if (isRegister)
                {
                    ModuleBuilder module;
                    // The module is fetched by name and defined only when the builder lacks it.
                    if (m_asmBuilder != null)
                    {
                        module = m_asmBuilder.GetDynamicModule("DNEventRegMod");
                        // If we don't have the module, build it
                        if (module == null) 
                        {
                            module = m_asmBuilder.DefineDynamicModule("DNEventRegMod");
                        }
                    }
                    else
                    {
                        // Create Dynamic Assembly
                        AppDomain dyDomain = AppDomain.CurrentDomain;
                        AssemblyName asmName = new AssemblyName();
                        asmName.Name = "DNEventRegAsm";
                        // AssemblyBuilderAccess.Run keeps the emitted assembly in memory only; it
                        // cannot be saved to disk.
                        m_asmBuilder = dyDomain.DefineDynamicAssembly(
                            asmName,
                            AssemblyBuilderAccess.Run);
                        module = m_asmBuilder.DefineDynamicModule("DNEventRegMod");
                    }

                    if (module == null)
                    {
                        throw new DNError(1173);
                    }

                    // Check to see if we already have this class in this assembly
                    t = m_asmBuilder.GetType(typeName);

                    // A handler type already emitted under this name is reused rather than emitted
                    // again.
                    if (t == null)
                    {
                        // Build the proper parameters.
                        MethodInfo mInfo = delegateType.GetMethod("Invoke");

                        if (mInfo == null)
                        {
                            throw new DNError(1173);
                        }

                        ParameterInfo[] pInfo = mInfo.GetParameters();

                        if (pInfo == null)
                        {	
                            throw new DNError(1173);
                        }

                        Type[] argTypes = new Type[pInfo.Length];
                        for (int i=0; i < pInfo.Length; i++)
                        {
                            argTypes[i] = pInfo[i].ParameterType;
                        }

                        Type returnType = mInfo.ReturnType;

                        // Create the type
                        CallbackInfo callbackInfo = new CallbackInfo();
                        // The VI reference, event type, cookie, flags and user parameter are
                        // passed by ref to CreateCallbackHandler along with the module, names and
                        // signature.
                        callbackInfo.ViReference = viCBRef;
                        callbackInfo.Type = eType;
                        callbackInfo.Cookie = cookie;
                        callbackInfo.Flags = eFlags;					
                        callbackInfo.UserParameter = userParam;

                        t = CallbackHandler.CreateCallbackHandler(module,
                            typeName, 
                            methodName, 
                            argTypes, returnType,
                            ref callbackInfo);
                    }
                }
                else
                {
                    // For the unregister, if we've already created the type
                    if (m_asmBuilder != null)
                    {
                        // Check to see if we already have this class
                        t = m_asmBuilder.GetType(typeName);
                    }
                }

                // If we could not find the type, there is nothing to do
                if (t == null) return;

                // Create object
                MethodInfo methInfo = t.GetMethod(methodName);
                // A type without the handler method raises a DNError.
                if (methInfo == null)
                    throw new DNError(1000);

                // Two delegates of the same type over the same method with no target compare
                // equal, so the delegate built on unregister matches the one added at registration
                // and RemoveEventHandler can find it.
                Delegate obj = Delegate.CreateDelegate(delegateType, methInfo);

                if (isRegister)
                {
                    // Hook up the event
                    eInfo.AddEventHandler(objectId.Target, obj);
                }
                else
                {
                    // Unhook the event
                    eInfo.RemoveEventHandler(objectId.Target, obj);
                }
            }
            catch (DNError)
            {
                // A DNError, rethrow it
                throw;
            }
            catch (Exception e)
            {
                StringBuilder builder = new StringBuilder();
                builder.AppendFormat("Error registering event {0}.{1}", type.FullName, eventName);
                throw new DNError(builder.ToString(), e);
            }
        }

        //*********************************************************************
        //*********************************************************************
        public unsafe void GetTypeInfoForObject(ObjectId objectId, IntPtr pTypeInfo)
        {
            // The caller owns the LVTypeInfo buffer; FreeTypeInfo releases what FillTypeInfo put
            // in it.
            LVTypeInfo *typeInfo = (LVTypeInfo*) pTypeInfo.ToPointer();
            Type type = objectId.Target.GetType();
            // This check throws a plain Exception, not a DNError, so callers receive it without
            // the usual wrapping.
            if (type.IsAbstract)
                throw new Exception(string.Format(
                    "Type of object was returned as {0}, which is an abstract type.", type.FullName));
            DNObjUtils.FillTypeInfo(type, typeInfo);
        }

        //*********************************************************************
        //*********************************************************************
        public unsafe void FreeTypeInfo(IntPtr pTypeInfo)
        {
            DNObjUtils.FreeTypeInfo((LVTypeInfo*) pTypeInfo.ToPointer());
        }

        //*********************************************************************
        // Wrapper to Marshal.GetIUnknownForObject().
        //*********************************************************************
        public IntPtr GetIUnknownForObject(ObjectId objectId)
        {
            // The returned IUnknown pointer carries an added reference that the caller must
            // release.
            return Marshal.GetIUnknownForObject(objectId.Target);
        }

        //*********************************************************************
        // This wrapper to Marshal.GetObjectForIUnknown() that binds a new
        // Object ID to the object and returns the object ID.
        //*********************************************************************
        public ObjectId GetObjectForIUnknown(IntPtr pIUnknown)
        {
            // Each call wraps the object in a new ObjectId, even for an object already wrapped.
            return new ObjectId(Marshal.GetObjectForIUnknown(pIUnknown));
        }

        //*********************************************************************
        //*********************************************************************
        public unsafe ObjectId ConvertToDNType(IntPtr iPLvData, IntPtr iTd, System.Type type)
        {
            // The raw pointers are handed straight to LVConvert, which interprets the data through
            // the type descriptor.
            void *pLVData = (void *)iPLvData;
            IlvTypeDescriptor* pTd = (IlvTypeDescriptor *)iTd.ToPointer();
            return Converter.ConvertToDNType(pLVData, pTd, type);
        }

        //*********************************************************************
        //*********************************************************************
        public unsafe void ConvertToLVType(ref ObjectId pDNDataObject, 
            IntPtr iPLvData, IntPtr iTd, bool freeData)
        {
            void *pLVData = (void *)iPLvData;
            IlvTypeDescriptor* pTd = (IlvTypeDescriptor *)iTd.ToPointer();
            // The bool is passed on as the integer 1 or 0.
            Converter.ConvertToLVType(ref pDNDataObject, pLVData, pTd, freeData ? 1 : 0);

        }

        //*********************************************************************
        //*********************************************************************
        public bool IsDownCastOK(ObjectId objectId, System.Type type)
        {
            object obj = objectId.Target;
            // IsInstanceOfType returns false when Target is null.
            return type.IsInstanceOfType(obj);
        }

        //*********************************************************************
        // Helper function to find the specific type.
        //*********************************************************************
        private static System.Type GetObjectType(string assemblyName, string assemblyPath,
            string typeName, ObjectId objectId)
        {
            // Resolution order is the object's own type, then a type with the requested name in
            // that object's assembly, then the same name in an assembly loaded by name or path.
            System.Type type = null;

            // We try to determine the type from the object reference, if this does not work
            // we use the assemblyFilename and the assemblyName.
            if (objectId.IsNonNull)
            {
                object obj = objectId.Target;
                if (obj != null)
                {
                    // Get the type
                    type = obj.GetType();

                    Debug.Assert(type != null, "All objects have a Type");

                    // if the user specified a type, we have to find that type
                    if ((typeName != null) && (!String.Equals(typeName, type.FullName)))
                    {
                        Debug.Assert(type.Assembly != null, "All Types live in an Assembly");
                        // Example: an object of type A.B with typeName A.C searches A.B's
                        // assembly; if it holds no A.C, type becomes null and the assembly-loading
                        // step below is tried.
                        type = type.Assembly.GetType(typeName);
                    }

                    // we have already retrieved the exact type
                    if (type != null)
                        return type;
                }           
            }

            // Since we were unable to get the type directly from the object reference, 
            // try loading the assembly
            if (typeName != null)
            {
                // Either an assembly name or a path is enough to attempt the load; with neither,
                // the method returns null.
                if ((assemblyName != null) || (assemblyPath != null))
                {
                    // The type is not located in the calling assembly.  So we have to load it
                    Assembly newAssembly = DNObjUtils.LoadAnAssembly(assemblyName, assemblyPath);
                    if (newAssembly != null)
                    {						
                        type = newAssembly.GetType(typeName);
                    }
                }
            }

            return type;
        }

        //*********************************************************************
        //*********************************************************************
        private static System.Reflection.MethodInfo LookupMethodInfo(System.Type type, string methodName,
            System.Type[] parameterTypes, System.Reflection.BindingFlags flags)
        {
            // A null type, name or parameter list throws ArgumentException, which the public
            // callers then wrap in a DNError.
            if (type == null || methodName == null || parameterTypes == null)
            {
                throw new ArgumentException();
            }

            // Passing the types array asks for an exact signature match, so overloads are chosen
            // by their declared parameter types.
            MethodInfo methodInfo = type.GetMethod(methodName, flags, null, parameterTypes, null);

            // If it's not in type class 
            if (methodInfo == null && type.IsInterface)
            {
                // Check interface inheritance
                Type[] interfaces = type.GetInterfaces();
                // GetMethod on an interface does not search the interfaces it extends, so each one
                // is searched in turn and the first match wins.
                for (int i = 0; i < interfaces.Length; i++)
                {
                    methodInfo = LookupMethodInfo(interfaces[i], methodName, parameterTypes, flags);
                    if (methodInfo != null)
                        break;
                }
            }

            return methodInfo;
        }

        //*********************************************************************
        //*********************************************************************
        private static System.Reflection.PropertyInfo LookupPropertyInfo(System.Type type, string propertyName,
            System.Type propertyType, System.Reflection.BindingFlags flags)
        {
            if (type == null || propertyName == null || propertyType == null)
            {
                throw new ArgumentException();
            }

            // Type.EmptyTypes limits the match to properties without index parameters.
            PropertyInfo propertyInfo = type.GetProperty(propertyName, flags, null, 
                propertyType, Type.EmptyTypes, null);

            // If it's not in type class 
            if (propertyInfo == null && type.IsInterface)
            {
                // Check interface inheritance
                Type[] interfaces = type.GetInterfaces();
                // Inherited interfaces are searched the same way as in LookupMethodInfo, with the
                // first match winning.
                for (int i = 0; i < interfaces.Length; i++)
                {
                    propertyInfo = LookupPropertyInfo(interfaces[i], propertyName, propertyType, flags);
                    if (propertyInfo != null)
                        break;
                }
            }

            return propertyInfo;
        }

        //*********************************************************************
        //*********************************************************************
        private static EventInfo LookupEventInfo(System.Type type, string eventName,
            BindingFlags flags)
        {
            // Unlike the other two lookups there is no argument check, so a null type or name
            // fails inside reflection instead.
            EventInfo eventInfo = type.GetEvent(eventName, flags);

            // If it's not in type class 
            if (eventInfo == null && type.IsInterface)
            {
                // Check interface inheritance
                Type[] interfaces = type.GetInterfaces();
                // Inherited interfaces are searched in order, and the first event found is
                // returned.
                for (int i = 0; i < interfaces.Length; i++)
                {
                    eventInfo = LookupEventInfo(interfaces[i], eventName, flags);
                    if (eventInfo != null)
                        break;
                }
            }

            return eventInfo;
        }

    }
}
