/*
 * Builds the plug-in's Eto dialogs (version and license info, loaded node libraries, a note on
 * material previews), derives theme-aware colors from Rhino's paint settings, builds file-dialog
 * filters and table heights, and refreshes attribute controls from the selected render contents.
 * ShowVersionDialog links to ShowNodeLibsDialog, and each dialog opens modally and closes on
 * Escape. The color helpers work on HSL lightness, and IsDarkMode reads the dialog background.
 * OnDataChanged walks a Bella input, recursing into objects and arrays, finds the AttrUI controls
 * registered under the input's content key, and uses the ShouldUpdateUI overloads to write a value
 * into a control only when every selected content agrees on it and it differs from what the
 * control shows.
 */
using Eto.Drawing;
using Eto.Forms;
using Rhino.ApplicationSettings;
using Rhino.UI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;


namespace bella_rhino
{
    using static UI.AttrUI;
    using LibInfo = bella.LibInfo;

    internal static partial class UI
    {
        /// <summary>
        /// Shared layout sizes in pixels; ControlHeight is also the height of each text row in the
        /// dialogs below.
        /// </summary>
        public const int ControlHeight = 22;
        public const int LabelWidth = 110;
        public const int SpinnerWidth = 75;
        /// <summary>
        /// Font scale factors; the small factor leaves the size unchanged.
        /// </summary>
        public const float FontSmallFactor = 1.0f;
        public const float FontMediumFactor = 1.04f;
        public const float FontLargeFactor = 1.04f;

        internal static void ShowNodeLibsDialog()
        {
            // The scene supplies both the library paths and their info; a path whose info converts
            // to false is dropped and never reaches the text built below.
            var sc = PlugIn.GetScene();
            var nodelibs = new List<LibInfo>();
            foreach (var p in sc.libPaths()) {
                var li = sc.libInfo(p);
                if (li)
                    nodelibs.Add(li);
            }

            // The first row is a 4-pixel empty label that acts as top padding; the later 4-pixel
            // labels do the same between rows.
            var layout = new TableLayout { Spacing = TableSpacing, Rows = { new Label { Height = 4 } } };

            layout.Rows.Add(new Label { Height = ControlHeight, AlignRight = false,
                Text = "Node Libraries",
                Font = new Font(ControlFont.FamilyName, ControlFont.Size * 2.0f, FontStyle.Bold)
            });

            layout.Rows.Add(new Label { Height = 4 });

            var sb = new StringBuilder();
            // With no libraries the text area shows a single sentence instead of an empty list.
            if (nodelibs.Count == 0) {
                sb.AppendLine("There are no nodelibs loaded.");
            } else {
                sb.AppendLine("Currently-loaded nodelibs:");
                foreach (var li in nodelibs) {
                    sb.AppendLine();
                    // A summary may span several lines; each line is appended on its own so that
                    // the error marker goes only on the first one. For example, a failed library
                    // with a two-line summary shows "[ERROR] first line" and then the second line
                    // unmarked.
                    var lines = li.summary(sc).Split('\n');
                    for (uint i = 0; i < lines.Length; ++i) {
                        if (i == 0 && !li.ok())
                            sb.Append("[ERROR] ");
                        sb.AppendLine(lines[i]);
                    }
                }
            }

            // The monospace font and disabled wrapping keep the summary lines in their columns;
            // the text is read-only and scrolls inside a fixed 380-pixel height.
            layout.Rows.Add(new TextArea {
                Text = sb.ToString(),
                Font = new Font(FontFamilies.Monospace, 10.0f),
                Wrap = false,
                ReadOnly = true,
                AcceptsReturn = false,
                AcceptsTab = false,
                SelectedText = null,
                CaretIndex = 0,
                Height = 380
            });

            var dlg = new Dialog("Bella", 800, -1);
            dlg.Content = layout;

            // Escape closes the dialog; the key is tested by masking it with the Escape value.
            dlg.KeyUp += (s, e) => { if ((e.Key & Eto.Forms.Keys.Escape) == Eto.Forms.Keys.Escape) dlg.Close(); };
            dlg.ShowModalToRhino();
        }

