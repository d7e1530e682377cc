// Stand-in for the renderer's native library (not the real one): the engine, its observers, images,
// progress and licence. No ray tracing: a render runs on a thread, reports progress steps and fills
// an image of the camera's resolution with the scene's background colour, and writes it where the
// scene's output settings ask; each of the settings' extraPasses gets the same image (also as 3 floats a
// pixel), written with the beauty image as <outputName>_<pass type><its outputExt>. The engine is never
// licensed and accepts no licence text.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using IOPath = System.IO.Path;
using System.Threading;

namespace bella {

internal sealed class NativeEngineObserver {
  internal Delegate[] Slots = new Delegate[10];
  internal bool Deleted;
}

internal sealed class NativeProgress {
  internal string Pass;
  internal ulong Level;
  internal double Value;
}

internal sealed class NativeImage {
  internal ulong Width, Height;
  internal IntPtr Rgba8, Rgbf;
  internal Image.Region Region;

  internal void Free() {
    if (Rgba8 != IntPtr.Zero) Marshal.FreeHGlobal(Rgba8);
    Rgba8 = IntPtr.Zero;
    if (Rgbf != IntPtr.Zero) Marshal.FreeHGlobal(Rgbf);
    Rgbf = IntPtr.Zero;
  }
}

internal sealed class NativeLicense {
  internal string Owner = "", Vendor = "", Type = "none", Path = "", Status = "";
  internal ulong Seats, Nodes;
}

internal sealed class NativeEngine {
  // Director slots of EngineObserver, in the order of EngineObserver_director_connect.
  internal const int Starting = 0, Started = 1, Status = 2, Progress = 3, Image = 4, Error = 5, Stopping = 6, StoppedPass = 7, Stopped = 8, DoEvents = 9;
  const int Steps = 10, StepMs = 20;

  internal readonly NativeScene Scene = new NativeScene();
  readonly List<NativeEngineObserver> observers = new List<NativeEngineObserver>();
  readonly object sync = new object();
  readonly ManualResetEvent running = new ManualResetEvent(true); // reset while paused
  Thread thread;
  NativeImage image;
  volatile bool rendering, paused, stopRequested, aborted, failed;
  internal bool Interactive, DisplayTransform;

  internal bool Rendering => rendering;
  internal bool Paused => paused;
  internal bool StopRequested => stopRequested || !rendering;
  internal bool Failed => failed;

  internal void Subscribe(NativeEngineObserver o) {
    lock (sync) if (o != null && !observers.Contains(o)) observers.Add(o);
  }

  internal void Unsubscribe(NativeEngineObserver o) {
    lock (sync) observers.Remove(o);
  }

  internal void UnsubscribeAll() {
    lock (sync) observers.Clear();
  }

  /// <summary>Calls one director slot of every subscribed observer; an exception in a handler is logged, not thrown into the render thread.</summary>
  void Call(int slot, params object[] args) {
    NativeEngineObserver[] os;
    lock (sync) os = observers.Where(o => !o.Deleted).ToArray();
    foreach (var o in os) {
      var d = o.Slots[slot];
      if (d == null) continue;
      var a = args.Select(v => v is string s ? (object)PInvoke.Str(s) : v == null ? (object)IntPtr.Zero : PInvoke.Ref(v)).ToArray();
      try {
        d.DynamicInvoke(a);
      } catch (Exception e) {
        PInvoke.Log(LogType.LogError, "engine observer: " + (e.InnerException ?? e).Message);
      }
    }
  }

  internal bool Start() {
    Stop(true, false);
    var pass = Scene.SettingsNode("beautyPass");
    var camera = Scene.SettingsNode("camera");
    var res = camera?.Input("resolution")?.Value is Vec2 r ? r : new Vec2(0, 0);
    failed = false;
    string error = camera == null ? "the scene has no camera" : (res.x < 1 || res.y < 1) ? $"bad camera resolution {res.x}x{res.y}" : null;
    if (error != null) {
      failed = true;
      PInvoke.Log(LogType.LogError, "engine: " + error);
      Call(Error, pass?.Type ?? "", error);
      return false;
    }
    stopRequested = aborted = paused = false;
    running.Set();
    rendering = true;
    thread = new Thread(() => Run(pass?.Type ?? "beautyPass", pass, camera, (ulong)res.x, (ulong)res.y)) { IsBackground = true, Name = "engine" };
    thread.Start();
    return true;
  }

