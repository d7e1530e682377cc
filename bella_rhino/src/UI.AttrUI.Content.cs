/*
 * Handles browsing, linking, clearing and value writes for one attribute input row of AttrUI. Each
 * action goes to whichever owner the row has: a browse callback (_onBrowse), the render-content UI
 * (_rcUI), the render-settings UI (_rsUI) or the options UI (_opUI). BrowseContent is the main
 * path. Depending on the row's flags and what _link.Tag holds, it selects a Bella node, opens a
 * picker dialog, edits linked Rhino content under an undo record, or runs the Rhino content
 * chooser and hands the result to the owners. ClearContent and ApplyChangeToModel push null or a
 * new value through the same owners and mark the active document modified, and every method
 * returns early once _disposed is set. The static Link helper finds the node an input points at.
 */
#pragma warning disable 1591
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

using Rhino;
using Rhino.Render;

using Eto.Forms;
using Eto.Drawing;

using static bella_rhino.UI;

namespace bella_rhino
{
    internal static partial class UI
    {
        internal partial class AttrUI : IDisposable
        {
            /// <summary>
            /// Returns true when the content was shown for editing, false for null content. On
            /// Rhino 8 or later with a ContentUI owner, it first tries to select the content in
            /// that UI, but only when none of the UI's parents is a properties editor panel. If
            /// that selection is skipped or fails, it falls back to RenderContent.OpenInEditor.
            /// </summary>
            private bool OpenInEditor(RenderContent rcc)
            {
                if (rcc == null)
                    return false;

                //Support the dual-pane editor of Rhino 8 and later
                if (Rhino.RhinoApp.Version.Major > 7 && _rcUI is ContentUI cUI)
                {
                    // Parents are matched by their type's full name. If Parents is null,
                    // parentControls is null and the Count test below is false, so the selection
                    // path is skipped and the regular editor opens.
                    List<Eto.Widget> parentControls = cUI.Parents?.Where(x => x.GetType().FullName.Contains("Rhino.UI.ObjectProperties.PropertiesEditorPanel"))?.ToList();
                    if (parentControls?.Count == 0)
                    {
                        // SetSelection takes a collection, so the single content is wrapped in
                        // one.
                        var rcuc = new RenderContentCollection();
                        rcuc.Append(rcc);
                        if (cUI.SetSelection(rcuc))
                            return true;
                    }
                }

                return rcc.OpenInEditor();
            }

