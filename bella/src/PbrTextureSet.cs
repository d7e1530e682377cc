using System;
using System.Runtime.InteropServices;

namespace bella {

/// <summary>
/// A set of PBR texture files that belong together (color, normal, roughness, ...), found beside one
/// of them by their name suffixes.
/// </summary>
public class PbrTextureSet : IDisposable {
  private HandleRef swigCPtr;
  protected bool swigCMemOwn;

  internal PbrTextureSet(IntPtr cPtr, bool cMemoryOwn) {
    swigCMemOwn = cMemoryOwn;
    swigCPtr = new HandleRef(this, cPtr);
  }
  ~PbrTextureSet() {
    Dispose();
  }

  public virtual void Dispose() {
    lock(this) {
      if (swigCPtr.Handle != IntPtr.Zero) {
        if (swigCMemOwn) {
          swigCMemOwn = false;
          bella.PInvoke.delete_PbrTextureSet(swigCPtr);
        }
        swigCPtr = new HandleRef(null, IntPtr.Zero);
      }
      GC.SuppressFinalize(this);
    }
  }

  public PbrTextureSet() : this(bella.PInvoke.new_PbrTextureSet(), true) {
  }

  /// <summary>Finds the set that a texture file belongs to; returns how many maps were found (0 when none).</summary>
  public virtual ulong resolve(string path) { return bella.PInvoke.PbrTextureSet_resolve(swigCPtr, new PInvoke.Utf8(path).handleRef); }

  /// <summary>Sets the maps on a node of type pbr (its inputs named after the maps); false for another node or an empty set.</summary>
  public virtual bool applyTo(Node node) { return bella.PInvoke.PbrTextureSet_applyTo(swigCPtr, Node.getCPtr(node)); }

  public virtual StringVector resolvedPaths() { return new StringVector(bella.PInvoke.PbrTextureSet_resolvedPaths(swigCPtr), true); }

  private string map(string name) { return bella.PInvoke.Utf8.FromNative(bella.PInvoke.PbrTextureSet_map(swigCPtr, new PInvoke.Utf8(name).handleRef)); }
  private bool has(string name) { return map(name) != ""; }

  public virtual string color() { return map("color"); }
  public virtual string normal() { return map("normal"); }
  public virtual string bump() { return map("bump"); }
  public virtual string displacement() { return map("displacement"); }
  public virtual string ao() { return map("ao"); }
  public virtual string opacity() { return map("opacity"); }
  public virtual string scattering() { return map("scattering"); }
  public virtual string metallic() { return map("metallic"); }
  public virtual string roughness() { return map("roughness"); }
  public virtual string specular() { return map("specular"); }
  public virtual string glossiness() { return map("glossiness"); }
  public virtual string aniso() { return map("aniso"); }
  public virtual string anisoRotation() { return map("anisoRotation"); }
  public virtual bool hasColor() { return has("color"); }
  public virtual bool hasNormal() { return has("normal"); }
  public virtual bool hasBump() { return has("bump"); }
  public virtual bool hasDisplacement() { return has("displacement"); }
  public virtual bool hasAO() { return has("ao"); }
  public virtual bool hasOpacity() { return has("opacity"); }
  public virtual bool hasScattering() { return has("scattering"); }
  public virtual bool hasMetallic() { return has("metallic"); }
  public virtual bool hasRoughness() { return has("roughness"); }
  public virtual bool hasSpecular() { return has("specular"); }
  public virtual bool hasGlossiness() { return has("glossiness"); }
  public virtual bool hasAniso() { return has("aniso"); }
  public virtual bool hasAnisoRotation() { return has("anisoRotation"); }
}

}