        internal static void ShowVersionDialog()
        {
            // The license info from the engine fills the License section; the owner and vendor
            // rows depend on it.
            var li = bella.Engine.licenseInfo();

            var layout = new TableLayout { Spacing = TableSpacing, Rows = { new Label { Height = 4 } } };

            layout.Rows.Add(new Label {
                Height = ControlHeight, AlignRight = false, Text = $"Bella for Rhino {PlugIn.AssemblyVersion}",
                Font = new Font(ControlFont.FamilyName, ControlFont.Size * 2.0f, FontStyle.Bold)
            });

            layout.Rows.Add(new Label { Height = 4 });

            // The Expander sections hold their rows in CurrentRows; the leading spaces and tabs in
            // each label line the values up into a column.
            var infoSection = new Expander("Info");
            layout.Rows.Add(infoSection);

            infoSection.CurrentRows.Add(new Label { Height = ControlHeight, AlignRight = false, Text = $"   Build date:\t  {PlugIn.BuildDate} UTC" });
            infoSection.CurrentRows.Add(new Label { Height = ControlHeight, AlignRight = false, Text = $"   Running on:\t  {RuntimeInformation.FrameworkDescription}" });
            infoSection.CurrentRows.Add(new Label { Height = ControlHeight, AlignRight = false, Text = $"   Path:\t\t  {System.Reflection.Assembly.GetExecutingAssembly().Location}" });

            var licenseSection = new Expander("License");
            layout.Rows.Add(licenseSection);

            // Owner and vendor rows appear only when the license has them; type, seats, nodes,
            // expiry, path and status are always listed.
            if (li.hasOwner())
                licenseSection.CurrentRows.Add(new Label { Height = ControlHeight, AlignRight = false, Text = $"   Owner:\t\t  {li.owner}" });

            if (li.hasVendor())
                licenseSection.CurrentRows.Add(new Label { Height = ControlHeight, AlignRight = false, Text = $"   Vendor:\t  {li.vendor}" });

            licenseSection.CurrentRows.Add(new Label { Height = ControlHeight, AlignRight = false, Text = $"   Type:\t\t  {li.typeToString()}" });
            licenseSection.CurrentRows.Add(new Label { Height = ControlHeight, AlignRight = false, Text = $"   Seats:\t\t  {li.seats}" });
            licenseSection.CurrentRows.Add(new Label { Height = ControlHeight, AlignRight = false, Text = $"   Nodes:\t\t  {li.nodes}" });
            licenseSection.CurrentRows.Add(new Label { Height = ControlHeight, AlignRight = false, Text = $"   Expires:\t  {li.expiresToString()}" });
            licenseSection.CurrentRows.Add(new Label { Height = ControlHeight, AlignRight = false, Text = $"   Path:\t\t  {li.path}" });
            licenseSection.CurrentRows.Add(new Label { Height = ControlHeight, AlignRight = false, Text = $"   Status:\t\t  {li.status}" });

            var nodelibsLink = new LinkButton { Text = "Node Libraries" };
            // The link opens the node libraries dialog as a second modal dialog on top of this
            // one; closing it returns to the version dialog.
            nodelibsLink.Click += (s, e) => ShowNodeLibsDialog();

            layout.Rows.Add(new Label());
            layout.Rows.Add(nodelibsLink);

            var dlg = new Dialog("Bella", 700, -1);
            dlg.Content = layout;

            dlg.KeyUp += (s, e) => { if ((e.Key & Eto.Forms.Keys.Escape) == Eto.Forms.Keys.Escape) dlg.Close(); };
            dlg.ShowModalToRhino();
        }

        public static void ShowPreviewsInfoDialog()
        {
            // A word-wrapping notice: a bold title, then two paragraphs separated by spacer labels
            // of 16 and 10 pixels.
            var layout = new TableLayout {
                Spacing = TableSpacing
            };

            layout.Rows.Add(new Eto.Forms.Label {
                Wrap = WrapMode.Word, TextColor = UI.TextboxTextColor,
                VerticalAlignment = VerticalAlignment.Top,
                TextAlignment = TextAlignment.Left,
                Text = "Material and Texture previews",
                Font = new Font(ControlFont.FamilyName, ControlFont.Size * 1.35f, FontStyle.Bold)
            });

            layout.Rows.Add(new Label { Height = 16 });

            layout.Rows.Add(new Eto.Forms.Label {
                Wrap = WrapMode.Word, TextColor = UI.TextboxTextColor,
                VerticalAlignment = VerticalAlignment.Top,
                TextAlignment = TextAlignment.Left,
                Text = "This version of Bella for Rhino disables rendering of material and texture previews by default, in order to avoid slowness and lags they can cause.",
                Font = new Font(ControlFont.FamilyName, ControlFont.Size * 1.30f)
            });

            layout.Rows.Add(new Label { Height = 10 });

            layout.Rows.Add(new Eto.Forms.Label {
                Wrap = WrapMode.Word, TextColor = UI.TextboxTextColor,
                VerticalAlignment = VerticalAlignment.Top,
                TextAlignment = TextAlignment.Left,
                Text = "The BellaPreviews command is provided to easily enable or disable them.",
                Font = new Font(ControlFont.FamilyName, ControlFont.Size * 1.30f)
            });

            layout.Rows.Add(new Label { Height = 10 });

            // On Rhino versions before 7 the dialog gets a fixed height of 234; later versions
            // pass -1, as the other dialogs here do.
            int h = Rhino.RhinoApp.Version.Major < 7 ? 234 : -1;
            var dlg = new Dialog("Bella", 400, h);
            dlg.Content = layout;

            dlg.KeyUp += (s, e) => {
                if ((e.Key & Eto.Forms.Keys.Escape) == Eto.Forms.Keys.Escape) {
                    dlg.Close();
                }
            };

            dlg.ShowModalToRhino();
        }

