/*
 * Builds C# source for one Rhino render-content class per Bella node definition and compiles it
 * into an assembly through NodeGenV6 or NodeGenV8. Gen loads the definitions from a Bella Scene
 * and drops the ones it does not want. It sorts the rest into material-related, maths, material or
 * texture groups and fills the matching source template. It records each type name with a GUID
 * from TypeGuid in parallel static lists, which the read-only properties expose. TypeGuid hashes
 * the name through bella.md5Hex, shapes the hash with FormatGuid and checks it against a table of
 * earlier Windows IDs; an exception while loading or compiling is written to the console and gives
 * a null result.
 */
using bella;
using Rhino.PlugIns;
using Rhino.Render;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

namespace bella_rhino
{
  internal static class NodeGen
  {
    /// <summary>
    /// Holds the last compiled assembly; Gen sets it to null on an exception and leaves it
    /// unchanged when no definition produced code.
    /// </summary>
    static private Assembly s_bellaNodesAssembly = null;

    /// <summary>
    /// Upper-cases only the first character to build the generated class name, e.g. "bumpMap"
    /// becomes "BumpMap" and the class BellaBumpMap; the input needs at least one character.
    /// </summary>
    static string TitleCase(string str)
    {
      return char.ToUpperInvariant(str[0]) + str.Substring(1);
    }

    /// <summary>
    /// Needs exactly 32 characters, uppercases them and keeps the first 27, after a lowercase
    /// "be11a" prefix, in GUID shape: "0123456789abcdef0123456789abcdef" gives
    /// "be11a012-3456-789A-BCDE-F0123456789A", and its last five characters are dropped.
    /// </summary>
    static string FormatGuid(string hex)
    {
      if (string.IsNullOrEmpty(hex)) throw new Exception("Cannot generate guid for null/empty string");
      if (hex.Length != 32) throw new Exception(string.Format("Unexpected input for generating guid: {0}", hex));
      var guid = hex.ToUpperInvariant();
      return string.Format("be11a{0}-{1}-{2}-{3}-{4}",
        guid.Substring(0, 3),
        guid.Substring(3, 4),
        guid.Substring(7, 4),
        guid.Substring(11, 4),
        guid.Substring(15, 12));
    }

    /// <summary>
    /// Put once in front of all the generated classes, so the compiled source has the using
    /// directives the templates rely on.
    /// </summary>
    static readonly string s_preamble = @"
using Rhino.Render;
using System;
using System.Reflection;
using System.Runtime.InteropServices;
";

    /// <summary>
    /// Texture template; Gen replaces &lt;IS_NORMAL&gt; and &lt;USES_CHANNEL&gt;, then
    /// &lt;TYPE_GUID&gt;, &lt;NODE_TYPE&gt; and &lt;NODE_TYPE_UC&gt;. The generated static
    /// constructor registers the node type with Types, and the instance constructor passes it to
    /// the base class.
    /// </summary>
    static private readonly string s_textureCode = @"
namespace bella_rhino
{
    [Guid(""<TYPE_GUID>"")]
    [CustomRenderContent(
        Category = ""Bella Textures"",
        ImageBased = true,
        IsHdrCapable = true,
        IsPrivate = false,
        IsElevated = true,
        IsLinear = true,
        IsNormalMap = <IS_NORMAL>
    )]
    public partial class Bella<NODE_TYPE_UC> : BellaTexture
    {
        private static string s_nodeType { get { return ""<NODE_TYPE>""; } }
        private static Type s_contentType { get { return typeof(Bella<NODE_TYPE_UC>); } }
        public override Type ContentType { get { return s_contentType; } }

        static Bella<NODE_TYPE_UC>() { Types.Register(s_nodeType, s_contentType); }
        public Bella<NODE_TYPE_UC>() : base(s_nodeType) { }
        public override bool UsesChannel { get { return <USES_CHANNEL>; } }
    }
}";

    /// <summary>
    /// Same shape as the texture template but under "Bella Maths", not elevated, with IsNormalMap
    /// and UsesChannel written as false, so the &lt;USES_CHANNEL&gt; and &lt;IS_NORMAL&gt;
    /// replacements Gen applies to it find nothing.
    /// </summary>
    static private readonly string s_mathsCode = @"
namespace bella_rhino
{
    [Guid(""<TYPE_GUID>"")]
    [CustomRenderContent(
        Category = ""Bella Maths"",
        ImageBased = true,
        IsHdrCapable = true,
        IsPrivate = false,
        IsElevated = false,
        IsLinear = true,
        IsNormalMap = false
    )]
    public partial class Bella<NODE_TYPE_UC> : BellaTexture
    {
        private static string s_nodeType { get { return ""<NODE_TYPE>""; } }
        private static Type s_contentType { get { return typeof(Bella<NODE_TYPE_UC>); } }
        public override Type ContentType { get { return s_contentType; } }

