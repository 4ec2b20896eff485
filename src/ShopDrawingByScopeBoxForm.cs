/*
 * Shows a dialog that gathers a name prefix, sheet code, level, scope boxes, view template, title
 * block and a create-sheet flag, and previews the view and sheet names these will produce. The
 * constructor fills the lists from the strings it is given, then restores the last saved choices
 * from a settings file in the user's application data folder, then draws the preview. Edits to the
 * text boxes, the search box, the list selection or the checkbox rebuild the preview. On a valid
 * create, the sorted scope box selection is kept in SelectedScopeBoxes, settings are saved and the
 * dialog closes with OK, after which callers read the index and text properties.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.IO;

namespace Dorridor.Views
{
    public class ShopDrawingByScopeBoxForm : Form
    {
        public TextBox txtA;
        public TextBox txtB;
        public ComboBox cmbLevel;
        public TextBox txtScopeSearch; // Search textbox
        public ListBox scopeList;
        public ComboBox cmbTemplate;
        public ComboBox cmbTitleBlock;
        public CheckBox chkCreateSheet;
        public Button btnCreate;
        public Button btnCancel;
        public ListView gridPreview;

        private List<string> _levels;
        /// <summary>
        /// Search always filters against this full list, so clearing the query brings every entry
        /// back.
        /// </summary>
        private List<string> _allScopeBoxes; // Toàn bộ danh sách ScopeBox ban đầu
        private List<string> _templates;
        private List<string> _titleBlocks;
        private string _settingsPath;

        /// <summary>
        /// These indexes match positions in the constructor's lists because LoadData adds items in
        /// their given order; -1 means nothing is selected.
        /// </summary>
        public int SelectedLevelIndex => cmbLevel.SelectedIndex;
        public int SelectedTemplateIndex => cmbTemplate.SelectedIndex;
        public int SelectedTitleBlockIndex => cmbTitleBlock.SelectedIndex;
        public bool CreateSheet => chkCreateSheet.Checked;
        public string PrefixA => txtA.Text.Trim();
        public string CodeB => txtB.Text.Trim();
        /// <summary>
        /// Stays null until a create passes validation in BtnCreate_Click.
        /// </summary>
        public List<string> SelectedScopeBoxes { get; private set; }

        public ShopDrawingByScopeBoxForm(List<string> levels, List<string> scopeBoxes, List<string> templates, List<string> titleBlocks)
        {
            _levels = levels;
            _allScopeBoxes = scopeBoxes;
            _templates = templates;
            _titleBlocks = titleBlocks;
            _settingsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Dorridor_ShopHT_Settings.json");

            InitializeComponent();
            // LoadData must run before LoadSettings, whose range checks compare saved indexes
            // against the item counts LoadData fills.
            LoadData();
            LoadSettings();
            UpdatePreview();
        }

        private void InitializeComponent()
        {
            this.Text = "Dorridor - Shop Drawing by ScopeBox";
            this.Size = new Size(1100, 750);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.StartPosition = FormStartPosition.CenterParent;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.BackColor = Color.White;
            this.Font = new Font("Segoe UI", 9.5f);

            int labelX = 30;
            int inputX = 180;
            int startY = 24;
            int stepY = 38;

            // Left side Form layout:
            // 1. Prefix A
            Label lblA = new Label { Text = "Prefix A:", Location = new Point(labelX, startY), Font = new Font(this.Font, FontStyle.Bold), AutoSize = true };
            this.Controls.Add(lblA);
            txtA = new TextBox { Location = new Point(inputX, startY - 3), Width = 250 };
            txtA.TextChanged += (s, e) => UpdatePreview();
            this.Controls.Add(txtA);

            // 2. Code B
            Label lblB = new Label { Text = "Code B:", Location = new Point(labelX, startY + stepY), Font = new Font(this.Font, FontStyle.Bold), AutoSize = true };
            this.Controls.Add(lblB);
            txtB = new TextBox { Location = new Point(inputX, startY + stepY - 3), Width = 250 };
            txtB.TextChanged += (s, e) => UpdatePreview();
            this.Controls.Add(txtB);

            // 3. Level
            Label lblLevel = new Label { Text = "Level:", Location = new Point(labelX, startY + stepY * 2), Font = new Font(this.Font, FontStyle.Bold), AutoSize = true };
            this.Controls.Add(lblLevel);
            cmbLevel = new ComboBox { Location = new Point(inputX, startY + stepY * 2 - 3), Width = 250, DropDownStyle = ComboBoxStyle.DropDownList };
            this.Controls.Add(cmbLevel);

            // 4. Search ScopeBox
            Label lblSearch = new Label { Text = "Tìm ScopeBox:", Location = new Point(labelX, startY + stepY * 3), Font = new Font(this.Font, FontStyle.Bold), AutoSize = true };
            this.Controls.Add(lblSearch);
            txtScopeSearch = new TextBox { Location = new Point(inputX, startY + stepY * 3 - 3), Width = 250 };
            txtScopeSearch.TextChanged += txtScopeSearch_TextChanged;
            this.Controls.Add(txtScopeSearch);

            // 5. ScopeBox (MultiSelect)
            Label lblScope = new Label { Text = "ScopeBox:", Location = new Point(labelX, startY + stepY * 4), Font = new Font(this.Font, FontStyle.Bold), AutoSize = true };
            this.Controls.Add(lblScope);
            scopeList = new ListBox 
            { 
                Location = new Point(inputX, startY + stepY * 4 - 3), 
                Size = new Size(250, 160), 
                SelectionMode = SelectionMode.MultiExtended 
            };
            scopeList.SelectedIndexChanged += (s, e) => UpdatePreview();
            this.Controls.Add(scopeList);

            int rowY = startY + stepY * 4 + 175;

            // 6. Template
            Label lblTemplate = new Label { Text = "View Template:", Location = new Point(labelX, rowY), Font = new Font(this.Font, FontStyle.Bold), AutoSize = true };
            this.Controls.Add(lblTemplate);
            cmbTemplate = new ComboBox { Location = new Point(inputX, rowY - 3), Width = 250, DropDownStyle = ComboBoxStyle.DropDownList };
            this.Controls.Add(cmbTemplate);

            // 7. TitleBlock
            Label lblTB = new Label { Text = "TitleBlock:", Location = new Point(labelX, rowY + stepY), Font = new Font(this.Font, FontStyle.Bold), AutoSize = true };
            this.Controls.Add(lblTB);
            cmbTitleBlock = new ComboBox { Location = new Point(inputX, rowY + stepY - 3), Width = 250, DropDownStyle = ComboBoxStyle.DropDownList };
            this.Controls.Add(cmbTitleBlock);

            // 8. Create Sheet Checkbox
            Label lblSheetStr = new Label { Text = "Tạo cả Sheet:", Location = new Point(labelX, rowY + stepY * 2), Font = new Font(this.Font, FontStyle.Bold), AutoSize = true };
            this.Controls.Add(lblSheetStr);
            chkCreateSheet = new CheckBox { Location = new Point(inputX, rowY + stepY * 2), Checked = true };
            chkCreateSheet.CheckedChanged += (s, e) => UpdatePreview();
            this.Controls.Add(chkCreateSheet);

            // 9. Action Buttons
            int btnY = rowY + stepY * 3 + 10;
            btnCreate = new Button 
            { 
                Text = "Thực thi", 
                Location = new Point(inputX, btnY), 
                Size = new Size(115, 35), 
                BackColor = Color.FromArgb(37, 99, 235), 
                ForeColor = Color.White, 
                FlatStyle = FlatStyle.Flat, 
                Cursor = Cursors.Hand,
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold)
            };
            btnCreate.FlatAppearance.BorderSize = 0;
            btnCreate.Click += BtnCreate_Click;
            this.Controls.Add(btnCreate);

            btnCancel = new Button 
            { 
                Text = "Hủy / Đóng", 
                Location = new Point(inputX + 130, btnY), 
                Size = new Size(120, 35), 
                FlatStyle = FlatStyle.Standard,
                Cursor = Cursors.Hand
            };
            btnCancel.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
            this.Controls.Add(btnCancel);

            // RIGHT SIDE - PREVIEW GRID:
            Label lblPreviewTitle = new Label { Text = "Bản vẽ sẽ được tạo (Preview List):", Location = new Point(460, startY), Font = new Font(this.Font, FontStyle.Bold), AutoSize = true };
            this.Controls.Add(lblPreviewTitle);

            gridPreview = new ListView
            {
                Location = new Point(460, startY + 25),
                Size = new Size(600, 600),
                View = View.Details,
                FullRowSelect = true,
                GridLines = true
            };
            gridPreview.Columns.Add("ScopeBox", 130);
            gridPreview.Columns.Add("Tên View mặt bằng", 180);
            gridPreview.Columns.Add("Tên Sheet bản vẽ", 180);
            gridPreview.Columns.Add("Ký hiệu Sheet", 90);
            this.Controls.Add(gridPreview);

            Label lblFooter = new Label { Text = "Dorridor Suite Tools", Location = new Point(labelX, btnY + 50), ForeColor = Color.Gray, Font = new Font("Segoe UI", 8.5f, FontStyle.Italic), AutoSize = true };
            this.Controls.Add(lblFooter);

            this.AcceptButton = btnCreate;
            this.CancelButton = btnCancel;
        }

        /// <summary>
        /// Each combo box preselects its first entry when it has any, so the index properties are
        /// not -1 unless that list was empty.
        /// </summary>
        private void LoadData()
        {
            cmbLevel.Items.Clear();
            foreach (var lv in _levels)
                cmbLevel.Items.Add(lv);
            if (cmbLevel.Items.Count > 0)
                cmbLevel.SelectedIndex = 0;

            cmbTemplate.Items.Clear();
            foreach (var t in _templates)
                cmbTemplate.Items.Add(t);
            if (cmbTemplate.Items.Count > 0)
                cmbTemplate.SelectedIndex = 0;

            cmbTitleBlock.Items.Clear();
            foreach (var tb in _titleBlocks)
                cmbTitleBlock.Items.Add(tb);
            if (cmbTitleBlock.Items.Count > 0)
                cmbTitleBlock.SelectedIndex = 0;

            FilterScopeBoxes();
        }

        private void txtScopeSearch_TextChanged(object sender, EventArgs e)
        {
            FilterScopeBoxes();
            UpdatePreview();
        }

        /// <summary>
        /// Matching is a case-insensitive substring test; rebuilding the list drops any earlier
        /// hand-made selection, and an empty query lists and selects every scope box.
        /// </summary>
        private void FilterScopeBoxes()
        {
            string query = txtScopeSearch.Text.Trim().ToLower();
            scopeList.Items.Clear();

            foreach (var sb in _allScopeBoxes)
            {
                if (string.IsNullOrEmpty(query) || sb.ToLower().Contains(query))
                {
                    scopeList.Items.Add(sb);
                }
            }

            // Chọn toàn bộ ScopeBox sau khi lọc
            for (int i = 0; i < scopeList.Items.Count; i++)
            {
                // Each SetSelected raises SelectedIndexChanged, so the preview is rebuilt once per
                // item here.
                scopeList.SetSelected(i, true);
            }
        }

        /// <summary>
        /// Rows are sorted by scope box name and numbered by sorted position: with prefix "SD",
        /// code "A" and selection Z1, B2, the rows become SD-B2 with sheet A_01, then SD-Z1 with
        /// A_02.
        /// </summary>
        private void UpdatePreview()
        {
            gridPreview.Items.Clear();
            string pA = txtA.Text.Trim();
            string pB = txtB.Text.Trim();
            // Sorting here uses the same order as BtnCreate_Click, so preview numbering matches
            // the stored selection.
            var selectedScopes = scopeList.SelectedItems.Cast<string>().OrderBy(s => s).ToList();

            for (int i = 0; i < selectedScopes.Count; i++)
            {
                string sb = selectedScopes[i];
                string viewName = $"{pA}-{sb}";
                string sheetName = viewName;
                // D2 pads to two digits, so the ninth sheet is _09 and the hundredth is _100.
                string sheetNumber = $"{pB}_{(i + 1):D2}";

                ListViewItem item = new ListViewItem(sb);
                item.SubItems.Add(viewName);
                if (chkCreateSheet.Checked)
                {
                    item.SubItems.Add(sheetName);
                    item.SubItems.Add(sheetNumber);
                }
                else
                {
                    item.SubItems.Add("N/A");
                    item.SubItems.Add("N/A");
                }
                gridPreview.Items.Add(item);
            }
        }

        /// <summary>
        /// Each failed check shows a message and returns, leaving the dialog open; the template
        /// choice is not checked.
        /// </summary>
        private void BtnCreate_Click(object sender, EventArgs e)
        {
            if (cmbLevel.SelectedIndex < 0)
            {
                MessageBox.Show("Vui lòng chọn Level.", "Thông báo", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return;
            }

            if (chkCreateSheet.Checked)
            {
                // The count test also covers an empty title block list.
                if (cmbTitleBlock.SelectedIndex < 0 || _titleBlocks.Count == 0)
                {
                    MessageBox.Show("Vui lòng chọn khung bản vẽ (TitleBlock).", "Thông báo", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    return;
                }
            }

            // Stored sorted so the caller's i-th entry lines up with preview row i and its sheet
            // number.
            SelectedScopeBoxes = scopeList.SelectedItems.Cast<string>().OrderBy(s => s).ToList();
            if (SelectedScopeBoxes.Count == 0)
            {
                MessageBox.Show("Vui lòng chọn ít nhất một ScopeBox từ danh sách.", "Thông báo", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return;
            }

            // Settings are written only on a successful create, never on cancel.
            SaveSettings();
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// The JSON is built by hand with one key per line; only double quotes in the text fields
        /// are escaped, and combo boxes are saved as indexes, so restoring them assumes the lists
        /// arrive in the same order. Any write error is swallowed.
        /// </summary>
        private void SaveSettings()
        {
            try
            {
                string json = $"{{\n" +
                              $"  \"prefix_a\": \"{txtA.Text.Trim().Replace("\"", "\\\"")}\",\n" +
                              $"  \"code_b\": \"{txtB.Text.Trim().Replace("\"", "\\\"")}\",\n" +
                              $"  \"level\": {cmbLevel.SelectedIndex},\n" +
                              $"  \"template\": {cmbTemplate.SelectedIndex},\n" +
                              $"  \"titleblock\": {cmbTitleBlock.SelectedIndex},\n" +
                              $"  \"create_sheet\": {chkCreateSheet.Checked.ToString().ToLower()}\n" +
                              $"}}";
                File.WriteAllText(_settingsPath, json);
            }
            catch { }
        }

        /// <summary>
        /// A missing or unreadable file leaves the defaults from LoadData; saved indexes outside
        /// the current list ranges are ignored.
        /// </summary>
        private void LoadSettings()
        {
            try
            {
                if (File.Exists(_settingsPath))
                {
                    string json = File.ReadAllText(_settingsPath);
                    string pA = ParseJsonVal(json, "prefix_a");
                    string pB = ParseJsonVal(json, "code_b");
                    int lvl = ParseJsonInt(json, "level");
                    int tmpl = ParseJsonInt(json, "template");
                    int tb = ParseJsonInt(json, "titleblock");
                    bool createSheet = ParseJsonBool(json, "create_sheet");

                    // Setting the text fires TextChanged, which already rebuilds the preview.
                    if (pA != null) txtA.Text = pA;
                    if (pB != null) txtB.Text = pB;
                    if (lvl >= 0 && lvl < cmbLevel.Items.Count) cmbLevel.SelectedIndex = lvl;
                    if (tmpl >= 0 && tmpl < cmbTemplate.Items.Count) cmbTemplate.SelectedIndex = tmpl;
                    if (tb >= 0 && tb < cmbTitleBlock.Items.Count) cmbTitleBlock.SelectedIndex = tb;
                    // A missing create_sheet key yields true from ParseJsonBool.
                    chkCreateSheet.Checked = createSheet;
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns null when the key, colon or a closing quote is missing; for the line "prefix_a":
        /// "A\"B", the value between the outer quotes is A\"B, returned as A"B.
        /// </summary>
        private string ParseJsonVal(string json, string key)
        {
            int keyIndex = json.IndexOf($"\"{key}\"");
            if (keyIndex == -1) return null;
            int colon = json.IndexOf(":", keyIndex);
            if (colon == -1) return null;
            // SaveSettings writes each key on its own line and escapes only the quotes inside, so
            // the value runs to the last quote on its line and only \" is turned back.
            int quote1 = json.IndexOf("\"", colon);
            if (quote1 == -1) return null;
            int lineEnd = json.IndexOf('\n', quote1);
            // With no newline after the opening quote, the search for the closing quote starts
            // from the end of the text.
            int quote2 = json.LastIndexOf('"', lineEnd == -1 ? json.Length - 1 : lineEnd);
            if (quote2 <= quote1) return null;
            return json.Substring(quote1 + 1, quote2 - quote1 - 1).Replace("\\\"", "\"");
        }

        /// <summary>
        /// Reads the text between the colon and the next comma or closing brace, so "level": 2,
        /// gives 2; a missing key or non-number gives -1, which LoadSettings' range checks reject.
        /// </summary>
        private int ParseJsonInt(string json, string key)
        {
            int keyIndex = json.IndexOf($"\"{key}\"");
            if (keyIndex == -1) return -1;
            int colon = json.IndexOf(":", keyIndex);
            if (colon == -1) return -1;
            int comma = json.IndexOf(",", colon);
            if (comma == -1) comma = json.IndexOf("}", colon);
            if (comma == -1) return -1;
            string val = json.Substring(colon + 1, comma - colon - 1).Trim();
            if (int.TryParse(val, out int res)) return res;
            return -1;
        }

        /// <summary>
        /// A missing key, colon or end marker defaults to true; any value other than true, ignoring
        /// case, gives false.
        /// </summary>
        private bool ParseJsonBool(string json, string key)
        {
            int keyIndex = json.IndexOf($"\"{key}\"");
            if (keyIndex == -1) return true;
            int colon = json.IndexOf(":", keyIndex);
            if (colon == -1) return true;
            int comma = json.IndexOf(",", colon);
            if (comma == -1) comma = json.IndexOf("}", colon);
            if (comma == -1) return true;
            string val = json.Substring(colon + 1, comma - colon - 1).Trim().ToLower();
            return val == "true";
        }
    }
}