        /// <summary>
        /// Raises HSL lightness, by 0.1 for light colors and by 0.15 for colors at or below 0.5,
        /// clamped to [0, 1]. For example L 0.4 becomes 0.55 and L 0.95 becomes 1.0.
        /// </summary>
        public static Color TextColorMod(Color proto)
        {
            var hsl = proto.ToHSL();
            hsl.L = (hsl.L + ((hsl.L > 0.5) ? 0.1f : 0.15f)).Clamp(0.0f, 1.0f);
            return hsl.ToColor();
        }

        /// <summary>
        /// Pushes lightness away from the middle: above 0.5 it gains 0.1, at or below 0.5 it loses
        /// 0.1, clamped to [0, 1]. For example L 0.8 becomes 0.9 and L 0.3 becomes 0.2.
        /// </summary>
        public static Color BackColorMod(Color proto)
        {
            var hsl = proto.ToHSL();
            hsl.L = (hsl.L + ((hsl.L > 0.5) ? 0.1f : -0.1f)).Clamp(0.0f, 1.0f);
            return hsl.ToColor();
        }

        /// <summary>
        /// Dark mode is inferred from the dialog background, which always comes from Rhino's panel
        /// paint color, so it still works on Rhino 8 where PanelBackgroundColor returns a
        /// transparent color.
        /// </summary>
        public static bool IsDarkMode => DialogBackgroundColor.ToHSL().L < 0.5f;

        /// <summary>
        /// Lightens given color, or darkens it if we're using a dark UI theme. Basically "emphasizes" a color.
        /// From: https://forums.xamarin.com/discussion/80195/how-to-change-the-opacity-of-a-system-drawing-color-instance.
        /// </summary>
        public static Color Lighten(this Color color, float amount = 0.32f)
        {
            // The change is proportional to the current lightness: with the default 0.32 and L
            // 0.5, dark mode gives 0.66 and light mode gives 0.34. A color with L 0 is left as it
            // is.
            var hsl = color.ToHSL();
            hsl.L = (hsl.L + hsl.L * amount * (IsDarkMode ? 1.0f : -1.0f)).Clamp(0.0f, 1.0f);
            return hsl.ToColor();
        }

        /// <summary>
        /// Darkens given color, or lightens it if we're using a dark UI theme. Basically "dims" a color.
        /// From: https://forums.xamarin.com/discussion/80195/how-to-change-the-opacity-of-a-system-drawing-color-instance.
        /// </summary>
        public static Color Darken(this Color color, float amount = 0.32f)
        {
            // The mirror of Lighten: with the default 0.32 and L 0.5, dark mode gives 0.34 and
            // light mode gives 0.66, clamped to [0, 1].
            var hsl = color.ToHSL();
            hsl.L = (hsl.L + hsl.L * amount * (IsDarkMode ? -1.0f : 1.0f)).Clamp(0.0f, 1.0f);
            return hsl.ToColor();
        }

        public static Color DialogBackgroundColor =>
            AppearanceSettings.GetPaintColor(PaintColor.PanelBackground).ToEto();

        public static Color PanelBackgroundColor
        {
            get {
                // We cannot use the system panel background color in Rhino 8, because it colors the background
                // green-ish. Assuming this is some odd error, let's just use a transparent color like it was
                // used for TextBox controls before.
                return Rhino.RhinoApp.Version.Major < 8
                    ? AppearanceSettings.GetPaintColor(PaintColor.PanelBackground).ToEto()
                    : Colors.Transparent;
            }
        }

        public static Color TextEnabledColor =>
            AppearanceSettings.GetPaintColor(PaintColor.TextEnabled).ToEto();

        public static Color TextDisabledColor =>
            AppearanceSettings.GetPaintColor(PaintColor.TextDisabled).ToEto();

        /// <summary>
        /// Text color in boxes starts from Rhino's enabled-text paint color and is lightened
        /// through TextColorMod.
        /// </summary>
        public static Color TextboxTextColor
        {
            // Assume text is always enabled in input boxes.
            get { return TextColorMod(TextEnabledColor); }
        }

        /// <summary>
        /// Background for boxes is the panel color passed through BackColorMod, so on Rhino 8 and
        /// later it starts from the transparent color.
        /// </summary>
        public static Color TextboxBackColor
        {
            get { return BackColorMod(PanelBackgroundColor); }
        }