        static Bella<NODE_TYPE_UC>() { Types.Register(s_nodeType, s_contentType); }
        public Bella<NODE_TYPE_UC>() : base(s_nodeType) { }
        public override bool UsesChannel { get { return false; } }
    }
}";

    /// <summary>
    /// Material template deriving from BellaMaterial; &lt;CATEGORY_MOD&gt; is joined straight onto
    /// "Bella", so Gen passes it with a leading space, giving e.g. "Bella Materials".
    /// </summary>
    static private readonly string s_materialCode = @"
namespace bella_rhino
{
    [Guid(""<TYPE_GUID>"")]
    [CustomRenderContent(
        Category = ""Bella<CATEGORY_MOD>"",
        IsPrivate = <PRIVATE>,
        IsElevated = <ELEVATED>
        )]
    public partial class Bella<NODE_TYPE_UC> : BellaMaterial
    {
        private static string s_nodeType { get { return ""<NODE_TYPE>""; } }
        private static Type s_contentType { get { return typeof(Bella<NODE_TYPE_UC>); } }
        public override Type ContentType { get { return s_contentType; } }

        static Bella<NODE_TYPE_UC>() { Types.Register(s_nodeType, s_contentType); }
        public Bella<NODE_TYPE_UC>() : base(s_nodeType) { }
        public override bool UsesChannel { get { return <USES_CHANNEL>; } }
    }
}";

    // The Windows plug-in generated these Guids by mistake (wrong format string)
    // We need to keep them around to maintain down-level compatibility
    static private readonly Dictionary<string, string> s_originalWindowsTypeIDs =
      new Dictionary<string, string>
      {
        { "bumpMap",          "be11a320-E2D8-6614-E1A2-056132401DB2" },
        { "ceramic",          "be11a87D-C89F-B685-816A-292E8D3F5A8E" },
        { "checker",          "be11a489-ED86-A947-8C0E-E9852E78350C" },
        { "color",            "be11a08D-FFE0-D437-7ADF-314CCDA9F118" },
        { "layer",            "be11a9D7-5593-94DF-9676-BA11DA4FEFCA" },
        { "complexMaterial",  "be11aE79-C6C2-4C6C-B750-BE91A8BEE7A1" },
        { "conductor",        "be11aC42-D9B3-472C-83D3-4077168CF2E8" },
        { "dielectric",       "be11a613-00FE-0863-9840-ADA2FAC6C40E" },
        { "emitter",          "be11a0CA-0878-8111-FD67-CB0CA4EA4122" },
        { "emitterProjector", "be11a32E-F4C1-C8A5-57DA-5112EB3728DB" },
        { "fileTexture",      "be11aC90-36AF-6F22-981C-E17A871583E5" },
        { "filterCaustics",   "be11aBF5-1AD7-5FFB-5383-EF46DEC9E82D" },
        { "glass",            "be11a618-5146-CD39-60E2-BE186E906223" },
        { "grid",             "be11a54D-3490-6643-D3DC-B4D8AE9A30B4" },
        { "lambert",          "be11aCE3-1048-3F99-91E1-B70BBA5EE711" },
        { "texform",          "be11a975-9FC1-4B54-E7A1-68BA0B2BA6BA" },
        { "metal",            "be11a9F6-A903-4668-A45B-999E99E2F172" },
        { "normalMap",        "be11aEAF-96E2-7086-317C-6A9E4ABB7038" },
        { "orenNayar",        "be11aCBE-CCD5-2E29-88EB-0656253E1C3C" },
        { "plastic",          "be11a40D-E0CF-384F-C395-F0733372B0DD" },
        { "polypropylene",    "be11aA13-96B9-4DD5-39A8-F64C62287FF1" },
        { "randomColor",      "be11a792-41DC-2614-3B62-1344E174989F" },
        { "rgbXform",         "be11a49D-CCB7-B3AC-77DB-26D5D7C6D384" },
        { "scattering",       "be11a73A-BDF6-9271-A941-7E4C2E0D3FEE" },
        { "sheet",            "be11a62B-01BD-F208-E180-0F7F78B751FA" },
        { "subsurface",       "be11a2A8-9300-2634-2FD8-C5BDBCC29DAE" },
        { "thicknessMap",     "be11aF74-6F1E-699E-ABDC-8755DE2585F6" },
        { "thinFilm",         "be11a163-8CF9-B6E8-20BB-B70C11B96343" },
        { "urethane",         "be11aB48-A538-37CE-D864-7B27E983E884" },
        { "water",            "be11a802-87AF-35AE-0B02-0890342D56C5" },
      };

