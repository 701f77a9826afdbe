namespace Mindscape.Elrolix.APM.Messages
{
  /// <summary>
  /// Indicates the type of variable captured.
  /// NOTE: Copied from profiler/VariableTypes.h
  /// </summary>
  /// <remarks>Keep in sync with profiler/VarTypes.h</remarks>
  public enum VariableType
  {
    VT_UNKNOWN = 0,
    VT_VOID = 1,
    VT_BOOLEAN = 2,
    VT_BYTE = 3,
    VT_SHORT = 4,
    VT_UNSIGNED_SHORT = 5,
    VT_INT32 = 6,
    VT_UNSIGNED_INT32 = 7,
    VT_LONG = 8,
    VT_UNSIGNED_LONG = 9,
    VT_FLOAT = 10,
    VT_DOUBLE = 11,
    VT_STRING = 12,
    VT_STRUCT = 13,
    VT_OBJECT = 14,
    VT_ARRAY = 15,
    /// <summary>
    /// Empty, null and large strings have their own codes, separate from VT_STRING.
    /// </summary>
    VT_EMPTYSTRING = 16,
    VT_NULLSTRING = 17,
    VT_NULLOBJECT = 18,
    VT_LARGESTRING = 19,
  }
}
