/*
 * Shows ceiling match results prepared by the caller as grid rows, each with a checkbox, and
 * reports how many matched CAD text. The form changes only IsSelected on the passed objects.
 * Update copies each row's checkbox back into the result held in that row's Tag and closes with
 * OK, while Cancel closes without copying.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Color = System.Drawing.Color;
using Form = System.Windows.Forms.Form;
using Point = System.Drawing.Point;

namespace Dorridor.Views
{
    /// <summary>
    /// Heights are in millimetres. ProposedHeightOffsetMm is only displayed when IsMatched is true.
    /// </summary>
    public class CeilingMatchResult
    {
        public Ceiling CeilingElement { get; set; }
        public long ElementId { get; set; }
        public string FamilyAndTypeName { get; set; }
        public double CurrentHeightOffsetMm { get; set; }
        public double ProposedHeightOffsetMm { get; set; }
        public string MatchedTextValue { get; set; }
        public bool IsMatched { get; set; }
        public bool IsSelected { get; set; }
    }

    public class UpdateCeilingHeightByCadForm : Form
    {
        private DataGridView _gridCeilings;
        private Button _btnUpdate;
        private Button _btnCancel;
        private Label _lblSummary;

        // One bold font for every matched row, shared by each opening of the dialog.
        private static readonly Font MatchedFont = new Font("Segoe UI", 9.5F, FontStyle.Bold);

        /// <summary>
        /// This is the caller's own list instance, so selection changes made on Update are visible
        /// to the caller.
        /// </summary>
        public List<CeilingMatchResult> CeilingsData { get; private set; }

        public UpdateCeilingHeightByCadForm(List<CeilingMatchResult> data)
        {
            CeilingsData = data;
            InitializeComponent();
            PopulateGrid();
        }

        private void InitializeComponent()
        {
            this.Text = "Dorridor - Cập nhật cao độ trần theo CAD Link";
            this.Size = new Size(800, 550);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.StartPosition = FormStartPosition.CenterParent;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.BackColor = Color.White;
            this.Font = new Font("Segoe UI", 9.5F);

            // Summary Label
            _lblSummary = new Label
            {
                Location = new Point(16, 12),
                Width = 750,
                Height = 35,
                Font = new Font(Font, FontStyle.Bold),
                Text = "Đang phân tích các đối tượng Trần trong View..."
            };
            this.Controls.Add(_lblSummary);

            // DataGridView
            _gridCeilings = new DataGridView
            {
                Location = new Point(16, 50),
                Size = new Size(752, 380),
                AllowUserToAddRows = false,
                RowHeadersVisible = false,
                BackgroundColor = Color.White,
                BorderStyle = BorderStyle.Fixed3D,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
            };
            this.Controls.Add(_gridCeilings);

            // Checkbox Column
            DataGridViewCheckBoxColumn checkCol = new DataGridViewCheckBoxColumn { Name = "Select", HeaderText = "Chọn", Width = 50 };
            _gridCeilings.Columns.Add(checkCol);

            _gridCeilings.Columns.Add("ElementId", "ID đối tượng");
            _gridCeilings.Columns["ElementId"].ReadOnly = true;
            _gridCeilings.Columns["ElementId"].Width = 100;

            _gridCeilings.Columns.Add("TypeName", "Kiểu trần (Family/Type)");
            _gridCeilings.Columns["TypeName"].ReadOnly = true;
            _gridCeilings.Columns["TypeName"].Width = 220;

            _gridCeilings.Columns.Add("Current", "Cao độ hiện tại (mm)");
            _gridCeilings.Columns["Current"].ReadOnly = true;
            _gridCeilings.Columns["Current"].Width = 130;

            _gridCeilings.Columns.Add("Proposed", "Cao độ CAD nhận diện (mm)");
            _gridCeilings.Columns["Proposed"].ReadOnly = true;
            _gridCeilings.Columns["Proposed"].Width = 150;

            _gridCeilings.Columns.Add("Status", "Trạng thái");
            _gridCeilings.Columns["Status"].ReadOnly = true;
            _gridCeilings.Columns["Status"].Width = 100;

            // Buttons
            _btnUpdate = new Button
            {
                Text = "Cập nhật",
                Location = new Point(16, 450),
                Size = new Size(120, 36),
                BackColor = Color.FromArgb(37, 99, 235),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand,
                Font = new Font("Segoe UI", 9.5F, FontStyle.Bold)
            };
            _btnUpdate.FlatAppearance.BorderSize = 0;
            _btnUpdate.Click += BtnUpdate_Click;
            this.Controls.Add(_btnUpdate);

            _btnCancel = new Button
            {
                Text = "Hủy / Đóng",
                Location = new Point(150, 450),
                Size = new Size(120, 36),
                FlatStyle = FlatStyle.Standard,
                Cursor = Cursors.Hand
            };
            _btnCancel.Click += (s, e) => { this.DialogResult = DialogResult.Cancel; this.Close(); };
            this.Controls.Add(_btnCancel);

            // Credits
            Label lblCredit = new Label
            {
                Text = "Dorridor Suite Tools",
                Location = new Point(16, 492),
                ForeColor = Color.Gray,
                Font = new Font("Segoe UI", 8F, FontStyle.Italic),
                AutoSize = true
            };
            this.Controls.Add(lblCredit);

            // Bind Enter / Esc key
            this.AcceptButton = _btnUpdate;
            this.CancelButton = _btnCancel;
        }

        /// <summary>
        /// Heights are rounded to whole millimetres with "F0", so 2749.6 shows as "2750". Update
        /// stays disabled when nothing matched.
        /// </summary>
        private void PopulateGrid()
        {
            _gridCeilings.Rows.Clear();
            int matchedCount = 0;

            foreach (var res in CeilingsData)
            {
                string statusStr = res.IsMatched ? "OK" : "Không tìm thấy text";
                string proposedStr = res.IsMatched ? res.ProposedHeightOffsetMm.ToString("F0") : "N/A";

                int rowIdx = _gridCeilings.Rows.Add(
                    res.IsSelected,
                    res.ElementId,
                    res.FamilyAndTypeName,
                    res.CurrentHeightOffsetMm.ToString("F0"),
                    proposedStr,
                    statusStr
                );
                // The Tag lets BtnUpdate_Click find each row's result even if the grid is
                // re-sorted.
                _gridCeilings.Rows[rowIdx].Tag = res;

                if (res.IsMatched)
                {
                    matchedCount++;
                    _gridCeilings.Rows[rowIdx].Cells["Proposed"].Style.ForeColor = Color.Blue;
                    _gridCeilings.Rows[rowIdx].Cells["Proposed"].Style.Font = MatchedFont;
                }
                else
                {
                    _gridCeilings.Rows[rowIdx].Cells["Status"].Style.ForeColor = Color.Gray;
                }
            }

            _lblSummary.Text = $"Đã quét được {CeilingsData.Count} đối tượng Trần. Tìm thấy cao độ tương ứng trong CAD cho {matchedCount} trần.";
            _btnUpdate.Enabled = matchedCount > 0;
        }

        private void BtnUpdate_Click(object sender, EventArgs e)
        {
            // Sync selected state
            for (int i = 0; i < _gridCeilings.Rows.Count; i++)
            {
                // A null cell value converts to false, so a row never ticked counts as unselected.
                bool isChecked = Convert.ToBoolean(_gridCeilings.Rows[i].Cells["Select"].Value);
                var res = _gridCeilings.Rows[i].Tag as CeilingMatchResult;
                if (res != null) res.IsSelected = isChecked;
            }
            this.DialogResult = DialogResult.OK;
            this.Close();
        }
    }
}
