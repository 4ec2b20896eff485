/*
 * Gathers every element and element type in a Revit document, groups them by category name
 * together with the parameter names found on them, and lets the user run a find-and-replace over
 * one parameter's values. Control runs as a chain: the constructor collects the data and fills the
 * category list. Choosing a category fills the parameter list, and choosing a parameter rebuilds
 * the preview. Every edit to the find text, replace text or options also rebuilds the preview. The
 * preview rows in _previewItems are what the apply button writes, inside a single Revit
 * transaction, before the data is collected again. The name "Type Name" stands for an element
 * type's own name rather than a real parameter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Color = System.Drawing.Color;
using Form = System.Windows.Forms.Form;
using Panel = System.Windows.Forms.Panel;
using Point = System.Drawing.Point;
using View = System.Windows.Forms.View;

namespace Dorridor.Views
{
    public class FindReplaceParamsForm : Form
    {
        /// <summary>
        /// Read when the model is collected, and written by the apply transaction.
        /// </summary>
        private Document _doc;
        private TextBox _txtCatSearch;
        private ListBox _listCategory;
        private TextBox _txtParamSearch;
        private ListBox _listParameter;
        private TextBox _txtFind;
        private TextBox _txtReplace;
        private CheckBox _chkRegex;
        private CheckBox _chkIgnoreCase;
        private ListView _listViewPreview;
        private Button _btnApply;
        private Button _btnCancel;

        private List<Element> _allElements;
        private List<string> _allCategoryNames;
        /// <summary>
        /// Maps category name to its elements. It has the same keys as _categoryParametersMap,
        /// because both entries are added together in CollectModelData.
        /// </summary>
        private Dictionary<string, List<Element>> _categoryElementsMap;
        /// <summary>
        /// For each category, holds the union of parameter names seen on any of its elements, plus
        /// "Type Name" when it holds at least one element type.
        /// </summary>
        private Dictionary<string, HashSet<string>> _categoryParametersMap;
        /// <summary>
        /// Parallel to the preview list's rows. RefreshPreview rebuilds it and BtnApply_Click reads
        /// it.
        /// </summary>
        private List<FindReplaceItem> _previewItems;

        /// <summary>
        /// The order matters. The controls must exist before CollectModelData and UpdateCategories
        /// run, and _allCategoryNames must be filled before UpdateCategories walks it.
        /// </summary>
        public FindReplaceParamsForm(Document doc)
        {
            _doc = doc;
            _categoryElementsMap = new Dictionary<string, List<Element>>();
            _categoryParametersMap = new Dictionary<string, HashSet<string>>();
            _previewItems = new List<FindReplaceItem>();

            InitializeComponent();
            CollectModelData();
            UpdateCategories();
        }

        /// <summary>
        /// The layout has a fixed 220 px input row, a preview that fills the middle and a fixed 60
        /// px button row. Apply starts disabled until a preview contains a change.
        /// </summary>
        private void InitializeComponent()
        {
            this.Text = "Dorridor - Tìm & Thay thế Thông số Nâng cao";
            this.Size = new Size(1150, 750);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.StartPosition = FormStartPosition.CenterParent;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.BackColor = Color.White;
            this.Font = new Font("Segoe UI", 9.5F);

            TableLayoutPanel mainLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 3,
                BackColor = Color.White
            };
            mainLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 220F));
            mainLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            mainLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 60F));
            this.Controls.Add(mainLayout);

            // Layout controls
            Panel topPanel = new Panel { Dock = DockStyle.Fill };
            mainLayout.Controls.Add(topPanel, 0, 0);

            // Category Search & List
            var lblCat = new Label { Text = "Categories:", Location = new Point(16, 12), Font = new Font(Font, FontStyle.Bold), AutoSize = true };
            topPanel.Controls.Add(lblCat);
            _txtCatSearch = new TextBox { Location = new Point(16, 35), Width = 230 };
            _txtCatSearch.TextChanged += (s, e) => { UpdateCategories(); };
            topPanel.Controls.Add(_txtCatSearch);
            _listCategory = new ListBox { Location = new Point(16, 62), Size = new Size(230, 140), SelectionMode = SelectionMode.MultiExtended };
            _listCategory.SelectedIndexChanged += ListCategory_SelectedIndexChanged;
            topPanel.Controls.Add(_listCategory);

            // Parameter Search & List
            var lblParam = new Label { Text = "Parameters:", Location = new Point(266, 12), Font = new Font(Font, FontStyle.Bold), AutoSize = true };
            topPanel.Controls.Add(lblParam);
            _txtParamSearch = new TextBox { Location = new Point(266, 35), Width = 200 };
            _txtParamSearch.TextChanged += (s, e) => { UpdateParameters(); };
            topPanel.Controls.Add(_txtParamSearch);
            _listParameter = new ListBox { Location = new Point(266, 62), Size = new Size(200, 140) };
            _listParameter.SelectedIndexChanged += (s, e) => { RefreshPreview(); };
            topPanel.Controls.Add(_listParameter);

            // Find & Replace & Options
            var lblFind = new Label { Text = "Find:", Location = new Point(486, 38), Font = new Font(Font, FontStyle.Bold), AutoSize = true };
            topPanel.Controls.Add(lblFind);
            _txtFind = new TextBox { Location = new Point(560, 35), Width = 250 };
            _txtFind.TextChanged += (s, e) => { RefreshPreview(); };
            topPanel.Controls.Add(_txtFind);

            var lblRep = new Label { Text = "Replace:", Location = new Point(486, 75), Font = new Font(Font, FontStyle.Bold), AutoSize = true };
            topPanel.Controls.Add(lblRep);
            _txtReplace = new TextBox { Location = new Point(560, 72), Width = 250 };
            _txtReplace.TextChanged += (s, e) => { RefreshPreview(); };
            topPanel.Controls.Add(_txtReplace);

            _chkRegex = new CheckBox { Text = "Use Regular Expression (Regex)", Location = new Point(560, 110), AutoSize = true };
            _chkRegex.CheckedChanged += (s, e) => { RefreshPreview(); };
            topPanel.Controls.Add(_chkRegex);

            _chkIgnoreCase = new CheckBox { Text = "Ignore Case (Không phân biệt hoa/thường)", Location = new Point(560, 135), AutoSize = true, Checked = true };
            _chkIgnoreCase.CheckedChanged += (s, e) => { RefreshPreview(); };
            topPanel.Controls.Add(_chkIgnoreCase);

            // Center Preview
            Panel centerPanel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(16, 0, 16, 0) };
            mainLayout.Controls.Add(centerPanel, 0, 1);

            _listViewPreview = new ListView
            {
                Dock = DockStyle.Fill,
                View = View.Details,
                FullRowSelect = true,
                GridLines = true
            };
            _listViewPreview.Columns.Add("Giá trị hiện tại (Current Value)", 320);
            _listViewPreview.Columns.Add("Giá trị mới sau thay thế (New Value)", 320);
            _listViewPreview.Columns.Add("Đối tượng liên quan (Element)", 420);
            centerPanel.Controls.Add(_listViewPreview);

            // Bottom Controls
            Panel bottomPanel = new Panel { Dock = DockStyle.Fill };
            mainLayout.Controls.Add(bottomPanel, 0, 2);

            _btnApply = new Button
            {
                Text = "Áp dụng thay thế",
                Location = new Point(16, 12),
                Size = new Size(150, 36),
                BackColor = Color.FromArgb(37, 99, 235),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand,
                Font = new Font("Segoe UI", 9.5F, FontStyle.Bold),
                Enabled = false
            };
            _btnApply.FlatAppearance.BorderSize = 0;
            _btnApply.Click += BtnApply_Click;
            bottomPanel.Controls.Add(_btnApply);

            _btnCancel = new Button
            {
                Text = "Đóng",
                Location = new Point(1008, 12),
                Size = new Size(120, 36),
                FlatStyle = FlatStyle.Standard,
                Cursor = Cursors.Hand
            };
            _btnCancel.Click += (s, e) => { this.DialogResult = DialogResult.Cancel; this.Close(); };
            bottomPanel.Controls.Add(_btnCancel);
        }

        /// <summary>
        /// Instances and types are collected separately and joined, so one category lists both.
        /// Elements with no category, or an empty category name, are dropped.
        /// </summary>
        private void CollectModelData()
        {
            _categoryElementsMap.Clear();
            _categoryParametersMap.Clear();

            var instances = new FilteredElementCollector(_doc).WhereElementIsNotElementType();
            var types = new FilteredElementCollector(_doc).WhereElementIsElementType();
            _allElements = instances.Cast<Element>().Concat(types.Cast<Element>()).ToList();

            foreach (var el in _allElements)
            {
                Category cat = el.Category;
                if (cat != null && !string.IsNullOrEmpty(cat.Name))
                {
                    string catName = cat.Name;
                    if (!_categoryElementsMap.ContainsKey(catName))
                    {
                        _categoryElementsMap.Add(catName, new List<Element>());
                        _categoryParametersMap.Add(catName, new HashSet<string>());
                    }
                    _categoryElementsMap[catName].Add(el);

                    // Names are kept as plain strings in a set, so parameters sharing one name
                    // appear once.
                    foreach (Parameter param in el.Parameters)
                    {
                        if (param.Definition != null)
                        {
                            _categoryParametersMap[catName].Add(param.Definition.Name);
                        }
                    }

                    if (el is ElementType)
                    {
                        _categoryParametersMap[catName].Add("Type Name");
                    }
                }
            }

            // Sorted alphabetically. This is the full list that the category search filters.
            _allCategoryNames = _categoryElementsMap.Keys.OrderBy(n => n).ToList();
        }

        /// <summary>
        /// Keeps categories whose name contains the search text, ignoring case; an empty search
        /// keeps all. Selecting the first match raises the selection event, which rebuilds the
        /// parameter list.
        /// </summary>
        private void UpdateCategories()
        {
            string keyword = _txtCatSearch.Text.Trim().ToLower();
            _listCategory.Items.Clear();

            foreach (string catName in _allCategoryNames)
            {
                if (string.IsNullOrEmpty(keyword) || catName.ToLower().Contains(keyword))
                {
                    _listCategory.Items.Add(catName);
                }
            }

            if (_listCategory.Items.Count > 0)
            {
                _listCategory.SelectedIndex = 0;
            }
        }

        private void ListCategory_SelectedIndexChanged(object sender, EventArgs e)
        {
            UpdateParameters();
        }

        private void UpdateParameters()
        {
            _listParameter.Items.Clear();
            var selectedIndices = _listCategory.SelectedIndices;
            if (selectedIndices.Count == 0) return;

            string keyword = _txtParamSearch.Text.Trim().ToLower();
            HashSet<string> commonParams = null;

            // The first selected category seeds the set and later ones intersect with it. For
            // example, {Mark, Comments} with {Mark, Type Name} leaves only Mark.
            foreach (int idx in selectedIndices)
            {
                string catName = _listCategory.Items[idx].ToString();
                var catParams = _categoryParametersMap[catName];

                if (commonParams == null)
                {
                    commonParams = new HashSet<string>(catParams);
                }
                else
                {
                    commonParams.IntersectWith(catParams);
                }
            }

            if (commonParams != null)
            {
                var filtered = commonParams.Where(p => string.IsNullOrEmpty(keyword) || p.ToLower().Contains(keyword)).OrderBy(n => n).ToList();
                foreach (string pName in filtered)
                {
                    _listParameter.Items.Add(pName);
                }
            }

            // Selecting a parameter raises the event that calls RefreshPreview. With no parameters
            // left, the call is made directly so the old preview and the Apply state are cleared.
            if (_listParameter.Items.Count > 0)
            {
                _listParameter.SelectedIndex = 0;
            }
            else
            {
                RefreshPreview();
            }
        }

        /// <summary>
        /// Returns "" when the element lacks the parameter or the parameter has no value. String
        /// parameters give their raw text, and other storage types give their formatted display
        /// text.
        /// </summary>
        private string GetParamValue(Element el, string paramName)
        {
            if (paramName == "Type Name" && el is ElementType)
            {
                return el.Name ?? "";
            }

            Parameter param = el.LookupParameter(paramName);
            if (param == null || !param.HasValue) return "";

            if (param.StorageType == StorageType.String)
            {
                return param.AsString() ?? "";
            }

            return param.AsValueString() ?? "";
        }

        /// <summary>
        /// Rebuilds the preview from the current selections and inputs. It is cleared first, so any
        /// early return leaves an empty preview with Apply disabled.
        /// </summary>
        private void RefreshPreview()
        {
            _listViewPreview.Items.Clear();
            _previewItems.Clear();
            _btnApply.Enabled = false;

            if (_listParameter.SelectedIndex < 0) return;
            string selectedParam = _listParameter.SelectedItem.ToString();

            var selectedIndices = _listCategory.SelectedIndices;
            if (selectedIndices.Count == 0) return;

            List<string> selectedCats = new List<string>();
            foreach (int idx in selectedIndices)
            {
                selectedCats.Add(_listCategory.Items[idx].ToString());
            }

            string findStr = _txtFind.Text;
            string replaceStr = _txtReplace.Text;
            bool useRegex = _chkRegex.Checked;
            bool ignoreCase = _chkIgnoreCase.Checked;

            // An invalid pattern, for example an unclosed "(", makes the constructor throw. The
            // preview then stays empty while the user is still typing.
            Regex regex = null;
            if (useRegex && !string.IsNullOrEmpty(findStr))
            {
                try
                {
                    RegexOptions options = ignoreCase ? RegexOptions.IgnoreCase : RegexOptions.None;
                    regex = new Regex(findStr, options);
                }
                catch
                {
                    return;
                }
            }

            List<Element> targetElements = new List<Element>();
            foreach (string catName in selectedCats)
            {
                if (_categoryElementsMap.ContainsKey(catName))
                {
                    targetElements.AddRange(_categoryElementsMap[catName]);
                }
            }

            // Each element was stored under exactly one category, so joining distinct selected
            // categories adds no element twice.
            foreach (var el in targetElements)
            {
                if (selectedParam == "Type Name" && !(el is ElementType)) continue;
                if (selectedParam != "Type Name" && el.LookupParameter(selectedParam) == null) continue;

                string currentVal = GetParamValue(el, selectedParam);
                // With a find text given, empty values can never match and are skipped. With an
                // empty find text, every element that has the parameter is listed unchanged, so
                // Apply stays disabled.
                if (string.IsNullOrEmpty(currentVal) && !string.IsNullOrEmpty(findStr)) continue;

                bool isMatch = false;
                string newVal = currentVal;

                if (string.IsNullOrEmpty(findStr))
                {
                    isMatch = true;
                }
                else if (useRegex && regex != null)
                {
                    // The replacement accepts group references. For example, find "(\d+)-A" with
                    // replace "$1-B" turns "12-A" into "12-B".
                    isMatch = regex.IsMatch(currentVal);
                    if (isMatch)
                    {
                        newVal = regex.Replace(currentVal, replaceStr);
                    }
                }
                else
                {
                    StringComparison compareOption = ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
                    isMatch = currentVal.IndexOf(findStr, compareOption) >= 0;
                    if (isMatch)
                    {
                        if (ignoreCase)
                        {
                            // string.Replace has no case-insensitive overload in .NET Framework,
                            // so the literal text is escaped and replaced through Regex; the
                            // evaluator keeps "$" in the replacement literal.
                            newVal = Regex.Replace(currentVal, Regex.Escape(findStr), m => replaceStr, RegexOptions.IgnoreCase);
                        }
                        else
                        {
                            // This is an ordinal, case-sensitive replace of every occurrence. For
                            // example, "Door" on "Door-door" with "Gate" gives "Gate-door", while
                            // ignoring case would give "Gate-Gate".
                            newVal = currentVal.Replace(findStr, replaceStr);
                        }
                    }
                }

                if (isMatch)
                {
                    string elementInfo = "";
                    if (el is ElementType type)
                    {
                        elementInfo = $"{type.Name} [Type: {type.Id.GetIdValue()}]";
                    }
                    else
                    {
                        elementInfo = $"{el.Name ?? "Instance"} [ID: {el.Id.GetIdValue()}]";
                    }

                    var item = new FindReplaceItem
                    {
                        Element = el,
                        ParamName = selectedParam,
                        CurrentValue = currentVal,
                        NewValue = newVal
                    };
                    _previewItems.Add(item);

                    // The "(empty)" text can only show when the find text is empty, because of the
                    // skip above.
                    var li = new ListViewItem(string.IsNullOrEmpty(item.CurrentValue) ? "(empty)" : item.CurrentValue);
                    li.SubItems.Add(item.NewValue);
                    li.SubItems.Add(elementInfo);

                    // Blue marks the rows whose value would change. Unchanged rows stay in the
                    // list for context.
                    if (item.CurrentValue != item.NewValue)
                    {
                        li.ForeColor = Color.Blue;
                    }

                    _listViewPreview.Items.Add(li);
                }
            }

            // Apply is enabled only if at least one previewed row would change.
            _btnApply.Enabled = _previewItems.Count > 0 && _previewItems.Any(item => item.CurrentValue != item.NewValue);
        }

        /// <summary>
        /// Writes only the changed rows. "Type Name" rows rename the element type. Other rows are
        /// written only for string parameters that are not read-only, so updatedCount can be lower
        /// than the number confirmed. An item that throws is skipped, and the rest are still
        /// committed.
        /// </summary>
        private void BtnApply_Click(object sender, EventArgs e)
        {
            var itemsToUpdate = _previewItems.Where(i => i.CurrentValue != i.NewValue).ToList();
            if (itemsToUpdate.Count == 0) return;

            var confirm = MessageBox.Show($"Bạn chắc chắn muốn thay thế giá trị thông số cho {itemsToUpdate.Count} đối tượng?",
                "Xác nhận thay thế", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (confirm != DialogResult.Yes) return;

            int updatedCount = 0;
            using (var tx = new Transaction(_doc, "Dorridor - Tìm & Thay thế thông số"))
            {
                tx.Start();
                foreach (var item in itemsToUpdate)
                {
                    try
                    {
                        if (item.ParamName == "Type Name")
                        {
                            item.Element.Name = item.NewValue;
                            updatedCount++;
                        }
                        else
                        {
                            Parameter param = item.Element.LookupParameter(item.ParamName);
                            if (param != null && param.StorageType == StorageType.String && !param.IsReadOnly)
                            {
                                param.Set(item.NewValue);
                                updatedCount++;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("Error setting value: " + ex.Message);
                    }
                }
                tx.Commit();
            }

            MessageBox.Show($"Đã cập nhật thành công {updatedCount} đối tượng.", "Hoàn tất", MessageBoxButtons.OK, MessageBoxIcon.Information);
            // The cached maps no longer match the model after the write, so they are rebuilt.
            // Refilling the categories resets the selection to the first match, which restarts the
            // preview chain.
            CollectModelData();
            UpdateCategories();
        }
    }
}