  void Run(string passName, NativeNode pass, NativeNode camera, ulong w, ulong h) {
    Call(Starting);
    Call(Started, passName);
    Call(Status, passName, "rendering " + w + "x" + h);
    PInvoke.Log(LogType.LogProg, PInvoke.ProgressMessage("begin", 0, "rendering " + passName));
    // The loop always runs ten fixed steps 20 ms apart, whatever the scene holds, whereas the
    // renderer's own progress follows the work it is actually doing on the scene.
    for (int k = 1; k <= Steps && !stopRequested; k++) {
      Thread.Sleep(StepMs);
      running.WaitOne();
      if (stopRequested) break;
      var p = new NativeProgress { Pass = passName, Level = (ulong)k, Value = (double)k / Steps };
      Call(Progress, passName, p);
      PInvoke.Drop(new HandleRef(null, PInvoke.Ref(p)));
      PInvoke.Log(LogType.LogProg, PInvoke.ProgressMessage("step", p.Value, "rendering " + passName));
      Call(DoEvents);
    }
    if (!aborted) {
      var img = Fill(w, h, camera);
      lock (sync) { image?.Free(); image = img; }
      Call(Image, passName, img);
      PInvoke.Drop(new HandleRef(null, PInvoke.Ref(img)));
      var saved = !Interactive && Save(pass, img); // interactive (preview, viewport) renders write no files
      foreach (var extra in (Scene.Settings(false)?.Input("extraPasses")?.Children ?? new List<NativeInput>()).Select(i => i.AsNode()).Where(n => n != null).ToList()) {
        var passImg = PassImage(img);
        Call(Image, extra.Type, passImg);
        PInvoke.Drop(new HandleRef(null, PInvoke.Ref(passImg)));
        if (saved) Save(extra, passImg, "_" + extra.Type); // written along with the beauty image
        passImg.Free();
      }
    }
    PInvoke.Log(LogType.LogProg, PInvoke.ProgressMessage("end", 1, "rendering " + passName));
    Call(Stopping, passName);
    rendering = false;
    Call(StoppedPass, passName);
    Call(Stopped);
  }

  /// <summary>The background colour: the environment's background override, else the environment itself; its zenith or color input.</summary>
  Rgba Background() {
    var env = Scene.SettingsNode("environment");
    var bg = env?.Input("overrides")?.Member("background")?.AsNode() ?? env;
    var c = bg?.Input("zenith")?.Value ?? bg?.Input("color")?.Value;
    return c is Rgba rgba ? rgba : new Rgba(0, 0, 0, 1);
  }

  NativeImage Fill(ulong w, ulong h, NativeNode camera) {
    var c = Background();
    if (DisplayTransform) c = PInvoke.Transform(c, "linear", "sRGB");
    byte B(double v) => (byte)Math.Round(Math.Max(0, Math.Min(1, v)) * 255);
    var px = new[] { B(c.r), B(c.g), B(c.b), B(c.a) };
    var img = new NativeImage { Width = w, Height = h, Rgba8 = Marshal.AllocHGlobal((int)(w * h * 4)) };
    // A camera region limits the filled part; the rest stays transparent black.
    var region = camera?.Input("region")?.AsNode();
    int x0 = 0, y0 = 0, x1 = (int)w, y1 = (int)h;
    if (region?.Input("offset")?.Value is Vec2 off && region.Input("size")?.Value is Vec2 size && size.x > 0 && size.y > 0) {
      x0 = (int)Math.Max(0, off.x); y0 = (int)Math.Max(0, off.y);
      x1 = (int)Math.Min(w, off.x + size.x); y1 = (int)Math.Min(h, off.y + size.y);
      img.Region = new Image.Region(x0, y0, x1 - x0, y1 - y0);
    }
    var row = new byte[w * 4];
    for (int y = 0; y < (int)h; y++) {
      for (int x = 0; x < (int)w; x++)
        for (int k = 0; k < 4; k++) row[x * 4 + k] = (x >= x0 && x < x1 && y >= y0 && y < y1) ? px[k] : (byte)0;
      Marshal.Copy(row, 0, img.Rgba8 + y * row.Length, row.Length);
    }
    return img;
  }

