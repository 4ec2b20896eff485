/*
 * Builds a Revit add-in's ribbon at startup: one tab, five panels, and push buttons whose command
 * classes are loaded by full class name from this same assembly. Each panel comes from
 * CreatePanel, which falls back to an existing panel with the same name when creation throws. Each
 * icon comes from GetImageSource, which returns null when no icon file is produced. Startup also
 * subscribes a one-shot Idling handler that later walks the ribbon's WPF visual tree to recolor
 * and bold the header text of the tab. Beyond that subscription, no state is kept between calls.
 */
using System;
using System.IO;
using System.Reflection;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Dorridor.Utilities;

namespace Dorridor
{
    /// <summary>
    /// Revit calls OnStartup once when the add-in loads and OnShutdown when it unloads.
    /// </summary>
    public class App : IExternalApplication
    {
        /// <summary>
        /// The steps run in order: tab, idle hook, then panels. A panel that cannot be created or
        /// found comes back null, and its buttons are skipped without stopping the later panels.
        /// </summary>
        public Result OnStartup(UIControlledApplication application)
        {
            // This literal must match the title compared in ColorDorridorTab (case-insensitive).
            // If one is renamed without the other, the tab is created but never recolored.
            string tabName = "DorriDor";
            // Every PushButtonData pairs this assembly path with a full class name string. Revit
            // resolves that class when the button is clicked, so each string must match a real
            // command type in this assembly.
            string dllPath = Assembly.GetExecutingAssembly().Location;

            // 1. Tạo Tab DorriDor
            try
            {
                // CreateRibbonTab throws when the tab already exists, for example if the add-in
                // loads twice. The exception is swallowed so that panel creation still proceeds.
                application.CreateRibbonTab(tabName);
            }
            catch (Exception)
            {
                // Nếu tab đã tồn tại thì bỏ qua
            }

            // Coloring is deferred to the first idle event instead of running here, and the
            // handler detaches itself after it fires.
            application.Idling += OnIdling;

            // 2. Panel Kiến trúc (Bao gồm Account, Room Separator, Update Ceiling Height)
            RibbonPanel panel1 = CreatePanel(application, tabName, "Kiến trúc");

            // A null panel means CreatePanel's create call threw and no panel with that name was
            // found on the tab.
            if (panel1 != null)
            {
                // Thêm nút Account
                PushButtonData buttonAccount = new PushButtonData("DorriDorAccount", "Tài khoản\nDorriDor", dllPath, "Dorridor.Commands.AccountCommand");
                // AddItem returns a general RibbonItem. The tooltip and images are set only when
                // it is actually a PushButton; LargeImage uses the 32 px icon and Image uses the
                // 16 px one.
                if (panel1.AddItem(buttonAccount) is PushButton pbAccount)
                {
                    pbAccount.ToolTip = "Đăng nhập tài khoản và quản lý thông tin bản quyền trực tuyến của bạn.";
                    // GetImageSource may return null when the icon file cannot be produced or
                    // decoded, so a button can end up with no image.
                    pbAccount.LargeImage = App.GetImageSource("DorriDorAccount", 32);
                    pbAccount.Image = App.GetImageSource("DorriDorAccount", 16);
                }

                // Thêm nút Room Separator Sync
                PushButtonData button1 = new PushButtonData("RoomSeparatorSync", "Đồng bộ\nRoom Separator", dllPath, "Dorridor.Commands.RoomSeparatorSyncCommand");
                if (panel1.AddItem(button1) is PushButton pb1)
                {
                    pb1.ToolTip = "Tự động tạo/cập nhật/xóa các đường Room Separator quanh cột kết cấu từ file Revit Link.";
                    pb1.LargeImage = App.GetImageSource("RoomSeparatorSync", 32);
                    pb1.Image = App.GetImageSource("RoomSeparatorSync", 16);
                }

                // Thêm nút Update Ceiling Height by CAD
                PushButtonData button2 = new PushButtonData("UpdateCeilingHeightByCad", "Cập nhật Trần\ntheo CAD", dllPath, "Dorridor.Commands.UpdateCeilingHeightByCadCommand");
                if (panel1.AddItem(button2) is PushButton pb2)
                {
                    pb2.ToolTip = "Tự động nhận diện text cao độ trần từ bản vẽ CAD và gán lại tham số cao độ cho các đối tượng Trần tương ứng.";
                    pb2.LargeImage = App.GetImageSource("UpdateCeilingHeightByCad", 32);
                    pb2.Image = App.GetImageSource("UpdateCeilingHeightByCad", 16);
                }
            }

            // 2. Panel Bản vẽ & View
            RibbonPanel panel2 = CreatePanel(application, tabName, "Bản vẽ & View");

            if (panel2 != null)
            {
                // Thêm nút 1: Create Plan Views
                PushButtonData button3 = new PushButtonData("CreatePlanViews", "Tạo MB\nHàng loạt", dllPath, "Dorridor.Commands.CreatePlanViewsCommand");
                if (panel2.AddItem(button3) is PushButton pb3)
                {
                    pb3.ToolTip = "Tạo nhanh hàng loạt View mặt bằng kết hợp danh sách Level và View Template.";
                    pb3.LargeImage = App.GetImageSource("CreatePlanViews", 32);
                    pb3.Image = App.GetImageSource("CreatePlanViews", 16);
                }

                // Thêm nút 2: Duplicate Scope Box Views & Sheets
                PushButtonData button4 = new PushButtonData("ShopDrawingByScopeBox", "Shop Bản vẽ\n(ScopeBox)", dllPath, "Dorridor.Commands.ShopDrawingByScopeBoxCommand");
                if (panel2.AddItem(button4) is PushButton pb4)
                {
                    pb4.ToolTip = "Tạo nhanh mặt bằng Shop Drawing và Sheet tương ứng cắt theo Scope Box.";
                    pb4.LargeImage = App.GetImageSource("ShopDrawingByScopeBox", 32);
                    pb4.Image = App.GetImageSource("ShopDrawingByScopeBox", 16);
                }
            }

            // 3. Panel Tiện ích CAD
            RibbonPanel panel3 = CreatePanel(application, tabName, "Tiện ích CAD");

            if (panel3 != null)
            {
                // Thêm nút 1: Toggle CAD Draw Layer
                PushButtonData button5 = new PushButtonData("ToggleCadDrawLayer", "Đảo hiển thị\nCAD Layer", dllPath, "Dorridor.Commands.ToggleCadDrawLayerCommand");
                if (panel3.AddItem(button5) is PushButton pb5)
                {
                    pb5.ToolTip = "Đảo Draw Layer của các import CAD (Foreground <=> Background) trong View hiện hành.";
                    pb5.LargeImage = App.GetImageSource("ToggleCadDrawLayer", 32);
                    pb5.Image = App.GetImageSource("ToggleCadDrawLayer", 16);
                }

                // Thêm nút 2: CAD Manager
                PushButtonData button6 = new PushButtonData("CadManager", "Quản lý bản vẽ\nCAD Links/Imports", dllPath, "Dorridor.Commands.CadManagerCommand");
                if (panel3.AddItem(button6) is PushButton pb6)
                {
                    pb6.ToolTip = "Hiển thị danh sách các bản vẽ CAD trong dự án, hiển thị đường dẫn, ngày tạo, người chèn, hỗ trợ tìm nhanh tới View chứa CAD và xóa bản vẽ.";
                    pb6.LargeImage = App.GetImageSource("CadManager", 32);
                    pb6.Image = App.GetImageSource("CadManager", 16);
                }
            }

            // 4. Panel Quản lý Thông số
            RibbonPanel panel4 = CreatePanel(application, tabName, "Quản lý Thông số");

            if (panel4 != null)
            {
                // The pulldown has no assembly or class of its own; it only groups the three
                // commands below. Its face reuses the FindReplaceParams icons.
                PulldownButtonData pulldownData = new PulldownButtonData("ParamsPulldown", "Bộ công cụ\nThông số");
                if (panel4.AddItem(pulldownData) is PulldownButton pd)
                {
                    pd.LargeImage = App.GetImageSource("FindReplaceParams", 32);
                    pd.Image = App.GetImageSource("FindReplaceParams", 16);

                    // 1. Mark <=> Comments
                    PushButtonData data1 = new PushButtonData("MarkCommentsSync", "Đồng bộ Mark <=> Comments", dllPath, "Dorridor.Commands.MarkCommentsSyncCommand");
                    // Unlike the panel-level buttons, the result of AddPushButton is used
                    // directly, with no type or null check.
                    PushButton item1 = pd.AddPushButton(data1);
                    item1.LargeImage = App.GetImageSource("MarkCommentsSync", 32);
                    item1.Image = App.GetImageSource("MarkCommentsSync", 16);

                    // 2. Family Type Renamer
                    PushButtonData data2 = new PushButtonData("FamilyTypeRenamer", "Đổi tên Family Type", dllPath, "Dorridor.Commands.FamilyTypeRenamerCommand");
                    PushButton item2 = pd.AddPushButton(data2);
                    item2.LargeImage = App.GetImageSource("FamilyTypeRenamer", 32);
                    item2.Image = App.GetImageSource("FamilyTypeRenamer", 16);

                    // 3. Find & Replace Params
                    PushButtonData data3 = new PushButtonData("FindReplaceParams", "Tìm & Thay thế Thông số", dllPath, "Dorridor.Commands.FindReplaceParamsCommand");
                    PushButton item3 = pd.AddPushButton(data3);
                    item3.LargeImage = App.GetImageSource("FindReplaceParams", 32);
                    item3.Image = App.GetImageSource("FindReplaceParams", 16);
                }
            }

            // 5. Panel Dọn dẹp (Overkill)
            RibbonPanel panel5 = CreatePanel(application, tabName, "Dọn dẹp");

            if (panel5 != null)
            {
                PushButtonData button7 = new PushButtonData("RevitOverkill", "Xóa trùng\n(Overkill)", dllPath, "Dorridor.Commands.RevitOverkillCommand");
                if (panel5.AddItem(button7) is PushButton pb7)
                {
                    pb7.ToolTip = "Tìm kiếm và xóa các đối tượng trùng nhau tại cùng vị trí hình học (Cột, Dầm, Sàn, Tường, Nét line, Room separation, Railing...)";
                    pb7.LargeImage = App.GetImageSource("RevitOverkill", 32);
                    pb7.Image = App.GetImageSource("RevitOverkill", 16);
                }
            }

            // Succeeded is returned regardless of which panels, buttons or icons failed along the
            // way.
            return Result.Succeeded;
        }