        /// <summary>
        /// Fills an open-file dialog's filter from a Bella input. Only an input that is both a
        /// string and an enum gets per-extension filters; any other input gets a single all-files
        /// filter with no default extension. A null dialog is ignored.
        /// </summary>
        public static void SetDialogFilter(bella.Input input, Rhino.UI.OpenFileDialog dlg)
        {
            if (dlg == null)
                return;

            // NOTE: probably we don't want to fully limit the extensions allowed.
            if (!input.isString() || !input.isEnum()) {
                dlg.Filter = "All (*.*)|*.*";
                dlg.DefaultExt = "";
            } else {
                var exts = new List<string>();
                var filters = new List<string>();
                // Each enum item's string value is treated as an extension, and a leading dot is
                // added when missing. The description is the upper-cased extension without dots,
                // and items whose description is "*" (such as "*" or ".*") are skipped.
                for (ulong i = 0; i < input.enumItemCount(); ++i) {
                    var ext = input.enumItem(i).strValue();
                    if (!ext.StartsWith("."))
                        ext = "." + ext;
                    var desc = ext.ToUpper().Replace(".", "");
                    if (desc == "*")
                        continue;
                    exts.Add(ext);
                    filters.Add($"{desc} Files (*{ext})|*{ext}");
                }
                // When every item was skipped, a generic "*.*" entry and an All Files filter are
                // used, so exts is never empty when the default extension is read below.
                if (exts.Count == 0) {
                    exts.Add("*.*");
                    filters.Add("All Files (*.*)|*.*");
                }

                // Builds a combined first filter ahead of the per-type ones. For items "exr" and
                // "png" the filter becomes "All (*.exr,*.png)|*.exr;*.png|EXR Files
                // (*.exr)|*.exr|PNG Files (*.png)|*.png", and the default extension is ".exr", the
                // first item kept.
                string st = string.Join(",*", exts.ToArray());
                string st2 = string.Join(";*", exts.ToArray());

                dlg.Filter = $"All (*{st})|*{st2}|" + string.Join("|", filters.ToArray());
                dlg.DefaultExt = exts[0];
            }
        }

        /// <summary>
        /// Estimates a table's pixel height by adding, for each row, its tallest control plus
        /// scaled spacing, then scaling the total. A null layout gives 0.
        /// </summary>
        public static int TableHeight(Eto.Forms.TableLayout layout)
        {
            if (layout == null)
                return 0;

            // The logical pixel size comes from the layout's own window screen, else the primary
            // screen, else 1.
            float rhScale = layout.ParentWindow?.Screen?.LogicalPixelSize ?? Screen.PrimaryScreen?.LogicalPixelSize ?? 1.0f;
            // Only half of the extra display scale is applied: a logical pixel size of 2 gives
            // qtScale 1.5 and spcScale 0.5, and a size of 1 gives 1 for both.
            float qtScale = 0.5f + 0.5f * rhScale;
            float spcScale = 1.0f - (qtScale - 1.0f); // Slightly reduce spacing when scaling up since font size is also increased.

            double height = 0;
            foreach (var row in layout.Rows) {
                float maxCurrRowHeight = 0;
                // Empty cells are skipped, and controls whose height isn't above zero never raise
                // the row maximum, so a row with no sized control adds nothing, not even spacing.
                foreach (var ctrl in row.Cells) {
                    if (ctrl.Control == null)
                        continue;
                    var currH = ctrl.Control.Height;
                    if (maxCurrRowHeight < currH)
                        maxCurrRowHeight = currH;
                }
                if (maxCurrRowHeight > 0)
                    maxCurrRowHeight += layout.Spacing.Height * 1.5f * Math.Max(0, spcScale);
                height += maxCurrRowHeight;
            }

            // The total is scaled and then truncated to an int.
            return (int)(height * qtScale);
        }

        /// <summary>
        /// Render settings tables use the same estimate as any other table.
        /// </summary>
        public static int RenderSettingsTableHeight(Eto.Forms.TableLayout layout)
        {
            return TableHeight(layout);
        }