  /// <summary>An extra pass's image: the beauty's pixels, also as 3 floats a pixel (what the float passes read).</summary>
  static NativeImage PassImage(NativeImage beauty) {
    int n = (int)(beauty.Width * beauty.Height);
    var bytes = new byte[n * 4];
    Marshal.Copy(beauty.Rgba8, bytes, 0, bytes.Length);
    var floats = new float[n * 3];
    for (int i = 0; i < n; i++) for (int k = 0; k < 3; k++) floats[i * 3 + k] = bytes[i * 4 + k] / 255f;
    var img = new NativeImage { Width = beauty.Width, Height = beauty.Height, Region = beauty.Region,
      Rgba8 = Marshal.AllocHGlobal(bytes.Length), Rgbf = Marshal.AllocHGlobal(floats.Length * sizeof(float)) };
    Marshal.Copy(bytes, 0, img.Rgba8, bytes.Length);
    Marshal.Copy(floats, 0, img.Rgbf, floats.Length);
    return img;
  }

  /// <summary>Writes the image to outputDir (the pass's, else the settings') / settings.outputName + suffix + the pass's outputExt (true when written), unless saveImage is false or 0 or less or no output is set.</summary>
  bool Save(NativeNode pass, NativeImage img, string suffix = "") {
    var settings = Scene.Settings(false);
    if (pass == null || settings == null) return false;
    var save = pass.Input("saveImage")?.Value;
    if (save is bool on ? !on : save != null && Convert.ToDouble(save) <= 0) return false;
    var dir = pass.Input("outputDir")?.Value as string;
    if (string.IsNullOrEmpty(dir)) dir = settings.Input("outputDir")?.Value as string;
    var name = settings.Input("outputName")?.Value as string;
    if (string.IsNullOrEmpty(dir) || string.IsNullOrEmpty(name)) return false;
    var ext = (pass.Input("outputExt")?.Value as string ?? "").Trim().ToLowerInvariant();
    if (ext == "") ext = ".png";
    if (!ext.StartsWith(".")) ext = "." + ext;
    var format = ext == ".png" ? ImageFormat.Png : ext == ".jpg" || ext == ".jpeg" ? ImageFormat.Jpeg : ext == ".bmp" ? ImageFormat.Bmp : ext == ".tif" || ext == ".tiff" ? ImageFormat.Tiff : null;
    var path = IOPath.Combine(dir, name + suffix + ext);
    if (format == null) {
      Call(Error, pass.Type, "cannot write " + ext + " images: " + path);
      return false;
    }
    try {
      Directory.CreateDirectory(dir);
      using (var bmp = new Bitmap((int)img.Width, (int)img.Height, PixelFormat.Format32bppArgb)) {
        var data = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
        var row = new byte[img.Width * 4];
        for (int y = 0; y < bmp.Height; y++) {
          Marshal.Copy(img.Rgba8 + y * row.Length, row, 0, row.Length);
          for (int x = 0; x < row.Length; x += 4) { var r = row[x]; row[x] = row[x + 2]; row[x + 2] = r; } // RGBA -> BGRA
          Marshal.Copy(row, 0, data.Scan0 + y * data.Stride, row.Length);
        }
        bmp.UnlockBits(data);
        bmp.Save(path, format);
      }
      PInvoke.Log(LogType.LogInfo, "saved " + path);
      return true;
    } catch (Exception e) {
      Call(Error, pass.Type, "failed to write " + path + ": " + e.Message);
      return false;
    }
  }

  /// <summary>Asks a render to end; with wait, returns once its thread has finished (unless called from that thread).</summary>
  internal bool Stop(bool wait, bool abort) {
    var t = thread;
    if (abort && rendering) aborted = true;
    stopRequested = true;
    paused = false;
    running.Set();
    if (wait && t != null && t != Thread.CurrentThread) t.Join();
    return true;
  }

  internal bool Pause() {
    if (!rendering) return false;
    paused = true;
    running.Reset();
    return true;
  }

  internal bool Resume() {
    if (!paused) return false;
    paused = false;
    running.Set();
    return true;
  }

