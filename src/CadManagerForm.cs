/*
 * Shows the CAD link and import records of a Revit document in a searchable grid, lets the user
 * jump to one record's element, and deletes the checked records' elements in one transaction.
 * LoadData fills _allCadFiles from CadManagerCommand.GetCadFiles, and ApplyFilter rebuilds the
 * grid rows from that list whenever the search text changes. Each row's Tag holds its CadModel, so
 * checkbox edits write back to the model and the other handlers can find the record behind a row.
 * After a delete the list is reloaded, and a successful navigation closes the form.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Dorridor.Commands;
using View = Autodesk.Revit.DB.View;

namespace Dorridor.Views
{
    public class CadManagerForm : Form
    {
        private UIDocument _uidoc;
        private Document _doc;
        /// <summary>
        /// The unfiltered list: the filter and the summary both read it, and because rows are
        /// rebuilt from each model's IsSelected, a checked record stays checked after the search
        /// text changes.
        /// </summary>
        private List<CadModel> _allCadFiles;

        private DataGridView _grid;
        private TextBox _txtSearch;
        private Button _btnGoToView;
        private Button _btnDelete;
        private Button _btnRefresh;
        private Button _btnClose;
        private CheckBox _chkSelectAll;
        private Label _lblSummary;

        // One bold font for every link row: the grid is rebuilt on each search keystroke.
        private static readonly Font LinkFont = new Font("Segoe UI", 9.5F, FontStyle.Bold);

        public CadManagerForm(UIDocument uidoc, Document doc)
        {
            _uidoc = uidoc;
            _doc = doc;

            // Must run before LoadData, because ApplyFilter reads _txtSearch and _grid.
            InitializeComponent();
            LoadData();
        }

        private void InitializeComponent()
        {
            this.Text = "Dorridor - Quản lý bản vẽ CAD Links / Imports";
            this.Size = new Size(1100, 650);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.BackColor = Color.FromArgb(245, 246, 248);
            this.Font = new Font("Segoe UI", 9.5F, FontStyle.Regular, GraphicsUnit.Point);
            this.ShowIcon = false;
            this.MinimizeBox = false;

            // Panel tiêu đề
            Panel panelHeader = new Panel();
            panelHeader.BackColor = Color.FromArgb(41, 128, 185);
            panelHeader.Dock = DockStyle.Top;
            panelHeader.Height = 65;

            Label lblTitle = new Label();
            lblTitle.Text = "QUẢN LÝ BẢN VẼ CAD LINKS / IMPORTS";
            lblTitle.ForeColor = Color.White;
            lblTitle.Font = new Font("Segoe UI", 13F, FontStyle.Bold);
            lblTitle.Location = new Point(20, 18);
            lblTitle.AutoSize = true;
            panelHeader.Controls.Add(lblTitle);

            // Panel thanh tìm kiếm
            Panel panelSearch = new Panel();
            panelSearch.Dock = DockStyle.Top;
            panelSearch.Height = 50;
            panelSearch.BackColor = Color.FromArgb(235, 237, 240);

            Label lblSearch = new Label();
            lblSearch.Text = "Tìm kiếm nhanh:";
            lblSearch.Font = new Font("Segoe UI", 9.5F, FontStyle.Bold);
            lblSearch.Location = new Point(20, 15);
            lblSearch.AutoSize = true;

            _txtSearch = new TextBox();
            _txtSearch.Location = new Point(140, 12);
            _txtSearch.Width = 350;
            _txtSearch.TextChanged += TxtSearch_TextChanged;

            _chkSelectAll = new CheckBox();
            _chkSelectAll.Text = "Chọn tất cả";
            _chkSelectAll.Location = new Point(510, 14);
            _chkSelectAll.AutoSize = true;
            _chkSelectAll.CheckedChanged += ChkSelectAll_CheckedChanged;

            _lblSummary = new Label();
            _lblSummary.Location = new Point(650, 15);
            _lblSummary.AutoSize = true;
            _lblSummary.ForeColor = Color.FromArgb(44, 62, 80);
            _lblSummary.Font = new Font("Segoe UI", 9.5F, FontStyle.Italic);

            panelSearch.Controls.Add(lblSearch);
            panelSearch.Controls.Add(_txtSearch);
            panelSearch.Controls.Add(_chkSelectAll);
            panelSearch.Controls.Add(_lblSummary);

            // Panel Button dưới cùng
            Panel panelButtons = new Panel();
            panelButtons.Dock = DockStyle.Bottom;
            panelButtons.Height = 60;
            // The panel takes the form's width before the Close button is anchored to its right edge.
            panelButtons.Width = this.ClientSize.Width;
            panelButtons.BackColor = Color.FromArgb(235, 237, 240);

            _btnGoToView = new Button();
            _btnGoToView.Text = "Tìm tới View chứa CAD";
            _btnGoToView.Location = new Point(20, 12);
            _btnGoToView.Size = new Size(180, 35);
            _btnGoToView.BackColor = Color.FromArgb(52, 152, 219);
            _btnGoToView.ForeColor = Color.White;
            _btnGoToView.FlatStyle = FlatStyle.Flat;
            _btnGoToView.FlatAppearance.BorderSize = 0;
            _btnGoToView.Font = new Font("Segoe UI", 9.5F, FontStyle.Bold);
            _btnGoToView.Click += BtnGoToView_Click;

            _btnDelete = new Button();
            _btnDelete.Text = "Xóa CAD đã chọn";
            _btnDelete.Location = new Point(210, 12);
            _btnDelete.Size = new Size(150, 35);
            _btnDelete.BackColor = Color.FromArgb(231, 76, 60);
            _btnDelete.ForeColor = Color.White;
            _btnDelete.FlatStyle = FlatStyle.Flat;
            _btnDelete.FlatAppearance.BorderSize = 0;
            _btnDelete.Font = new Font("Segoe UI", 9.5F, FontStyle.Bold);
            _btnDelete.Click += BtnDelete_Click;

            _btnRefresh = new Button();
            _btnRefresh.Text = "Làm mới";
            _btnRefresh.Location = new Point(370, 12);
            _btnRefresh.Size = new Size(100, 35);
            _btnRefresh.BackColor = Color.FromArgb(46, 204, 113);
            _btnRefresh.ForeColor = Color.White;
            _btnRefresh.FlatStyle = FlatStyle.Flat;
            _btnRefresh.FlatAppearance.BorderSize = 0;
            _btnRefresh.Font = new Font("Segoe UI", 9.5F, FontStyle.Bold);
            _btnRefresh.Click += BtnRefresh_Click;

            _btnClose = new Button();
            _btnClose.Text = "Đóng";
            _btnClose.Location = new Point(960, 12);
            _btnClose.Size = new Size(100, 35);
            _btnClose.BackColor = Color.FromArgb(127, 140, 141);
            _btnClose.ForeColor = Color.White;
            _btnClose.FlatStyle = FlatStyle.Flat;
            _btnClose.FlatAppearance.BorderSize = 0;
            _btnClose.Font = new Font("Segoe UI", 9.5F, FontStyle.Bold);
            _btnClose.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            _btnClose.Click += (s, e) => this.Close();

            panelButtons.Controls.Add(_btnGoToView);
            panelButtons.Controls.Add(_btnDelete);
            panelButtons.Controls.Add(_btnRefresh);
            panelButtons.Controls.Add(_btnClose);

            // DataGridView
            _grid = new DataGridView();
            _grid.Dock = DockStyle.Fill;
            _grid.AllowUserToAddRows = false;
            _grid.AllowUserToDeleteRows = false;
            _grid.BackgroundColor = Color.White;
            _grid.BorderStyle = BorderStyle.None;
            _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            _grid.MultiSelect = false;
            _grid.RowHeadersVisible = false;
            _grid.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(240, 244, 248);
            _grid.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(44, 62, 80);
            _grid.ColumnHeadersDefaultCellStyle.ForeColor = Color.White;
            _grid.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI", 9.5F, FontStyle.Bold);
            _grid.EnableHeadersVisualStyles = false;
            _grid.RowTemplate.Height = 28;

            // Thêm cột cho Grid
            DataGridViewCheckBoxColumn colCheck = new DataGridViewCheckBoxColumn();
            colCheck.HeaderText = "Chọn";
            colCheck.DataPropertyName = "IsSelected";
            colCheck.Width = 50;
            _grid.Columns.Add(colCheck);

            DataGridViewTextBoxColumn colId = new DataGridViewTextBoxColumn();
            colId.HeaderText = "ID";
            colId.DataPropertyName = "ElementId";
            colId.Width = 80;
            colId.ReadOnly = true;
            _grid.Columns.Add(colId);

            DataGridViewTextBoxColumn colName = new DataGridViewTextBoxColumn();
            colName.HeaderText = "Tên File CAD";
            colName.DataPropertyName = "Name";
            colName.Width = 200;
            colName.ReadOnly = true;
            _grid.Columns.Add(colName);

            DataGridViewTextBoxColumn colType = new DataGridViewTextBoxColumn();
            colType.HeaderText = "Kiểu";
            colType.DataPropertyName = "Type";
            colType.Width = 120;
            colType.ReadOnly = true;
            _grid.Columns.Add(colType);

            DataGridViewTextBoxColumn colViewSpecific = new DataGridViewTextBoxColumn();
            colViewSpecific.HeaderText = "Phạm vi hiển thị";
            colViewSpecific.DataPropertyName = "ViewSpecificText";
            colViewSpecific.Width = 130;
            colViewSpecific.ReadOnly = true;
            _grid.Columns.Add(colViewSpecific);

            DataGridViewTextBoxColumn colOwner = new DataGridViewTextBoxColumn();
            colOwner.HeaderText = "View chứa";
            colOwner.DataPropertyName = "OwnerViewName";
            colOwner.Width = 200;
            colOwner.ReadOnly = true;
            _grid.Columns.Add(colOwner);

            DataGridViewTextBoxColumn colPath = new DataGridViewTextBoxColumn();
            colPath.HeaderText = "Đường dẫn file CAD";
            colPath.DataPropertyName = "FilePath";
            colPath.Width = 300;
            colPath.ReadOnly = true;
            _grid.Columns.Add(colPath);

            DataGridViewTextBoxColumn colCreator = new DataGridViewTextBoxColumn();
            colCreator.HeaderText = "Người chèn";
            colCreator.DataPropertyName = "CreatorName";
            colCreator.Width = 150;
            colCreator.ReadOnly = true;
            _grid.Columns.Add(colCreator);

            DataGridViewTextBoxColumn colCreationDate = new DataGridViewTextBoxColumn();
            colCreationDate.HeaderText = "Ngày tạo file CAD";
            colCreationDate.DataPropertyName = "CadCreationDate";
            colCreationDate.Width = 150;
            colCreationDate.ReadOnly = true;
            _grid.Columns.Add(colCreationDate);

            DataGridViewTextBoxColumn colModDate = new DataGridViewTextBoxColumn();
            colModDate.HeaderText = "Ngày sửa file CAD";
            colModDate.DataPropertyName = "CadModificationDate";
            colModDate.Width = 150;
            colModDate.ReadOnly = true;
            _grid.Columns.Add(colModDate);

            _grid.CellContentClick += Grid_CellContentClick;
            _grid.CellDoubleClick += Grid_CellDoubleClick;

            this.Controls.Add(_grid);
            this.Controls.Add(panelSearch);
            this.Controls.Add(panelHeader);
            this.Controls.Add(panelButtons);
        }

        private void LoadData()
        {
            _allCadFiles = CadManagerCommand.GetCadFiles(_doc);
            ApplyFilter();
        }

        private void ApplyFilter()
        {
            // Both the search text and the fields are lower-cased, so the match ignores case:
            // "DWG" finds "plan.dwg". An empty or all-space search shows every record.
            string search = _txtSearch.Text.ToLower().Trim();
            List<CadModel> filtered = _allCadFiles;

            if (!string.IsNullOrEmpty(search))
            {
                filtered = _allCadFiles.Where(c =>
                    c.Name.ToLower().Contains(search) ||
                    c.FilePath.ToLower().Contains(search) ||
                    c.OwnerViewName.ToLower().Contains(search) ||
                    c.CreatorName.ToLower().Contains(search)
                ).ToList();
            }

            _grid.DataSource = null;
            _grid.Rows.Clear();

            foreach (var cad in filtered)
            {
                // Values are passed by position, so their order must match the column order built
                // in InitializeComponent.
                int rowIndex = _grid.Rows.Add(
                    cad.IsSelected,
                    cad.ElementId,
                    cad.Name,
                    cad.Type,
                    cad.ViewSpecificText,
                    cad.OwnerViewName,
                    cad.FilePath,
                    cad.CreatorName,
                    cad.CadCreationDate,
                    cad.CadModificationDate
                );

                // Every handler that acts on a row gets its CadModel from this Tag.
                _grid.Rows[rowIndex].Tag = cad;

                // Cell 3 is the type column: types containing "Link" show in bold blue, all others
                // in orange.
                if (cad.Type.Contains("Link"))
                {
                    _grid.Rows[rowIndex].Cells[3].Style.ForeColor = Color.Blue;
                    _grid.Rows[rowIndex].Cells[3].Style.Font = LinkFont;
                }
                else
                {
                    _grid.Rows[rowIndex].Cells[3].Style.ForeColor = Color.DarkOrange;
                }
            }

            // Counts come from the whole list, not from the filtered rows. A type that contains
            // neither "Link" nor "Import" adds only to the total.
            _lblSummary.Text = $"Tổng số bản vẽ: {_allCadFiles.Count} (Link: {_allCadFiles.Count(c => c.Type.Contains("Link"))}, Import: {_allCadFiles.Count(c => c.Type.Contains("Import"))})";
        }

        private void TxtSearch_TextChanged(object sender, EventArgs e)
        {
            ApplyFilter();
        }

        private void ChkSelectAll_CheckedChanged(object sender, EventArgs e)
        {
            bool checkedState = _chkSelectAll.Checked;
            // Only the rows the filter currently shows are changed, so hidden records keep their
            // own flags.
            foreach (DataGridViewRow row in _grid.Rows)
            {
                row.Cells[0].Value = checkedState;
                if (row.Tag is CadModel cad)
                {
                    cad.IsSelected = checkedState;
                }
            }
        }

        private void Grid_CellContentClick(object sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex >= 0 && e.ColumnIndex == 0)
            {
                // Commits the checkbox's pending edit into Cells[0].Value; without this the next
                // read gets the value from before the click.
                _grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
                DataGridViewRow row = _grid.Rows[e.RowIndex];
                if (row.Tag is CadModel cad)
                {
                    cad.IsSelected = (bool)row.Cells[0].Value;
                }
            }
        }

        private void Grid_CellDoubleClick(object sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex >= 0)
            {
                NavigateToSelectedCadRow(e.RowIndex);
            }
        }

        private void BtnGoToView_Click(object sender, EventArgs e)
        {
            if (_grid.CurrentRow != null && _grid.CurrentRow.Index >= 0)
            {
                NavigateToSelectedCadRow(_grid.CurrentRow.Index);
            }
            else
            {
                MessageBox.Show("Vui lòng chọn một bản vẽ CAD trong bảng.", "Thông báo", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        private void NavigateToSelectedCadRow(int rowIndex)
        {
            DataGridViewRow row = _grid.Rows[rowIndex];
            if (row.Tag is CadModel cad)
            {
                // Looks the element up again by id. If it no longer exists or is not an
                // ImportInstance, nothing happens and no message is shown.
                Element el = _doc.GetElement(ElementIdFactory.Create(cad.ElementId));
                if (el is ImportInstance instance)
                {
                    try
                    {
                        // A view-specific instance is only visible in its owner view, so that view
                        // is made active first; other instances are shown from the current view.
                        if (instance.ViewSpecific)
                        {
                            View ownerView = _doc.GetElement(instance.OwnerViewId) as View;
                            if (ownerView != null)
                            {
                                _uidoc.ActiveView = ownerView;
                            }
                        }

                        // Phóng to và chọn nó trong View
                        _uidoc.ShowElements(instance);
                        // The form closes only after ShowElements succeeds; if an exception is
                        // thrown, the error dialog opens and the form stays open.
                        this.Close();
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show($"Không thể chuyển tới View chứa bản vẽ này: {ex.Message}", "Lỗi", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
            }
        }

        private void BtnDelete_Click(object sender, EventArgs e)
        {
            List<CadModel> selectedList = new List<CadModel>();
            // Deletion reads the checkbox cells of the rows on screen, not IsSelected, so checked
            // records hidden by the search are not deleted. A null cell counts as unchecked.
            foreach (DataGridViewRow row in _grid.Rows)
            {
                bool isChecked = false;
                if (row.Cells[0].Value != null)
                {
                    isChecked = (bool)row.Cells[0].Value;
                }

                if (isChecked)
                {
                    if (row.Tag is CadModel cad)
                    {
                        selectedList.Add(cad);
                    }
                }
            }

            if (selectedList.Count == 0)
            {
                MessageBox.Show("Vui lòng chọn ít nhất một bản vẽ CAD để xóa.", "Thông báo", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            DialogResult dr = MessageBox.Show($"Bạn có chắc chắn muốn xóa {selectedList.Count} bản vẽ CAD đã chọn khỏi dự án không?", "Xác nhận xóa", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (dr != DialogResult.Yes) return;

            int deleteCount = 0;
            try
            {
                using (Transaction trans = new Transaction(_doc, "Dorridor - Xóa bản vẽ CAD"))
                {
                    trans.Start();
                    foreach (var cad in selectedList)
                    {
                        // Each delete has its own try, so one failure does not stop the rest, and
                        // the transaction still commits. With 3 selected and 1 failing, the
                        // message reports 2.
                        try
                        {
                            _doc.Delete(ElementIdFactory.Create(cad.ElementId));
                            deleteCount++;
                        }
                        catch
                        {
                            // Bỏ qua phần tử đã bị xóa hoặc không thể xóa
                        }
                    }
                    trans.Commit();
                }

                MessageBox.Show($"Đã xóa thành công {deleteCount} bản vẽ CAD.", "Hoàn tất", MessageBoxButtons.OK, MessageBoxIcon.Information);
                // Reloads so the deleted records drop out; the grid is rebuilt with the current
                // search text.
                LoadData(); // Tải lại dữ liệu mới sau khi xóa
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Lỗi khi thực hiện xóa CAD: {ex.Message}", "Lỗi", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void BtnRefresh_Click(object sender, EventArgs e)
        {
            // Reads the list from the document again and reapplies the current search text.
            LoadData();
        }
    }
}