        /// <summary>
        /// Checks whether a given Bella attribute value differs from those in the RenderContents in the
        /// given selection. Use this to check if UI should be updated.
        /// 
        /// Note: the given type MUST match the Bella attribute value type. That is, it MUST match those
        /// of the getAsX methods in the RenderContent class. Otherwise, you may get false negatives!
        /// For example, do not use `bool` for an enum - always use `int`.
        /// </summary>
        /// <param name="selection">Selected RenderContents - if empty, no value will be changed.</param>
        /// <param name="key">Bella attribute key name.</param>
        /// <param name="current">Current UI value to compare against.</param>
        /// <param name="value">Out value parameter to assign the changed value.</param>
        /// <returns>True if the value was changed.</returns>
        public static bool ShouldUpdateUI<T>(List<Rhino.Render.RenderContent> selection,
            string key, T current, out T value) where T : IComparable<T>
        {
            // Do we have the value at least once in our selections?
            bool found = false;

            // Establish value as the first value we can find in the selections.
            value = default;
            // Contents that lack the key are ignored. The out value is set from the first content
            // that has it and is kept even when a later mismatch makes the method return false.
            // For example, values 0.5, missing and 0.5 with current 0.3 return true with 0.5,
            // while values 0.5 and 0.7 return false.
            foreach (var rc in selection) {
                if (rc.Fields.TryGetValue(key, out T currValue)) {
                    if (!found) {
                        value = currValue;
                        found = true;
                    } else if (value?.CompareTo(currValue) != 0) {
                        return false; // Value must be equal in ALL selected objects.
                    }
                }
            }

            if (!found)
                return false; // Not relevant for current selections.

            // The value found in the selections may be null.
            if (value == null)
                return current != null;

            // With a non-null value, the UI needs an update only when CompareTo reports a
            // difference from the control's current value.
            return value.CompareTo(current) != 0;
        }

        /// <inheritdoc cref="ShouldUpdateUI{T}(List{Rhino.Render.RenderContent}, string, T, out T)"/>
        public static bool ShouldUpdateUI(List<Rhino.Render.RenderContent> selection,
            string key, Rhino.Geometry.Point4d current, out Rhino.Geometry.Point4d value)
        {
            // Do we have the value at least once in our selections?
            bool found = false;

            // Establish value as the first value we can find in the selections.
            value = default;
            // Point4d has no IComparable, so this overload compares with the equality operators;
            // the rules are otherwise the same as in the generic version.
            foreach (var rc in selection) {
                if (rc.Fields.TryGetValue(key, out Rhino.Geometry.Point4d currValue)) {
                    if (!found) {
                        value = currValue;
                        found = true;
                    } else if (value != currValue) {
                        return false; // Value must be equal in ALL selected objects.
                    }
                }
            }

            if (!found)
                return false; // Not relevant for current selections.

            return value != current;
        }

        /// <inheritdoc cref="ShouldUpdateUI{T}(List{Rhino.Render.RenderContent}, string, T, out T)"/>
        public static bool ShouldUpdateUI(List<Rhino.Render.RenderContent> selection,
            string key, Rhino.Display.Color4f current, out Rhino.Display.Color4f value)
        {
            // Do we have the value at least once in our selections?
            bool found = false;

            // Establish value as the first value we can find in the selections.
            value = default;
            // Same rules as the Point4d overload, applied to Color4f values with their own
            // equality operators.
            foreach (var rc in selection) {
                if (rc.Fields.TryGetValue(key, out Rhino.Display.Color4f currValue)) {
                    if (!found) {
                        value = currValue;
                        found = true;
                    } else if (value != currValue) {
                        return false; // Value must be equal in ALL selected objects.
                    }
                }
            }

            if (!found)
                return false; // Not relevant for current selections.

            return value != current;
        }

        /// <inheritdoc cref="ShouldUpdateUI{T}(List{Rhino.Render.RenderContent}, string, T, out T)"/>
        public static bool ShouldUpdateUI(List<Rhino.Render.RenderContent> selection,
            string key, bella.Rgba current, out bella.Rgba value)
        {
            // Do we have the value at least once in our selections?
            bool found = false;

            // Establish value as the first value we can find in the selections.
            value = default;
            // The field is read as a Color4f and converted with ToRgba before each comparison, so
            // agreement between contents and the difference from the control are judged on the
            // converted Rgba values.
            foreach (var rc in selection) {
                if (rc.Fields.TryGetValue(key, out Rhino.Display.Color4f currValue)) {
                    if (!found) {
                        value = currValue.ToRgba();
                        found = true;
                    } else if (value != currValue.ToRgba()) {
                        return false; // Value must be equal in ALL selected objects.
                    }
                }
            }

            if (!found)
                return false; // Not relevant for current selections.

            return value != current;
        }

        /// <inheritdoc cref="ShouldUpdateUI{T}(List{Rhino.Render.RenderContent}, string, T, out T)"/>
        public static bool ShouldUpdateUI(List<Rhino.Render.RenderContent> selection,
            string key, Rhino.Geometry.Transform current, out Rhino.Geometry.Transform value)
        {
            // Do we have the value at least once in our selections?
            bool found = false;

            // Establish value as the first value we can find in the selections.
            value = default;
            // Same rules for matrices, comparing Transform values with the equality operators; the
            // Mat3 and Mat4 controls are both compared through this overload.
            foreach (var rc in selection) {
                if (rc.Fields.TryGetValue(key, out Rhino.Geometry.Transform currValue)) {
                    if (!found) {
                        value = currValue;
                        found = true;
                    } else if (value != currValue) {
                        return false; // Value must be equal in ALL selected objects.
                    }
                }
            }

            if (!found)
                return false; // Not relevant for current selections.

            return value != current;
        }