    static string TypeGuid(string type)
    {
      // This suffix is added to every type name before hashing, so it is part of every generated
      // ID; changing it changes all of them and breaks the table check below.
      var hardcodedSuffixForBackwardsCompat = @"System.Linq.Enumerable+<ReverseIterator>d__75`1[System.Char]";
      if (s_originalWindowsTypeIDs.ContainsKey(type))
      {
        var originalID = s_originalWindowsTypeIDs[type];
        var newID = FormatGuid(bella.bella.md5Hex(type + hardcodedSuffixForBackwardsCompat));
        // An exception here is caught in Gen and turns the whole result into null, not just this
        // one type.
        if (originalID != newID) throw new Exception(string.Format("Bella MD5 mismatch for node type '{0}': expected {1}, got {2}", type, originalID, newID));
        return newID;
      }
      else
      {
        return FormatGuid(bella.bella.md5Hex(type + hardcodedSuffixForBackwardsCompat));
      }
    }

    /// <summary>
    /// Each Types list runs parallel to its IDs list: Gen adds a type and its GUID together, so
    /// index i of one matches index i of the other. Gen only appends, nothing here clears them, and
    /// entries stay even if compilation later fails.
    /// </summary>
    static private List<string> s_materialTypes = new List<string>();
    static private List<string> s_textureTypes = new List<string>();
    static private List<string> s_mathsTypes = new List<string>();
    static private List<string> s_materialRelatedTypes = new List<string>();
    static private List<string> s_materialIDs = new List<string>();
    static private List<string> s_textureIDs = new List<string>();
    static private List<string> s_mathsIDs = new List<string>();
    static private List<string> s_materialRelatedIDs = new List<string>();

    /// <summary>
    /// AsReadOnly wraps the live list without copying, so callers see later additions but cannot
    /// change the list.
    /// </summary>
    static public ReadOnlyCollection<string> MaterialTypes { get => s_materialTypes.AsReadOnly(); }
    static public ReadOnlyCollection<string> TextureTypes { get => s_textureTypes.AsReadOnly(); }
    static public ReadOnlyCollection<string> MathsTypes { get => s_mathsTypes.AsReadOnly(); }
    static public ReadOnlyCollection<string> MaterialRelatedTypes { get => s_materialRelatedTypes.AsReadOnly(); }
    static public ReadOnlyCollection<string> MaterialIDs { get => s_materialIDs.AsReadOnly(); }
    static public ReadOnlyCollection<string> TextureIDs { get => s_textureIDs.AsReadOnly(); }
    static public ReadOnlyCollection<string> MathsIDs { get => s_mathsIDs.AsReadOnly(); }
    static public ReadOnlyCollection<string> MaterialRelatedIDs { get => s_materialRelatedIDs.AsReadOnly(); }