  internal void Delete() {
    Stop(true, true);
    UnsubscribeAll();
    lock (sync) { image?.Free(); image = null; }
  }
}

internal partial class PInvoke {
  internal static IntPtr new_Engine() => Ref(new NativeEngine());
  internal static void delete_Engine(HandleRef self) { Obj<NativeEngine>(self)?.Delete(); Drop(self); }
  internal static IntPtr Engine_scene(HandleRef self) => Wrap(Obj<NativeEngine>(self)?.Scene);
  internal static bool Engine_start(HandleRef self) => Obj<NativeEngine>(self)?.Start() ?? false;
  internal static bool Engine_stop__SWIG_0(HandleRef self, bool wait) => Obj<NativeEngine>(self)?.Stop(wait, false) ?? false;
  internal static bool Engine_stop__SWIG_1(HandleRef self) => Obj<NativeEngine>(self)?.Stop(true, false) ?? false;
  internal static void Engine_abort(HandleRef self, bool wait) => Obj<NativeEngine>(self)?.Stop(wait, true);
  internal static bool Engine_pause(HandleRef self) => Obj<NativeEngine>(self)?.Pause() ?? false;
  internal static bool Engine_resume(HandleRef self) => Obj<NativeEngine>(self)?.Resume() ?? false;
  internal static bool Engine_rendering(HandleRef self) => Obj<NativeEngine>(self)?.Rendering ?? false;
  internal static bool Engine_paused(HandleRef self) => Obj<NativeEngine>(self)?.Paused ?? false;
  internal static bool Engine_stopped(HandleRef self) => Obj<NativeEngine>(self)?.StopRequested ?? true;
  internal static bool Engine_failed(HandleRef self) => Obj<NativeEngine>(self)?.Failed ?? false;
  internal static void Engine_enableInteractiveMode(HandleRef self) { var e = Obj<NativeEngine>(self); if (e != null) e.Interactive = true; }
  internal static void Engine_disableInteractiveMode(HandleRef self) { var e = Obj<NativeEngine>(self); if (e != null) e.Interactive = false; }
  internal static void Engine_enableDisplayTransform(HandleRef self) { var e = Obj<NativeEngine>(self); if (e != null) e.DisplayTransform = true; }
  internal static void Engine_disableDisplayTransform(HandleRef self) { var e = Obj<NativeEngine>(self); if (e != null) e.DisplayTransform = false; }
  internal static void Engine_subscribe(HandleRef self, HandleRef o) => Obj<NativeEngine>(self)?.Subscribe(Obj<NativeEngineObserver>(o));
  internal static void Engine_unsubscribe(HandleRef self, HandleRef o) => Obj<NativeEngine>(self)?.Unsubscribe(Obj<NativeEngineObserver>(o));
  internal static void Engine_unsubscribeAll(HandleRef self) => Obj<NativeEngine>(self)?.UnsubscribeAll();

  // Meshes are kept as they are (nothing to optimise without a renderer); the result counts the mesh nodes given.
  internal static ulong Engine_optimizeMeshes(HandleRef nodes) {
    ulong n = 0;
    for (ulong i = 0; nodes.Handle != IntPtr.Zero && i < Vector_size(nodes); i++) {
      var h = new HandleRef(null, Vector_get(nodes, i));
      if (Target<NativeNode>(h)?.IsTypeOf("mesh") == true) n++;
      delete_Node(h);
    }
    return n;
  }

  // Licence: nothing is ever valid. The texts looked at are the BELLA_LICENSE_TEXT variable and
  // bella.licx in the user folder; both are only reported, never accepted.
  internal static bool Engine_isLicensed() => false;

  internal static IntPtr Engine_licenseInfo__SWIG_0() {
    var file = IOPath.Combine(fs_UserDir(false), "bella.licx");
    var env = Environment.GetEnvironmentVariable("BELLA_LICENSE_TEXT");
    var li = new NativeLicense();
    if (!string.IsNullOrWhiteSpace(env)) li.Status = "invalid licence (BELLA_LICENSE_TEXT)";
    else if (File.Exists(file)) { li.Path = file; li.Status = "invalid licence"; }
    else li.Status = "unlicensed: no licence found";
    return Ref(li);
  }

  internal static IntPtr Engine_licenseInfo__SWIG_1(HandleRef text) =>
    Ref(new NativeLicense { Status = string.IsNullOrWhiteSpace(Str(text)) ? "no licence text" : "invalid licence text" });

  internal static void delete_LicenseInfo(HandleRef self) => Drop(self);
  internal static bool LicenseInfo_valid_get(HandleRef self) => false;
  internal static IntPtr LicenseInfo_owner_get(HandleRef self) => Str(Obj<NativeLicense>(self)?.Owner);
  internal static IntPtr LicenseInfo_vendor_get(HandleRef self) => Str(Obj<NativeLicense>(self)?.Vendor);
  internal static ulong LicenseInfo_seats_get(HandleRef self) => Obj<NativeLicense>(self)?.Seats ?? 0;
  internal static ulong LicenseInfo_nodes_get(HandleRef self) => Obj<NativeLicense>(self)?.Nodes ?? 0;
  internal static IntPtr LicenseInfo_path_get(HandleRef self) => Str(Obj<NativeLicense>(self)?.Path);
  internal static IntPtr LicenseInfo_status_get(HandleRef self) => Str(Obj<NativeLicense>(self)?.Status);
  internal static bool LicenseInfo_hasOwner(HandleRef self) => !string.IsNullOrEmpty(Obj<NativeLicense>(self)?.Owner);
  internal static bool LicenseInfo_hasVendor(HandleRef self) => !string.IsNullOrEmpty(Obj<NativeLicense>(self)?.Vendor);
  internal static IntPtr LicenseInfo_typeToString(HandleRef self) => Str(Obj<NativeLicense>(self)?.Type);
  internal static IntPtr LicenseInfo_expiresToString(HandleRef self) => Str("never licensed");

