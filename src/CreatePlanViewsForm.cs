/*
 * A modal dialog that lists level and template names as grid rows, each checked at first, and also
 * asks for a phase, a floor type and an area. On OK it copies the checked names and inputs into
 * the public properties, checks that they are filled, saves the last phase, type and area to a
 * small JSON file, and closes with DialogResult.OK. The constructor builds the controls before
 * loading settings, because loading writes into the combos and text box.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Drawing;

namespace Dorridor.Views
{
    public class CreatePlanViewsForm : Form
    {
        private DataGridView _gridLevels;
        private DataGridView _gridTemplates;
        private ComboBox _comboPhase;
        private ComboBox _comboFloorType;
        private TextBox _txtArea;
        private Button _btnOK;
        private Button _btnCancel;

        private List<string> _levels;
        private List<string> _templates;
        private string _settingsPath;

        public List<string> SelectedLevels { get; private set; }
        public List<string> SelectedTemplates { get; private set; }
        public string Phase { get; private set; }
        public string FloorType { get; private set; }
        public string Area { get; private set; }

        public CreatePlanViewsForm(List<string> levels, List<string> templates)
        {
            _levels = levels;
            _templates = templates;
            // This path in the user's roaming application data folder is shared by SaveSettings
            // and LoadSettings.
            _settingsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Dorridor_CreateViews_Settings.json");

            InitializeComponent();
            // If the file is missing or unreadable, the defaults stay: the first combo item and an
            // empty area.
            LoadSettings();
        }

        private void InitializeComponent()
        {
            Text = "Dorridor - Tạo mặt bằng hàng loạt";
            Size = new Size(950, 700);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            BackColor = Color.White;
            Font = new Font("Segoe UI", 9.5f);

            // Left panel (Levels)
            var panelLevels = new Panel
            {
                Location = new Point(16, 16),
                Size = new Size(440, 480),
                BackColor = Color.FromArgb(245, 247, 250)
            };
            Controls.Add(panelLevels);

            var lblLevels = new Label
            {
                Text = "Danh sách Level",
                Location = new Point(10, 10),
                Font = new Font("Segoe UI", 10, FontStyle.Bold),
                AutoSize = true
            };
            panelLevels.Controls.Add(lblLevels);

            _gridLevels = new DataGridView
            {
                Location = new Point(10, 35),
                Size = new Size(420, 390),
                AllowUserToAddRows = false,
                RowHeadersVisible = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                BackgroundColor = Color.White,
                BorderStyle = BorderStyle.None
            };
            panelLevels.Controls.Add(_gridLevels);
            _gridLevels.Columns.Add("Level", "Level");
            var colSelLevel = new DataGridViewCheckBoxColumn { Name = "Select", HeaderText = "Chọn", Width = 50 };
            _gridLevels.Columns.Add(colSelLevel);

            foreach (var lvl in _levels)
            {
                _gridLevels.Rows.Add(lvl, true);
            }

            var btnSelectAllLevels = new Button
            {
                Text = "Chọn tất cả",
                Location = new Point(10, 435),
                Size = new Size(100, 30)
            };
            btnSelectAllLevels.Click += (s, e) => ToggleGridRows(_gridLevels, true);
            panelLevels.Controls.Add(btnSelectAllLevels);

            var btnDeselectAllLevels = new Button
            {
                Text = "Bỏ chọn",
                Location = new Point(120, 435),
                Size = new Size(100, 30)
            };
            btnDeselectAllLevels.Click += (s, e) => ToggleGridRows(_gridLevels, false);
            panelLevels.Controls.Add(btnDeselectAllLevels);

            // Right panel (Templates)
            var panelTemplates = new Panel
            {
                Location = new Point(478, 16),
                Size = new Size(440, 480),
                BackColor = Color.FromArgb(245, 247, 250)
            };
            Controls.Add(panelTemplates);

            var lblTemplates = new Label
            {
                Text = "Danh sách View Template (Mặt bằng)",
                Location = new Point(10, 10),
                Font = new Font("Segoe UI", 10, FontStyle.Bold),
                AutoSize = true
            };
            panelTemplates.Controls.Add(lblTemplates);

            _gridTemplates = new DataGridView
            {
                Location = new Point(10, 35),
                Size = new Size(420, 390),
                AllowUserToAddRows = false,
                RowHeadersVisible = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                BackgroundColor = Color.White,
                BorderStyle = BorderStyle.None
            };
            panelTemplates.Controls.Add(_gridTemplates);
            _gridTemplates.Columns.Add("Template", "View Template");
            var colSelTemp = new DataGridViewCheckBoxColumn { Name = "Select", HeaderText = "Chọn", Width = 50 };
            _gridTemplates.Columns.Add(colSelTemp);

            foreach (var template in _templates)
            {
                _gridTemplates.Rows.Add(template, true);
            }

            var btnSelectAllTemps = new Button
            {
                Text = "Chọn tất cả",
                Location = new Point(10, 435),
                Size = new Size(100, 30)
            };
            btnSelectAllTemps.Click += (s, e) => ToggleGridRows(_gridTemplates, true);
            panelTemplates.Controls.Add(btnSelectAllTemps);

            var btnDeselectAllTemps = new Button
            {
                Text = "Bỏ chọn",
                Location = new Point(120, 435),
                Size = new Size(100, 30)
            };
            btnDeselectAllTemps.Click += (s, e) => ToggleGridRows(_gridTemplates, false);
            panelTemplates.Controls.Add(btnDeselectAllTemps);

            // Bottom inputs
            int startY = 515;

            var lblPhase = new Label
            {
                Text = "Phase (A):",
                Location = new Point(16, startY + 4),
                AutoSize = true,
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold)
            };
            Controls.Add(lblPhase);

            _comboPhase = new ComboBox
            {
                Location = new Point(100, startY),
                Width = 120,
                DropDownStyle = ComboBoxStyle.DropDownList
            };
            _comboPhase.Items.AddRange(new string[] { "BD", "TD", "ED" });
            _comboPhase.SelectedIndex = 0;
            Controls.Add(_comboPhase);

            var lblFloorType = new Label
            {
                Text = "Loại (B):",
                Location = new Point(240, startY + 4),
                AutoSize = true,
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold)
            };
            Controls.Add(lblFloorType);

            _comboFloorType = new ComboBox
            {
                Location = new Point(310, startY),
                Width = 100,
                DropDownStyle = ComboBoxStyle.DropDownList
            };
            _comboFloorType.Items.AddRange(new string[] { "SP", "FP" });
            _comboFloorType.SelectedIndex = 0;
            Controls.Add(_comboFloorType);

            var lblArea = new Label
            {
                Text = "Khu vực (C):",
                Location = new Point(440, startY + 4),
                AutoSize = true,
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold)
            };
            Controls.Add(lblArea);

            _txtArea = new TextBox
            {
                Location = new Point(530, startY),
                Width = 150
            };
            Controls.Add(_txtArea);

            // Bottom buttons
            _btnOK = new Button
            {
                Text = "Thực thi",
                Location = new Point(16, 570),
                Size = new Size(120, 40),
                BackColor = Color.FromArgb(37, 99, 235),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand,
                Font = new Font("Segoe UI", 10, FontStyle.Bold)
            };
            _btnOK.FlatAppearance.BorderSize = 0;
            _btnOK.Click += BtnOK_Click;
            Controls.Add(_btnOK);

            _btnCancel = new Button
            {
                Text = "Hủy",
                Location = new Point(150, 570),
                Size = new Size(120, 40),
                FlatStyle = FlatStyle.Standard,
                Cursor = Cursors.Hand,
                Font = new Font("Segoe UI", 10, FontStyle.Regular)
            };
            _btnCancel.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
            Controls.Add(_btnCancel);

            var lblCopyright = new Label
            {
                Text = "Dorridor Suite Tools",
                Location = new Point(16, 625),
                ForeColor = Color.Gray,
                Font = new Font("Segoe UI", 8.5f, FontStyle.Italic),
                AutoSize = true
            };
            Controls.Add(lblCopyright);

            AcceptButton = _btnOK;
            CancelButton = _btnCancel;
        }

        /// <summary>
        /// Sets the "Select" checkbox on every row; the select-all and deselect buttons of both
        /// grids use it.
        /// </summary>
        private void ToggleGridRows(DataGridView grid, bool val)
        {
            foreach (DataGridViewRow row in grid.Rows)
            {
                row.Cells["Select"].Value = val;
            }
        }

        private void BtnOK_Click(object sender, EventArgs e)
        {
            SelectedLevels = new List<string>();
            foreach (DataGridViewRow row in _gridLevels.Rows)
            {
                // A null checkbox value converts to false, so an unset cell counts as unchecked.
                if (Convert.ToBoolean(row.Cells["Select"].Value))
                {
                    SelectedLevels.Add(row.Cells[0].Value.ToString());
                }
            }

            SelectedTemplates = new List<string>();
            foreach (DataGridViewRow row in _gridTemplates.Rows)
            {
                if (Convert.ToBoolean(row.Cells["Select"].Value))
                {
                    SelectedTemplates.Add(row.Cells[0].Value.ToString());
                }
            }

            // When a check fails, the dialog stays open. SelectedLevels and SelectedTemplates may
            // already be refilled, but Phase, FloorType and Area keep their old values.
            if (SelectedLevels.Count == 0 || SelectedTemplates.Count == 0)
            {
                MessageBox.Show("Vui lòng chọn ít nhất một Level và một View Template.", "Thông báo", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            if (string.IsNullOrEmpty(_txtArea.Text.Trim()))
            {
                MessageBox.Show("Vui lòng nhập tên Khu vực (C).", "Thông báo", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // SelectedItem is not null here, since both combos are DropDownList and start at index
            // 0.
            Phase = _comboPhase.SelectedItem.ToString();
            FloorType = _comboFloorType.SelectedItem.ToString();
            Area = _txtArea.Text.Trim();

            // Settings are written only on a successful OK; Cancel saves nothing.
            SaveSettings();
            DialogResult = DialogResult.OK;
            Close();
        }

        private void SaveSettings()
        {
            try
            {
                // Only the area is escaped (backslash, then quote), so ParseJsonVal can read it
                // back. Phase and type come from fixed lists without such characters.
                string json = $@"{{
  ""last_phase"": ""{_comboPhase.SelectedItem}"",
  ""last_floor_type"": ""{_comboFloorType.SelectedItem}"",
  ""last_area"": ""{_txtArea.Text.Trim().Replace("\\", "\\\\").Replace("\"", "\\\"")}""
}}";
                // Any write error is caught and ignored, so the dialog still closes with OK.
                File.WriteAllText(_settingsPath, json);
            }
            catch { }
        }

        private void LoadSettings()
        {
            try
            {
                if (File.Exists(_settingsPath))
                {
                    string json = File.ReadAllText(_settingsPath);
                    // Simple JSON extraction without 3rd party package dependencies
                    string phase = ParseJsonVal(json, "last_phase");
                    string floorType = ParseJsonVal(json, "last_floor_type");
                    string area = ParseJsonVal(json, "last_area");

                    // A saved value is applied only if it is one of the combo's items.
                    if (!string.IsNullOrEmpty(phase) && _comboPhase.Items.Contains(phase))
                        _comboPhase.SelectedItem = phase;
                    if (!string.IsNullOrEmpty(floorType) && _comboFloorType.Items.Contains(floorType))
                        _comboFloorType.SelectedItem = floorType;
                    if (!string.IsNullOrEmpty(area))
                        _txtArea.Text = area;
                }
            }
            catch { }
        }

        /// <summary>
        /// Finds the quoted key, then the next colon, then the next quote, and reads up to the next
        /// unescaped quote. A backslash keeps the following character as it is, so "last_area":
        /// "A\"1" gives A"1. It returns null if the key, colon or opening quote is missing, or if
        /// the string never closes.
        /// </summary>
        private string ParseJsonVal(string json, string key)
        {
            int keyIdx = json.IndexOf($"\"{key}\"");
            if (keyIdx == -1) return null;
            int colonIdx = json.IndexOf(":", keyIdx);
            if (colonIdx == -1) return null;
            int startQuote = json.IndexOf("\"", colonIdx);
            if (startQuote == -1) return null;
            var value = new StringBuilder();
            for (int i = startQuote + 1; i < json.Length; i++)
            {
                char ch = json[i];
                if (ch == '"') return value.ToString();
                if (ch == '\\' && i + 1 < json.Length) ch = json[++i];
                value.Append(ch);
            }
            return null;
        }
    }
}