        /// <summary>
        /// Refreshes the controls registered for one Bella input from the current selection. Inputs
        /// with no registered controls are walked into when they are objects or arrays, and their
        /// children's headers are shown or hidden by the array count. When ui or its AttrUIs map is
        /// null, nothing is done.
        /// </summary>
        private static void OnDataChanged(List<Rhino.Render.RenderContent> selection, bella.Input input,
            IContentUI ui, ulong? count = null)
        {
            if (selection?.Count == 0)
                return;
            var contentUIs = ui?.AttrUIs;
            if (contentUIs == null)
                return;

            // The content key is the lookup into the map of controls; one key can hold several
            // AttrUIs, and each one is refreshed.
            string attrKey = Types.ContentKey(input);
            if (!contentUIs.ContainsKey(attrKey)) {
                // Arrays and objects may have dependencies we didn't register.
                // The special-case dependent input counts need special handling, to update the count argument.
                if (input.isObjectArray()) {
                    var content = selection.FirstOrDefault();
                    int arrayCount = 1;
                    if (content?.Fields.TryGetValue($"{input.name()}.count", out arrayCount) ?? false)
                        count = (ulong)arrayCount;
                } else
                    count = null;

                if (input.isObject() || input.isArray()) {
                    // Children below the count are refreshed recursively and their headers shown;
                    // the rest are hidden. For example, with a count of 2 and four child inputs,
                    // children 0 and 1 are refreshed and shown while 2 and 3 are hidden.
                    for (uint i = 0; i < input.inputCount(); ++i) {
                        var attr = input.input(i);
                        var attrKey2 = Types.ContentKey(attr);
                        if (count == null || i < count.Value) {
                            OnDataChanged(selection, attr, ui, count);
                            ui?.ShowHeader(attrKey2);
                        } else {
                            ui?.HideHeader(attrKey2);
                        }
                    }
                }
            } else {
                List<AttrUI> aUIs = contentUIs[attrKey];

                foreach (var aUI in aUIs) {
                    // The disable-output state is refreshed first because the skip test below
                    // reads it.
                    if (input.SupportsOutputDisable() && aUI.DisableOutput != null)
                        aUI.DisableOutput.OutputDisabled = ui.IsLinkDisabled(input, selection);

                    // When LinkTo returns true for the selection and the output is not disabled,
                    // the control's value is left untouched.
                    if (aUI.LinkTo(selection) && aUI.DisableOutput?.OutputDisabled != true) {
                        continue;
                    }

                    Eto.Forms.Control ctl = aUI.Ctrl;
                    // Each attribute type expects a specific control class; on a mismatch an error
                    // is logged and that AttrUI is skipped without changing anything.
                    switch (input.type()) {
                        case bella.AttrType.Unknown:
                            break;
                        case bella.AttrType.Bool: {
                            var checkbox = ctl as CheckBox;
                            if (checkbox == null) {
                                bella.bella.logError("expected {0} to be a CheckBox.", checkbox);
                                break;
                            }

                            // The checkbox's current state is compared against the bool field, and
                            // the checkbox is set only when all contents agree on a different
                            // value.
                            if (ShouldUpdateUI(selection, attrKey, checkbox.Checked.Value, out bool value))
                               checkbox.Checked = value;
                            break;
                        }
                        case bella.AttrType.Int: {
                            if (input.isEnum()) {
                                var dropdown = ctl as DropDown;
                                if (dropdown == null) {
                                    bella.bella.logError("expected {0} to be a DropDown.", dropdown);
                                    break;
                                }

                                // Enum dropdowns compare by the enum item's int value, not by its
                                // index; the new value is mapped back to an index with
                                // findEnumItem. For example, if the selected item holds 3 and the
                                // contents agree on 5, the dropdown moves to the index of the item
                                // whose value is 5.
                                var curr = input.enumItem((ulong)dropdown.SelectedIndex);
                                if (ShouldUpdateUI(selection, attrKey, (int)curr.intValue(), out int newValue))
                                    dropdown.SelectedIndex = (int)input.findEnumItem(newValue).index();
                            } else {
                                var slider = ctl as NumericSlider;
                                if (slider == null) {
                                    bella.bella.logError("expected {0} to be a NumericSlider.", slider);
                                    break;
                                }

                                // Int sliders hold a double, so the value is cast to int for the
                                // comparison with the int field.
                                if (ShouldUpdateUI(selection, attrKey, (int)slider.Value, out int newValue))
                                    slider.Value = newValue;
                            }

                            break;
                        }
                        case bella.AttrType.Real: {
                            // A real attribute keyed "map" is left alone here.
                            if (attrKey == "map")
                                break;

                            if (input.isEnum()) {
                                var dropdown = ctl as DropDown;
                                if (dropdown == null) {
                                    bella.bella.logError("expected {0} to be a DropDown.", dropdown);
                                    break;
                                }

                                var curr = input.enumItem((ulong)dropdown.SelectedIndex);
                                // Same value-to-index mapping as the int enum case, using the
                                // item's real value.
                                if (ShouldUpdateUI(selection, attrKey, curr.realValue(), out double newValue))
                                    dropdown.SelectedIndex = (int)input.findEnumItem(newValue).index();
                            } else {
                                var slider = ctl as NumericSlider;
                                if (slider == null) {
                                    bella.bella.logError("expected {0} to be a NumericSlider.", slider);
                                    break;
                                }

                                if (ShouldUpdateUI(selection, attrKey, slider.Value, out double newValue)) {
                                    slider.Value = newValue;
                                }
                            }

                            break;
                        }
                        case bella.AttrType.Vec2:
                        case bella.AttrType.Vec3:
                        case bella.AttrType.Vec4:
                        case bella.AttrType.Pos2:
                        case bella.AttrType.Pos3:
                        case bella.AttrType.Quat: {
                            // Tuple attributes keyed "uvCoord", "normal" or "map" are left alone
                            // here.
                            if (attrKey == "uvCoord" || attrKey == "normal" || attrKey == "map")
                                break;

                            var tupleUI = ctl as TupleUI;
                            if (tupleUI == null) {
                                bella.bella.logError("expected {0} to be a Vec2UI.", tupleUI);
                                break;
                            }

                            // Each Bella tuple is converted to the matching RhinoCommon type for
                            // comparison and converted back on update. Vec2, Pos2, Vec3 and Pos3
                            // go through the generic overload, while Vec4 and Quat both go through
                            // the Point4d overload.
                            switch (input.type()) {
                                case bella.AttrType.Vec2:
                                    if (ShouldUpdateUI(selection, attrKey, tupleUI.Vec2.ToVector2d(),
                                            out Rhino.Geometry.Vector2d v))
                                        tupleUI.Vec2 = v.ToVec2();
                                    break;
                                case bella.AttrType.Pos2:
                                    if (ShouldUpdateUI(selection, attrKey, tupleUI.Pos2.ToPoint2d(),
                                            out Rhino.Geometry.Point2d p2))
                                        tupleUI.Pos2 = p2.ToPos2();
                                    break;
                                case bella.AttrType.Vec3:
                                    if (ShouldUpdateUI(selection, attrKey, tupleUI.Vec3.ToVector3d(),
                                            out Rhino.Geometry.Vector3d vec3))
                                        tupleUI.Vec3 = vec3.ToVec3();
                                    break;
                                case bella.AttrType.Pos3:
                                    if (ShouldUpdateUI(selection, attrKey, tupleUI.Pos3.ToPoint3d(),
                                            out Rhino.Geometry.Point3d p3))
                                        tupleUI.Pos3 = p3.ToPos3();
                                    break;
                                case bella.AttrType.Vec4:
                                    if (ShouldUpdateUI(selection, attrKey, tupleUI.Vec4.ToPoint4d(),
                                            out Rhino.Geometry.Point4d pt2))
                                        tupleUI.Vec4 = pt2.ToVec4();
                                    break;
                                case bella.AttrType.Quat:
                                    if (ShouldUpdateUI(selection, attrKey, tupleUI.Quat.ToPoint4d(),
                                            out Rhino.Geometry.Point4d pt) )
                                        tupleUI.Quat = pt.ToQuat();
                                    break;
                            }

                            break;
                        }
                        case bella.AttrType.Rgba: {
                            var cUI = ctl as ColorSlider;
                            if (cUI == null) {
                                bella.bella.logError("expected {0} to be a ColorSlider.", cUI);
                                break;
                            }

                            // The color control's Rgba value goes to the Rgba overload, which
                            // reads the contents' Color4f fields.
                            if (ShouldUpdateUI(selection, attrKey, cUI.Value, out bella.Rgba newValue))
                                cUI.Value = newValue;
                            break;
                        }
                        case bella.AttrType.Mat3: {
                            var matUI = ctl as MatUI;
                            if (matUI == null) {
                                bella.bella.logError("expected {0} to be a MatUI.", matUI);
                                break;
                            }

                            // 3x3 and 4x4 matrices are both compared as Transform values and
                            // converted back to their own size.
                            if (ShouldUpdateUI(selection, attrKey, matUI.Mat3.ToTransform(), out Rhino.Geometry.Transform value))
                                matUI.Mat3 = value.ToMat3();
                            break;
                        }
                        case bella.AttrType.Mat4: {
                            var matUI = ctl as MatUI;
                            if (matUI == null) {
                                bella.bella.logError("expected {0} to be a MatUI.", matUI);
                                break;
                            }

                            if (ShouldUpdateUI(selection, attrKey, matUI.Mat4.ToTransform(), out Rhino.Geometry.Transform value))
                                matUI.Mat4 = value.ToMat4();
                            break;
                        }
                        case bella.AttrType.String: {
                            // A string enum can be a file path box or a dropdown; a path box is
                            // tried first.
                            if (input.isEnum()) {
                                // NOTE: enum strings can be either DropDowns or Text/FileUI.
                                var tctl = ctl as TextBox;
                                if (tctl != null) {
                                    // The box text is split into directory, bare file name and
                                    // dotted extension. A lone "." extension becomes empty so that
                                    // it compares equal to a stored empty extension.
                                    string dir = bella.fs.Path.dir(tctl.Text, false);
                                    string file = bella.fs.Path.file(tctl.Text, false, /*include ext:*/false);
                                    string ext = bella.fs.Path.ext(tctl.Text, with_dot: true);
                                    if (ext == ".")
                                        ext = "";

                                    // The path is compared part by part against separate dir, file
                                    // and ext fields rather than against the input's own key, and
                                    // any part that differs triggers a rebuild.
                                    bool shouldUpdateDir = ShouldUpdateUI(selection, Types.ContentKey("dir"), dir, out string newDir);
                                    bool shouldUpdateFile = ShouldUpdateUI(selection, Types.ContentKey("file"), file, out string newFile);
                                    bool shouldUpdateExt = ShouldUpdateUI(selection, Types.ContentKey("ext"), ext, out string newExt);

                                    if (shouldUpdateDir || shouldUpdateFile || shouldUpdateExt) {
                                        if (shouldUpdateDir) dir = newDir;
                                        if (shouldUpdateFile) file = newFile;
                                        if (shouldUpdateExt) ext = newExt;

                                        // Null parts become empty, and the extension gets a
                                        // leading dot unless it ends up as just "." again. For
                                        // example file "wood" with ext "png" joins the directory
                                        // with "wood.png".
                                        if (string.IsNullOrEmpty(dir)) dir = "";
                                        if (string.IsNullOrEmpty(file)) file = "";
                                        if (string.IsNullOrEmpty(ext)) ext = "";
                                        if (!ext.StartsWith("."))
                                            ext = "." + ext;
                                        if (ext == ".") ext = "";

                                        // A blank file name clears the box. Otherwise the text is
                                        // written only when the rebuilt path differs from what the
                                        // box shows.
                                        if (!string.IsNullOrWhiteSpace(file)) {
                                            var text = bella.fs.Path.join(dir, file + ext);
                                            if (tctl.Text != text)
                                                tctl.Text = text;
                                        } else {
                                            tctl.Text = string.Empty;
                                        }
                                    }
                                    break;
                                }

                                var lctl = ctl as DropDown;
                                if (lctl != null) {
                                    var item = input.enumItem((ulong)lctl.SelectedIndex);
                                    // The dropdown is compared by the selected item's string
                                    // value, and the new value is applied through SelectedKey only
                                    // when a key is already selected.
                                    if (ShouldUpdateUI(selection, attrKey, item.strValue(), out string value)) {
                                        if (lctl.SelectedKey != null)
                                            lctl.SelectedKey = value;
                                    }
                                    break;
                                }

                                bella.bella.logError("expected Box or DropDown.", ctl);
                            } else {
                                var lctl = ctl as LinkUI;
                                if (lctl != null) {
                                    // Link controls compare their displayed text with the stored
                                    // string. On a change they show the name of the render content
                                    // that FindRenderContent returns for the value, or the raw
                                    // value when it returns null.
                                    if (ShouldUpdateUI(selection, attrKey, lctl.Text, out string value)) {
                                        var param = FindRenderContent(value);
                                        if (param != null) {
                                            lctl.Text = param.Name;
                                        } else {
                                            lctl.Text = value;
                                        }
                                    }
                                    break;
                                }

                                // Other strings go to any Eto text control, compared and set as
                                // plain text.
                                var tctl = ctl as Eto.Forms.TextControl;
                                if (tctl != null) {
                                    if (ShouldUpdateUI(selection, attrKey, tctl.Text, out string value))
                                        tctl.Text = value;
                                } else {
                                    bella.bella.logError("expected {0} to be a LinkUI or TextControl.", attrKey);
                                }
                            }
                            break;
                        }
                        case bella.AttrType.Array:
                            // Array inputs with registered controls are not refreshed by this
                            // switch.
                            break; // Handled separately.
                        case bella.AttrType.Object: {
                            // A registered object refreshes each child input by recursion, with no
                            // count, so every child is processed.
                            for (uint i = 0; i < input.inputCount(); ++i)
                                OnDataChanged(selection, input.input(i), ui);
                            break;
                        }
                    }
                }
            }
        }
    }
}
