/*
 * Holds five read-only text blocks, each a JSON-style description of node types with their inputs,
 * defaults and UI hints, for use elsewhere in the program. Every block repeats the same abstract
 * "node" entry with name, _libID and _libPrefix string inputs, so each can be read on its own
 * without the others. Each concrete entry lists its inputs by name with a type, and may add a
 * default value, min and max, smin and smax, prec, step, enum values, per-language labels and
 * help, and a layout that orders the inputs under headers or within an object array. No parsing or
 * other logic appears here; the class only supplies the strings.
 */
using System;
using System.IO;
using Eto.Forms;
using Rhino;

namespace bella_rhino
{
    class BND {
        /// <summary>
        /// Verbatim strings (@"...") keep line breaks as written and turn each doubled quote into a
        /// single quote. For example, ""splitterPos"": { ""type"": ""uint"", ""value"": 200 }
        /// becomes "splitterPos": { "type": "uint", "value": 200 } in the final text. The
        /// nodePanelPrefs entry sets six defaults: an empty filter, splitterPos 200,
        /// splitterHorizontal false, autoSelect true, sortAscending true and showNodeIDs false.
        /// Unlike refMaterial in the next block, it gives no "bases" list and no layout. Any new
        /// quote inside these strings has to be doubled too, or the C# string will end early and
        /// the code will not build.
        /// </summary>
        public const string NodesPanelDefs = @"
        {
            ""node"": {
                ""abstract"": true,
                ""inputs"": {
                    ""name"": { ""type"": ""string"" },
                    ""_libID"": { ""type"": ""string"" },
                    ""_libPrefix"": { ""type"": ""string"" }
                }
            },
            ""nodePanelPrefs"": {
                ""inputs"": {
                    ""filter"": { ""type"": ""string"", ""value"": """" },
                    ""splitterPos"": { ""type"": ""uint"", ""value"": 200 },
                    ""splitterHorizontal"": { ""type"": ""bool"", ""value"": false },
                    ""autoSelect"": { ""type"": ""bool"", ""value"": true },
                    ""sortAscending"": { ""type"": ""bool"", ""value"": true },
                    ""showNodeIDs"": { ""type"": ""bool"", ""value"": false }
                }
            }
        }";

        // Ref Material

        public const string RefMaterialDefs = @"
        {
            ""node"": {
                ""abstract"": true,
                ""inputs"": { ""name"": { ""type"": ""string"" },
                ""_libID"": { ""type"": ""string"" },
                ""_libPrefix"": { ""type"": ""string"" } }
            },
            ""inputPath"": {
                ""abstract"": true
            },
            ""refMaterial"": {
                ""bases"": [ ""inputPath"" ],
                ""inputs"": {
                    ""node"": {
                        ""type"": ""node"",
                        ""accepts"": [ ""material"" ],
                        ""help"": { ""en"": ""A material node to reference. Takes precedence over path-based reference."" }
                    },
                    ""dir"":  { ""type"": ""string"" },
                    ""file"": { ""type"": ""string"" },
                    ""ext"":  {
                        ""type"": ""string"",
                        ""value"": "".bsa"",
                        ""enum"": { ""values"": [ "".bsa"", "".bsx"", "".bsz"" ] },
                        ""help"": { ""en"": ""The path to a bsa/bsx/bsz file."" }
                    },
                    ""previews"": {
                        ""type"": ""bool"",
                        ""value"": false,
                        ""help"": { ""en"": ""Enable or disable previews for this material."" }
                    }
                },
                ""help"": {
                    ""en"": ""A material node that can reference another material node, or a bella file.""
                },
                ""layout"": [
                    {
                        ""header"": { ""en"": ""Reference"" },
                        ""layout"": [
                            ""node"",
                            ""dir"",
                            ""file"",
                            ""ext"",
                            ""previews""
                        ]
                    }
                ]
            }
        }";


        //--------------------------------------------------------------------------------
        // Lighting UI defs

        public const string LightPropsUIDefs = @"
        {
            ""node"": {
                ""abstract"": true,
                ""inputs"": { ""name"": { ""type"": ""string"" },
                            ""_libID"": { ""type"": ""string"" },
                            ""_libPrefix"": { ""type"": ""string"" } }
            },
            ""light"": {
                ""inputs"": {
                    ""color"": {
                        ""type"": ""rgba"",
                        ""value"": {
                            ""r"": 1,
                            ""g"": 1,
                            ""b"": 1
                        },
                        ""help"": { ""en"": ""Color of the emitter. This just controls the underlying Rhino light's color, since that is inaccessible with Bella as current renderer."" }
                    },
                    ""intensity"": {
                        ""type"": ""real"",
                        ""value"": 1,
                        ""min"": 0,
                        ""max"": 1e9,
                        ""smax"": 10,
                        ""prec"": 5,
                        ""step"": 0.1,
                        ""help"": { ""en"": ""This just controls the underlying Rhino light's intensity, since that is inaccessible with Bella as current renderer."" }
                    },
                    ""multiplier"": {
                        ""type"": ""real"",
                        ""value"": 1,
                        ""min"": 0,
                        ""max"": 1e9,
                        ""smax"": 10,
                        ""prec"": 5,
                        ""step"": 0.1,
                        ""rt"": false,
                        ""help"": { ""en"": ""A value by which the intensity is scaled. This is mainly provided to allow scaling Bella light intensity such that host light intensity may be used to control both Bella, and other renderers you may be using."" }
                    },
                    ""falloff"": {
                        ""type"": ""string"",
                        ""value"": ""quadratic"",
                        ""enum"": { ""values"": [ ""quadratic"", ""linear"", ""constant"" ] },
                        ""help"": { ""en"": ""Falloff of the emitter. Quadratic mode matches the natural light behavior."" }
                    },
                    ""size"": {
                        ""type"": ""real"",
                        ""value"": 1,
                        ""units"": ""°"",
                        ""min"": 0.0,
                        ""max"": 120,
                        ""smax"": 10,
                        ""prec"": 4,
                        ""step"": 1,
                        ""rt"": false,
                        ""help"": { ""en"": ""Controls the visible size of the light with the angular size (diameter), generating harder or softer shadows. Sun is about 0.533°"" }
                    },
                    ""shape"": {
                        ""type"": ""string"",
                        ""value"": ""rectangle"",
                        ""enum"": { ""values"": [ ""rectangle"", ""disk"", ""polygon"" ] },
                        ""help"": { ""en"": ""Shape of the emitter: rectangular, or disk or polygon where radius is the smaller of sizeX or sizeY."" }
                    },
                    ""sides"": {
                        ""type"": ""uint"",
                        ""value"": 4,
                        ""min"": 2,
                        ""max"": 10000,
                        ""smin"": 2,
                        ""smax"": 12,
                        ""rt"": false,
                        ""help"": { ""en"": ""Number of sides in the regular polygon. Below 3 will show as disk."" }
                    },
                    ""radius"": {
                        ""type"": ""real"",
                        ""value"": 0,
                        ""min"": 0,
                        ""max"": 1e6,
                        ""smin"": 0,
                        ""smax"": 10,
                        ""prec"": 3,
                        ""step"": 0.1,
                        ""rt"": false,
                        ""help"": { ""en"": ""Controls the radius of light to allow harder or softer shadows."" }
                    },
                    ""output"": {
                        ""type"": ""string"",
                        ""value"": ""absolute"",
                        ""enum"": { ""values"": [ ""absolute"", ""scaleByArea"" ] },
                        ""help"": { ""en"": ""Scale by Area produces constant output energy per surface unit area. Absolute distributed total energy over all light area."" }
                    },
                    ""iesPath"": {
                        ""type"": ""string"",
                        ""value"": """",
                        ""label"": { ""en"": ""IES Path"" },
                        ""help"": { ""en"": ""Specifies to use an IES/LDT file for this light."" }
                    }
                }
            },
            ""renderFlags"": {
                ""inputs"": {
                    ""visibleToCamera"": {
                        ""type"": ""bool"",
                        ""value"": true,
                        ""label"": {
                            ""en"": ""Visible to Cam."",
                            ""es"": ""Mostrar a Cam.""
                        },
                        ""help"": { ""en"": ""When disabled, objects will not be visible to the camera."" }
                    },
                    ""visibleInReflection"": {
                        ""type"": ""bool"",
                        ""value"": true,
                        ""label"": {
                            ""en"": ""Visible in Refl."",
                            ""es"": ""Visible en Refl.""
                        },
                        ""help"": { ""en"": ""When disabled, objects will not be visible in reflections."" }
                    },
                    ""visibleInRefraction"": {
                        ""type"": ""bool"",
                        ""value"": true,
                        ""label"": {
                            ""en"": ""Visible in Refr."",
                            ""es"": ""Visible en Refr.""
                        },
                        ""help"": { ""en"": ""When disabled, objects will not be visible in refractions."" }
                    },
                    ""visibleToIndirect"": {
                        ""type"": ""bool"",
                        ""value"": true,
                        ""label"": {
                            ""en"": ""Visible to Indir."",
                            ""es"": ""Visible en Indi.""
                        },
                        ""help"": { ""en"": ""When disabled, objects will not be visible to indirect light rays."" }
                    }
                }
            },
            ""iesLight"": {
                ""inputs"": {
                    ""multiplier"": {
                        ""type"": ""real"",
                        ""value"": 1,
                        ""min"": 0,
                        ""max"": 1e9,
                        ""smin"": 0,
                        ""smax"": 2,
                        ""prec"": 3,
                        ""step"": 0.1,
                        ""rt"": false,
                        ""help"": { ""en"": ""Alter the energy indicated by the IES/LDT data."" }
                    },
                    ""rotationX"": {
                        ""type"": ""real"",
                        ""min"": -360,
                        ""max"": 360,
                        ""smin"": -180,
                        ""smax"": 180,
                        ""prec"": 2,
                        ""step"": 1,
                        ""rt"": false,
                        ""units"": ""°""
                    },
                    ""rotationY"": {
                        ""type"": ""real"",
                        ""min"": -360,
                        ""max"": 360,
                        ""smin"": -180,
                        ""smax"": 180,
                        ""prec"": 2,
                        ""step"": 1,
                        ""rt"": false,
                        ""units"": ""°""
                    },
                    ""rotationZ"": {
                        ""type"": ""real"",
                        ""min"": -360,
                        ""max"": 360,
                        ""smin"": -180,
                        ""smax"": 180,
                        ""prec"": 2,
                        ""step"": 1,
                        ""rt"": false,
                        ""units"": ""°""
                    }
                }
            }
        }";

