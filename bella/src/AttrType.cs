namespace bella {

/// <summary>
/// The value type of a node attribute. Object is a struct of inputs, Array a list of elements of
/// the type that arrayType() gives.
/// </summary>
public enum AttrType {
  Unknown,
  Bool,
  Int,
  UInt,
  Real,
  Vec2,
  Vec3,
  Vec4,
  Pos2,
  Pos3,
  Quat,
  Rgba,
  Mat3,
  Mat4,
  String,
  Node,
  Buffer,
  Object,
  Array,
}

/// <summary>
/// The element type of a buffer attribute.
/// </summary>
public enum DataType {
  unknown,
  int1,
  int2,
  int3,
  int4,
  uint32,
  float1,
  float2,
  float3,
  float4,
  pos3f,
}

/// <summary>
/// The kind of an entry in a node type's UI layout.
/// </summary>
public enum LayoutType {
  invalid,
  attribute,
  block,
  attributedBlock,
  columns,
  attributedArray,
  separator,
}

}
