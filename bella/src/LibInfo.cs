namespace bella {

/// <summary>What a scene library file holds (Scene.libInfo): whether it reads, and a summary of its nodes.</summary>
public class LibInfo {
  readonly string path;
  readonly Scene lib = new Scene();
  readonly bool read;

  internal LibInfo(string path, Scene scene) {
    this.path = path;
    lib.loadDefs();
    read = !string.IsNullOrEmpty(path) && lib.read(path);
  }

  public static implicit operator bool(LibInfo l) { return l != null && l.ok(); }

  public bool ok() { return read; }

  public string summary(Scene scene) {
    return read ? $"{path}: {lib.nodeCount()} nodes" : $"{path}: not readable";
  }
}

}