        /// <summary>
        /// Nothing is released here. The Idling handler removes itself on its first run when its
        /// sender is a UIApplication.
        /// </summary>
        public Result OnShutdown(UIControlledApplication application)
        {
            return Result.Succeeded;
        }

        // Hàm hỗ trợ tạo hoặc tìm Panel (tránh lỗi khi panel đã tồn tại)
        private RibbonPanel CreatePanel(UIControlledApplication application, string tabName, string panelName)
        {
            // For example, if the panel "Kiến trúc" already exists on the tab, CreateRibbonPanel
            // throws. The loop then finds that panel by exact Name and returns it, so the buttons
            // are added to it.
            try
            {
                return application.CreateRibbonPanel(tabName, panelName);
            }
            catch (Exception)
            {
                // Nếu Panel đã tồn tại, tìm lại panel cũ
                var panels = application.GetRibbonPanels(tabName);
                foreach (var p in panels)
                {
                    if (p.Name == panelName)
                    {
                        return p;
                    }
                }
            }
            // This is reached only when creation threw and no existing panel has a matching name.
            return null;
        }

        // Hàm hỗ trợ lấy icon theo tên và kích thước
        private static System.Windows.Media.ImageSource GetImageSource(string iconName, int size)
        {
            // IconGenerator.CreateIcon returns a file path for the name and size, and a
            // BitmapImage is loaded from that path as a Uri. Any exception from generation or
            // loading is swallowed and yields null.
            try
            {
                // Dùng IconGenerator để lấy/tạo file icon
                string path = IconGenerator.CreateIcon(iconName, size);
                if (File.Exists(path))
                {
                    return new System.Windows.Media.Imaging.BitmapImage(new Uri(path));
                }
            }
            catch { }
            return null;
        }


