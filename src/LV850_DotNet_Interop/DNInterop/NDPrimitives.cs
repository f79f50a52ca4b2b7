using System;

// The Boxed* class must be generated in the same assembly as the target method to allow the compiler
// to call them directly.  Also, RequiredAttributes, such as the []s on Function args, must be specified
// for Boxed types defined in another assembly.

/// <summary>
/// There are many ObjectRef not otherwise supported. To support marshalling these types from LV we need
/// explicit class support.
/// </summary>
[System.Runtime.CompilerServices.RequiredAttributeAttribute(typeof(__boxed_System_UInt32))]
class __boxed_System_UInt32 { public uint _val; }

[System.Runtime.CompilerServices.RequiredAttributeAttribute(typeof(__boxed_System_Int32))]
class __boxed_System_Int32 { public int _val; }

[System.Runtime.CompilerServices.RequiredAttributeAttribute(typeof(__boxed_System_Byte))]
class __boxed_System_Byte { public Byte _val; }

[System.Runtime.CompilerServices.RequiredAttributeAttribute(typeof(__boxed_System_SByte))]
class __boxed_System_SByte { public SByte _val; }

[System.Runtime.CompilerServices.RequiredAttributeAttribute(typeof(__boxed_System_Char))]
class __boxed_System_Char { public Char _val; }

[System.Runtime.CompilerServices.RequiredAttributeAttribute(typeof(__boxed_System_UInt16))]
class __boxed_System_UInt16 { public UInt16 _val; }

[System.Runtime.CompilerServices.RequiredAttributeAttribute(typeof(__boxed_System_Int16))]
class __boxed_System_Int16 { public Int16 _val; }

[System.Runtime.CompilerServices.RequiredAttributeAttribute(typeof(__boxed_System_UInt64))]
class __boxed_System_UInt64 { public UInt64 _val; }

[System.Runtime.CompilerServices.RequiredAttributeAttribute(typeof(__boxed_System_Int64))]
class __boxed_System_Int64 { public Int64 _val; }

[System.Runtime.CompilerServices.RequiredAttributeAttribute(typeof(__boxed_System_Single))]
class __boxed_System_Single { public float _val; }

[System.Runtime.CompilerServices.RequiredAttributeAttribute(typeof(__boxed_System_Double))]
class __boxed_System_Double { public Double _val; }

[System.Runtime.CompilerServices.RequiredAttributeAttribute(typeof(__boxed_System_Decimal))]
class __boxed_System_Decimal { public Decimal _val; }

[System.Runtime.CompilerServices.RequiredAttributeAttribute(typeof(__boxed_System_Boolean))]
class __boxed_System_Boolean { public Boolean _val; }
