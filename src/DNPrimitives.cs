using System;

// The Boxed* class must be generated in the same assembly as the target method to allow the compiler
// to call them directly.  Also, RequiredAttributes, such as the []s on Function args, must be specified
// for Boxed types defined in another assembly.

/// <summary>
/// There are many ObjectRef not otherwise supported. To support marshalling these types from LV we need
/// explicit class support.
/// </summary>
class __boxed_System_UInt32 { public uint _val; }

class __boxed_System_Int32 { public int _val; }

class __boxed_System_Byte { public Byte _val; }

class __boxed_System_SByte { public SByte _val; }

class __boxed_System_Char { public Char _val; }

class __boxed_System_UInt16 { public UInt16 _val; }

class __boxed_System_Int16 { public Int16 _val; }

class __boxed_System_UInt64 { public UInt64 _val; }

class __boxed_System_Int64 { public Int64 _val; }

class __boxed_System_Single { public float _val; }

class __boxed_System_Double { public Double _val; }

class __boxed_System_Decimal { public Decimal _val; }

class __boxed_System_Boolean { public Boolean _val; }