        // Subscribe sự kiện Idling để tô màu thẻ Tab 1 lần duy nhất sau khi UI load xong
        private static void OnIdling(object sender, IdlingEventArgs e)
        {
            // Unsubscribing happens only when the sender is a UIApplication, but the coloring call
            // runs either way.
            UIApplication uiapp = sender as UIApplication;
            if (uiapp != null)
            {
                // Detaching on the first event keeps the tree walk from repeating on every idle
                // cycle.
                uiapp.Idling -= OnIdling; // Hủy đăng ký Idling ngay để chỉ chạy 1 lần
            }
            ColorDorridorTab();
        }

        // Tô màu chữ thẻ DorriDor - NÂNG CẤP: Dò trực tiếp qua Visual Tree và Tab Style Binding của AdWindows
        public static void ColorDorridorTab()
        {
            try
            {
                // ComponentManager.Ribbon exposes the host's WPF ribbon control. When it is null
                // there is nothing to walk, so the method returns without changes.
                Autodesk.Windows.RibbonControl ribbon = Autodesk.Windows.ComponentManager.Ribbon;
                if (ribbon == null) return;

                // Every FrameworkElement in the ribbon tree is collected first. Headers are then
                // picked out by the text of their runtime type name rather than by a compile-time
                // type.
                var tabHeaders = FindVisualChildren<System.Windows.FrameworkElement>(ribbon);

                foreach (var header in tabHeaders)
                {
                    string typeName = header.GetType().Name;
                    if (typeName.Contains("TabHeader") || typeName.Contains("RibbonTabHeader"))
                    {
                        // With dynamic, DataContext, Content, Header and Foreground are resolved
                        // at runtime. A missing member or a failed conversion throws, and each
                        // small try lets the next title source be attempted.
                        dynamic tabHeader = header;
                        string title = "";

                        // 1. Tìm qua RibbonTabItem.Title trong DataContext (Chuẩn nhất)
                        try
                        {
                            if (tabHeader.DataContext != null)
                            {
                                title = tabHeader.DataContext.Title;
                            }
                        }
                        catch { }

                        // 2. Tìm qua chuỗi Content hiển thị trực tiếp
                        if (string.IsNullOrEmpty(title))
                        {
                            try { title = tabHeader.Content as string; } catch { }
                        }

                        // 3. Tìm qua Header của Tab
                        if (string.IsNullOrEmpty(title))
                        {
                            try { title = tabHeader.Header as string; } catch { }
                        }

                        // The null check covers Content or Header values that are not strings,
                        // because the as cast turns those into null.
                        if (title != null && title.Equals("DorriDor", StringComparison.OrdinalIgnoreCase))
                        {
                            // Màu xanh dương chuyên nghiệp (#2980B9)
                            var tabForeground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(41, 128, 185));
                            
                            // Bước 1: Thêm Global Style Override để đè lên AdWindows TabStyle đang bị ghim chữ tối/trắng
                            header.Resources.Add(typeof(System.Windows.Controls.Control), new System.Windows.Style
                            {
                                TargetType = typeof(System.Windows.Controls.Control),
                                Setters = {
                                    new System.Windows.Setter(System.Windows.Controls.Control.ForegroundProperty, tabForeground)
                                }
                            });

                            // Bước 2: Gán trực tiếp Foreground lên Header Element
                            try { tabHeader.Foreground = tabForeground; } catch { }

                            // Bước 3: Tìm TextBlock bên trong và ép màu tận gốc để đảm bảo sắc nét
                            var textBlocks = FindVisualChildren<System.Windows.Controls.TextBlock>(header);
                            // Setting Foreground and FontWeight locally on each TextBlock takes
                            // precedence over values supplied by styles.
                            foreach (var tb in textBlocks)
                            {
                                tb.Foreground = tabForeground;
                                tb.FontWeight = System.Windows.FontWeights.Bold;
                            }
                        }
                    }
                }
            }
            catch 
            { 
                // Never let any exceptions in UI coloring escape
            }
        }

        // Hàm đệ quy duyệt cây phần tử WPF của Ribbon
        private static System.Collections.Generic.List<T> FindVisualChildren<T>(System.Windows.DependencyObject depObj) where T : System.Windows.DependencyObject
        {
            // The walk is a depth-first preorder that never includes the root itself. For example,
            // a root whose child A (a TextBlock) contains B (a TextBlock) yields [A, B]. A null
            // root yields an empty list.
            System.Collections.Generic.List<T> childrenList = new System.Collections.Generic.List<T>();
            if (depObj != null)
            {
                for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(depObj); i++)
                {
                    System.Windows.DependencyObject child = System.Windows.Media.VisualTreeHelper.GetChild(depObj, i);
                    if (child != null && child is T)
                    {
                        childrenList.Add((T)child);
                    }
                    // Recursion continues into every child, whether or not it matched, so matches
                    // nested under other matches are still found. The recursion depth equals the
                    // depth of the tree.
                    childrenList.AddRange(FindVisualChildren<T>(child));
                }
            }
            return childrenList;
        }
    }
}
