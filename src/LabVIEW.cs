/*
 * Generates at run time a static method with a caller-chosen signature that forwards each call to
 * LabVIEW through CallbackHandler.CallLabView. The five CallbackInfo values are emitted into the
 * IL as constants when the type is built. On each call, the emitted code boxes the arguments into
 * an object array and passes that array, the constants and the expected return type to a new
 * CallbackHandler. It then writes by-ref arguments back from the array and converts the returned
 * object to the declared return type.
 */
using System;
using System.Reflection;
using System.Reflection.Emit;
using Microsoft.Win32.SafeHandles;

namespace NationalInstruments.LabVIEW
{
	public struct CallbackInfo
	{
		public IntPtr ViReference;
		public IntPtr UserParameter;
		public int Type;
		public IntPtr Cookie;
		public int Flags;
		/// <summary>
		/// Packs the fields in the order ViReference, Type, Cookie, UserParameter, Flags, which
		/// differs from the declaration order. IntPtr.ToInt32 throws OverflowException when a
		/// pointer value does not fit in 32 bits.
		/// </summary>
		public int[] AsArray()
		{
			int[] cbktoint = new int[5];
			cbktoint.Initialize();
			cbktoint[0] = ViReference.ToInt32();
			cbktoint[1] = Type;
			cbktoint[2] = Cookie.ToInt32();
			cbktoint[3] = UserParameter.ToInt32();
			cbktoint[4] = Flags;
			return cbktoint;
		}
	}

	public sealed class CallbackHandler
	{
		/// <summary>
		/// Throws DNError(1000) when the public parameterless constructor, CallLabView(int[],
		/// object[], Type) or Array.Initialize cannot be found. lvCbkInfo is only read.
		/// </summary>
		public static Type CreateCallbackHandler(ModuleBuilder mBuilder, string typeName, string methodName, Type[] parameterTypes, Type returnType, ref CallbackInfo lvCbkInfo)
		{
			ConstructorInfo ctorInfo = typeof(CallbackHandler).GetConstructor(Type.EmptyTypes);
			if (null != ctorInfo && ctorInfo.IsPublic)
			{
				Type[] parameters = new Type[3];
				Type handlerType = typeof(CallbackHandler);
				parameters[0] = typeof(int[]);
				parameters[1] = typeof(object[]);
				parameters[2] = typeof(Type);
				MethodInfo callLVmethod = handlerType.GetMethod("CallLabView", parameters);
				if (callLVmethod == null)
					throw new DNError(1000);
				MethodInfo cInitParams = typeof(Array).GetMethod("Initialize", Type.EmptyTypes);
				if (cInitParams == null)
					throw new DNError(1000);

				TypeBuilder tBuilder = mBuilder.DefineType(typeName, TypeAttributes.Public);
				MethodBuilder mB = tBuilder.DefineMethod(methodName, MethodAttributes.Public | MethodAttributes.Static, returnType, parameterTypes);
				// Zeroed locals matter: retValueLocal is never assigned, so it provides the
				// default value returned when LabVIEW hands back null for a value-type result.
				mB.InitLocals = true;

				ILGenerator il = mB.GetILGenerator();

				// This is a snapshot, so later changes to lvCbkInfo do not reach the emitted
				// method.
				int[] cbkval = lvCbkInfo.AsArray();
				int nrCbkVals = cbkval.Length;
				
				LocalBuilder lvCbkParamArray = il.DeclareLocal(typeof(int[]));
				LocalBuilder lvParamArray = il.DeclareLocal(typeof(object[]));
				LocalBuilder retTypeLocal, retValueLocal;
				if(IsNotVoid(returnType))
				{
					retTypeLocal = il.DeclareLocal(typeof(Type));
					retValueLocal = il.DeclareLocal(returnType);
				} 
                else
                {
                    retValueLocal = null;
                    retTypeLocal = null;
                }
				LocalBuilder myHandler = il.DeclareLocal(typeof(CallbackHandler));

				il.Emit(OpCodes.Ldc_I4, nrCbkVals);
				il.Emit(OpCodes.Newarr, typeof(int));
				il.Emit(OpCodes.Stloc, lvCbkParamArray);

				il.Emit(OpCodes.Ldloc, lvCbkParamArray);
				il.EmitCall(OpCodes.Call, cInitParams, null);
				for (int i = 0; i < nrCbkVals; i++)
				{
					il.Emit(OpCodes.Ldloc, lvCbkParamArray);
					il.Emit(OpCodes.Ldc_I4, i);
					il.Emit(OpCodes.Ldc_I4, cbkval[i]);
					il.Emit(OpCodes.Stelem_I4);
				}
				il.Emit(OpCodes.Ldc_I4, parameterTypes.Length);
				il.Emit(OpCodes.Newarr, typeof(object));
				il.Emit(OpCodes.Stloc, lvParamArray);
				int cIdx = 0;
				foreach (Type t in parameterTypes)
				{
					Type argType = t;
					bool byRef = argType.IsByRef;
					if (argType.HasElementType && byRef)
					{
						argType = argType.GetElementType();
					}
					{
						// Argument cIdx of the static method fills slot cIdx of the array. A
						// by-ref parameter is read through ldobj so that the slot holds the
						// current value, and value types are boxed.
						il.Emit(OpCodes.Ldloc, lvParamArray);
						il.Emit(OpCodes.Ldc_I4, cIdx);
						il.Emit(OpCodes.Ldarg, cIdx);
						if (byRef)
							il.Emit(OpCodes.Ldobj, argType);
						if (argType.IsValueType)
							il.Emit(OpCodes.Box, argType);
						il.Emit(OpCodes.Stelem_Ref);
					}
					cIdx++;
				}

				if (IsNotVoid(returnType))
				{
					Type[] gtfhParam = new Type[1];
					gtfhParam[0] = typeof(System.RuntimeTypeHandle);
					MethodInfo tHandle = typeof(System.Type).GetMethod("GetTypeFromHandle", gtfhParam);
					// ldtoken followed by GetTypeFromHandle is the IL form of typeof(returnType).
					// For a void or null return type, ldnull is passed instead.
					il.Emit(OpCodes.Ldtoken, returnType);
					il.EmitCall(OpCodes.Call, tHandle, null);
					il.Emit(OpCodes.Stloc, retTypeLocal);
				}
				il.Emit(OpCodes.Newobj, ctorInfo);
				il.Emit(OpCodes.Stloc, myHandler);

				il.Emit(OpCodes.Ldloc, myHandler);
				il.Emit(OpCodes.Ldloc, lvCbkParamArray);
				il.Emit(OpCodes.Ldloc, lvParamArray);
				if (IsNotVoid(returnType))
					il.Emit(OpCodes.Ldloc, retTypeLocal);
				else
					il.Emit(OpCodes.Ldnull);
				// The returned object stays on the evaluation stack under the write-back code that
				// follows. Each write-back sequence leaves the stack as it found it.
				il.EmitCall(OpCodes.Callvirt, callLVmethod, null);

				int j = 0;
				foreach (Type t in parameterTypes)
				{
					Type argType = t;       
					// Only by-ref parameters are written back. Value types are unboxed and copied
					// through the argument's address; references are cast, with
					// InvalidCastException on a mismatch, and the cast is skipped for object.
					if (argType.HasElementType && argType.IsByRef)
					{
						argType = argType.GetElementType();

                        il.Emit(OpCodes.Ldarg, j);
						il.Emit(OpCodes.Ldloc, lvParamArray);
						il.Emit(OpCodes.Ldc_I4, j);
						il.Emit(OpCodes.Ldelem_Ref);
						if (argType.IsValueType)
						{
							il.Emit(OpCodes.Unbox, argType);
							il.Emit(OpCodes.Ldobj, argType);
							il.Emit(OpCodes.Stobj, argType);
						}
						else
						{
							if (!argType.Equals(typeof(object)))
								il.Emit(OpCodes.Castclass, argType);
							il.Emit(OpCodes.Stind_Ref);
						}
					}
					j++;
				}

				if (IsNotVoid(returnType))
				{
					if (returnType.IsValueType)
					{
						Label labRetNull = il.DefineLabel();
						Label labRetDone = il.DefineLabel();
						// A null result is not unboxed. It is popped, and the zeroed local is
						// returned instead, so an int callback returns 0.
						il.Emit(OpCodes.Dup);
						il.Emit(OpCodes.Brfalse, labRetNull);
						il.Emit(OpCodes.Unbox, returnType);
						il.Emit(OpCodes.Ldobj, returnType);
						il.Emit(OpCodes.Br, labRetDone);
						il.MarkLabel(labRetNull);
						il.Emit(OpCodes.Pop);
						il.Emit(OpCodes.Ldloc, retValueLocal);
						il.MarkLabel(labRetDone);
					}
					else
					{
						if (!returnType.Equals(typeof(object)))
							il.Emit(OpCodes.Castclass, returnType);
					}
				}
				else
					il.Emit(OpCodes.Pop);
				il.Emit(OpCodes.Ret);

				return tBuilder.CreateType();
			}
			else
				throw new DNError(1000);
		}