  // Observers: the base handlers do nothing; the engine calls the connected director slots.
  internal static IntPtr new_EngineObserver() => Ref(new NativeEngineObserver());
  internal static void delete_EngineObserver(HandleRef self) { var o = Obj<NativeEngineObserver>(self); if (o != null) o.Deleted = true; Drop(self); }
  internal static void EngineObserver_director_connect(HandleRef self, params Delegate[] slots) {
    var o = Obj<NativeEngineObserver>(self);
    if (o != null) o.Slots = slots;
  }
  internal static void EngineObserver_onStarting(HandleRef self) { }
  internal static void EngineObserver_onStartingSwigExplicitEngineObserver(HandleRef self) { }
  internal static void EngineObserver_onStarted(HandleRef self, HandleRef pass) { }
  internal static void EngineObserver_onStartedSwigExplicitEngineObserver(HandleRef self, HandleRef pass) { }
  internal static void EngineObserver_onStatus(HandleRef self, HandleRef pass, HandleRef status) { }
  internal static void EngineObserver_onStatusSwigExplicitEngineObserver(HandleRef self, HandleRef pass, HandleRef status) { }
  internal static void EngineObserver_onProgress(HandleRef self, HandleRef pass, HandleRef progress) { }
  internal static void EngineObserver_onProgressSwigExplicitEngineObserver(HandleRef self, HandleRef pass, HandleRef progress) { }
  internal static void EngineObserver_onImage(HandleRef self, HandleRef pass, HandleRef image) { }
  internal static void EngineObserver_onImageSwigExplicitEngineObserver(HandleRef self, HandleRef pass, HandleRef image) { }
  internal static void EngineObserver_onError(HandleRef self, HandleRef pass, HandleRef msg) { }
  internal static void EngineObserver_onErrorSwigExplicitEngineObserver(HandleRef self, HandleRef pass, HandleRef msg) { }
  internal static void EngineObserver_onStopping(HandleRef self, HandleRef pass) { }
  internal static void EngineObserver_onStoppingSwigExplicitEngineObserver(HandleRef self, HandleRef pass) { }
  internal static void EngineObserver_onStopped__SWIG_0(HandleRef self, HandleRef pass) { }
  internal static void EngineObserver_onStoppedSwigExplicitEngineObserver__SWIG_0(HandleRef self, HandleRef pass) { }
  internal static void EngineObserver_onStopped__SWIG_1(HandleRef self) { }
  internal static void EngineObserver_onStoppedSwigExplicitEngineObserver__SWIG_1(HandleRef self) { }
  internal static void EngineObserver_doEvents(HandleRef self) { }
  internal static void EngineObserver_doEventsSwigExplicitEngineObserver(HandleRef self) { }

  // Images and progress belong to the engine; their wrappers never delete them.
  internal static void delete_Image(HandleRef self) { }
  internal static ulong Image_width(HandleRef self) => Obj<NativeImage>(self)?.Width ?? 0;
  internal static ulong Image_height(HandleRef self) => Obj<NativeImage>(self)?.Height ?? 0;
  internal static IntPtr Image_rgba8(HandleRef self) => Obj<NativeImage>(self)?.Rgba8 ?? IntPtr.Zero;
  internal static IntPtr Image_rgbf(HandleRef self) => Obj<NativeImage>(self)?.Rgbf ?? IntPtr.Zero;
  internal static Image.Region Image_region(HandleRef self) => Obj<NativeImage>(self)?.Region ?? default(Image.Region);

  internal static void delete_Progress(HandleRef self) { }
  internal static ulong Progress_level(HandleRef self) => Obj<NativeProgress>(self)?.Level ?? 0;
  internal static double Progress_progress(HandleRef self) => Obj<NativeProgress>(self)?.Value ?? 0;
  internal static IntPtr Progress_toString(HandleRef self) {
    var p = Obj<NativeProgress>(self);
    return Str(p == null ? "" : $"{p.Pass}: {Math.Round(p.Value * 100)}% ({p.Level} passes)");
  }
}

}