    static public Assembly Gen()
    {
      Scene scene = new Scene();
      try
      {
        try
        {
          // Definitions must be loaded before defs() is enumerated below.
          scene.loadDefs();

          var wrapperTypes = new List<string> { "mayaTexform", "refMaterial" };
          // Internal definitions are skipped except these; where they reach the material branch
          // they are also marked IsPrivate.
          var privateMats = new List<string> { "lambert", "urethane", "ceramic", "polypropylene", "metal", "plastic", "glass", "water", "principled", "complexMaterial" };
          var materialRelatedTypes = new List<string> { "layer", "thinFilm", "scattering", "emitterProjector", "filterCaustics", "rampInOut", "grass", "liveLights", "bevel" };
          var mathsTypes = new List<string> { "number", "percent", "scalarOp", "vectorOp", "invert", "compare", "scalarToVector", "vectorToScalar", "randomNumber", "string" };

          var full_code = string.Empty;
          foreach (var d in scene.defs())
          {
            // Abstract definitions never get a class or a list entry.
            if (d.isAbstract()) continue;

            if (d.isInternal() && !privateMats.Contains(d.type())) continue;

            var type = d.type();

            // Bella maps these two nodes to the root "bella_node" material in the new schema definition api
            if (wrapperTypes.Contains(type)) continue;

            var specific_code = string.Empty;
            var typeGuid = TypeGuid(type);
            // Branches are tested in order and the first match wins, so names in
            // materialRelatedTypes or mathsTypes take those templates whatever else the def is a
            // type of. A definition matching no branch gets no code and goes into no list.
            if (materialRelatedTypes.Contains(type))
            {
              s_materialRelatedTypes.Add(type);
              s_materialRelatedIDs.Add(typeGuid);
              specific_code = s_materialCode
                        .Replace("<PRIVATE>", "false")
                        .Replace("<ELEVATED>", "false")
                        .Replace("<USES_CHANNEL>", "false")
                        .Replace("<CATEGORY_MOD>", " Material-related");
            }
            else if (mathsTypes.Contains(d.type()))
            {
              s_mathsTypes.Add(type);
              s_mathsIDs.Add(typeGuid);
              specific_code = s_mathsCode
                .Replace("<USES_CHANNEL>", "false")
                .Replace("<IS_NORMAL>", "false");
            }
            else if (d.isTypeOf("material"))
            {
              // Only these materials are marked IsElevated; UsesChannel is true only for defs that
              // are a type of pbr.
              var meetsIntendedComplexity = new List<string> { "pbr", "uber", "conductor", "dielectric", "orenNayar", "subsurface", "sheet", "emitter", "blendMaterial", "quickMaterial", "carPaint", "volumetricMaterial" };
              s_materialTypes.Add(type);
              s_materialIDs.Add(typeGuid);
              specific_code = s_materialCode
                .Replace("<PRIVATE>", privateMats.Contains(type) ? "true" : "false")
                .Replace("<ELEVATED>", meetsIntendedComplexity.Contains(type) ? "true" : "false")
                .Replace("<USES_CHANNEL>", d.isTypeOf("pbr") ? "true" : "false")
                .Replace("<CATEGORY_MOD>", " Materials");
            }
            else if (d.isTypeOf(new StringVector { "texture", "rgbXform" }))
            {
              // Textures listed here report UsesChannel false; normalTexture types set
              // IsNormalMap.
              var noChannelTextures = new List<string> { "color", "randomColor", "rgbXform", "thicknessMap", "spd", "temperature" };
              var isNormal = d.isTypeOf("normalTexture");
              var useChannel = noChannelTextures.Contains(type) ? "false" : "true";
              s_textureTypes.Add(type);
              s_textureIDs.Add(typeGuid);
              specific_code = s_textureCode
                .Replace("<USES_CHANNEL>", useChannel)
                .Replace("<IS_NORMAL>", isNormal ? "true" : "false");
            }
            else if (d.isTypeOf("texform"))
            {
              // texform types go into the texture lists and use the texture template with both
              // flags false.
              s_textureTypes.Add(type);
              s_textureIDs.Add(typeGuid);
              specific_code = s_textureCode
                .Replace("<USES_CHANNEL>", "false")
                .Replace("<IS_NORMAL>", "false");
            }

            // The shared placeholders are filled last. Replacing <NODE_TYPE> before <NODE_TYPE_UC>
            // is harmless, because "<NODE_TYPE>" with its closing bracket does not occur inside
            // "<NODE_TYPE_UC>".
            if (!string.IsNullOrEmpty(specific_code))
              full_code += specific_code
                .Replace("<TYPE_GUID>", typeGuid)
                .Replace("<NODE_TYPE>", type)
                .Replace("<NODE_TYPE_UC>", TitleCase(type));
          }

          // When no definition produced code, nothing is compiled and the field's earlier value is
          // returned.
          if (!string.IsNullOrEmpty(full_code))
          {
            full_code = s_preamble + full_code;
            var verbose = true;
            // As verbose is always true, NodeGenV6 is tried first; NodeGenV8 runs only when that
            // gives null.
            if (verbose) s_bellaNodesAssembly = NodeGenV6.Gen(full_code);
            if (s_bellaNodesAssembly is null) s_bellaNodesAssembly = NodeGenV8.Gen(full_code);
          }
        }
        catch (Exception e)
        {
          s_bellaNodesAssembly = null;
          PlugIn.ConsoleWriteError("Unexpected error while compiling Bella nodes: {0}", e.ToString());
        }
      }
      finally
      {
        // Runs after the catch as well, so the scene is disposed on success and on error.
        scene.TryDispose();
      }
      return s_bellaNodesAssembly;
    }
  }
}