		// Called by the emitted handler when the event fires: hands LabVIEW one block,
		//   int cbkInfo[5] (as CallbackInfo.AsArray), int numArgs, int returnValue, int args[numArgs],
		// where the arguments are object IDs. The callback VI may replace an argument's ID (a by-ref
		// value) and set returnValue to the ID of the value to return (0 for none).
		public unsafe object CallLabView(int[] cbkInfo, object[] args, Type returnType)
		{
			// Example with five info values and two arguments: header is 7, the block holds 9
			// ints, block[5] is 2, block[6] stays 0, and the IDs go to block[7] and block[8].
			int header = cbkInfo.Length + 2;
			int[] block = new int[header + args.Length];
			Array.Copy(cbkInfo, block, cbkInfo.Length);
			block[cbkInfo.Length] = args.Length;
			ObjectId[] ids = new ObjectId[args.Length];
			for (int i = 0; i < args.Length; i++)
			{
				ids[i] = new ObjectId(args[i]);
				block[header + i] = ids[i].ToNative();
			}
			try
			{
				// Pinning keeps the array's address stable while the native call reads and writes
				// it.
				fixed (int* pBlock = block)
				{
					Module.EventCallbackVICall((byte*)pBlock);
				}
				for (int i = 0; i < args.Length; i++)
				{
					// Only slots whose ID changed are resolved, so untouched arguments keep their
					// original references.
					if (block[header + i] != ids[i].ToNative())
						args[i] = new ObjectId(block[header + i]).Target;
				}
				return new ObjectId(block[cbkInfo.Length + 1]).Target;
			}
			finally
			{
				// The argument IDs are disposed even when the native call or a lookup throws.
				foreach (ObjectId id in ids)
					id.Dispose();
			}
		}

        private static bool IsVoid(Type t)
        {
            return null == t ? true : m_typeVoid.Equals(t);
        }
        private static bool IsNotVoid(Type t)
        {
            // A null type counts as void.
            return null == t ? false : !m_typeVoid.Equals(t);
        }
        private static Type m_typeVoid = typeof(void);
    }
}