        //--------------------------------------------------------------------------------
        // Geometry UI defitions

        public const string ObjPropsUIDefs = @"
        {
            ""node"": {
                ""abstract"": true,
                ""inputs"": { ""name"": { ""type"": ""string"" },
                            ""_libID"": { ""type"": ""string"" },
                            ""_libPrefix"": { ""type"": ""string"" } }
            },

            ""box"": {
                ""inputs"": {
                    ""topFace"": {
                        ""type"": ""string"",
                        ""value"": ""on"",
                        ""enum"": { ""values"": [ ""on"", ""off"", ""roundingOnly"" ] },
                        ""help"": { ""en"": ""Render the top face, or not, or only the rounding."" }
                    }
                    //""rounding"": {
                    //    ""type"": ""string"",
                    //    ""value"": ""relative"",
                    //    ""enum"": { 
                    //        ""values"": [ ""relative"", ""absolute"" ],
                    //        ""labels"": { ""en"": [ ""Relative to box"", ""Use absolute units"" ] }
                    //    },
                    //    ""help"": { ""en"": ""Round the box by the Edge Softening value, relative to the box size, or by absolute units."" }
                    //}
                }
            },

            ""mesh"": {
                ""inputs"": {
                    ""renderAs"": {
                        ""type"": ""string"",
                        ""value"": ""mesh"",
                        ""enum"": {
                            ""values"": [
                                ""mesh"",
                                //""boxIfBoxlike"",
                                ""box"",
                                ""sphere"",
                                ""cylinder"",
                                ""plane"",
                                ""disk""
                                //""infinityCove""
                            ]
                        },
                        ""help"": { ""en"": ""Render this object as a mesh, an analytical box, sphere, plane, or disk, or as an infinity cove."" }
                    },
                    ""rounding"": {
                        ""type"": ""string"",
                        ""value"": ""relative"",
                        ""enum"": { 
                            ""values"": [ ""relative"", ""absolute"", ""useEdgeSoftening"" ],
                            ""labels"": { ""en"": [ ""Relative to box"", ""Use absolute units"", ""Use Edge Softening value"" ] }
                        },
                        ""help"": { ""en"": ""Round the box relative to the box size, by absolute units, or by the Edge Softening value."" }
                    },
                    ""radius"": {
                        ""type"": ""real"",
                        ""value"": 0.0,
                        ""min"": 0,
                        ""max"": 1e11,
                        ""smax"": 1,
                        ""step"": 0.01,
                        ""prec"": 3,
                        ""rt"": false,
                        ""help"": { ""en"": ""The rounding radius used in Absolute and Relative mode."" }
                    },
                    ""terminator"": {
                        ""type"": ""string"",
                        ""value"": ""smooth"",
                        ""enum"": { 
                            ""values"": [ ""smooth"", ""geometric"" ]
                        },
                        ""help"": { ""en"": ""Set to Geometric to force no smoothing of the terminator."" }
                    },
                    ""normals"": {
                        ""type"": ""string"",
                        ""value"": ""smooth"",
                        ""enum"": { 
                            ""values"": [ ""smooth"", ""flat"", ""recompute"" ]
                        },
                        ""help"": { ""en"": ""Set this to Flat to force flat shading, or Recompute to force recomputation of vertex normals according the the Smooth Angle attribute. When set to Smooth, and computatino is not otherwise required, the vertex normals from the mesh will be used, if they exist."" }
                    },
                    ""flipNormals"": {
                        ""type"": ""bool"",
                        ""value"": false,
                        ""help"": { ""en"": ""Flip the direction of mesh normals."" }
                    },
                    ""smoothAngle"": 
                    {
                        ""type"": ""real"",
                        ""value"": 40,
                        ""min"": 0,
                        ""max"": 180,
                        ""smin"": 0,
                        ""smax"": 90,
                        ""step"": 1,
                        ""prec"": 2,
                        ""rt"": false,
                        ""help"": { ""en"": ""The maximum angle between faces to be smoothed, when meshes are displaced, or when Normals is set to Recompute, to force comutation of smooth normals."" }
                    },
                    ""grass"": {
                        ""type"": ""string"",
                        ""help"": { ""en"": ""Set to the name of a Grass node in the Materials panel."" }
                    },
                    ""displacement"": {
                        ""type"": ""string"",
                        ""help"": { ""en"": ""Set to the name of a Displacement map in the Textures panel."" }
                    },
                    ""subdivisionLevel"": {
                        ""type"": ""int"",
                        ""value"": -1,
                        ""min"": -1,
                        ""max"": 64,
                        ""smin"": -1,
                        ""smax"": 6,
                        ""rt"": false,
                        ""label"": { ""en"": ""Level"" },
                        ""help"": { ""en"": ""Each level splits geometry once, so level 1 splits 1 quad into 4, level 2 splits those 4 into 16, and so on. The memory requirements therefore grow quickly. When set to -1 the value will be inherited or use the Subd Level value in settings."" }
                    },
                    ""subdivisionIprLevel"": {
                        ""type"": ""int"",
                        ""value"": -1,
                        ""min"": -1,
                        ""max"": 64,
                        ""smin"": -1,
                        ""smax"": 6,
                        ""rt"": false,
                        ""label"": { ""en"": ""IPR Level"" },
                        ""help"": { ""en"": ""The subdivision level used for IPR. At the default of -1 this will use the IPR Subd Level in settings. If that is also set to -1, the non-IPR Level value will be used, which itself will be taken from the non-IPR settings Subd Level if set to -1."" }
                    },
                    ""subdivisionScheme"": {
                        ""type"": ""string"",
                        ""value"": ""catmark"",
                        ""enum"": { ""values"": [ ""catmark"", ""bilinear"" /*, ""loop"" */ ] },
                        ""label"": { ""en"": ""Scheme"" },
                        ""help"": { ""en"": ""Determines whether to use Catmull-Clark or Bilinear subdivision. Catmull-Clark should be used with typical quad-based subdivision surfaces, while Bilinear is useful for subdividing to produce denser mesh geometry for displacement."" }
                    },
                    ""subdivisionVtxBoundaryInterp"": {
                        ""type"": ""string"",
                        ""value"": ""edgesAndCorners"",
                        ""enum"": { ""values"": [ ""none"", ""edgesOnly"", ""edgesAndCorners"" ] },
                        ""label"": { ""en"": ""Vertex Interp."" },
                        ""help"": { ""en"": ""The vertex interpolation to be used at boundaries, sharpening either edges, or edges and corners."" }
                    },
                    ""subdivisionFvarLinearInterp"": {
                        ""type"": ""string"",
                        ""value"": ""cornersPlus2"",
                        ""enum"": { 
                            ""values"": [ ""none"", ""cornersOnly"", ""cornersPlus1"", ""cornersPlus2"", ""boundaries"", ""all"" ],
                            ""help"": { ""en"": [
                                ""Smooth everywhere"",
                                ""Sharpen at corners"",
                                ""Sharpen at edges & corners"",
                                ""Sharpen at edges & corners, propagate corners"",
                                ""Sharpen at all boundaries (always sharp)"",
                                ""Bilinear interpolation""
                            ] }
                        },
                        ""label"": { ""en"": ""UV Interp."" },
                        ""help"": { ""en"": ""The UV interpolation to be used at boundaries. Default is smooth everywhere, with the other options meaning to smooth at corners, at edges & corners, at edges & corners with corner propagation, at all boundaries, or using bilinear interpolation."" }
                    },
                    ""subdivisionTriSubdiv"": {
                        ""type"": ""string"",
                        ""value"": ""smooth"",
                        ""enum"": { ""values"": [ ""smooth"", ""catmark"" ] },
                        ""label"": { ""en"": ""Tri Subdiv."" },
                        ""help"": { ""en"": ""The weighting to use for triangle subdivision. This is only used in the Catmark scheme."" }
                    },
                    ""subdivisionMaxMemory"": {
                        ""type"": ""uint"",
                        ""value"": 128,
                        ""min"": 0,
                        ""max"": 1048576,
                        ""smin"": 0,
                        ""smax"": 256,
                        ""prec"": 0,
                        ""step"": 1,
                        ""units"": ""MB"",
                        ""rt"": false,
                        ""label"": { ""en"": ""Max Memory"" },
                        ""help"": { ""en"": ""The maximum memory usage that will be allowed when subdividing this geometry."" }
                    }
                }
            },

            ""renderFlags"": {
                ""inputs"": {
                    ""visibleToCamera"": {
                        ""type"": ""bool"",
                        ""value"": true,
                        ""label"": {
                            ""en"": ""Visible to Camera"",
                            ""es"": ""Mostrar a Camara""
                        },
                        ""help"": { ""en"": ""When disabled, objects will not be visible to the camera."" }
                    },
                    ""visibleInReflection"": {
                        ""type"": ""bool"",
                        ""value"": true,
                        ""label"": {
                            ""en"": ""Visible in Refl."",
                            ""es"": ""Visible en Refl.""
                        },
                        ""help"": { ""en"": ""When disabled, objects will not be visible in reflections."" }
                    },
                    ""visibleInRefraction"": {
                        ""type"": ""bool"",
                        ""value"": true,
                        ""label"": {
                            ""en"": ""Visible in Refr."",
                            ""es"": ""Visible en Refr.""
                        },
                        ""help"": { ""en"": ""When disabled, objects will not be visible in refractions."" }
                    },
                    ""visibleToIndirect"": {
                        ""type"": ""bool"",
                        ""value"": true,
                        ""label"": {
                            ""en"": ""Visible to Indir."",
                            ""es"": ""Visible en Indi.""
                        },
                        ""help"": { ""en"": ""When disabled, objects will not be visible to indirect light rays."" }
                    },
                    ""castShadows"": {
                        ""type"": ""bool"",
                        ""value"": true,
                        ""label"": {
                            ""en"": ""Cast Shadows"",
                            ""es"": ""Generar Sombras""
                        },
                        ""help"": { ""en"": ""When disabled, objects will not cast shadows."" }
                    },
                    ""captureShadows"": {
                        ""type"": ""bool"",
                        ""value"": false,
                        ""label"": {
                            ""en"": ""Capture Shadows"",
                            ""es"": ""Capturar Sombras""
                        },
                        ""help"": { ""en"": ""When Enabled, object will be use only for capturing shadows in the shadow pass, will be ignored in rest of passes."" }
                    },
                    ""boolean"": {
                        ""type"": ""string"",
                        ""value"": ""off"",
                        ""enum"": {  ""values"": [ ""off"", ""cut"", ""subtract"", ""remove"" ] }
                    }
                }
            }
        }";

        //----------------------------------------------------
        // Live Lights

        public const string LiveLightsDefs = @"
        {
            ""node"": {
                ""abstract"": true,
                ""inputs"": { ""name"": { ""type"": ""string"" },
                            ""_libID"": { ""type"": ""string"" },
                            ""_libPrefix"": { ""type"": ""string"" } }
            },
            ""liveLights"": {
                ""inputs"": {
                    ""enabled"": {
                        ""type"": ""bool""
                    },
                    ""groups"": {
                        ""type"": ""object[]"",
                        ""inputs"": {
                            ""multiplier"": {
                                ""type"": ""real"",
                                ""value"": 1,
                                ""min"": 0,
                                ""max"": 1000,
                                ""smin"": 0,
                                ""smax"": 1,
                                ""prec"": 3,
                                ""step"": 0.01
                            },
                            ""elements"": {
                                ""type"": ""string[]""
                            }
                        }
                    }
                },
                ""layout"": [
                    {
                        ""object"" : ""groups"",
                        ""layout"": [
                            ""multiplier"",
                            ""elements""
                        ]
                    }
                ]
            }
        }";
    }
}
