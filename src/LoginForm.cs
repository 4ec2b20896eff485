/*
 * Builds a borderless, draggable licensing window whose right panel switches among four views
 * (login, registration, payment and account info) while the left panel's texts and single button
 * change to match. The constructor lays out every control, then reads the stored license through
 * LicenseManager to pick the first view. After construction, only SwitchState shows or hides
 * controls. BtnRegister_Click picks its action from the left button's current text, so those
 * strings must match the ones SwitchState writes. Registration runs on a pool thread and returns
 * through Invoke; when it succeeds, it fills the payment view and pre-fills the login fields.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Dorridor.Utilities;

namespace Dorridor.Views
{
    public class LoginForm : Form
    {
        /// <summary>
        /// Both panels also act as drag handles for the borderless window; see SetupDragging.
        /// </summary>
        private Panel _leftPanel;
        private Panel _rightPanel;

        // Left Panel
        private Label _lblWelcomeTitle;
        private Label _lblWelcomeDesc;
        private Button _btnRegister;

        // Right Panel Controls
        private Label _lblClose;
        private PictureBox _pbLogo;
        private Label _lblFormTitle;

        /// <summary>
        /// Each input container is a flat panel holding a small caption, a borderless TextBox and
        /// sometimes an action label, underlined by ContainerPanel_Paint.
        /// </summary>
        private Panel _panelEmailContainer;
        private Label _lblEmailTitle;
        private TextBox _txtEmail;
        private Label _lblClearEmail;

        private Panel _panelPasswordContainer;
        private Label _lblPasswordTitle;
        private TextBox _txtPassword;
        private Label _lblTogglePassword;

        private Label _lblForgotPassword;
        private Button _btnLogin;
        private Label _lblStatus;

        // Info Panel Controls (shown when logged in)
        private Panel _panelInfoContainer;
        /// <summary>
        /// Filled from the license in CheckCurrentStatus just before the info view is shown.
        /// </summary>
        private Label _lblUserEmail;
        private Label _lblUserName;
        private Label _lblExpiry;
        private Label _lblPackage;
        private Button _btnLogout;
        private Button _btnCheckUpdate;

        // Registration Panel Controls
        private Panel _panelRegNameContainer;
        private Label _lblRegNameTitle;
        private TextBox _txtRegName;

        private Panel _panelRegEmailContainer;
        private Label _lblRegEmailTitle;
        private TextBox _txtRegEmail;

        private Panel _panelRegPasswordContainer;
        private Label _lblRegPasswordTitle;
        private TextBox _txtRegPassword;

        private Button _btnRegSubmit;
        private Label _lblRegBack;

        // Payment Info Controls
        private Panel _panelPaymentInfo;
        private Label _lblBankDetails;
        private PictureBox _pbQrCode;
        private Button _btnPayDone;

        // Drag form events
        private bool _dragging = false;
        /// <summary>
        /// Cursor position inside the grabbed panel at mouse-down, subtracted on each move so the
        /// window keeps the same grip point.
        /// </summary>
        private Point _dragStart;

        public LoginForm()
        {
            // Must run first: CheckCurrentStatus writes into the info labels and SwitchState
            // touches every field, so reversing the calls would dereference null controls.
            InitializeComponent();
            CheckCurrentStatus();
        }

        /// <summary>
        /// Creates every view's controls up front. Only the login group starts visible, and
        /// SwitchState corrects this straight away. The rounded regions are applied in Load from
        /// each control's size at that moment, so a control resized later keeps its old clip shape.
        /// </summary>
        private void InitializeComponent()
        {
            this.Size = new Size(800, 500);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.FormBorderStyle = FormBorderStyle.None;
            this.BackColor = Color.FromArgb(250, 250, 252);
            this.DoubleBuffered = true;

            // 1. Left Panel (Branding & Welcome messages)
            _leftPanel = new Panel
            {
                Location = new Point(0, 0),
                Size = new Size(360, 500),
                BackColor = Color.FromArgb(41, 128, 185)
            };
            SetupDragging(_leftPanel);

            _lblWelcomeTitle = new Label
            {
                Text = "Xin chào!",
                Font = new Font("Segoe UI", 26, FontStyle.Bold),
                ForeColor = Color.White,
                TextAlign = ContentAlignment.MiddleCenter,
                Location = new Point(20, 100),
                Size = new Size(320, 50)
            };

            _lblWelcomeDesc = new Label
            {
                Text = "Hãy cung cấp thông tin của bạn để khởi đầu một trải nghiệm tuyệt vời cùng DorriDor.",
                Font = new Font("Segoe UI", 10, FontStyle.Regular),
                ForeColor = Color.FromArgb(220, 235, 245),
                TextAlign = ContentAlignment.MiddleCenter,
                Location = new Point(30, 170),
                Size = new Size(300, 80)
            };

            _btnRegister = new Button
            {
                Text = "ĐĂNG KÝ NGAY",
                Font = new Font("Segoe UI", 10, FontStyle.Bold),
                ForeColor = Color.White,
                BackColor = Color.Transparent,
                FlatStyle = FlatStyle.Flat,
                Size = new Size(200, 45),
                Location = new Point(80, 290),
                Cursor = Cursors.Hand
            };
            _btnRegister.FlatAppearance.BorderSize = 2;
            _btnRegister.FlatAppearance.BorderColor = Color.White;
            _btnRegister.Click += BtnRegister_Click;

            _leftPanel.Controls.Add(_lblWelcomeTitle);
            _leftPanel.Controls.Add(_lblWelcomeDesc);
            _leftPanel.Controls.Add(_btnRegister);
            this.Controls.Add(_leftPanel);

            // 2. Right Panel (Login/Info/Registration Form)
            _rightPanel = new Panel
            {
                Location = new Point(360, 0),
                Size = new Size(440, 500),
                BackColor = Color.FromArgb(250, 250, 252)
            };
            SetupDragging(_rightPanel);

            // Close Label
            _lblClose = new Label
            {
                Text = "✕",
                Font = new Font("Segoe UI", 14, FontStyle.Bold),
                ForeColor = Color.FromArgb(127, 140, 141),
                Cursor = Cursors.Hand,
                Size = new Size(30, 30),
                Location = new Point(400, 15),
                TextAlign = ContentAlignment.MiddleCenter
            };
            _lblClose.Click += (s, e) => this.Close();
            _lblClose.MouseEnter += (s, e) => _lblClose.ForeColor = Color.FromArgb(231, 76, 60);
            _lblClose.MouseLeave += (s, e) => _lblClose.ForeColor = Color.FromArgb(127, 140, 141);

            // Logo PictureBox
            _pbLogo = new PictureBox
            {
                Size = new Size(70, 70),
                Location = new Point(185, 25),
                SizeMode = PictureBoxSizeMode.Zoom
            };
            LoadLogo();

            // Form Title
            _lblFormTitle = new Label
            {
                Text = "Đăng nhập DorriDor",
                Font = new Font("Segoe UI", 16, FontStyle.Bold),
                ForeColor = Color.FromArgb(44, 62, 80),
                TextAlign = ContentAlignment.MiddleCenter,
                Size = new Size(440, 30),
                Location = new Point(0, 105)
            };

            // Login Email Container
            _panelEmailContainer = new Panel
            {
                Size = new Size(340, 50),
                Location = new Point(50, 175),
                BackColor = Color.FromArgb(243, 243, 245)
            };
            _panelEmailContainer.Paint += ContainerPanel_Paint;

            _lblEmailTitle = new Label
            {
                Text = "Nhập địa chỉ Email",
                Font = new Font("Segoe UI", 7.5f, FontStyle.Regular),
                ForeColor = Color.Gray,
                Location = new Point(10, 5),
                AutoSize = true
            };

            _txtEmail = new TextBox
            {
                BorderStyle = BorderStyle.None,
                BackColor = Color.FromArgb(243, 243, 245),
                Font = new Font("Segoe UI", 10, FontStyle.Regular),
                Location = new Point(10, 22),
                Width = 290,
                Text = "demo@product-site.example"
            };

            _lblClearEmail = new Label
            {
                Text = "✕",
                Font = new Font("Segoe UI", 8, FontStyle.Bold),
                ForeColor = Color.Gray,
                Cursor = Cursors.Hand,
                Location = new Point(310, 22),
                Size = new Size(20, 20)
            };
            _lblClearEmail.Click += (s, e) => { _txtEmail.Text = ""; };

            _panelEmailContainer.Controls.Add(_lblEmailTitle);
            _panelEmailContainer.Controls.Add(_txtEmail);
            _panelEmailContainer.Controls.Add(_lblClearEmail);

            // Login Password Container
            _panelPasswordContainer = new Panel
            {
                Size = new Size(340, 50),
                Location = new Point(50, 240),
                BackColor = Color.FromArgb(243, 243, 245)
            };
            _panelPasswordContainer.Paint += ContainerPanel_Paint;

            _lblPasswordTitle = new Label
            {
                Text = "Nhập mật khẩu",
                Font = new Font("Segoe UI", 7.5f, FontStyle.Regular),
                ForeColor = Color.Gray,
                Location = new Point(10, 5),
                AutoSize = true
            };

            _txtPassword = new TextBox
            {
                BorderStyle = BorderStyle.None,
                BackColor = Color.FromArgb(243, 243, 245),
                Font = new Font("Segoe UI", 10, FontStyle.Regular),
                Location = new Point(10, 22),
                Width = 290,
                PasswordChar = '●',
                Text = "demo"
            };

            _lblTogglePassword = new Label
            {
                Text = "👁",
                Font = new Font("Segoe UI", 11),
                ForeColor = Color.Gray,
                Cursor = Cursors.Hand,
                Location = new Point(310, 18),
                Size = new Size(20, 20)
            };
            _lblTogglePassword.Click += (s, e) =>
            {
                if (_txtPassword.PasswordChar == '●')
                {
                    _txtPassword.PasswordChar = '\0';
                    _lblTogglePassword.Text = "🙈";
                }
                else
                {
                    _txtPassword.PasswordChar = '●';
                    _lblTogglePassword.Text = "👁";
                }
            };

            _panelPasswordContainer.Controls.Add(_lblPasswordTitle);
            _panelPasswordContainer.Controls.Add(_txtPassword);
            _panelPasswordContainer.Controls.Add(_lblTogglePassword);

            // Forgot Password
            _lblForgotPassword = new Label
            {
                Text = "Quên mật khẩu?",
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold | FontStyle.Underline),
                ForeColor = Color.FromArgb(44, 62, 80),
                Cursor = Cursors.Hand,
                TextAlign = ContentAlignment.MiddleCenter,
                Size = new Size(440, 25),
                Location = new Point(0, 305)
            };
            _lblForgotPassword.Click += LblForgotPassword_Click;

            // Login Button
            _btnLogin = new Button
            {
                Text = "ĐĂNG NHẬP",
                Font = new Font("Segoe UI", 10, FontStyle.Bold),
                ForeColor = Color.White,
                BackColor = Color.FromArgb(41, 128, 185),
                FlatStyle = FlatStyle.Flat,
                Size = new Size(220, 45),
                Location = new Point(110, 345),
                Cursor = Cursors.Hand
            };
            _btnLogin.FlatAppearance.BorderSize = 0;
            _btnLogin.Click += BtnLogin_Click;

            // Warning/Success Status
            _lblStatus = new Label
            {
                Font = new Font("Segoe UI", 9, FontStyle.Regular),
                ForeColor = Color.Red,
                TextAlign = ContentAlignment.TopCenter,
                Size = new Size(440, 30),
                Location = new Point(0, 440)
            };

            // Machine ID display
            Label lblMachineId = new Label
            {
                Text = $"Hardware ID: {LicenseManager.GetMachineId()}",
                Font = new Font("Consolas", 7.5f, FontStyle.Regular),
                ForeColor = Color.Silver,
                TextAlign = ContentAlignment.MiddleCenter,
                Size = new Size(440, 20),
                Location = new Point(0, 475),
                Cursor = Cursors.Hand
            };
            lblMachineId.Click += (s, e) =>
            {
                Clipboard.SetText(LicenseManager.GetMachineId());
                MessageBox.Show("Đã sao chép Hardware ID!", "Thông báo", MessageBoxButtons.OK, MessageBoxIcon.Information);
            };

            _rightPanel.Controls.Add(_lblClose);
            _rightPanel.Controls.Add(_pbLogo);
            _rightPanel.Controls.Add(_lblFormTitle);
            _rightPanel.Controls.Add(_panelEmailContainer);
            _rightPanel.Controls.Add(_panelPasswordContainer);
            _rightPanel.Controls.Add(_lblForgotPassword);
            _rightPanel.Controls.Add(_btnLogin);
            _rightPanel.Controls.Add(_lblStatus);
            _rightPanel.Controls.Add(lblMachineId);

            // --- Info Panel Container (shown when active session exists) ---
            _panelInfoContainer = new Panel
            {
                Size = new Size(340, 190),
                Location = new Point(50, 140),
                BackColor = Color.FromArgb(243, 243, 245),
                Visible = false
            };

            Label lblUserEmailTitle = new Label
            {
                Text = "Tài khoản:",
                Font = new Font("Segoe UI", 9, FontStyle.Bold),
                ForeColor = Color.Gray,
                Location = new Point(20, 15),
                AutoSize = true
            };
            _lblUserEmail = new Label
            {
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
                Location = new Point(130, 15),
                Size = new Size(200, 20)
            };

            Label lblUserNameTitle = new Label
            {
                Text = "Người dùng:",
                Font = new Font("Segoe UI", 9, FontStyle.Bold),
                ForeColor = Color.Gray,
                Location = new Point(20, 45),
                AutoSize = true
            };
            _lblUserName = new Label
            {
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
                Location = new Point(130, 45),
                Size = new Size(200, 20)
            };

            Label lblExpiryTitle = new Label
            {
                Text = "Hạn sử dụng:",
                Font = new Font("Segoe UI", 9, FontStyle.Bold),
                ForeColor = Color.Gray,
                Location = new Point(20, 75),
                AutoSize = true
            };
            _lblExpiry = new Label
            {
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
                ForeColor = Color.FromArgb(46, 204, 113),
                Location = new Point(130, 75),
                Size = new Size(200, 20)
            };

            Label lblPackageTitle = new Label
            {
                Text = "Gói đăng ký:",
                Font = new Font("Segoe UI", 9, FontStyle.Bold),
                ForeColor = Color.Gray,
                Location = new Point(20, 105),
                AutoSize = true
            };
            _lblPackage = new Label
            {
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
                Location = new Point(130, 105),
                Size = new Size(200, 20)
            };

            Label lblVersionTitle = new Label
            {
                Text = "Phiên bản:",
                Font = new Font("Segoe UI", 9, FontStyle.Bold),
                ForeColor = Color.Gray,
                Location = new Point(20, 135),
                AutoSize = true
            };
            Label lblVersion = new Label
            {
                Text = "1.0.0",
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
                Location = new Point(130, 135),
                Size = new Size(200, 20)
            };

            _panelInfoContainer.Controls.Add(lblUserEmailTitle);
            _panelInfoContainer.Controls.Add(_lblUserEmail);
            _panelInfoContainer.Controls.Add(lblUserNameTitle);
            _panelInfoContainer.Controls.Add(_lblUserName);
            _panelInfoContainer.Controls.Add(lblExpiryTitle);
            _panelInfoContainer.Controls.Add(_lblExpiry);
            _panelInfoContainer.Controls.Add(lblPackageTitle);
            _panelInfoContainer.Controls.Add(_lblPackage);
            _panelInfoContainer.Controls.Add(lblVersionTitle);
            _panelInfoContainer.Controls.Add(lblVersion);

            _btnLogout = new Button
            {
                Text = "ĐĂNG XUẤT",
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
                ForeColor = Color.White,
                BackColor = Color.FromArgb(231, 76, 60),
                FlatStyle = FlatStyle.Flat,
                Size = new Size(160, 40),
                Location = new Point(50, 350),
                Cursor = Cursors.Hand,
                Visible = false
            };
            _btnLogout.FlatAppearance.BorderSize = 0;
            _btnLogout.Click += BtnLogout_Click;

            _btnCheckUpdate = new Button
            {
                Text = "CẬP NHẬT TOOL",
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
                ForeColor = Color.White,
                BackColor = Color.FromArgb(41, 128, 185),
                FlatStyle = FlatStyle.Flat,
                Size = new Size(160, 40),
                Location = new Point(230, 350),
                Cursor = Cursors.Hand,
                Visible = false
            };
            _btnCheckUpdate.FlatAppearance.BorderSize = 0;
            _btnCheckUpdate.Click += BtnCheckUpdate_Click;

            // --- Registration Fields ---
            _panelRegNameContainer = new Panel
            {
                Size = new Size(340, 50),
                Location = new Point(50, 155),
                BackColor = Color.FromArgb(243, 243, 245),
                Visible = false
            };
            _panelRegNameContainer.Paint += ContainerPanel_Paint;

            _lblRegNameTitle = new Label
            {
                Text = "Nhập họ tên của bạn",
                Font = new Font("Segoe UI", 7.5f, FontStyle.Regular),
                ForeColor = Color.Gray,
                Location = new Point(10, 5),
                AutoSize = true
            };

            _txtRegName = new TextBox
            {
                BorderStyle = BorderStyle.None,
                BackColor = Color.FromArgb(243, 243, 245),
                Font = new Font("Segoe UI", 10, FontStyle.Regular),
                Location = new Point(10, 22),
                Width = 320
            };

            _panelRegNameContainer.Controls.Add(_lblRegNameTitle);
            _panelRegNameContainer.Controls.Add(_txtRegName);

            _panelRegEmailContainer = new Panel
            {
                Size = new Size(340, 50),
                Location = new Point(50, 215),
                BackColor = Color.FromArgb(243, 243, 245),
                Visible = false
            };
            _panelRegEmailContainer.Paint += ContainerPanel_Paint;

            _lblRegEmailTitle = new Label
            {
                Text = "Nhập địa chỉ Email",
                Font = new Font("Segoe UI", 7.5f, FontStyle.Regular),
                ForeColor = Color.Gray,
                Location = new Point(10, 5),
                AutoSize = true
            };

            _txtRegEmail = new TextBox
            {
                BorderStyle = BorderStyle.None,
                BackColor = Color.FromArgb(243, 243, 245),
                Font = new Font("Segoe UI", 10, FontStyle.Regular),
                Location = new Point(10, 22),
                Width = 320
            };

            _panelRegEmailContainer.Controls.Add(_lblRegEmailTitle);
            _panelRegEmailContainer.Controls.Add(_txtRegEmail);

            _panelRegPasswordContainer = new Panel
            {
                Size = new Size(340, 50),
                Location = new Point(50, 275),
                BackColor = Color.FromArgb(243, 243, 245),
                Visible = false
            };
            _panelRegPasswordContainer.Paint += ContainerPanel_Paint;

            _lblRegPasswordTitle = new Label
            {
                Text = "Nhập mật khẩu",
                Font = new Font("Segoe UI", 7.5f, FontStyle.Regular),
                ForeColor = Color.Gray,
                Location = new Point(10, 5),
                AutoSize = true
            };

            _txtRegPassword = new TextBox
            {
                BorderStyle = BorderStyle.None,
                BackColor = Color.FromArgb(243, 243, 245),
                Font = new Font("Segoe UI", 10, FontStyle.Regular),
                Location = new Point(10, 22),
                Width = 320,
                PasswordChar = '●'
            };

            _panelRegPasswordContainer.Controls.Add(_lblRegPasswordTitle);
            _panelRegPasswordContainer.Controls.Add(_txtRegPassword);

            _btnRegSubmit = new Button
            {
                Text = "ĐĂNG KÝ",
                Font = new Font("Segoe UI", 10, FontStyle.Bold),
                ForeColor = Color.White,
                BackColor = Color.FromArgb(41, 128, 185),
                FlatStyle = FlatStyle.Flat,
                Size = new Size(220, 45),
                Location = new Point(110, 340),
                Cursor = Cursors.Hand,
                Visible = false
            };
            _btnRegSubmit.FlatAppearance.BorderSize = 0;
            _btnRegSubmit.Click += BtnRegSubmit_Click;

            _lblRegBack = new Label
            {
                Text = "Quay lại Đăng nhập",
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold | FontStyle.Underline),
                ForeColor = Color.FromArgb(44, 62, 80),
                Cursor = Cursors.Hand,
                TextAlign = ContentAlignment.MiddleCenter,
                Size = new Size(440, 25),
                Location = new Point(0, 400),
                Visible = false
            };
            _lblRegBack.Click += (s, e) => SwitchState("Login");

            // --- Payment Info Fields ---
            _panelPaymentInfo = new Panel
            {
                Size = new Size(360, 120),
                Location = new Point(40, 160),
                BackColor = Color.FromArgb(243, 243, 245),
                Visible = false
            };

            _lblBankDetails = new Label
            {
                Font = new Font("Segoe UI", 8.5f, FontStyle.Regular),
                ForeColor = Color.FromArgb(44, 62, 80),
                Location = new Point(15, 10),
                Size = new Size(330, 100),
                Text = ""
            };
            _panelPaymentInfo.Controls.Add(_lblBankDetails);

            _pbQrCode = new PictureBox
            {
                Size = new Size(140, 140),
                Location = new Point(150, 295),
                SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = Color.White,
                Visible = false
            };

            _btnPayDone = new Button
            {
                Text = "Đã chuyển khoản, Đăng nhập",
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
                ForeColor = Color.White,
                BackColor = Color.FromArgb(46, 204, 113),
                FlatStyle = FlatStyle.Flat,
                Size = new Size(240, 35),
                Location = new Point(100, 445),
                Cursor = Cursors.Hand,
                Visible = false
            };
            _btnPayDone.FlatAppearance.BorderSize = 0;
            _btnPayDone.Click += (s, e) => SwitchState("Login");

            _rightPanel.Controls.Add(_panelRegNameContainer);
            _rightPanel.Controls.Add(_panelRegEmailContainer);
            _rightPanel.Controls.Add(_panelRegPasswordContainer);
            _rightPanel.Controls.Add(_btnRegSubmit);
            _rightPanel.Controls.Add(_lblRegBack);
            _rightPanel.Controls.Add(_panelPaymentInfo);
            _rightPanel.Controls.Add(_pbQrCode);
            _rightPanel.Controls.Add(_btnPayDone);
            _rightPanel.Controls.Add(_panelInfoContainer);
            _rightPanel.Controls.Add(_btnLogout);
            _rightPanel.Controls.Add(_btnCheckUpdate);

            this.Controls.Add(_rightPanel);

            this.Load += (s, e) =>
            {
                MakeRounded(this, 15);
                MakeRounded(_btnRegister, 20);
                MakeRounded(_btnLogin, 22);
                MakeRounded(_btnLogout, 20);
                MakeRounded(_btnCheckUpdate, 20);
                MakeRounded(_btnRegSubmit, 22);
                MakeRounded(_btnPayDone, 18);
                MakeRounded(_panelEmailContainer, 8);
                MakeRounded(_panelPasswordContainer, 8);
                MakeRounded(_panelInfoContainer, 8);
                MakeRounded(_panelRegNameContainer, 8);
                MakeRounded(_panelRegEmailContainer, 8);
                MakeRounded(_panelRegPasswordContainer, 8);
                MakeRounded(_panelPaymentInfo, 8);
            };
        }

        /// <summary>
        /// Asks IconGenerator for a 96-pixel logo file and loads it only if that file exists. Any
        /// exception is swallowed, so the form still opens with an empty logo box.
        /// </summary>
        private void LoadLogo()
        {
            try
            {
                string iconPath = IconGenerator.CreateIcon("DorriDorLogo", 96);
                if (File.Exists(iconPath))
                {
                    _pbLogo.Image = Image.FromFile(iconPath);
                }
            }
            catch { }
        }

        /// <summary>
        /// A valid license fills the four info labels and shows the info view. Anything else falls
        /// back to the login view.
        /// </summary>
        private void CheckCurrentStatus()
        {
            LicenseInfo license = LicenseManager.GetCurrentLicense();
            if (license.IsValid)
            {
                _lblUserEmail.Text = license.Email;
                _lblUserName.Text = license.UserName;
                _lblExpiry.Text = license.ExpiryDate;
                _lblPackage.Text = license.PackageName;
                SwitchState("Info");
            }
            else
            {
                SwitchState("Login");
                // This must come after SwitchState("Login"), because that call overwrites
                // _lblStatus with the default prompt. Set earlier, the license error would never
                // be seen.
                if (!string.IsNullOrEmpty(license.ErrorMessage))
                {
                    _lblStatus.Text = license.ErrorMessage;
                    _lblStatus.ForeColor = Color.Red;
                }
            }
        }

        /// <summary>
        /// Matches the argument against four exact strings, and each control group's visibility is
        /// set to its flag. For example, "Payment" shows the bank panel, QR box and done button and
        /// hides the rest. An unknown string hides all four groups and leaves the left-panel texts
        /// and status untouched. The close label, logo, title and status line are never hidden
        /// here.
        /// </summary>
        private void SwitchState(string state)
        {
            bool isLogin = state == "Login";
            bool isRegister = state == "Register";
            bool isPayment = state == "Payment";
            bool isInfo = state == "Info";

            // Show/hide Login fields
            _panelEmailContainer.Visible = isLogin;
            _panelPasswordContainer.Visible = isLogin;
            _lblForgotPassword.Visible = isLogin;
            _btnLogin.Visible = isLogin;

            // Show/hide Info Panel fields
            _panelInfoContainer.Visible = isInfo;
            _btnLogout.Visible = isInfo;
            _btnCheckUpdate.Visible = isInfo;

            // Show/hide Register fields
            _panelRegNameContainer.Visible = isRegister;
            _panelRegEmailContainer.Visible = isRegister;
            _panelRegPasswordContainer.Visible = isRegister;
            _btnRegSubmit.Visible = isRegister;
            _lblRegBack.Visible = isRegister;

            // Show/hide Payment fields
            _panelPaymentInfo.Visible = isPayment;
            _pbQrCode.Visible = isPayment;
            _btnPayDone.Visible = isPayment;

            // Update Left Panel texts & button
            if (isLogin)
            {
                _lblWelcomeTitle.Text = "Xin chào!";
                _lblWelcomeDesc.Text = "Hãy cung cấp thông tin của bạn để khởi đầu một trải nghiệm tuyệt vời cùng DorriDor.";
                _btnRegister.Text = "ĐĂNG KÝ NGAY";
                _btnRegister.Visible = true;
                _lblFormTitle.Text = "Đăng nhập DorriDor";
                _lblStatus.Text = "Vui lòng đăng nhập để sử dụng sản phẩm.";
                _lblStatus.ForeColor = Color.Red;
            }
            else if (isRegister)
            {
                _lblWelcomeTitle.Text = "Đăng ký";
                _lblWelcomeDesc.Text = "Bạn đã có tài khoản bản quyền? Hãy chuyển đổi sang đăng nhập để bắt đầu.";
                // In the register and payment views, the left button carries the login caption,
                // which BtnRegister_Click maps back to the login view.
                _btnRegister.Text = "ĐĂNG NHẬP";
                _btnRegister.Visible = true;
                _lblFormTitle.Text = "Đăng ký DorriDor";
                _lblStatus.Text = "Vui lòng nhập đầy đủ thông tin để đăng ký.";
                _lblStatus.ForeColor = Color.FromArgb(127, 140, 141);
            }
            else if (isPayment)
            {
                _lblWelcomeTitle.Text = "Thanh toán";
                _lblWelcomeDesc.Text = "Vui lòng quét mã QR thanh toán để kích hoạt gói Premium Commercial.";
                _btnRegister.Text = "ĐĂNG NHẬP";
                _btnRegister.Visible = true;
                _lblFormTitle.Text = "Thanh toán Kích hoạt";
                _lblStatus.Text = "Quét QR để chuyển khoản kích hoạt gói Premium.";
                _lblStatus.ForeColor = Color.FromArgb(41, 128, 185);
            }
            else if (isInfo)
            {
                _lblWelcomeTitle.Text = "Xin chào!";
                _lblWelcomeDesc.Text = "Cảm ơn bạn đã lựa chọn tin tưởng sử dụng dịch vụ của DorriDor.";
                _btnRegister.Text = "TRANG CHỦ";
                _btnRegister.Visible = true;
                _lblFormTitle.Text = "Tài khoản DorriDor";
                _lblStatus.Text = "Bản quyền đang hoạt động.";
                _lblStatus.ForeColor = Color.FromArgb(46, 204, 113);
            }
        }

        /// <summary>
        /// The parsed amount is used only for the label. It falls back to 500000 when reg.Amount
        /// does not parse, and N0 adds the current culture's group separators, so "150000" shows as
        /// 150,000 under en-US. The QR image URL takes reg.Amount unparsed.
        /// </summary>
        private void DisplayPaymentDetails(RegisterResult reg)
        {
            double amountVal;
            if (!double.TryParse(reg.Amount, out amountVal))
            {
                amountVal = 500000;
            }

            _lblBankDetails.Text =
                $"Ngân hàng:  {reg.BankName}\n" +
                $"Số TK:            {reg.BankAccount}\n" +
                $"Chủ TK:         {reg.BankAccountName}\n" +
                $"Số tiền:          {amountVal:N0} VNĐ\n" +
                $"Nội dung:      {reg.Content}";

            try
            {
                string encodedAccountName = Uri.EscapeDataString(reg.BankAccountName);
                string encodedContent = Uri.EscapeDataString(reg.Content);
                // The bank code is the first space-separated word of BankName, so "ABC Bank" gives
                // "ABC". A null field throws here and is swallowed, leaving the QR box blank.
                string bankCode = reg.BankName.Split(' ')[0];

                // Only the account name and transfer content are escaped. The account number and
                // amount are inserted as given.
                string qrUrl = $"https://img.vietqr.io/image/{bankCode}-{reg.BankAccount}-compact2.jpg?amount={reg.Amount}&addInfo={encodedContent}&accountName={encodedAccountName}";
                _pbQrCode.ImageLocation = qrUrl;
            }
            catch { }
        }

        /// <summary>
        /// Checks run in order: all three fields non-empty, then an email containing both '@' and
        /// '.', then a password of at least 6 characters. The password is not trimmed, so spaces
        /// count. "a@b" fails the second check.
        /// </summary>
        private void BtnRegSubmit_Click(object sender, EventArgs e)
        {
            string name = _txtRegName.Text.Trim();
            string email = _txtRegEmail.Text.Trim();
            string password = _txtRegPassword.Text;

            if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(email) || string.IsNullOrEmpty(password))
            {
                _lblStatus.Text = "Vui lòng điền đầy đủ các trường.";
                _lblStatus.ForeColor = Color.Red;
                return;
            }

            if (!email.Contains("@") || !email.Contains("."))
            {
                _lblStatus.Text = "Địa chỉ Email không đúng định dạng.";
                _lblStatus.ForeColor = Color.Red;
                return;
            }

            if (password.Length < 6)
            {
                _lblStatus.Text = "Mật khẩu phải chứa ít nhất 6 ký tự.";
                _lblStatus.ForeColor = Color.Red;
                return;
            }

            _lblStatus.Text = "Đang xử lý đăng ký...";
            _lblStatus.ForeColor = Color.FromArgb(41, 128, 185);
            // Disabling the button blocks a second submission while the request is in flight. It
            // is re-enabled inside the Invoke callback whatever the result.
            _btnRegSubmit.Enabled = false;
            this.Cursor = Cursors.WaitCursor;

            // RegisterOnline runs on a pool thread. Invoke brings the result back to the UI
            // thread, because controls may only be touched there.
            ThreadPool.QueueUserWorkItem(o =>
            {
                RegisterResult result = LicenseManager.RegisterOnline(email, password, name);
                this.Invoke((MethodInvoker)delegate {
                    this.Cursor = Cursors.Default;
                    _btnRegSubmit.Enabled = true;

                    if (result.Success)
                    {
                        // Pre-filling the login fields means that the payment view's done button
                        // lands on a login view ready to submit.
                        _txtEmail.Text = email;
                        _txtPassword.Text = password;
                        DisplayPaymentDetails(result);
                        SwitchState("Payment");
                    }
                    else
                    {
                        _lblStatus.Text = result.Message;
                        _lblStatus.ForeColor = Color.Red;
                    }
                });
            });
        }

        /// <summary>
        /// Unlike registration, AuthenticateOnline is called synchronously on this thread. The
        /// cursor and button are restored before the result is examined.
        /// </summary>
        private void BtnLogin_Click(object sender, EventArgs e)
        {
            string email = _txtEmail.Text.Trim();
            string password = _txtPassword.Text;

            if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(password))
            {
                _lblStatus.Text = "Vui lòng nhập đầy đủ Email và Mật khẩu.";
                _lblStatus.ForeColor = Color.Red;
                return;
            }

            _lblStatus.Text = "Đang kết nối xác thực trực tuyến...";
            _lblStatus.ForeColor = Color.FromArgb(41, 128, 185);
            _btnLogin.Enabled = false;
            this.Cursor = Cursors.WaitCursor;

            LicenseInfo license = LicenseManager.AuthenticateOnline(email, password);
            this.Cursor = Cursors.Default;
            _btnLogin.Enabled = true;

            if (license.IsValid)
            {
                MessageBox.Show("Đăng nhập kích hoạt bản quyền DorriDor thành công!", "Kích hoạt thành công", MessageBoxButtons.OK, MessageBoxIcon.Information);
                // On success, the info view is rebuilt from whatever GetCurrentLicense now
                // returns, not from the license returned here.
                CheckCurrentStatus();
            }
            else
            {
                // A null error message falls back to a generic failure text.
                _lblStatus.Text = license.ErrorMessage ?? "Xác thực thất bại.";
                _lblStatus.ForeColor = Color.Red;
            }
        }

        /// <summary>
        /// Runs only after the user confirms with Yes. The license is then re-read, so the view
        /// follows whatever state Logout leaves behind.
        /// </summary>
        private void BtnLogout_Click(object sender, EventArgs e)
        {
            DialogResult dlg = MessageBox.Show("Bạn có chắc chắn muốn đăng xuất tài khoản bản quyền khỏi máy tính này không?", "Đăng xuất", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (dlg == DialogResult.Yes)
            {
                LicenseManager.Logout();
                CheckCurrentStatus();
            }
        }

        /// <summary>
        /// The version "1.0.0" is also written into the info label and the up-to-date message, so
        /// all three must change together. An error message takes precedence over HasUpdate, and a
        /// download opens only on Yes with a non-empty URL.
        /// </summary>
        private void BtnCheckUpdate_Click(object sender, EventArgs e)
        {
            // Cursor.Current changes only the cursor shown during this synchronous call, and it is
            // reset on both the normal and exception paths.
            Cursor.Current = Cursors.WaitCursor;
            try
            {
                UpdateInfo update = LicenseManager.CheckForUpdates("1.0.0");
                Cursor.Current = Cursors.Default;

                if (!string.IsNullOrEmpty(update.ErrorMessage))
                {
                    MessageBox.Show($"Không thể kiểm tra cập nhật:\n{update.ErrorMessage}", "Lỗi Kiểm Tra", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                if (update.HasUpdate)
                {
                    DialogResult dlg = MessageBox.Show(
                        $"Phát hiện phiên bản mới: {update.LatestVersion}\n\nNội dung cập nhật:\n{update.UpdateNotes}\n\nBạn có muốn tải về phiên bản mới ngay không?",
                        "Cập Nhật Phần Mềm",
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Information
                    );

                    if (dlg == DialogResult.Yes && !string.IsNullOrEmpty(update.DownloadUrl))
                    {
                        OpenUrl(update.DownloadUrl);
                    }
                }
                else
                {
                    MessageBox.Show("Bạn đang sử dụng phiên bản mới nhất (v1.0.0).", "Kiểm Tra Cập Nhật", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            catch (Exception ex)
            {
                Cursor.Current = Cursors.Default;
                MessageBox.Show($"Lỗi trong quá trình kiểm tra: {ex.Message}", "Lỗi", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Launches the URL through the shell first, since UseShellExecute is what lets a URL open
        /// in the default browser. The plain Process.Start(url) overload is the second attempt, and
        /// only if both fail is an error dialog shown.
        /// </summary>
        private void OpenUrl(string url)
        {
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
            }
            catch
            {
                try
                {
                    System.Diagnostics.Process.Start(url);
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Không thể mở trình duyệt: {ex.Message}", "Lỗi", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// Chooses its action from the button's current caption. The login caption (register and
        /// payment views) returns to login. The info view's caption opens the product home page,
        /// ignoring any launch failure. Any other caption, as in the login view, opens
        /// registration.
        /// </summary>
        private void BtnRegister_Click(object sender, EventArgs e)
        {
            if (_btnRegister.Text == "ĐĂNG NHẬP")
            {
                SwitchState("Login");
            }
            else if (_btnRegister.Text == "TRANG CHỦ")
            {
                try
                {
                    System.Diagnostics.Process.Start("https://www.product-site.example");
                }
                catch { }
            }
            else
            {
                SwitchState("Register");
            }
        }

        /// <summary>
        /// If the browser cannot be launched, the same site address is shown in a dialog instead.
        /// </summary>
        private void LblForgotPassword_Click(object sender, EventArgs e)
        {
            try
            {
                System.Diagnostics.Process.Start("https://www.product-site.example/forgot-password");
            }
            catch
            {
                MessageBox.Show("Vui lòng truy cập trang web https://www.product-site.example để lấy lại mật khẩu.", "Quên mật khẩu");
            }
        }

        /// <summary>
        /// Draws a 1-pixel grey underline 2 pixels above the bottom edge, inset 10 pixels on each
        /// side. On a 340x50 container it runs from (10,48) to (330,48).
        /// </summary>
        private void ContainerPanel_Paint(object sender, PaintEventArgs e)
        {
            Panel p = sender as Panel;
            if (p != null)
            {
                using (Pen pen = new Pen(Color.FromArgb(189, 195, 199), 1))
                {
                    e.Graphics.DrawLine(pen, 10, p.Height - 2, p.Width - 10, p.Height - 2);
                }
            }
        }

        /// <summary>
        /// The radius argument is the side of each corner arc's bounding square, so the visible
        /// corner radius is half of it. With 8 on a 340x50 panel, each arc sits in an 8x8 square
        /// and rounds the corner by 4 pixels. The resulting Region clips both painting and mouse
        /// input.
        /// </summary>
        private static void MakeRounded(Control control, int radius)
        {
            GraphicsPath path = new GraphicsPath();
            path.AddArc(0, 0, radius, radius, 180, 90);
            path.AddArc(control.Width - radius, 0, radius, radius, 270, 90);
            path.AddArc(control.Width - radius, control.Height - radius, radius, radius, 0, 90);
            path.AddArc(0, control.Height - radius, radius, radius, 90, 90);
            path.CloseAllFigures();
            control.Region = new Region(path);
        }

        /// <summary>
        /// Both panels share one _dragging flag, and only the panels themselves start drags, not
        /// their child controls.
        /// </summary>
        private void SetupDragging(Control ctrl)
        {
            ctrl.MouseDown += (s, e) =>
            {
                if (e.Button == MouseButtons.Left)
                {
                    _dragging = true;
                    _dragStart = e.Location;
                }
            };
            ctrl.MouseMove += (s, e) =>
            {
                if (_dragging)
                {
                    // e.Location is relative to the panel, but PointToScreen is taken on the form.
                    // Because the form is borderless, its client origin equals Location, so the
                    // new position is the old one moved by (e.Location - _dragStart). If the press
                    // was at (100,50) and the cursor reaches (105,50), the window moves 5 pixels
                    // right. This works the same for the right panel at offset 360.
                    Point p = this.PointToScreen(e.Location);
                    this.Location = new Point(p.X - _dragStart.X, p.Y - _dragStart.Y);
                }
            };
            ctrl.MouseUp += (s, e) =>
            {
                _dragging = false;
            };
        }
    }
}
