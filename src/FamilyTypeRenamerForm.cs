/*
 * Lets the user rebuild the type names of one Revit family from up to five parameter values, a
 * prefix, a suffix and separators, and then apply those names. Choosing a category fills the
 * family list, and choosing a family fills all five parameter boxes with the parameter names of
 * that family's first type. Preview stores one RenameItem per type in _renameItems, shows it in
 * the list view and only then enables the rename button. Changing the category or family disables
 * the button again. Rename applies the stored names in one transaction, retries the failures, then
 * closes the dialog with OK.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Form = System.Windows.Forms.Form;
using Color = System.Drawing.Color;
using Point = System.Drawing.Point;
using View = System.Windows.Forms.View;

namespace Dorridor.Views
{
    public class FamilyTypeRenamerForm : Form
    {
        /// <summary>
        /// Revit document used to collect categories and types, to look up element-id parameter
        /// targets, and to host the rename transaction.
        /// </summary>
        private Document _doc;

        // Combobox thiết lập
        private ComboBox _cmbCategory;
        private ComboBox _cmbFamily;
        private ComboBox[] _cmbParams;
        private TextBox _txtPrefix;
        private TextBox _txtSuffix;
        private TextBox[] _txtSeps;

        // Nút điều khiển
        private Button _btnPreview;
        private Button _btnRename;
        private Button _btnCancel;

        // Bảng Preview
        private ListView _listViewPreview;

        // Lưu trữ dữ liệu
        private Dictionary<string, Category> _categoryDict;
        /// <summary>
        /// Maps each family name to the element types of the selected category in that family. It
        /// is rebuilt on every category change and read by the family handler and by preview.
        /// </summary>
        private Dictionary<string, List<ElementType>> _familyDict;
        /// <summary>
        /// Holds &lt;None&gt; followed by the parameter names of the selected family's first type.
        /// The same list fills every parameter box.
        /// </summary>
        private List<string> _paramNames;
        /// <summary>
        /// Holds the result of the latest preview. Rename acts only on these items, so it uses the
        /// names computed at preview time, not the current box contents.
        /// </summary>
        private List<RenameItem> _renameItems;

        /// <summary>
        /// Controls are built before LoadCategories runs because selecting the first category
        /// cascades into the category and family handlers, which fill these controls.
        /// </summary>
        public FamilyTypeRenamerForm(Document doc)
        {
            _doc = doc;
            _categoryDict = new Dictionary<string, Category>();
            _familyDict = new Dictionary<string, List<ElementType>>();
            _paramNames = new List<string>();
            _renameItems = new List<RenameItem>();

            InitializeComponent();
            LoadCategories();
        }

        /// <summary>
        /// Lays out a left column of category, family, prefix/suffix and five parameter rows with
        /// four separators between them, with the buttons below and the preview list on the right.
        /// Preview treats the gray placeholder words "Prefix" and "Suffix" as an empty value.
        /// </summary>
        private void InitializeComponent()
        {
            this.Text = "Dorridor - Đổi tên Family Type";
            this.Size = new Size(1100, 750);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.StartPosition = FormStartPosition.CenterParent;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.BackColor = Color.White;
            this.Font = new Font("Segoe UI", 9.5F);

            int leftMargin = 30;
            int topMargin = 20;
            int labelWidth = 130;
            int gap = 35;

            // === 1. Cột trái: Cấu hình tên ===

            // Category
            Label lblCategory = new Label { Text = "Category:", Location = new Point(leftMargin, topMargin), Font = new Font(this.Font, FontStyle.Bold), AutoSize = true };
            this.Controls.Add(lblCategory);
            _cmbCategory = new ComboBox { Location = new Point(leftMargin + labelWidth, topMargin - 3), Width = 250, DropDownStyle = ComboBoxStyle.DropDownList };
            _cmbCategory.SelectedIndexChanged += CmbCategory_SelectedIndexChanged;
            this.Controls.Add(_cmbCategory);

            // Family
            Label lblFamily = new Label { Text = "Family:", Location = new Point(leftMargin, topMargin + gap), Font = new Font(this.Font, FontStyle.Bold), AutoSize = true };
            this.Controls.Add(lblFamily);
            _cmbFamily = new ComboBox { Location = new Point(leftMargin + labelWidth, topMargin + gap - 3), Width = 250, DropDownStyle = ComboBoxStyle.DropDownList };
            _cmbFamily.SelectedIndexChanged += CmbFamily_SelectedIndexChanged;
            this.Controls.Add(_cmbFamily);

            // Prefix / Suffix
            Label lblPrefixSuffix = new Label { Text = "Prefix / Suffix:", Location = new Point(leftMargin, topMargin + 2 * gap), Font = new Font(this.Font, FontStyle.Bold), AutoSize = true };
            this.Controls.Add(lblPrefixSuffix);
            _txtPrefix = new TextBox { Location = new Point(leftMargin + labelWidth, topMargin + 2 * gap - 3), Width = 115, ForeColor = Color.Gray, Text = "Prefix" };
            _txtPrefix.Enter += (s, e) => { if (_txtPrefix.Text == "Prefix") { _txtPrefix.Text = ""; _txtPrefix.ForeColor = Color.Black; } };
            _txtPrefix.Leave += (s, e) => { if (string.IsNullOrEmpty(_txtPrefix.Text)) { _txtPrefix.Text = "Prefix"; _txtPrefix.ForeColor = Color.Gray; } };
            this.Controls.Add(_txtPrefix);

            _txtSuffix = new TextBox { Location = new Point(leftMargin + labelWidth + 135, topMargin + 2 * gap - 3), Width = 115, ForeColor = Color.Gray, Text = "Suffix" };
            _txtSuffix.Enter += (s, e) => { if (_txtSuffix.Text == "Suffix") { _txtSuffix.Text = ""; _txtSuffix.ForeColor = Color.Black; } };
            _txtSuffix.Leave += (s, e) => { if (string.IsNullOrEmpty(_txtSuffix.Text)) { _txtSuffix.Text = "Suffix"; _txtSuffix.ForeColor = Color.Gray; } };
            this.Controls.Add(_txtSuffix);

            // Tham số & Separator
            _cmbParams = new ComboBox[5];
            _txtSeps = new TextBox[4];
            int currentY = topMargin + 3 * gap;

            for (int i = 0; i < _cmbParams.Length; i++)
            {
                Label lblParam = new Label { Text = $"Parameter {i+1}:", Location = new Point(leftMargin, currentY), Font = new Font(this.Font, FontStyle.Bold), AutoSize = true };
                this.Controls.Add(lblParam);
                _cmbParams[i] = new ComboBox { Location = new Point(leftMargin + labelWidth, currentY - 3), Width = 250, DropDownStyle = ComboBoxStyle.DropDownList };
                this.Controls.Add(_cmbParams[i]);
                currentY += gap;

                if (i < _txtSeps.Length)
                {
                    Label lblSep = new Label { Text = $"Dấu phân cách {i+1}:", Location = new Point(leftMargin + 20, currentY), ForeColor = Color.Gray, AutoSize = true };
                    this.Controls.Add(lblSep);
                    _txtSeps[i] = new TextBox { Location = new Point(leftMargin + labelWidth, currentY - 3), Width = 100, Text = "_" };
                    this.Controls.Add(_txtSeps[i]);
                    currentY += gap;
                }
            }

            // === 2. Nút bấm ===
            int btnY = currentY + 10;
            _btnPreview = new Button {
                Text = "Xem trước",
                Location = new Point(leftMargin + labelWidth, btnY),
                Size = new Size(115, 35),
                BackColor = Color.FromArgb(37, 99, 235),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand,
                Font = new Font("Segoe UI", 9.5F, FontStyle.Bold)
            };
            _btnPreview.FlatAppearance.BorderSize = 0;
            _btnPreview.Click += BtnPreview_Click;
            this.Controls.Add(_btnPreview);

            _btnRename = new Button {
                Text = "Đổi tên",
                Location = new Point(leftMargin + labelWidth + 130, btnY),
                Size = new Size(120, 35),
                BackColor = Color.FromArgb(37, 99, 235),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand,
                Font = new Font("Segoe UI", 9.5F, FontStyle.Bold),
                Enabled = false
            };
            _btnRename.FlatAppearance.BorderSize = 0;
            _btnRename.Click += BtnRename_Click;
            this.Controls.Add(_btnRename);

            _btnCancel = new Button {
                Text = "Hủy / Đóng",
                Location = new Point(leftMargin + labelWidth + 130, btnY + 45),
                Size = new Size(120, 30),
                FlatStyle = FlatStyle.Standard,
                Cursor = Cursors.Hand
            };
            _btnCancel.Click += (s, e) => { this.DialogResult = DialogResult.Cancel; this.Close(); };
            this.Controls.Add(_btnCancel);

            // === 3. Cột phải: List Preview ===
            Label lblListTitle = new Label { Text = "Danh sách đổi tên (Preview List):", Location = new Point(440, topMargin), Font = new Font(this.Font, FontStyle.Bold), AutoSize = true };
            this.Controls.Add(lblListTitle);

            _listViewPreview = new ListView {
                Location = new Point(440, topMargin + 25),
                Size = new Size(620, 600),
                View = View.Details,
                FullRowSelect = true,
                GridLines = true
            };
            _listViewPreview.Columns.Add("Tên cũ (Old Type Name)", 240);
            _listViewPreview.Columns.Add("Tên mới gợi ý (New Type Name)", 260);
            _listViewPreview.Columns.Add("Hợp lệ?", 90);
            this.Controls.Add(_listViewPreview);

            // === 4. Bản quyền ===
            Label lblFooter = new Label {
                Text = "Dorridor Suite Tools",
                Location = new Point(leftMargin, btnY + 45),
                ForeColor = Color.Gray,
                Font = new Font("Segoe UI", 8.5F, FontStyle.Italic),
                AutoSize = true
            };
            this.Controls.Add(lblFooter);
        }

        private void LoadCategories()
        {
            _cmbCategory.Items.Clear();
            _categoryDict.Clear();

            // Only element types are scanned, so a category is listed only if the document has at
            // least one type in it.
            var collector = new FilteredElementCollector(_doc).WhereElementIsElementType();
            foreach (var el in collector)
            {
                Category cat = el.Category;
                // Categories are keyed by name: the first category with a given name is kept, and
                // unnamed categories are skipped.
                if (cat != null && !string.IsNullOrEmpty(cat.Name) && !_categoryDict.ContainsKey(cat.Name))
                {
                    _categoryDict.Add(cat.Name, cat);
                }
            }

            var sortedCategories = _categoryDict.Keys.OrderBy(n => n).ToList();
            foreach (var name in sortedCategories)
            {
                _cmbCategory.Items.Add(name);
            }

            if (_cmbCategory.Items.Count > 0)
            {
                // Setting the index raises SelectedIndexChanged, which loads the families and,
                // through them, the parameters.
                _cmbCategory.SelectedIndex = 0;
            }
        }

        private void CmbCategory_SelectedIndexChanged(object sender, EventArgs e)
        {
            _cmbFamily.Items.Clear();
            _familyDict.Clear();
            // Any earlier preview belongs to the previous family, so rename stays off until
            // preview runs again.
            _btnRename.Enabled = false;

            string selectedCat = _cmbCategory.SelectedItem.ToString();
            Category cat = _categoryDict[selectedCat];

            var collector = new FilteredElementCollector(_doc)
                            .OfCategoryId(cat.Id)
                            .WhereElementIsElementType();

            foreach (var el in collector)
            {
                var type = el as ElementType;
                if (type != null && !string.IsNullOrEmpty(type.FamilyName))
                {
                    if (!_familyDict.ContainsKey(type.FamilyName))
                    {
                        _familyDict.Add(type.FamilyName, new List<ElementType>());
                    }
                    // Types are grouped in collector order, so types A and B of family F end up as
                    // F -> [A, B].
                    _familyDict[type.FamilyName].Add(type);
                }
            }

            var sortedFamilies = _familyDict.Keys.OrderBy(n => n).ToList();
            foreach (var name in sortedFamilies)
            {
                _cmbFamily.Items.Add(name);
            }

            if (_cmbFamily.Items.Count > 0)
            {
                _cmbFamily.SelectedIndex = 0;
            }
        }

        private void CmbFamily_SelectedIndexChanged(object sender, EventArgs e)
        {
            _btnRename.Enabled = false;
            _listViewPreview.Items.Clear();

            // Guards the case where no family is selected, for example when the category has no
            // named families.
            if (_cmbFamily.SelectedIndex < 0) return;

            string selectedFamily = _cmbFamily.SelectedItem.ToString();
            var types = _familyDict[selectedFamily];
            if (types.Count == 0) return;

            // Lấy danh sách tham số từ Type đầu tiên
            ElementType firstType = types[0];
            // Parameter names come only from the first type. When another type lacks one of them,
            // GetParamValue returns an empty string for it.
            var parameters = firstType.GetOrderedParameters();
            // <None> at index 0 is the default choice and means the slot is skipped.
            _paramNames = new List<string> { "<None>" };

            foreach (var p in parameters)
            {
                if (p.Definition != null)
                {
                    _paramNames.Add(p.Definition.Name);
                }
            }

            // Điền list tham số cho các cấp
            for (int i = 0; i < _cmbParams.Length; i++)
            {
                _cmbParams[i].Items.Clear();
                foreach (var name in _paramNames)
                {
                    _cmbParams[i].Items.Add(name);
                }
                if (_cmbParams[i].Items.Count > 0)
                {
                    // Mặc định chọn Type Name cho Param 1 nếu tồn tại
                    if (i == 0 && _cmbParams[i].Items.Contains("Type Name"))
                    {
                        _cmbParams[i].SelectedItem = "Type Name";
                    }
                    else
                    {
                        _cmbParams[i].SelectedIndex = 0;
                    }
                }
            }
        }

        /// <summary>
        /// Converts a parameter to text by its storage type: doubles use Revit's formatted value
        /// string, integers their raw number, strings as they are, and element ids the name of the
        /// referenced element. A missing parameter, an empty parameter or &lt;None&gt; gives an
        /// empty string, which name building skips.
        /// </summary>
        private string GetParamValue(Element el, string paramName)
        {
            if (paramName == "<None>" || string.IsNullOrEmpty(paramName))
                return "";

            Parameter p = el.LookupParameter(paramName);
            if (p == null || !p.HasValue) return "";

            switch (p.StorageType)
            {
                case StorageType.Double:
                    return p.AsValueString() ?? "";
                case StorageType.Integer:
                    return p.AsInteger().ToString();
                case StorageType.String:
                    return p.AsString() ?? "";
                case StorageType.ElementId:
                    Element e = _doc.GetElement(p.AsElementId());
                    return e != null ? e.Name : "";
                default:
                    return "";
            }
        }

        private void BtnPreview_Click(object sender, EventArgs e)
        {
            _listViewPreview.Items.Clear();
            _renameItems.Clear();

            if (_cmbFamily.SelectedIndex < 0) return;
            string selectedFamily = _cmbFamily.SelectedItem.ToString();
            var types = _familyDict[selectedFamily];

            string prefix = _txtPrefix.Text == "Prefix" ? "" : _txtPrefix.Text;
            string suffix = _txtSuffix.Text == "Suffix" ? "" : _txtSuffix.Text;

            List<string> paramValues = new List<string>();
            List<string> separators = new List<string>();

            // Lưu danh sách tên đã dùng để chống trùng lặp ngay trong quá trình Preview
            HashSet<string> usedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var type in types)
            {
                paramValues.Clear();
                separators.Clear();

                // Lấy giá trị tham số và dấu phân cách của Type này
                for (int i = 0; i < _cmbParams.Length; i++)
                {
                    // SelectedItem is set for every box once a family is chosen, because each box
                    // holds at least <None>.
                    string pName = _cmbParams[i].SelectedItem.ToString();
                    string val = GetParamValue(type, pName);
                    paramValues.Add(val);
                    if (i < _txtSeps.Length)
                    {
                        separators.Add(_txtSeps[i].Text);
                    }
                }

                // Dựng tên mới
                string newName = prefix;
                // A separator is written before a value and is taken from the last non-empty
                // value, so empty slots leave no doubled separators. For values A, '', C with
                // separators -, _, . the result is A-C: after A the separator is '-', the empty
                // slot is skipped, and C is added with '-'.
                string currentSep = "";
                for (int i = 0; i < _cmbParams.Length; i++)
                {
                    string val = paramValues[i];
                    if (!string.IsNullOrEmpty(val))
                    {
                        newName += currentSep + val;
                        if (i < _txtSeps.Length)
                        {
                            currentSep = separators[i];
                        }
                    }
                }
                newName += suffix;

                // Nếu tên rỗng, đặt tên mặc định
                if (string.IsNullOrEmpty(newName))
                {
                    newName = "{Empty Name}";
                }

                // Đảm bảo không bị trùng tên ngay trong một gói đổi tên
                string baseName = newName;
                // Clashes are checked case-insensitively and only within this batch. A second and
                // a third 'A' become 'A (1)' and 'A (2)'.
                int counter = 1;
                while (usedNames.Contains(newName))
                {
                    newName = $"{baseName} ({counter++})";
                }
                usedNames.Add(newName);

                // Revit's own name check decides this. Invalid items are shown in red and skipped
                // at rename.
                bool isValid = NamingUtils.IsValidName(newName);

                var item = new RenameItem
                {
                    OldName = type.Name,
                    NewName = newName,
                    IsValid = isValid,
                    TypeElement = type
                };
                _renameItems.Add(item);

                // Hiển thị preview
                var lvItem = new ListViewItem(item.OldName);
                lvItem.SubItems.Add(item.NewName);
                lvItem.SubItems.Add(item.IsValid ? "OK" : "Không hợp lệ");
                if (!item.IsValid)
                {
                    lvItem.ForeColor = Color.Red;
                }

                _listViewPreview.Items.Add(lvItem);
            }

            // Rename becomes available only after a preview that produced at least one item.
            _btnRename.Enabled = _renameItems.Count > 0;
        }

        private void BtnRename_Click(object sender, EventArgs e)
        {
            if (_renameItems.Count == 0) return;

            var confirmResult = MessageBox.Show(
                $"Bạn chắc chắn muốn đổi tên {_renameItems.Count} Type của Family {_cmbFamily.SelectedItem}?",
                "Xác nhận", MessageBoxButtons.YesNo, MessageBoxIcon.Question);

            if (confirmResult != DialogResult.Yes) return;

            int successCount = 0;
            List<RenameItem> failed = new List<RenameItem>();

            using (Transaction t = new Transaction(_doc, "Dorridor - Rename Family Types"))
            {
                t.Start();
                foreach (var item in _renameItems)
                {
                    // Invalid and unchanged names are skipped and counted neither as successes nor
                    // as failures.
                    if (item.IsValid && item.OldName != item.NewName)
                    {
                        try
                        {
                            item.TypeElement.Name = item.NewName;
                            successCount++;
                        }
                        catch (Exception ex)
                        {
                            // Bỏ qua lỗi đổi tên cụ thể nếu Revit chặn
                            Console.WriteLine("Error renaming: " + ex.Message);
                            failed.Add(item);
                        }
                    }
                }
                // A new name still held by a type renamed later in the batch is free once that
                // type has moved on, so failed renames are tried again while any of them succeeds.
                for (int before = failed.Count + 1; failed.Count < before; )
                {
                    // The loop stops after a pass that renames nothing. Items that still fail then
                    // keep their old names.
                    before = failed.Count;
                    foreach (var item in failed.ToList())
                    {
                        try
                        {
                            item.TypeElement.Name = item.NewName;
                            successCount++;
                            failed.Remove(item);
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
                // The transaction is committed even when some renames failed, so the successful
                // ones are kept.
                t.Commit();
            }

            // The total includes skipped invalid or unchanged items, so the success count can be
            // lower than the total without any error.
            MessageBox.Show($"Đã đổi tên thành công {successCount}/{_renameItems.Count} types.",
                "Hoàn tất", MessageBoxButtons.OK, MessageBoxIcon.Information);

            this.DialogResult = DialogResult.OK;
            this.Close();
        }
    }
}
