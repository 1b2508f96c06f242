/*
 * Shows GPS maps, parses typed coordinates, and adds GPS/APRS fields to the program's existing
 * setup window. BtnSetupWithGps_Click starts a timer and then opens the normal setup window. On
 * each tick, TryInjectGpsSetupIntoOpenSetupWindow looks for that window and adds either a GPS tab
 * or a grown group box, both built by CreateGpsSetupGroup. AttachGpsSetupSaveHandler then hooks
 * the window's closing, and ApplyGpsSetupSelection copies the edited values into the form's shared
 * GPS/APRS fields, saving and restarting only when something changed. The gpsSetupControlsInjected
 * and gpsSetupWindowPositioned flags carry state between the click, the timer ticks and the
 * injection code.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Drawing;
using System.Globalization;
using System.IO.Ports;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Windows.Forms;
using System.Text.RegularExpressions;

namespace PacketConsolePro
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Swaps the online map picture through the shared helper, so the previous image is
        /// disposed.
        /// </summary>
        private void SetGpsMapImage(Image image)
        {
            SetMapPictureImage(gpsMapPictureBox, image);
        }

        /// <summary>
        /// The picture box takes ownership of the passed image. The old image is disposed only
        /// after the new one is assigned, so the box never holds a disposed image. When there is no
        /// box, the incoming image is disposed at once so it is not leaked.
        /// </summary>
        private void SetMapPictureImage(PictureBox pictureBox, Image image)
        {
            if (pictureBox == null)
            {
                if (image != null) image.Dispose();
                return;
            }

            Image oldImage = pictureBox.Image;
            pictureBox.Image = image;
            if (oldImage != null) oldImage.Dispose();
        }

        /// <summary>
        /// Maps "Google" or "Google Maps", in any letter case and with surrounding spaces, to
        /// "Google". Blank, null or any other value falls back to "OpenStreetMap".
        /// </summary>
        private string NormalizeGpsMapProvider(string provider)
        {
            if (string.IsNullOrWhiteSpace(provider)) return "OpenStreetMap";

            string text = provider.Trim();
            if (string.Equals(text, "Google", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(text, "Google Maps", StringComparison.OrdinalIgnoreCase))
                return "Google";

            return "OpenStreetMap";
        }

        /// <summary>
        /// Succeeds only when both text fields parse and fall inside ±90 latitude and ±180
        /// longitude. The out values may still hold parsed numbers when the range check fails.
        /// </summary>
        private bool TryParseGpsCoordinates(out double latitude, out double longitude)
        {
            latitude = 0.0;
            longitude = 0.0;

            if (!TryParseCoordinateText(gpsLatitudeText, out latitude)) return false;
            if (!TryParseCoordinateText(gpsLongitudeText, out longitude)) return false;

            return latitude >= -90.0 && latitude <= 90.0 &&
                   longitude >= -180.0 && longitude <= 180.0;
        }

        /// <summary>
        /// Accepts decimal degrees or degree/minute/second text, with a comma or a dot as the
        /// decimal mark. For example, 47°30'36"N gives the matches 47, 30 and 36, which yield 47 +
        /// 0.5 + 0.01 = 47.51. An S or W anywhere in the text makes a positive result negative.
        /// </summary>
        private bool TryParseCoordinateText(string text, out double value)
        {
            value = 0.0;
            if (string.IsNullOrWhiteSpace(text)) return false;

            string clean = text.Trim();
            // "--" is treated as an empty reading, not as a number.
            if (clean == "--") return false;

            string upper = clean.ToUpperInvariant();
            // The letter test covers the whole string, so any S or W in the text counts as a south
            // or west hemisphere mark.
            bool hasSouthWest = upper.Contains("S") || upper.Contains("W");
            bool hasDms = upper.Contains("°") || upper.Contains("'") || upper.Contains("\"");

            // Commas become dots before matching, so "12,5" parses as 12.5. Each number is matched
            // separately, which lets the minutes and seconds be picked out.
            MatchCollection matches = Regex.Matches(clean.Replace(',', '.'), @"[-+]?\d+(?:\.\d+)?");
            if (matches.Count == 0) return false;

            double first;
            if (!double.TryParse(matches[0].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out first))
                return false;

            value = first;

            // The DMS branch runs only when a degree, minute or second mark is present and there
            // are at least two numbers. Otherwise only the first number is used.
            if (hasDms && matches.Count >= 2)
            {
                double minutes = 0.0;
                double seconds = 0.0;
                // The sign is taken from the degrees and then applied to the summed magnitude. So
                // -47°30' gives (47 + 0.5) × -1 = -47.5 rather than -47 + 0.5.
                double sign = first < 0.0 ? -1.0 : 1.0;
                // A minutes or seconds value that fails to parse leaves that part at zero.
                double.TryParse(matches[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out minutes);
                if (matches.Count >= 3)
                    double.TryParse(matches[2].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out seconds);

                value = Math.Abs(first) + (minutes / 60.0) + (seconds / 3600.0);
                value = value * sign;
            }

            // Values that are already negative are left as they are, so "-12 S" stays -12 and is
            // not flipped back.
            if (hasSouthWest && value > 0.0)
                value = value * -1.0;

            return true;
        }

        /// <summary>
        /// Shows the online map box on top and hides the offline one. Either box may be null.
        /// </summary>
        private void ShowGpsOnlineMap()
        {
            if (gpsMapPictureBox != null)
            {
                gpsMapPictureBox.Visible = true;
                gpsMapPictureBox.BringToFront();
            }

            if (gpsOfflinePictureBox != null)
                gpsOfflinePictureBox.Visible = false;
        }

        /// <summary>
        /// Shows the offline map box on top and hides the online one, with the same null checks.
        /// </summary>
        private void ShowGpsOfflineMap()
        {
            if (gpsMapPictureBox != null)
                gpsMapPictureBox.Visible = false;

            if (gpsOfflinePictureBox != null)
            {
                gpsOfflinePictureBox.Visible = true;
                gpsOfflinePictureBox.BringToFront();
            }
        }

        /// <summary>
        /// Windows Forms timer ticks run on the UI thread's message loop. They can only fire while
        /// BtnSetup_Click is pumping messages, for example while its window is open. The flags are
        /// reset first so each click can inject and position the window again.
        /// </summary>
        private void BtnSetupWithGps_Click(object sender, EventArgs e)
        {
            gpsSetupControlsInjected = false;
            gpsSetupWindowPositioned = false;

            Timer gpsSetupInjectTimer = new Timer();
            gpsSetupInjectTimer.Interval = 60;
            // Injection attempts stop after three seconds (60 ms ticks, about 50 tries) even if no
            // setup window is found.
            DateTime injectionStopUtc = DateTime.UtcNow.AddSeconds(3);
            gpsSetupInjectTimer.Tick += delegate
            {
                if (TryInjectGpsSetupIntoOpenSetupWindow() || DateTime.UtcNow > injectionStopUtc)
                    gpsSetupInjectTimer.Stop();
            };
            gpsSetupInjectTimer.Start();

            // The finally block stops the timer even if BtnSetup_Click throws. If nothing was
            // injected, the separate GPS port dialog is shown instead, so the settings can always
            // be reached.
            try
            {
                BtnSetup_Click(sender, e);
            }
            finally
            {
                gpsSetupInjectTimer.Stop();
                gpsSetupInjectTimer.Dispose();

                if (!gpsSetupControlsInjected)
                    ShowGpsPortSetupDialog();
            }
        }

        /// <summary>
        /// Takes the first open form, other than this one, whose caption contains "setup",
        /// "settings" or "beállítás" in any case. It prefers adding a tab over adding a group.
        /// Because TryAddGpsSetupGroupToDialog returns true, the first matching form always ends
        /// the search with success.
        /// </summary>
        private bool TryInjectGpsSetupIntoOpenSetupWindow()
        {
            foreach (Form openForm in Application.OpenForms)
            {
                if (openForm == null || openForm == this || openForm.IsDisposed) continue;

                string caption = (openForm.Text ?? string.Empty).Trim().ToLowerInvariant();
                if (!caption.Contains("setup") && !caption.Contains("settings") && !caption.Contains("beállítás"))
                    continue;

                // The window is positioned before injection, and the positioned flag keeps this to
                // once per click.
                PositionGpsSetupWindowNearToolbar(openForm);

                // Controls already present, such as from an earlier tick, count as success so the
                // fields are not added twice.
                if (ContainsControlNamed(openForm, "WeltaTecGpsSetupGroup") || ContainsControlNamed(openForm, "WeltaTecGpsSetupTab"))
                {
                    gpsSetupControlsInjected = true;
                    return true;
                }

                if (TryAddGpsSetupTab(openForm))
                {
                    gpsSetupControlsInjected = true;
                    return true;
                }

                if (TryAddGpsSetupGroupToDialog(openForm))
                {
                    gpsSetupControlsInjected = true;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Centres the setup window horizontally over this form and places its top 72 px below this
        /// form's top. It then clamps the window to the screen's working area with a 10 px margin.
        /// For example, Left 100, Width 1000 and a 600 px wide window give a left edge of 100 + 200
        /// = 300. Pass force to move a window that was already positioned, for example after it was
        /// resized.
        /// </summary>
        private void PositionGpsSetupWindowNearToolbar(Form setupForm, bool force = false)
        {
            if (setupForm == null || setupForm.IsDisposed || (!force && gpsSetupWindowPositioned)) return;

            Rectangle working = Screen.FromControl(this).WorkingArea;
            // Max(0, …) keeps a setup window wider than this form aligned to this form's left edge
            // instead of shifting it left.
            int targetLeft = Left + Math.Max(0, (Width - setupForm.Width) / 2);
            int targetTop  = Top + 72;

            if (targetLeft + setupForm.Width > working.Right - 10)
                targetLeft = working.Right - setupForm.Width - 10;
            // The left clamp is checked after the right clamp, so a window wider than the screen
            // keeps its left edge on screen.
            if (targetLeft < working.Left + 10)
                targetLeft = working.Left + 10;
            if (targetTop + setupForm.Height > working.Bottom - 10)
                targetTop = working.Bottom - setupForm.Height - 10;
            if (targetTop < working.Top + 10)
                targetTop = working.Top + 10;

            // Manual start position makes the Location stick even if the window has not been shown
            // yet.
            setupForm.StartPosition = FormStartPosition.Manual;
            setupForm.Location = new Point(targetLeft, targetTop);
            gpsSetupWindowPositioned = true;
        }

        /// <summary>
        /// Adds a "GPS" page holding the settings group to the first tab control found in the setup
        /// window. Returns false when the window has no tab control, so the caller can fall back to
        /// a group.
        /// </summary>
        private bool TryAddGpsSetupTab(Form setupForm)
        {
            TabControl tabControl = FindFirstTabControl(setupForm);
            if (tabControl == null) return false;

            TabPage gpsPage = new TabPage("GPS");
            gpsPage.Name = "WeltaTecGpsSetupTab";
            gpsPage.BackColor = Color.FromArgb(245, 245, 245);

            ComboBox portComboBox;
            ComboBox baudComboBox;
            TextBox aprsIsServerTextBox;
            TextBox aprsIsPortTextBox;
            TextBox aprsIsTemplateTextBox;
            TextBox aprsRfTemplateTextBox;
            ComboBox aprsIconComboBox;
            ComboBox aprsRfPathComboBox;

            Panel panel = new Panel();
            panel.Dock = DockStyle.Fill;
            panel.Padding = new Padding(12);
            panel.BackColor = Color.FromArgb(245, 245, 245);

            GroupBox group = CreateGpsSetupGroup(out portComboBox, out baudComboBox,
                out aprsIsServerTextBox, out aprsIsPortTextBox,
                out aprsIsTemplateTextBox, out aprsRfTemplateTextBox, out aprsIconComboBox, out aprsRfPathComboBox);
            // The group docks to the top at a fixed 132 px height, which fits its three 28 px rows
            // plus the caption and padding.
            group.Dock = DockStyle.Top;
            group.Height = 132;

            panel.Controls.Add(group);
            gpsPage.Controls.Add(panel);
            tabControl.TabPages.Add(gpsPage);

            AttachGpsSetupSaveHandler(setupForm, portComboBox, baudComboBox,
                aprsIsServerTextBox, aprsIsPortTextBox, aprsIsTemplateTextBox, aprsRfTemplateTextBox, aprsIconComboBox, aprsRfPathComboBox);
            return true;
        }

        /// <summary>
        /// Makes room for the settings group by growing the window's client area by 144 px, which
        /// is the 132 px group plus a 12 px gap. The group is placed just above the dialog's button
        /// row, or below all content when no buttons are found. The window is then moved again
        /// because its size changed.
        /// </summary>
        private bool TryAddGpsSetupGroupToDialog(Form setupForm)
        {
            ComboBox portComboBox;
            ComboBox baudComboBox;
            TextBox aprsIsServerTextBox;
            TextBox aprsIsPortTextBox;
            TextBox aprsIsTemplateTextBox;
            TextBox aprsRfTemplateTextBox;
            ComboBox aprsIconComboBox;
            ComboBox aprsRfPathComboBox;

            GroupBox group = CreateGpsSetupGroup(out portComboBox, out baudComboBox,
                out aprsIsServerTextBox, out aprsIsPortTextBox,
                out aprsIsTemplateTextBox, out aprsRfTemplateTextBox, out aprsIconComboBox, out aprsRfPathComboBox);

            int addedHeight = 144;
            int currentWidth = setupForm.ClientSize.Width;
            int currentHeight = setupForm.ClientSize.Height;
            int minimumWidth = Math.Max(currentWidth, 560);
            int marginLeft = 12;
            // A negative value means no button row was found.
            int insertTop = FindDialogButtonTop(setupForm);

            // Inserting 24 px above the buttons leaves a gap. Max(0) keeps the insert point inside
            // the client area. For example, buttons at 260 in a 300 px client area put the group
            // at 236, and the window grows to 444 px.
            if (insertTop >= 0)
                insertTop = Math.Max(0, insertTop - 24);

            // Controls are shifted down only when inserting above the buttons. When appending
            // below, the new height already leaves space.
            if (insertTop < 0)
                insertTop = currentHeight + 8;
            else
                MoveBottomDialogControlsDown(setupForm, insertTop, addedHeight);

            // The width is at least 560 px so the four-column layout has room. A wider dialog
            // keeps its width.
            setupForm.ClientSize = new Size(minimumWidth, currentHeight + addedHeight);

            PositionGpsSetupWindowNearToolbar(setupForm, true);

            group.Left = marginLeft;
            group.Top = insertTop;
            group.Width = setupForm.ClientSize.Width - marginLeft * 2;
            group.Height = 132;
            // The bottom anchor keeps the group fixed relative to the buttons if the window is
            // resized later.
            group.Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom;

            setupForm.Controls.Add(group);
            group.BringToFront();

            AttachGpsSetupSaveHandler(setupForm, portComboBox, baudComboBox,
                aprsIsServerTextBox, aprsIsPortTextBox, aprsIsTemplateTextBox, aprsRfTemplateTextBox, aprsIconComboBox, aprsRfPathComboBox);
            return true;
        }

        /// <summary>
        /// Builds the settings group as a 4 × 3 table of label/field pairs: GPS port and baud,
        /// APRS-IS server and port, RF path and passcode. The template and icon outputs are always
        /// null here. That makes ApplyGpsSetupSelection keep the current templates and symbol.
        /// </summary>
        private GroupBox CreateGpsSetupGroup(out ComboBox portComboBox, out ComboBox baudComboBox,
            out TextBox aprsIsServerTextBox, out TextBox aprsIsPortTextBox,
            out TextBox aprsIsTemplateTextBox, out TextBox aprsRfTemplateTextBox, out ComboBox aprsIconComboBox, out ComboBox aprsRfPathComboBox)
        {
            aprsIsTemplateTextBox = null;
            aprsRfTemplateTextBox = null;
            aprsIconComboBox = null;

            GroupBox group = new GroupBox();
            group.Name = "WeltaTecGpsSetupGroup";
            group.Text = "GPS/APRS settings";
            group.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
            group.BackColor = Color.FromArgb(245, 245, 245);

            // Two fixed label columns of 82 and 84 px and two 50% field columns split the
            // remaining width evenly.
            TableLayoutPanel layout = new TableLayoutPanel();
            layout.Dock = DockStyle.Fill;
            layout.ColumnCount = 4;
            layout.RowCount = 3;
            layout.Padding = new Padding(8, 8, 8, 10);
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 82));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 84));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));

            Label portLabel = CreateGpsSetupLabel("GPS port:");
            portComboBox = new ComboBox();
            portComboBox.Name = "WeltaTecGpsPortComboBox";
            portComboBox.Dock = DockStyle.Fill;
            portComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            portComboBox.Font = new Font("Segoe UI", 8.0F, FontStyle.Regular);

            Label baudLabel = CreateGpsSetupLabel("Baud rate:");
            baudComboBox = new ComboBox();
            baudComboBox.Name = "WeltaTecGpsBaudComboBox";
            baudComboBox.Dock = DockStyle.Fill;
            baudComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            baudComboBox.Font = new Font("Segoe UI", 8.0F, FontStyle.Regular);

            Label aprsIsServerLabel = CreateGpsSetupLabel("APRS-IS:");
            aprsIsServerTextBox = new TextBox();
            aprsIsServerTextBox.Name = "WeltaTecAprsIsServerTextBox";
            aprsIsServerTextBox.Dock = DockStyle.Fill;
            aprsIsServerTextBox.Font = new Font("Segoe UI", 8.0F, FontStyle.Regular);
            // The fields are prefilled from the form's current APRS-IS settings, so saving
            // unchanged fields counts as no change.
            aprsIsServerTextBox.Text = aprsIsServer;

            Label aprsIsPortLabel = CreateGpsSetupLabel("Port:");
            aprsIsPortTextBox = new TextBox();
            aprsIsPortTextBox.Name = "WeltaTecAprsIsPortTextBox";
            aprsIsPortTextBox.Dock = DockStyle.Fill;
            aprsIsPortTextBox.Font = new Font("Segoe UI", 8.0F, FontStyle.Regular);
            aprsIsPortTextBox.Text = aprsIsPort.ToString(CultureInfo.InvariantCulture);

            Label rfPathLabel = CreateGpsSetupLabel("Path:");
            aprsRfPathComboBox = new ComboBox();
            aprsRfPathComboBox.Name = "WeltaTecAprsRfPathComboBox";
            aprsRfPathComboBox.Dock = DockStyle.Fill;
            aprsRfPathComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            aprsRfPathComboBox.Font = new Font("Segoe UI", 8.0F, FontStyle.Regular);
            aprsRfPathComboBox.BackColor = Color.White;
            aprsRfPathComboBox.ForeColor = Color.Black;
            aprsRfPathComboBox.Enabled = true;
            // RF path is a drop-down list, so it is owner-drawn to keep white and black colours.
            ApplyActiveDropDownListStyle(aprsRfPathComboBox);

            Label passcodeLabel = CreateGpsSetupLabel("Passcode:");
            // The passcode is shown read-only and disabled, and it is not passed out. It is for
            // display and is never saved by ApplyGpsSetupSelection.
            TextBox passcodeTextBox = new TextBox();
            passcodeTextBox.Name = "WeltaTecAprsIsPasscodeTextBox";
            passcodeTextBox.Dock = DockStyle.Left;
            passcodeTextBox.Size = new Size(90, 23);
            passcodeTextBox.Font = new Font("Segoe UI", 8.0F, FontStyle.Regular);
            passcodeTextBox.ReadOnly = true;
            passcodeTextBox.Enabled = false;
            passcodeTextBox.Text = BuildAprsIsPasscodeDisplayText();

            FillGpsSetupComboBoxes(portComboBox, baudComboBox);
            FillAprsRfPathComboBox(aprsRfPathComboBox);

            layout.Controls.Add(portLabel, 0, 0);
            layout.Controls.Add(portComboBox, 1, 0);
            layout.Controls.Add(baudLabel, 2, 0);
            layout.Controls.Add(baudComboBox, 3, 0);

            layout.Controls.Add(aprsIsServerLabel, 0, 1);
            layout.Controls.Add(aprsIsServerTextBox, 1, 1);
            layout.Controls.Add(aprsIsPortLabel, 2, 1);
            layout.Controls.Add(aprsIsPortTextBox, 3, 1);

            layout.Controls.Add(rfPathLabel, 0, 2);
            layout.Controls.Add(aprsRfPathComboBox, 1, 2);
            layout.Controls.Add(passcodeLabel, 2, 2);
            layout.Controls.Add(passcodeTextBox, 3, 2);

            group.Controls.Add(layout);
            return group;
        }

        private Label CreateGpsSetupLabel(string text)
        {
            Label label = new Label();
            label.Text = text;
            label.Dock = DockStyle.Fill;
            label.TextAlign = ContentAlignment.MiddleLeft;
            label.Font = new Font("Segoe UI", 8.0F, FontStyle.Regular);
            label.ForeColor = Color.Black;
            return label;
        }

        /// <summary>
        /// Offers exactly three entries: no path, WIDE1 and WIDE2. The current path is selected
        /// through its display text. If no match is found, index 2, the WIDE2 entry, is used.
        /// </summary>
        private void FillAprsRfPathComboBox(ComboBox comboBox)
        {
            if (comboBox == null) return;

            comboBox.Items.Clear();
            comboBox.Items.Add(AprsRfPathNoneDisplayText);
            comboBox.Items.Add(AprsRfPathWide1);
            comboBox.Items.Add(AprsRfPathWide2);

            string display = GetAprsRfPathDisplayText(selectedAprsRfPath);
            int index = comboBox.Items.IndexOf(display);
            comboBox.SelectedIndex = index >= 0 ? index : 2;
        }

        /// <summary>
        /// Owner drawing makes the list draw its items in white and black through
        /// ActiveDropDownList_DrawItem. Each call subscribes the handler again, so it should be
        /// applied once per combo box.
        /// </summary>
        private void ApplyActiveDropDownListStyle(ComboBox comboBox)
        {
            if (comboBox == null) return;

            comboBox.Enabled = true;
            comboBox.BackColor = Color.White;
            comboBox.ForeColor = Color.Black;
            comboBox.DrawMode = DrawMode.OwnerDrawFixed;
            comboBox.DrawItem += ActiveDropDownList_DrawItem;
        }

        /// <summary>
        /// Paints the item background in the system highlight colour when selected and white
        /// otherwise. It then draws the item text with an ellipsis if it is too long. Index -1,
        /// which is drawn for the edit area when nothing is selected, gets only the background and
        /// the focus rectangle.
        /// </summary>
        private void ActiveDropDownList_DrawItem(object sender, DrawItemEventArgs e)
        {
            ComboBox comboBox = sender as ComboBox;
            if (comboBox == null) return;

            bool selected = (e.State & DrawItemState.Selected) == DrawItemState.Selected;
            Color back = selected ? SystemColors.Highlight : Color.White;
            Color fore = selected ? SystemColors.HighlightText : Color.Black;

            using (SolidBrush brush = new SolidBrush(back))
            {
                e.Graphics.FillRectangle(brush, e.Bounds);
            }

            if (e.Index >= 0 && e.Index < comboBox.Items.Count)
            {
                string itemText = comboBox.Items[e.Index].ToString();
                TextRenderer.DrawText(e.Graphics, itemText, comboBox.Font, e.Bounds, fore,
                    TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
            }

            e.DrawFocusRectangle();
        }

        /// <summary>
        /// Falls back to the stored path when there is no combo box or no selection. Either way the
        /// result is normalized.
        /// </summary>
        private string GetAprsRfPathFromComboBox(ComboBox comboBox)
        {
            if (comboBox == null || comboBox.SelectedItem == null)
                return NormalizeAprsRfPath(selectedAprsRfPath);

            return NormalizeAprsRfPath(comboBox.SelectedItem.ToString());
        }

        /// <summary>
        /// Turns an empty normalized path into the "none" display text so it matches the first
        /// combo item.
        /// </summary>
        private string GetAprsRfPathDisplayText(string path)
        {
            string normalized = NormalizeAprsRfPath(path);
            if (string.IsNullOrEmpty(normalized))
                return AprsRfPathNoneDisplayText;

            return normalized;
        }

        private string GetSelectedAprsRfPath()
        {
            return NormalizeAprsRfPath(selectedAprsRfPath);
        }

        /// <summary>
        /// Returns an empty string for no path, or one of the two WIDE constants. Spaces are
        /// removed and case is ignored. Any other non-blank text, such as an unknown path, becomes
        /// the WIDE2 path.
        /// </summary>
        private string NormalizeAprsRfPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return string.Empty;

            string normalized = path.Trim().ToUpperInvariant().Replace(" ", string.Empty);
            if (string.Equals(normalized, AprsRfPathNoneDisplayText.ToUpperInvariant(), StringComparison.OrdinalIgnoreCase))
                return string.Empty;

            if (string.Equals(normalized, AprsRfPathWide1, StringComparison.OrdinalIgnoreCase))
                return AprsRfPathWide1;

            if (string.Equals(normalized, AprsRfPathWide2, StringComparison.OrdinalIgnoreCase))
                return AprsRfPathWide2;

            return AprsRfPathWide2;
        }

        /// <summary>
        /// Produces "SOURCE&gt;DEST" when the path is empty and "SOURCE&gt;DEST,PATH" otherwise.
        /// The path goes through the same normalization, so unknown paths become WIDE2.
        /// </summary>
        private string BuildAprsHeader(string sourceCallsign, string destinationCallsign, string path)
        {
            string source = NormalizeCallsign(sourceCallsign);
            string destination = NormalizeCallsign(destinationCallsign);
            string normalizedPath = NormalizeAprsRfPath(path);

            if (string.IsNullOrWhiteSpace(normalizedPath))
                return source + ">" + destination;

            return source + ">" + destination + "," + normalizedPath;
        }
        /// <summary>
        /// Lists eight named symbols, each showing its two-character table/code pair at the end.
        /// The stored code is selected through GetAprsSymbolDisplayText, which falls back to index
        /// 0, "Car /&gt;".
        /// </summary>
        private void FillAprsSymbolComboBox(ComboBox comboBox)
        {
            if (comboBox == null) return;

            comboBox.Items.Clear();
            comboBox.Items.Add("Car />");
            comboBox.Items.Add("House /-");
            comboBox.Items.Add("Person /[");
            comboBox.Items.Add("Truck /k");
            comboBox.Items.Add("Bike /b");
            comboBox.Items.Add("Boat /s");
            comboBox.Items.Add("Aircraft /^".Trim());
            comboBox.Items.Add("Balloon /O");

            string display = GetAprsSymbolDisplayText(selectedAprsSymbolCode);
            int index = comboBox.Items.IndexOf(display);
            comboBox.SelectedIndex = index >= 0 ? index : 0;
        }

        /// <summary>
        /// Reverse mapping for the eight listed codes. Any other normalized code shows as "Car
        /// /&gt;".
        /// </summary>
        private string GetAprsSymbolDisplayText(string symbolCode)
        {
            string code = NormalizeAprsSymbolCode(symbolCode);
            if (string.Equals(code, "/>", StringComparison.Ordinal)) return "Car />";
            if (string.Equals(code, "/-", StringComparison.Ordinal)) return "House /-";
            if (string.Equals(code, "/[", StringComparison.Ordinal)) return "Person /[";
            if (string.Equals(code, "/k", StringComparison.Ordinal)) return "Truck /k";
            if (string.Equals(code, "/b", StringComparison.Ordinal)) return "Bike /b";
            if (string.Equals(code, "/s", StringComparison.Ordinal)) return "Boat /s";
            if (string.Equals(code, "/^", StringComparison.Ordinal)) return "Aircraft /^";
            if (string.Equals(code, "/O", StringComparison.Ordinal)) return "Balloon /O";
            return "Car />";
        }

        private string GetAprsSymbolCodeFromComboBox(ComboBox comboBox)
        {
            if (comboBox == null) return NormalizeAprsSymbolCode(selectedAprsSymbolCode);

            // Uses the combo box's typed Text when nothing is selected from the list.
            string text = comboBox.SelectedItem == null ? comboBox.Text : comboBox.SelectedItem.ToString();
            return NormalizeAprsSymbolCode(text);
        }

        /// <summary>
        /// Pulls out the first symbol-table character ('/' or '\') followed by a printable ASCII
        /// character. "Car /&gt;" gives "/&gt;". A single printable character such as "k" becomes
        /// "/k". Blank or unmatched input gives the default "/&gt;".
        /// </summary>
        private string NormalizeAprsSymbolCode(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return "/>";

            string clean = value.Trim();
            Match m = Regex.Match(clean, @"([/\\][ -~])");
            if (m.Success) return m.Groups[1].Value;

            if (clean.Length >= 2)
            {
                string tail = clean.Substring(clean.Length - 2, 2);
                if ((tail[0] == '/' || tail[0] == '\\') && tail[1] >= ' ' && tail[1] <= '~')
                    return tail;
            }

            if (clean.Length == 1 && clean[0] != '/' && clean[0] != '\\' && clean[0] >= ' ' && clean[0] <= '~')
                return "/" + clean[0];

            return "/>";
        }

        /// <summary>
        /// Null, blank, "Disabled" and "None", in any case, all mean no GPS port.
        /// </summary>
        private bool IsGpsPortDisabled(string portName)
        {
            return string.IsNullOrWhiteSpace(portName) ||
                   string.Equals(portName, "Disabled", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(portName, "None", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Gives all disabled spellings the single form "Disabled" and trims real port names, so
        /// later comparisons match.
        /// </summary>
        private string NormalizeGpsPortSelection(string portName)
        {
            if (IsGpsPortDisabled(portName))
                return "Disabled";

            return portName.Trim();
        }

        /// <summary>
        /// Port choices come from GetAvailableGpsPortNames. The stored port is selected only if it
        /// is in that list, otherwise "Disabled". Baud choices are six standard rates, and a stored
        /// non-standard rate such as 14400 is appended after 115200 so it stays selectable.
        /// </summary>
        private void FillGpsSetupComboBoxes(ComboBox portComboBox, ComboBox baudComboBox)
        {
            if (portComboBox != null)
            {
                portComboBox.Items.Clear();
                List<string> ports = GetAvailableGpsPortNames();
                foreach (string port in ports)
                    portComboBox.Items.Add(port);

                string selectedPort = NormalizeGpsPortSelection(selectedGpsPort);
                if (portComboBox.Items.Contains(selectedPort))
                    portComboBox.SelectedItem = selectedPort;
                else
                    portComboBox.SelectedItem = "Disabled";
            }

            if (baudComboBox != null)
            {
                baudComboBox.Items.Clear();
                int[] rates = new int[] { 4800, 9600, 19200, 38400, 57600, 115200 };
                foreach (int rate in rates)
                    baudComboBox.Items.Add(rate.ToString(CultureInfo.InvariantCulture));

                string selectedRate = selectedGpsBaudRate.ToString(CultureInfo.InvariantCulture);
                if (!baudComboBox.Items.Contains(selectedRate))
                    baudComboBox.Items.Add(selectedRate);

                baudComboBox.SelectedItem = selectedRate;
            }
        }

        /// <summary>
        /// The applied flag is captured by the closure, so the values are applied at most once even
        /// if FormClosing fires again after a cancelled close. A close already cancelled by an
        /// earlier handler is ignored.
        /// </summary>
        private void AttachGpsSetupSaveHandler(Form setupForm,
            ComboBox portComboBox, ComboBox baudComboBox,
            TextBox aprsIsServerTextBox, TextBox aprsIsPortTextBox,
            TextBox aprsIsTemplateTextBox, TextBox aprsRfTemplateTextBox, ComboBox aprsIconComboBox, ComboBox aprsRfPathComboBox)
        {
            bool applied = false;
            setupForm.FormClosing += delegate(object sender, FormClosingEventArgs e)
            {
                if (e.Cancel || applied) return;

                // Only Cancel, No and Abort discard the edits. Every other result applies them,
                // including None.
                DialogResult result = setupForm.DialogResult;
                if (result == DialogResult.Cancel || result == DialogResult.No || result == DialogResult.Abort)
                    return;

                applied = true;
                ApplyGpsSetupSelection(portComboBox, baudComboBox, aprsIsServerTextBox, aprsIsPortTextBox,
                    aprsIsTemplateTextBox, aprsRfTemplateTextBox, aprsIconComboBox, aprsRfPathComboBox);
            };
        }

        /// <summary>
        /// Reads each field with fallbacks to the current settings: a port above 0 and at most
        /// 65535, a baud rate above 0, and a blank server replaced by a fixed default host. It then
        /// compares the new values with the old ones, stores them, and saves only when something
        /// differs. Only a GPS port or baud change restarts the receiver.
        /// </summary>
        private void ApplyGpsSetupSelection(ComboBox portComboBox, ComboBox baudComboBox,
            TextBox aprsIsServerTextBox, TextBox aprsIsPortTextBox,
            TextBox aprsIsTemplateTextBox, TextBox aprsRfTemplateTextBox, ComboBox aprsIconComboBox, ComboBox aprsRfPathComboBox)
        {
            // A missing combo box or selection means the GPS is disabled, not that the old port is
            // kept.
            string portName = portComboBox == null || portComboBox.SelectedItem == null
                ? "Disabled"
                : portComboBox.SelectedItem.ToString();

            int baudRate = selectedGpsBaudRate;
            int parsedBaud;
            if (baudComboBox != null && baudComboBox.SelectedItem != null &&
                int.TryParse(baudComboBox.SelectedItem.ToString(), out parsedBaud) && parsedBaud > 0)
                baudRate = parsedBaud;

            string server = aprsIsServerTextBox == null ? aprsIsServer : aprsIsServerTextBox.Text.Trim();
            int port = aprsIsPort;
            int parsedPort;
            if (aprsIsPortTextBox != null && int.TryParse(aprsIsPortTextBox.Text.Trim(), out parsedPort) &&
                parsedPort > 0 && parsedPort <= 65535)
                port = parsedPort;

            if (string.IsNullOrWhiteSpace(server))
                server = "euro.aprs2.net";

            // Null template boxes, as produced by CreateGpsSetupGroup, keep the current templates
            // unchanged.
            string isTemplate = aprsIsTemplateTextBox == null ? aprsIsMessageTemplate : NormalizeAprsMessageTemplate(aprsIsTemplateTextBox.Text);
            string rfTemplate = aprsRfTemplateTextBox == null ? aprsRfMessageTemplate : NormalizeAprsMessageTemplate(aprsRfTemplateTextBox.Text);
            string rfPath = GetAprsRfPathFromComboBox(aprsRfPathComboBox);
            string aprsSymbolCode = aprsIconComboBox == null ? NormalizeAprsSymbolCode(selectedAprsSymbolCode) : GetAprsSymbolCodeFromComboBox(aprsIconComboBox);

            portName = NormalizeGpsPortSelection(portName);

            // The change flags must be computed before the fields are overwritten below, because
            // they compare against the old values. Port and server names are compared without
            // regard to case.
            bool gpsChanged = !string.Equals(selectedGpsPort, portName, StringComparison.OrdinalIgnoreCase) ||
                              selectedGpsBaudRate != baudRate;
            bool aprsIsChanged = !string.Equals(aprsIsServer, server, StringComparison.OrdinalIgnoreCase) ||
                                 aprsIsPort != port;
            bool templateChanged = !string.Equals(aprsIsMessageTemplate, isTemplate, StringComparison.Ordinal) ||
                                   !string.Equals(aprsRfMessageTemplate, rfTemplate, StringComparison.Ordinal);
            bool rfPathChanged = !string.Equals(GetSelectedAprsRfPath(), rfPath, StringComparison.Ordinal);
            bool aprsSymbolChanged = !string.Equals(selectedAprsSymbolCode, aprsSymbolCode, StringComparison.Ordinal);

            selectedGpsPort = portName;
            selectedGpsBaudRate = baudRate;
            aprsIsServer = server;
            aprsIsPort = port;
            aprsIsMessageTemplate = isTemplate;
            aprsRfMessageTemplate = rfTemplate;
            selectedAprsRfPath = rfPath;
            selectedAprsSymbolCode = aprsSymbolCode;

            // When nothing differs, the values are still assigned above, for example with a new
            // letter case of a host name, but nothing is saved or restarted.
            if (!gpsChanged && !aprsIsChanged && !templateChanged && !rfPathChanged && !aprsSymbolChanged)
                return;

            SaveGpsSettings();

            if (gpsChanged)
            {
                RestartGpsReceiver();
                UpdateGpsViewLabels();
                UpdateTncStatusLabels();
            }

            // Any change that is not a GPS change, including a path, symbol or template change, is
            // reported as an APRS-IS save.
            lastTncAction = gpsChanged ? "GPS setup saved" : "APRS-IS setup saved";
            UpdateRuntimeStatusLabels();
        }
    }
}