            /// <summary>
            /// Called with open=false to pick or link new content and with open=true to go to what
            /// is already linked. The kind argument is only a starting value: the chooser branches
            /// overwrite it from the input name before showing the chooser.
            /// </summary>
            private void BrowseContent(Rhino.Render.RenderContentKind kind, bool open = false)
            {
                // A disposed row ignores clicks so that no closed dialogs or stale inputs are
                // touched.
                if (_disposed)
                    return;

                // A browse callback takes precedence over every Rhino-based path below, and the
                // method always returns after handling it.
                if (_onBrowse != null)
                {
                    // try to browse to selected node when clicked open and custom ui is bella node ui.
                    var link = open ? _input.isNode() ? _input.asNode() : _input.output().node() : bella.Node.Empty;

                    // The node converts to bool, as in Link, so the empty node counts as false.
                    // The node is selected in the custom UI only when there is both a node and a
                    // _cUI; otherwise the callback decides what browsing means.
                    if(link && _cUI != null)
                    {
                        _cUI.SelectNode(link);
                    }
                    else
                    {
                        _onBrowse(this);
                    }
                    return;
                }

                // Inputs that hold a Bella node link, or that take a material, are handled with
                // the Bella scene and Rhino document lists.
                if (_isRcLink || _isRsMat) // browse bella node input in rhino ui
                {
                    string id;
                    // In this branch _link.Tag holds the linked id as a string. When Tag is not a
                    // string, or open is false, the picker dialog below is shown instead.
                    if (open && (id = _link.Tag as string) != null)
                    {
                        // Ids are compared as strings. A material match wins over a texture with
                        // the same id. When neither matches, the id is treated as a Bella scene
                        // node and shown in the nodes panel.
                        RenderMaterial matExists = RhinoDoc.ActiveDoc?.RenderMaterials?.FirstOrDefault(s => s.Id.ToString() == id);
                        RenderTexture texExists = RhinoDoc.ActiveDoc?.RenderTextures?.FirstOrDefault(s => s.Id.ToString() == id);

                        if (matExists != null)
                        {
                            OpenInEditor(matExists);
                        }
                        else if (texExists != null)
                        {
                            OpenInEditor(texExists);
                        }
                        else
                        {
                            var scene = PlugIn.GetScene(_doc);
                            var matNode = scene.findNode(id);
                            NodesPanel.ShowPanel(matNode);
                        }
                    }
                    else
                    {
                        // The dialog offers two lists: lb1 holds Bella scene nodes keyed by node
                        // id, and lb2 holds Rhino render content keyed by its Guid as a string.
                        var dlg = new UI.Dialog("Bella", 300, 400)
                        {
                            Title = "Choose " + _input.name().ToTitleCase(),
                            Width = 340,
                            Height = -1,
                            Padding = new Padding(10, 0, 10, 10)                        
                        };

                        var btn1 = new Button { Text = "Create" };
                        var lb1 = new UI.ListBox { };

                        var btn2 = new Button { Text = "Create" };
                        var lb2 = new UI.ListBox { };

                        // Links the node selected in lb1. The link label and tag take the node's
                        // display name and id, and the scene connection is rebuilt. With nothing
                        // selected, the dialog just closes.
                        btn1.Click += (s, e) =>
                        {
                            var item = lb1.SelectedKey;

                            if (!string.IsNullOrEmpty(item))
                            {
                                var scene = PlugIn.GetScene(_doc);

                                // The chosen node is attached to this input through a path such as
                                // node["input"], built below.
                                var mnode = scene.findNode(item);

                                _link.Text = mnode.displayName();
                                _link.Tag = mnode.id();
                                _link.Enabled = true;
                                _link.Invalidate();

                                // For example, an input named diffuse on a node with path mat1
                                // gives the target mat1["diffuse"].
                                var inputName = string.Format("{0}[\"{1}\"]", _input.node().path(), _input.name());
                                scene.reconnect(mnode.path(), inputName);
                                NodesPanel.UpdateNodeLists();
                            }

                            // The dialog closes whether or not anything was linked.
                            dlg.Close();
                        };

                        // Applies the Rhino content selected in lb2. Keys that do not parse as a
                        // Guid are ignored, and the dialog still closes.
                        btn2.Click += (s, e) =>
                        {
                            var item = lb2.SelectedKey;
                            Guid contentId;

                            if (!string.IsNullOrEmpty(item) && Guid.TryParse(item, out contentId))
                            {
                                var mat = RhinoDoc.ActiveDoc?.RenderMaterials?.FirstOrDefault(m => m.Id == contentId);
                                var tex = RhinoDoc.ActiveDoc?.RenderTextures?.FirstOrDefault(t => t.Id == contentId);

                                // The material is used only when its Id equals contentId. If no
                                // material matched, mat?.Id is null, the comparison is unequal,
                                // and the texture is taken instead. When neither exists, rc is
                                // null and nothing is applied.
                                var rc = (mat?.Id != contentId) ? tex as RenderContent : mat;

                                if (rc != null)
                                {
                                    // Each owner present receives the change. _rsUI gets the id as
                                    // a string, and _opUI gets the current _link.Tag rather than
                                    // rc.
                                    _rcUI?.ApplyChangeToModel(_input, rc);
                                    _rsUI?.ApplyChangeToModel(_input, rc?.Id.ToString());
                                    _opUI?.ApplyChangeToModel(_input, _link.Tag, false);

                                    var scene = PlugIn.GetScene(_doc);
                                    UI.Link(_input, out var mnode);
                                }
                            }
                            dlg.Close();
                        };

                        // The material dialog has no buttons: picking an entry links it.
                        lb1.SelectedIndexChanged += (s, e) =>
                        {
                            string item = (s as UI.ListBox).SelectedValue as string;
                            if (_isRsMat) btn1.PerformClick();
                        };

                        lb2.SelectedIndexChanged += (s, e) =>
                        {
                            string item = (s as UI.ListBox).SelectedValue as string;
                            // PerformClick runs the btn2 handler above, so for material inputs a
                            // pick applies the content and closes the dialog at once.
                            if (_isRsMat) btn2.PerformClick();
                        };

                        // The lists are filled per input category: materials, grass or
                        // displacement. For any other input both lists stay empty.
                        if (_isRsMat)
                        {
                            var rhinoMats = RhinoDoc.ActiveDoc?.RenderMaterials;

                            if (rhinoMats != null && rhinoMats?.Count > 0)
                            {
                                // Grass render materials are left out of the material list. In the
                                // grass branch below, the same TypeId test keeps only grass
                                // entries.
                                foreach (var item in rhinoMats)
                                {
                                    // grass is not quite a material
                                    if (item.TypeId != Types.TypeIDFor("grass"))
                                        lb2.Items.Add(item.Name, item.Id.ToString());
                                }
                            }

                            var scene = PlugIn.GetScene(_doc);
                            // Scene material nodes are listed by display name and keyed by id,
                            // which is the key btn1 passes to findNode.
                            foreach (var item in scene.nodes("material"))
                                lb1.Items.Add(item.displayName(), item.id());
                        }
                        else if (_isGrass)
                        {
                            var rhinoMats = RhinoDoc.ActiveDoc?.RenderMaterials;

                            if (rhinoMats != null && rhinoMats?.Count > 0)
                            {
                                foreach (var item in rhinoMats)
                                {
                                    // grass is not quite a material
                                    if (item.TypeId == Types.TypeIDFor("grass"))
                                        lb2.Items.Add(item.Name, item.Id.ToString());
                                }
                            }

                            var scene = PlugIn.GetScene(_doc);
                            foreach (var item in scene.nodes("grass"))
                                lb1.Items.Add(item.displayName(), item.id());
                        }
                        else if(_isDisp)
                        {
                            // Displacement inputs list render textures, not materials, filtered to
                            // the displacementMap type.
                            var renderTextures = RhinoDoc.ActiveDoc?.RenderTextures;
                            if (renderTextures != null && renderTextures?.Count > 0)
                            {
                                foreach (var item in renderTextures)
                                {
                                    if (item.TypeId == Types.TypeIDFor("displacementMap"))
                                        lb2.Items.Add(item.Name, item.Id.ToString());
                                }
                            }

                            var scene = PlugIn.GetScene(_doc);
                            foreach (var item in scene.nodes("displacementMap"))
                                lb1.Items.Add(item.displayName(), item.id());
                        }

                        // Row height and font shared by the two section heading labels.
                        int h = 28;
                        var f = UI.ControlFontLarge;

                        var btnText = "Bella nodes";
                        var btnTextInput = "Rhino render content";

                        // Material inputs get no Create buttons, so the dialog only offers a
                        // choice between existing entries, linked when picked.
                        if (_isRsMat)
                        {
                            dlg.Content = new TableLayout
                            {
                                Spacing = UI.TableSpacing,
                                Padding = UI.TablePadding,
                                Rows =
                                {
                                    new TableRow { ScaleHeight = false, Cells = { new UI.Label { Height = h, Font = f, AlignRight = false, Text = btnText } } },
                                    new TableRow { ScaleHeight = false, Cells = { lb1 } },
                                    new TableRow { ScaleHeight = false, Cells = { new UI.Label { Height = 6 } } },
                                    new TableRow { ScaleHeight = false, Cells = { new UI.Label { Height = h, Font = f, AlignRight = false, Text = btnTextInput } } },
                                    new TableRow { ScaleHeight = false, Cells = { lb2 } },
                                }
                            };
                        }
                        else
                        {
                            // Other inputs show a Create button above each list, and a click
                            // applies that list's current selection.
                            dlg.Content = new TableLayout
                            {
                                Spacing = UI.TableSpacing,
                                Padding = UI.TablePadding,
                                Rows =
                                {
                                    new TableRow { ScaleHeight = false, Cells = { new UI.Label { Height = h, Font = f, AlignRight = false, Text = btnText } } },
                                    new TableRow { ScaleHeight = false, Cells = { btn1 } },
                                    new TableRow { ScaleHeight = false, Cells = { lb1 } },
                                    new TableRow { ScaleHeight = false, Cells = { new UI.Label { Height = 6 } } },
                                    new TableRow { ScaleHeight = false, Cells = { new UI.Label { Height = h, Font = f, AlignRight = false, Text = btnTextInput } } },
                                    new TableRow { ScaleHeight = false, Cells = { btn2 } },
                                    new TableRow { ScaleHeight = false, Cells = { lb2 } },
                                }
                            };
                        }

                        // The dialog is modal, so BrowseContent returns only after it is closed.
                        dlg.ShowModalToRhino();
                    }
                }
                else if (open && _link.Tag is RenderContent linked) // browse rhino input in rhino ui
                {
                    // open material if editing a material
                    if (OpenInEditor(linked))
                        return;

                    // Ensure we can modify.
                    Debug.Print("Reading material...");

                    // Edit gives an editable copy of the content. When it returns null the content
                    // cannot be edited and the method stops without changes.
                    RenderContent copy = linked.Edit();
                    // Ensure that editing succeeded.
                    if (copy == null)
                    {
                        Debug.Print("NADA");
                        return;
                    }

                    // The edited copy is placed by replacing the top-level parent, so content
                    // without a top-level parent is only logged.
                    if (linked.TopLevelParent == null)
                    {
                        bella.bella.logError("Cannot place {0} as it has no top-level parent.", linked.Name);
                        return;
                    }

                    // Replace the child with its edited version.
                    using (var undo = new util.UndoHelper($"Edit {linked.Name}"))
                    {
                        undo.BeginUIChange(linked);
                        try
                        {
                            // The whole top-level tree is replaced with the copy's top-level
                            // parent, or with the copy itself when it has none. A failure is
                            // logged, and the finally block still closes the undo change that
                            // BeginUIChange opened.
                            linked.TopLevelParent.Replace(copy.TopLevelParent ?? copy);
                        }
                        catch (Exception ex)
                        {
                            bella.bella.logError(ex.ToString());
                        }
                        finally
                        {
                            undo.EndUIChange(linked);
                        }
                    }
                }
                else // browse input in rhino ui
                {
                    // This branch runs the Rhino content chooser for material inputs. The chosen
                    // content is passed to _rcUI and _rsUI only; _opUI is not updated, and no
                    // editor is opened.
                    if(_isRsMat)
                    {
                        Guid selectedMatId = Guid.Empty;
                        Guid selectedTypeId = Guid.Empty;
                        var chooser_label = "";
                        var add = new List<Guid>();
                        var chooser_flags = Rhino.Render.RenderContent.ShowContentChooserFlags.None;

                        // A viewportShader input allows textures only. Other inputs allow
                        // materials and textures, limited to the type ids this input accepts.
                        // defaultMaterial and overrideMaterial also hide the chooser's New tab.
                        if (_input.name() == "viewportShader")
                        {
                            kind = RenderContentKind.Texture;
                        }
                        else
                        {
                            kind = RenderContentKind.Material | RenderContentKind.Texture;
                            add = Types.AcceptedContentTypeIDsFor(_input);

                            if (_input.name() == "defaultMaterial" || _input.name() == "overrideMaterial")
                                chooser_flags = Rhino.Render.RenderContent.ShowContentChooserFlags.HideNewTab;
                        }

                        var remove = new Guid[0];

                        // The chooser starts with an empty type and content selection. The chosen
                        // id comes back as the first element of the out array, and any further
                        // elements are ignored.
                        var result = V7Interop.ShowContentChooser(_doc, selectedTypeId, selectedMatId, kind, chooser_flags, chooser_label, new List<string>(), add, out remove);

                        if (remove != null && remove.Length != 0)
                            selectedMatId = remove[0];

                        RenderContent rc = null;
                        // NewFromTypeId builds content from the id, and CopiedFromId fetches the
                        // document content and works on a copy of it. ExistingFromId uses the
                        // document content itself, and Cancel leaves rc null, so nothing is
                        // applied.
                        switch (result)
                        {
                            case Rhino.Render.Utilities.ShowContentChooserResults.NewFromTypeId: // not used / tested
                                try
                                {
                                    rc = Types.Create(selectedMatId, null);
                                }
                                catch (Exception e)
                                {
                                    bella.bella.logError(string.Format("RDK RenderContentType.NewContentFromTypeId(id) failed for '{0}' {1}). The exception was:\n{2}", rc?.Name, selectedMatId, e));
                                }
                                break;
                            case Rhino.Render.Utilities.ShowContentChooserResults.CopiedFromId: // copy "mat" from dialogue
                                try
                                {
                                    rc = RenderContent.FromId(_doc, selectedMatId);
                                }
                                catch (Exception e)
                                {
                                    bella.bella.logError(string.Format("RDK RenderContent.FromId(doc,id) failed for '{0}' {1}). The exception was:\n{2}", rc?.Name, selectedMatId, e));
                                }
                                if (rc != null)
                                {
                                    RenderContent rcCopy = null;
                                    try
                                    {
                                        rcCopy = rc.MakeCopy();
                                    }
                                    catch(Exception e)
                                    {
                                        bella.bella.logError(string.Format("RDK RenderContent.MakeCopy() failed for '{0}' {1}). The exception was:\n{2}", rc.Name, selectedMatId, e));
                                    }
                                    // If MakeCopy threw, rc stays the original document content
                                    // instead of being dropped.
                                    if (rcCopy != null)
                                        rc = rcCopy;
                                }
                                break;
                            case Rhino.Render.Utilities.ShowContentChooserResults.ExistingFromId:
                                rc = RenderContent.FromId(_doc, selectedMatId);
                                if (rc == null)
                                    bella.bella.logError(string.Format("RDK RenderContent.FromId failed for {0}.", selectedMatId));
                                break;
                            case Rhino.Render.Utilities.ShowContentChooserResults.Cancel:
                                break;
                        }

                        // Null content is never sent, so a cancelled chooser leaves the model
                        // untouched.
                        if (rc != null)
                        {
                            _rcUI?.ApplyChangeToModel(_input, rc);
                            _rsUI?.ApplyChangeToModel(_input, rc?.Id.ToString());
                        }
                    }
                    else // not material chooser
                    {
                        // Same chooser flow as the material branch. Here, though, existing content
                        // is turned into a group instance, and the linked content is opened for
                        // editing afterwards.
                        var selectedContentId = Guid.Empty;
                        Guid selectedTypeId = Guid.Empty;
                        var chooser_label = "";
                        var add = new List<Guid>();
                        var chooser_flags = Rhino.Render.RenderContent.ShowContentChooserFlags.None;

                        if (_input.name() == "viewportShader")
                        {
                            kind = RenderContentKind.Texture;
                        }
                        else
                        {
                            kind = RenderContentKind.Material | RenderContentKind.Texture;
                            add = Types.AcceptedContentTypeIDsFor(_input);

                            if (_input.name() == "defaultMaterial" || _input.name() == "overrideMaterial")
                                chooser_flags = Rhino.Render.RenderContent.ShowContentChooserFlags.HideNewTab;
                        }

                        var remove = new Guid[0];

                        var result = V7Interop.ShowContentChooser(_doc, selectedTypeId, selectedContentId, kind, chooser_flags, chooser_label, new List<string>(), add, out remove);

                        if (remove != null && remove.Length != 0)
                            selectedContentId = remove[0];

                        RenderContent rc = null;
                        switch (result)
                        {
                            case Rhino.Render.Utilities.ShowContentChooserResults.NewFromTypeId: // not used / tested
                                try
                                {
                                    rc = Types.Create(selectedContentId, null);
                                }
                                catch (Exception e)
                                {
                                    bella.bella.logError(string.Format("RDK RenderContentType.NewContentFromTypeId(id) failed for '{0}' {1}). The exception was:\n{2}", rc?.Name, selectedContentId, e));
                                }
                                break;
                            case Rhino.Render.Utilities.ShowContentChooserResults.CopiedFromId: // copy "mat" from dialogue
                                try
                                {
                                    rc = RenderContent.FromId(_doc, selectedContentId);
                                }
                                catch (Exception e)
                                {
                                    bella.bella.logError(string.Format("RDK RenderContent.FromId(doc,id) failed for '{0}' {1}). The exception was:\n{2}", rc?.Name, selectedContentId, e));
                                }
                                if (rc != null)
                                {
                                    RenderContent rcCopy = null;
                                    try
                                    {
                                        rcCopy = rc.MakeCopy();
                                    }
                                    catch(Exception e)
                                    {
                                        bella.bella.logError(string.Format("RDK RenderContent.MakeCopy() failed for '{0}' {1}). The exception was:\n{2}", rc.Name, selectedContentId, e));
                                    }
                                    if (rcCopy != null)
                                        rc = rcCopy;
                                }
                                break;
                            case Rhino.Render.Utilities.ShowContentChooserResults.ExistingFromId:
                                rc = RenderContent.FromId(_doc, selectedContentId);
                                if (rc == null)
                                {
                                    bella.bella.logError(string.Format("RDK RenderContent.FromId failed for {0}.", selectedContentId));
                                }
                                else if(!_isRsMat)
                                {
                                    RenderContent rcCopy = null;
                                    try
                                    {
                                        // A group instance stays tied to the chosen document
                                        // content. If making one throws, MakeCopy is tried; if
                                        // that fails too, rc remains the original content.
                                        rcCopy = rc.MakeGroupInstance();
                                    }
                                    catch(Exception e)
                                    {
                                        // Not found, some RenderMaterial might be irregular or corrupt. Better to still import them.
                                        bella.bella.logError(string.Format("RDK RenderContent.MakeGroupInstance() failed for '{0}' {1}), will try using MakeCopy() instead. The exception was:\n{2}", rc.Name, selectedContentId, e));
                                        try
                                        {
                                            rcCopy = rc.MakeCopy();
                                        }
                                        catch(Exception ex)
                                        {
                                            bella.bella.logError(string.Format("RDK RenderContent.MakeCopy() failed for '{0}' {1}). The exception was:\n{2}", rc.Name, selectedContentId, ex));
                                        }
                                    }
                                    if (rcCopy != null)
                                        rc = rcCopy;
                                }
                                break;
                            case Rhino.Render.Utilities.ShowContentChooserResults.Cancel:
                                break;
                        }

                        // Only the owners present receive the content. _opUI is not updated in
                        // this branch.
                        if (rc != null)
                        {
                            if(_rcUI != null)
                                _rcUI.ApplyChangeToModel(_input, rc);
                            if(_rsUI != null)
                                _rsUI?.ApplyChangeToModel(_input, rc?.Id.ToString());

                            if (!_isRsMat)
                            {
                                // Opens whatever the owners left in _link.Tag, not rc itself. If
                                // Tag is not RenderContent, OpenInEditor gets null and returns
                                // false without opening anything.
                                rc = _link.Tag as RenderContent;
                                OpenInEditor(rc);
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// Without any owner UI, clearing happens only when a browse callback exists. It clears
            /// a node value, disconnects the input, resets the link to a prompt, swaps the clear
            /// and disable buttons for browse, and fires _onClear. With owners, null is sent to
            /// each of them and the document is marked modified.
            /// </summary>
            private void ClearContent()
            {
                if (_disposed)
                    return;

                if (_rcUI == null && _rsUI == null && _opUI == null)
                {
                    if (_onBrowse != null)
                    {
                        // A node-valued input is set to the empty node first, then disconnected,
                        // so neither a stored node nor a connection remains.
                        if (_input.isNode())
                            _input.set(bella.Node.Empty);

                        _input.disconnect();

                        // update UI
                        _link.Text = _input.isNode() ? "select node" : "select output";
                        _link.Tag = null;
                        _link.Enabled = true;

                        _clear.Visible = false;
                        _disableOutput.Visible = false;
                        _browse.Visible = true;

                        ShowCtrl();

                        _onClear?.Invoke(this);
                    }
                }
                else
                {
                    _rcUI?.ApplyChangeToModel(_input, null);
                    _rsUI?.ApplyChangeToModel(_input, null);
                    _opUI?.ApplyChangeToModel(_input, null);

                    if (RhinoDoc.ActiveDoc is RhinoDoc doc)
                        doc.Modified = true;
                    
                    // The clear button is hidden only for Rhino content links, mirroring
                    // ApplyChangeToModel, which shows it while a value is set.
                    if (_clear != null && _isRcLink)
                        _clear.Visible = false;
                }
            }

            /// <summary>
            /// Writes value to each owner UI, with commit passed through. It returns false when
            /// disposed, when there is no owner, or for non-multiplier inputs of a liveLights node.
            /// In every other case it returns true after marking the active document modified.
            /// </summary>
            private bool ApplyChangeToModel(object value, bool commit = true)
            {
                if (_disposed)
                    return false;

                if (_rcUI == null && _rsUI == null && _opUI == null)
                {
                    return false;
                }

                if (_rsUI != null) // let parent handle on ( save time and fails to disconnect if user chnages mind when dropdown)
                {
                    // For a liveLights node, any input other than multiplier returns before any
                    // owner is updated, including _rcUI and _opUI.
                    if (_input.node().isTypeOf("liveLights") && _input.name() != "multiplier")
                    {
                        return false;
                    }
                    _rsUI.ApplyChangeToModel(_input, value, null, commit);
                }
      
                _rcUI?.ApplyChangeToModel(_input, value, null, commit);
                _opUI?.ApplyChangeToModel(_input, value, commit);

                if (RhinoDoc.ActiveDoc is RhinoDoc doc)
                {
                    doc.Modified = true;
                }

                if (_clear != null && _isRcLink)
                    _clear.Visible = value != null;

                // Changing settings.colorSpace also changes the document's display space and
                // notifies color buttons. A value that is not a string reaches SetDisplaySpace as
                // null.
                if (_input.path() == "settings.colorSpace")
                {
                    util.SetDisplaySpace(_doc, value as string);
                    ColorButton.OnColorSpaceChanged();
                }

                return true;
            }

        }

        /// <summary>
        /// Gives the node that an input links to: its node value, or the node of the output it is
        /// connected to. Returns false when there is none.
        /// </summary>
        internal static bool Link(bella.Input input, out bella.Node node)
        {
            // A node value is checked before a connection, so an input holding a node reports that
            // node even if it is also connected.
            node = input.isNode() ? input.asNode() : input.connected() ? input.output().node() : bella.Node.Empty;
            return (bool)node;
        }
    }
}
