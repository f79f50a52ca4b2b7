using System;

// The Boxed* class must be generated in the same assembly as the target method to allow the compiler
// to call them directly.  Also, RequiredAttributes, such as the []s on Function args, must be specified
// for Boxed types defined in another assembly.

/// <summary>
/// There are many ObjectRef not otherwise supported. To support marshalling these types from LV we need
/// explicit class support.
/// </summary>
class BoxedUInt32 { public uint _val; }

/// <summary>
/// Every wrapper here is a reference type with one public field, _val. A primitive value can
/// therefore be changed in place through a shared reference.
/// </summary>
class BoxedInt32 { public int _val; }

class BoxedByte { public Byte _val; }

class BoxedSByte { public SByte _val; }

class BoxedChar { public Char _val; }

class BoxedUInt16 { public UInt16 _val; }

class BoxedInt16 { public Int16 _val; }

class BoxedUInt64 { public UInt64 _val; }

class BoxedInt64 { public Int64 _val; }

class BoxedSingle { public float _val; }

class BoxedDouble { public Double _val; }

class BoxedDecimal { public Decimal _val; }

class BoxedBoolean { public Boolean _val; }
