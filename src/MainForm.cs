/*
 * Builds the installer window and turns its fields into an InstallerRequest that drives a
 * background install. Every control is created in code, and a relayout closure repositions them on
 * each resize of the scrolling content panel, with a narrower arrangement below a set width. The
 * verify, install and certificate buttons check their input first, either through CreateRequest or
 * their own checks, and report any failure to the log and a message box. Installation runs on a
 * BackgroundWorker whose engine reports back through ReportProgress and WriteLog, which both hop
 * to the UI thread; completion re-enables the controls and shows either the error or a summary.
 * The HTTPS checkbox enables the certificate fields and moves the web port between 80 and 443.
 */
namespace TelriTro.Desktop
{
    using System;
    using System.Drawing;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Windows.Forms;

    /// <summary>
    /// Keeps every input as a field so the event handlers, the relayout closure and CreateRequest
    /// can all read it. Code on the worker thread receives only the request and the ReportProgress
    /// and WriteLog callbacks, never the controls themselves.
    /// </summary>
    internal sealed class MainForm : Form
    {
        /// <summary>
        /// Request most recently handed to the worker; it is assigned just before RunWorkerAsync,
        /// which passes it on as DoWork's argument.
        /// </summary>
        private InstallerRequest _pendingRequest;
        /// <summary>
        /// Forwards to Program.InstallerVersion and feeds both the footer's version label and the
        /// first log line.
        /// </summary>
        private static string InstallerVersion
        {
            get { return Program.InstallerVersion; }
        }

        private readonly TextBox _installRoot = new TextBox();
        private readonly NumericUpDown _apiPort = new NumericUpDown();
        private readonly NumericUpDown _webPort = new NumericUpDown();
        private readonly CheckBox _https = new CheckBox();
        private readonly TextBox _certificate = new TextBox();
        private readonly TextBox _key = new TextBox();
        private readonly TextBox _hostName = new TextBox();
        private readonly RichTextBox _log = new RichTextBox();
        private readonly ProgressBar _progress = new ProgressBar();
        private readonly Label _progressText = new Label();
        private readonly Button _install = new Button();
        private readonly ComboBox _mode = new ComboBox();
        private readonly Button _verify = new Button();
        private readonly Button _generateCertificate = new Button();
        private readonly Label _httpsHelp = new Label();
        /// <summary>
        /// Runs the install off the UI thread. Its handlers are attached once in ConfigureWorker,
        /// and StartInstallation checks IsBusy so a second click cannot start an overlapping run.
        /// </summary>
        private readonly System.ComponentModel.BackgroundWorker _worker = new System.ComponentModel.BackgroundWorker();

        /// <summary>
        /// BuildLayout must come before ConfigureWorker and UpdateHttpsControls, because both of
        /// those touch controls that it creates. The checkbox starts unchecked, so the closing
        /// UpdateHttpsControls call disables the host, certificate, key and generate controls and
        /// leaves the web port at its default of 80.
        /// </summary>
        public MainForm()
        {
            Text = "TelriTro";
            StartPosition = FormStartPosition.CenterScreen;
            MinimumSize = new Size(900, 690);
            Size = new Size(1060, 760);
            BackColor = InstallerTheme.Background;
            Font = new Font("Segoe UI", 9F);
            AutoScaleMode = AutoScaleMode.Dpi;
            BuildLayout();
            ConfigureWorker();
            UpdateHttpsControls();
        }

        /// <summary>
        /// Creates the controls with placeholder positions and then sets up a relayout closure that
        /// computes the real ones. Most coordinates passed to the helpers here are overwritten when
        /// relayout first runs at the end of this method.
        /// </summary>
        private void BuildLayout()
        {
            BackColor = InstallerTheme.Background;
            MinimumSize = new Size(760, 660);

            var titleBar = new Panel { Dock = DockStyle.Top, Height = 56, BackColor = InstallerTheme.Primary };
            var title = new Label
            {
                Text = "TelriTro",
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 17F, FontStyle.Regular),
                TextAlign = ContentAlignment.MiddleCenter,
                Dock = DockStyle.Fill,
            };
            titleBar.Controls.Add(title);
            // Return-style button drawn on top of the filled title label; its flat transparent
            // hover tint keeps it blended into the bar.
            var close = new Button
            {
                Text = "←  Fechar",
                FlatStyle = FlatStyle.Flat,
                ForeColor = Color.White,
                BackColor = InstallerTheme.Primary,
                Font = new Font("Segoe UI", 10F, FontStyle.Bold),
                Location = new Point(16, 10),
                Size = new Size(124, 36),
                TabStop = false,
            };
            close.FlatAppearance.BorderSize = 0;
            close.FlatAppearance.MouseOverBackColor = Color.FromArgb(30, Color.White);
            close.Click += delegate { Close(); };
            titleBar.Controls.Add(close);
            close.BringToFront();

            var bottom = new Panel { Dock = DockStyle.Bottom, Height = 27, BackColor = InstallerTheme.Primary };
            // Three near-equal columns hold the version on the left, the credit line in the centre
            // and a status word on the right.
            var footer = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1, Padding = new Padding(10, 0, 10, 0) };
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.3F));
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.4F));
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.3F));
            footer.Controls.Add(CreateFooterLabel("TelriTro v" + InstallerVersion, ContentAlignment.MiddleLeft), 0, 0);
            footer.Controls.Add(CreateFooterLabel("Desenvolvido por TalmeTix", ContentAlignment.MiddleCenter), 1, 0);
            footer.Controls.Add(CreateFooterLabel("Pronto", ContentAlignment.MiddleRight), 2, 0);
            bottom.Controls.Add(footer);
            // The scrollable host for all groups; its scroll height comes from AutoScrollMinSize,
            // which relayout sets.
            var content = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(20, 18, 20, 24), BackColor = InstallerTheme.Background };

            var heading = new Label
            {
                Text = "Configuração do JalriRen",
                Font = new Font("Segoe UI", 16F, FontStyle.Regular),
                ForeColor = InstallerTheme.Text,
                AutoSize = true,
            };
            var subtitle = new Label
            {
                Text = "Instale, atualize ou repare os componentes em uma única operação.",
                ForeColor = InstallerTheme.MutedText,
                AutoSize = true,
            };
            content.Controls.Add(heading);
            content.Controls.Add(subtitle);

            var settings = CreateGroup("Ambiente de instalação", 0, 0, 0, 178);
            content.Controls.Add(settings);
            AddLabel(settings, "Pasta do JalriRen", 16, 48, 180);
            _installRoot.Text = @"C:\TalmeTix\JalriRen";
            StyleInput(_installRoot);
            settings.Controls.Add(_installRoot);
            var browse = CreateButton("Procurar", 0, 0, 118, false);
            browse.Click += delegate { BrowseInstallRoot(); };
            settings.Controls.Add(browse);

            AddLabel(settings, "PridaTor", 16, 111, 100);
            // Shows the API subfolder under the install root; the TextChanged handler below
            // rebuilds the path on every edit so it always follows the root field.
            var apiPath = new Label
            {
                Text = Path.Combine(_installRoot.Text.Trim(), "PridaTor"),
                ForeColor = InstallerTheme.Text,
                BackColor = InstallerTheme.PrimaryContainer,
                Padding = new Padding(8, 4, 8, 2),
            };
            settings.Controls.Add(apiPath);
            _installRoot.TextChanged += delegate
            {
                apiPath.Text = Path.Combine(_installRoot.Text.Trim(), "PridaTor");
            };
            // Placed at x 0 for now. Relayout finds this label and the web-port label by their
            // exact text and moves them above their fields, so changing either caption also needs
            // the matching string in relayout changed.
            AddLabel(settings, "Porta da API", 0, 111, 115);
            // ConfigurePort sets the 1 to 65535 range before assigning the value; 8081 and 80 are
            // the defaults that appear before any user change.
            ConfigurePort(_apiPort, 8081, 0, 0);
            StyleInput(_apiPort);
            settings.Controls.Add(_apiPort);
            AddLabel(settings, "Porta Web", 0, 111, 100);
            ConfigurePort(_webPort, 80, 0, 0);
            StyleInput(_webPort);
            settings.Controls.Add(_webPort);
            _verify.Text = "Verificar ambiente";
            StyleSecondaryButton(_verify);
            _verify.Click += delegate { VerifyEnvironment(); };
            settings.Controls.Add(_verify);

            var security = CreateGroup("Conexão segura", 0, 0, 0, 190);
            content.Controls.Add(security);
            _https.Text = "Ativar HTTPS para acesso por celular";
            _https.Font = new Font("Segoe UI", 10F, FontStyle.Regular);
            _https.AutoSize = true;
            _https.CheckedChanged += delegate { UpdateHttpsControls(); };
            security.Controls.Add(_https);
            _httpsHelp.Text = "Use HTTPS: o PridaTor e o ZENLANIA Web usam HTTPS diretamente. A porta Web muda para 443 automaticamente.";
            _httpsHelp.ForeColor = InstallerTheme.MutedText;
            _httpsHelp.AutoSize = true;
            security.Controls.Add(_httpsHelp);

            // Kept in a local, like the certificate and key labels below, so the relayout closure
            // can move it between the wide and narrow arrangements.
            Label hostLabel = AddLabel(security, "IP ou nome do servidor", 16, 103, 190);
            // Prefilled with the machine's first non-loopback IPv4 address, or "localhost" when
            // none is found.
            _hostName.Text = GetPreferredHostName();
            StyleInput(_hostName);
            security.Controls.Add(_hostName);
            _generateCertificate.Text = "Gerar certificado";
            StyleSecondaryButton(_generateCertificate);
            _generateCertificate.Click += delegate { GenerateCertificate(); };
            security.Controls.Add(_generateCertificate);

            Label certificateLabel = AddLabel(security, "Certificado (.crt)", 0, 103, 155);
            StyleInput(_certificate);
            security.Controls.Add(_certificate);
            var browseCertificate = CreateButton("...", 0, 0, 38, false);
            // Each pair in the filter is a display text and a pattern list; the second pair lets
            // any file be picked.
            browseCertificate.Click += delegate { BrowseFile(_certificate, "Certificados|*.crt;*.cer;*.pem|Todos os arquivos|*.*"); };
            security.Controls.Add(browseCertificate);

            Label keyLabel = AddLabel(security, "Chave (.key)", 0, 103, 120);
            StyleInput(_key);
            security.Controls.Add(_key);
            var browseKey = CreateButton("...", 0, 0, 38, false);
            browseKey.Click += delegate { BrowseFile(_key, "Chaves|*.key;*.pem|Todos os arquivos|*.*"); };
            security.Controls.Add(browseKey);

            var progressPanel = CreateGroup("Instalação", 0, 0, 0, 110);
            content.Controls.Add(progressPanel);
            _mode.DropDownStyle = ComboBoxStyle.DropDownList;
            _mode.Items.AddRange(new object[] { "Instalar ou reparar", "Atualizar instalação existente" });
            string apiDetected = Path.Combine(_installRoot.Text.Trim(), "PridaTor");
            // Starts in update mode (index 1) when the API subfolder already exists under the
            // default root. The check runs only here; changing the root folder afterwards does not
            // change the selection.
            _mode.SelectedIndex = Directory.Exists(apiDetected) ? 1 : 0;
            _mode.Location = new Point(160, 12);
            _mode.Size = new Size(260, 26);
            // Keeps the main button caption matching the mode: index 1 shows the update caption,
            // anything else the install-or-repair caption.
            _mode.SelectedIndexChanged += delegate { _install.Text = _mode.SelectedIndex == 1 ? "Atualizar" : "Instalar ou reparar"; };
            progressPanel.Controls.Add(_mode);
            _progress.Minimum = 0;
            _progress.Maximum = 100;
            progressPanel.Controls.Add(_progress);
            _progressText.Text = "Pronto para verificar o ambiente.";
            _progressText.ForeColor = InstallerTheme.MutedText;
            progressPanel.Controls.Add(_progressText);
            // SelectedIndex was set before the handler above was attached, so that handler did not
            // fire; the caption is set here explicitly for the same reason.
            _install.Text = _mode.SelectedIndex == 1 ? "Atualizar" : "Instalar ou reparar";
            StylePrimaryButton(_install);
            _install.Click += delegate { StartInstallation(); };
            progressPanel.Controls.Add(_install);

            var logGroup = CreateGroup("Detalhes da operação", 0, 0, 0, 272);
            content.Controls.Add(logGroup);
            _log.BorderStyle = BorderStyle.None;
            _log.BackColor = Color.FromArgb(250, 251, 252);
            _log.ReadOnly = true;
            _log.Font = new Font("Consolas", 9F);
            _log.ForeColor = InstallerTheme.Text;
            logGroup.Controls.Add(_log);
            WriteLog("TelriTro " + InstallerVersion + " pronto.");

            // Centres a column between 700 and 920 pixels wide inside the content panel and stacks
            // the four groups down it with 14-pixel gaps. Below 830 pixels it switches to the
            // narrow variant, which gives the security and progress groups extra rows.
            Action relayout = null;
            relayout = delegate
            {
                // For a 1000-pixel content width: availableWidth is 960, width is 920, x is
                // (1000-920)/2 = 40, inner is 888 and narrow is false. At 800 pixels: width is
                // 760, x is 20, inner is 728 and narrow is true.
                int availableWidth = Math.Max(700, content.ClientSize.Width - 40);
                int width = Math.Min(920, availableWidth);
                int x = Math.Max(20, (content.ClientSize.Width - width) / 2);
                int inner = width - 32;
                bool narrow = width < 830;
                int y = 82;
                heading.Location = new Point(x + 4, 18);
                subtitle.Location = new Point(x + 6, 48);
                settings.Location = new Point(x, y);
                settings.Size = new Size(width, 178);
                int browseWidth = 118;
                _installRoot.Location = new Point(16, 69);
                _installRoot.Size = new Size(inner - browseWidth - 10, 29);
                browse.Location = new Point(16 + _installRoot.Width + 10, 68);
                browse.Size = new Size(browseWidth, 30);
                int verifyWidth = narrow ? 150 : 170;
                int portWidth = 110;
                // With inner 888 (wide): 888 - 170 - 220 - 36 = 462, so the API column starts at
                // 490, the web column at 612 and the verify button at 734. That button ends at
                // 904, which is exactly inner plus the 16-pixel margin.
                int apiPathWidth = Math.Max(220, inner - verifyWidth - portWidth * 2 - 36);
                apiPath.Location = new Point(16, 132);
                apiPath.Size = new Size(apiPathWidth, 27);
                int apiColumnX = 16 + apiPathWidth + 12;
                int webColumnX = apiColumnX + portWidth + 12;
                int verifyColumnX = webColumnX + portWidth + 12;
                // The two port labels are not kept in fields, so they are found by matching their
                // captions among the group's children.
                foreach (Control child in settings.Controls)
                {
                    if (child.Text == "Porta da API") child.Location = new Point(apiColumnX, 111);
                    if (child.Text == "Porta Web") child.Location = new Point(webColumnX, 111);
                }
                _apiPort.Location = new Point(apiColumnX, 132);
                _apiPort.Size = new Size(portWidth, 27);
                _webPort.Location = new Point(webColumnX, 132);
                _webPort.Size = new Size(portWidth, 27);
                _verify.Location = new Point(verifyColumnX, 127);
                _verify.Size = new Size(verifyWidth, 36);
                // y always tracks the bottom of the last group plus a 14-pixel gap, so each group
                // below follows the height of the one above.
                y += settings.Height + 14;

                int securityHeight = narrow ? 246 : 190;
                security.Location = new Point(x, y);
                security.Size = new Size(width, securityHeight);
                _https.Location = new Point(16, 45);
                _httpsHelp.Location = new Point(16, 72);
                // Narrow mode gives the host field the whole row except the generate button: 728 -
                // 158 = 570, and the button then ends at 744 = 16 + 728. Wide mode clamps the
                // field to a quarter of inner within 185 to 230: 888 / 4 = 222.
                int certificateButtonsWidth = narrow ? inner - 158 : Math.Min(230, Math.Max(185, inner / 4));
                hostLabel.Location = new Point(16, 103);
                _hostName.Location = new Point(16, 124);
                _hostName.Size = new Size(certificateButtonsWidth, 29);
                _generateCertificate.Location = new Point(16 + certificateButtonsWidth + 10, 122);
                _generateCertificate.Size = new Size(148, 33);

                // Narrow mode moves the certificate and key fields to a second row. With inner 728
                // the certificate field is 728 - 130 - 76 - 30 = 492 wide, and the key browse
                // button ends at 744, the right margin.
                if (narrow)
                {
                    certificateLabel.Location = new Point(16, 164);
                    _certificate.Location = new Point(16, 185);
                    int certificateFieldWidth = 130;
                    int certificateBrowseWidth = 38;
                    int available = inner - certificateFieldWidth - certificateBrowseWidth * 2 - 30;
                    _certificate.Size = new Size(available, 29);
                    browseCertificate.Location = new Point(16 + available + 10, 184);
                    browseCertificate.Size = new Size(certificateBrowseWidth, 30);
                    int keyColumnX = browseCertificate.Right + 10;
                    keyLabel.Location = new Point(keyColumnX, 164);
                    _key.Location = new Point(keyColumnX, 185);
                    _key.Size = new Size(certificateFieldWidth, 29);
                    browseKey.Location = new Point(_key.Right + 10, 184);
                    browseKey.Size = new Size(certificateBrowseWidth, 30);
                }
                else
                {
                    int certificateFieldWidth = 130;
                    int certificateBrowseWidth = 38;
                    // Wide mode keeps everything on one row. With inner 888: 888 - 222 - 148 - 130
                    // - 76 - 50 = 262 for the certificate field, which starts at 406; the key
                    // browse button then ends at 904, the right margin.
                    int available = inner - certificateButtonsWidth - 148 - certificateFieldWidth - certificateBrowseWidth * 2 - 50;
                    int certificateX = _generateCertificate.Right + 10;
                    certificateLabel.Location = new Point(certificateX, 103);
                    _certificate.Location = new Point(certificateX, 124);
                    _certificate.Size = new Size(available, 29);
                    browseCertificate.Location = new Point(_certificate.Right + 10, 123);
                    browseCertificate.Size = new Size(certificateBrowseWidth, 30);
                    int keyColumnX = browseCertificate.Right + 10;
                    keyLabel.Location = new Point(keyColumnX, 103);
                    _key.Location = new Point(keyColumnX, 124);
                    _key.Size = new Size(certificateFieldWidth, 29);
                    browseKey.Location = new Point(_key.Right + 10, 123);
                    browseKey.Size = new Size(certificateBrowseWidth, 30);
                }
                y += security.Height + 14;

                int progressHeight = narrow ? 144 : 110;
                progressPanel.Location = new Point(x, y);
                progressPanel.Size = new Size(width, progressHeight);
                int buttonWidth = narrow ? 210 : 226;
                _install.Size = new Size(buttonWidth, 39);
                // Narrow mode puts the install button under the progress text. Wide mode puts it
                // beside the bar and shortens the bar and the text by the button width plus 12.
                if (narrow)
                {
                    _progress.Location = new Point(16, 46);
                    _progress.Size = new Size(inner, 22);
                    _progressText.Location = new Point(16, 75);
                    _progressText.Size = new Size(inner, 21);
                    _install.Location = new Point(width - buttonWidth - 16, 96);
                }
                else
                {
                    _progress.Location = new Point(16, 46);
                    _progress.Size = new Size(inner - buttonWidth - 12, 22);
                    _progressText.Location = new Point(16, 75);
                    _progressText.Size = new Size(inner - buttonWidth - 12, 21);
                    _install.Location = new Point(width - buttonWidth - 16, 43);
                }
                y += progressPanel.Height + 14;

                logGroup.Location = new Point(x, y);
                logGroup.Size = new Size(width, 272);
                _log.Location = new Point(16, 44);
                _log.Size = new Size(inner, 210);
                // Gives the panel a scroll height equal to the stacked content. In the wide case y
                // is 82 + 192 + 204 + 124 = 602, so the minimum height is 602 + 272 + 24 = 898.
                content.AutoScrollMinSize = new Size(0, y + logGroup.Height + 24);
            };
            // Recomputes the whole layout on every resize of the content panel, not only when the
            // form's own size changes.
            content.Resize += delegate { relayout(); };
            // The fill panel is added first so the bottom and title bars added after it dock to
            // their edges first, and the content takes the remaining space.
            Controls.Add(content);
            Controls.Add(bottom);
            Controls.Add(titleBar);
            relayout();
        }

        /// <summary>
        /// Wires the worker once. DoWork runs the engine on a pool thread, and RunWorkerCompleted
        /// comes back on the UI thread because RunWorkerAsync is called from it.
        /// </summary>
        private void ConfigureWorker()
        {
            _worker.WorkerReportsProgress = true;
            _worker.DoWork += delegate(object sender, System.ComponentModel.DoWorkEventArgs args)
            {
                // The argument is the request passed to RunWorkerAsync in StartInstallation.
                var request = (InstallerRequest)args.Argument;
                // Requests built by CreateRequest set UpdateFromRelease to false, so requests from
                // this form go to the InstallerEngine branch.
                if (request.UpdateFromRelease)
                {
                    // The engines receive ReportProgress and WriteLog as callbacks; both re-post
                    // themselves to the UI thread when called from the worker.
                    args.Result = new ReleaseUpdater(request, ReportProgress, WriteLog).Apply();
                }
                else
                {
                    args.Result = new InstallerEngine(request, ReportProgress, WriteLog).Install();
                }
            };
            _worker.RunWorkerCompleted += delegate(object sender, System.ComponentModel.RunWorkerCompletedEventArgs args)
            {
                // Re-enables the controls first, so the form stays usable on the error path as
                // well as on success.
                SetBusy(false);
                // An exception thrown in DoWork arrives here as args.Error. Reading args.Result in
                // that case would rethrow it, which is why this branch returns early.
                if (args.Error != null)
                {
                    WriteLog("ERRO: " + args.Error.Message);
                    _progressText.Text = "A instalação não foi concluída. Consulte o log abaixo.";
                    MessageBox.Show(this, args.Error.Message + "\r\n\r\nConsulte abaixo o resultado da recuperação dos serviços e os detalhes da falha.", "TelriTro", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                var result = (InstallResult)args.Result;
                // Forces the bar to full regardless of the last percentage the engine reported.
                _progress.Value = 100;
                _progressText.Text = "Instalação concluída e serviços validados.";
                WriteLog("Concluído. API: " + result.ApiUrl);
                WriteLog("Concluído. JalriRen: " + result.WebUrl);
                // A mobile certificate line is logged only when the engine returned a non-empty
                // path.
                if (!string.IsNullOrEmpty(result.MobileCertificatePath))
                {
                    WriteLog("Certificado para celular: " + result.MobileCertificatePath);
                }
                MessageBox.Show(this, result.ToSummary(), "TelriTro", MessageBoxButtons.OK, MessageBoxIcon.Information);
            };
        }

        /// <summary>
        /// Validates the input and checks the ports on the UI thread before anything starts, so a
        /// rejected request never reaches the worker.
        /// </summary>
        private void StartInstallation()
        {
            if (_worker.IsBusy) return;

            InstallerRequest request;
            try
            {
                request = CreateRequest();
                // This engine is built with no-op callbacks and is used only to list port owners;
                // the worker later creates its own engine from the same request.
                var engine = new InstallerEngine(request, delegate { }, delegate { });
                var owners = engine.GetPortOwners();
                if (owners.Count > 0)
                {
                    string details = "As portas selecionadas estão em uso:\r\n\r\n" + string.Join("\r\n", owners.Select(owner => owner.ToString()).ToArray()) + "\r\n\r\nDeseja parar esses serviços/processos para continuar?";
                    if (MessageBox.Show(this, details, "Portas em uso", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                    {
                        WriteLog("Instalação cancelada: portas em uso.");
                        return;
                    }
                    // After the user agrees, the request asks the engine to stop those port
                    // owners; if they decline, nothing is started.
                    request.StopPortProcesses = true;
                }
            }
            catch (Exception exception)
            {
                WriteLog("Verificação interrompida: " + exception.Message);
                MessageBox.Show(this, exception.Message, "TelriTro", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            _pendingRequest = request;
            // Setting the bar to 1 shows movement before the worker's first report arrives.
            _progress.Value = 1;
            _progressText.Text = "Preparando a instalação...";
            SetBusy(true);
            _worker.RunWorkerAsync(_pendingRequest);
        }

        /// <summary>
        /// Builds the request from the form and throws InvalidOperationException with a user-facing
        /// message for the first check that fails. The checks run in this order: empty root,
        /// existing install in update mode, equal ports, missing certificate files under HTTPS.
        /// </summary>
        private InstallerRequest CreateRequest()
        {
            string installRoot = _installRoot.Text.Trim();
            if (string.IsNullOrEmpty(installRoot))
            {
                throw new InvalidOperationException("Informe a pasta de instalação do JalriRen.");
            }
            // Resolves a relative root against the current directory. A malformed path makes this
            // call throw, and both callers catch that exception.
            installRoot = Path.GetFullPath(installRoot);
            string apiPath = Path.Combine(installRoot, "PridaTor");
            // Update mode needs an existing installation: either the Web or the API subfolder must
            // already exist under the root.
            if (_mode.SelectedIndex == 1 && !Directory.Exists(Path.Combine(installRoot, "Web")) && !Directory.Exists(apiPath))
            {
                throw new InvalidOperationException("Nenhuma instalação encontrada. Selecione Instalar ou reparar para a primeira instalação.");
            }
            // Also catches the case where UpdateHttpsControls moved the web port to 443 while the
            // API port was already set to 443.
            if (_apiPort.Value == _webPort.Value)
            {
                throw new InvalidOperationException("As portas da API e do ZENLANIA Web devem ser diferentes.");
            }
            // With HTTPS on, both paths must point to existing files; empty fields fail this
            // check. With HTTPS off, the paths are passed through without being checked.
            if (_https.Checked && (!File.Exists(_certificate.Text.Trim()) || !File.Exists(_key.Text.Trim())))
            {
                throw new InvalidOperationException("Selecione ou gere o certificado e a chave privada antes de ativar HTTPS.");
            }

            // Everything below the host name is fixed by this form: the payload folder is resolved
            // from the installer layout, and the release-update and update-agent settings are
            // always off or empty.
            return new InstallerRequest
            {
                InstallRoot = Path.GetFullPath(installRoot),
                ApiInstallPath = apiPath,
                ApiPort = decimal.ToInt32(_apiPort.Value),
                WebPort = decimal.ToInt32(_webPort.Value),
                UseHttps = _https.Checked,
                CertificateFile = _certificate.Text.Trim(),
                KeyFile = _key.Text.Trim(),
                HostName = _hostName.Text.Trim(),
                PackageRoot = InstallerLayout.ResolvePayloadDirectory(),
                UpdateFromRelease = false,
                InstallUpdateAgent = false,
                UpdateSourceUrl = string.Empty,
                ManifestPublicKeyFile = string.Empty,
                UpdateAgentPort = 8090,
            };
        }

        /// <summary>
        /// Dry run: validates the input, locates the three package archives and lists port owners,
        /// without starting the worker. Busy ports are reported as information only, because
        /// StartInstallation asks about them again before it runs.
        /// </summary>
        private void VerifyEnvironment()
        {
            try
            {
                var request = CreateRequest();
                var engine = new InstallerEngine(request, delegate { }, delegate { });
                InstallerArtifacts artifacts = engine.FindArtifacts();
                var owners = engine.GetPortOwners();
                WriteLog("Pacote válido: " + artifacts.ApiArchive);
                WriteLog("Pacote válido: " + artifacts.WebArchive);
                WriteLog("Módulo interno: " + artifacts.ModuleArchive);
                WriteLog(owners.Count == 0 ? "Portas livres para a instalação." : "Portas em uso: " + string.Join("; ", owners.Select(owner => owner.ToString()).ToArray()));
                MessageBox.Show(this, owners.Count == 0 ? "Ambiente verificado. Os arquivos necessários estão presentes e as portas estão livres." : "Os arquivos necessários estão presentes, mas há portas em uso. Os processos serão apresentados antes da instalação.", "TelriTro", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception exception)
            {
                WriteLog("Falha na verificação: " + exception.Message);
                MessageBox.Show(this, exception.Message, "TelriTro", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Uses the mkcert executable found in the installer payload to install a local certificate
        /// authority, then issues a certificate for the entered host plus localhost and 127.0.0.1.
        /// On success it fills both file fields so that CreateRequest's HTTPS check will pass.
        /// </summary>
        private void GenerateCertificate()
        {
            try
            {
                string sourceRoot = InstallerLayout.ResolvePayloadDirectory();
                string mkcert = ArtifactLocator.FindOptionalFile(sourceRoot, "mkcert.exe");
                if (string.IsNullOrEmpty(mkcert))
                {
                    throw new InvalidOperationException("mkcert.exe não foi localizado no pacote do instalador.");
                }

                string hostName = _hostName.Text.Trim();
                if (string.IsNullOrEmpty(hostName))
                {
                    throw new InvalidOperationException("Informe o IP ou nome do servidor para gerar o certificado.");
                }

                // Uses the trimmed root text without GetFullPath, so a relative root is resolved
                // against the process's current directory. The folder is created even if the later
                // steps fail.
                string certificateDirectory = Path.Combine(_installRoot.Text.Trim(), "Certificates");
                Directory.CreateDirectory(certificateDirectory);
                string certificate = Path.Combine(certificateDirectory, "server.crt");
                string key = Path.Combine(certificateDirectory, "server.key");

                WriteLog("Instalando a autoridade certificadora local...");
                // The CA install comes first so that the certificate issued next is signed by a
                // locally trusted authority. Each run's output goes to the log.
                ProcessRunner.Run(mkcert, "-install", WriteLog, true);
                WriteLog("Gerando certificado para " + hostName + "...");
                // Each path and the host name are quoted, so paths containing spaces survive as
                // single arguments.
                ProcessRunner.Run(mkcert, "-cert-file " + ProcessRunner.Quote(certificate) + " -key-file " + ProcessRunner.Quote(key) + " " + ProcessRunner.Quote(hostName) + " localhost 127.0.0.1", WriteLog, true);

                _certificate.Text = certificate;
                _key.Text = key;
                // The button is enabled only while HTTPS is checked, so this normally changes
                // nothing. If the box was unchecked, CheckedChanged runs UpdateHttpsControls.
                _https.Checked = true;
                WriteLog("Certificado gerado: " + certificate);
                MessageBox.Show(this, "Certificado gerado. Ele será copiado para os serviços durante a instalação.", "TelriTro", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception exception)
            {
                WriteLog("Falha ao gerar certificado: " + exception.Message);
                MessageBox.Show(this, exception.Message, "TelriTro", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void BrowseInstallRoot()
        {
            using (var dialog = new FolderBrowserDialog())
            {
                // Opens the folder dialog at the current root text; cancelling leaves the field
                // unchanged.
                dialog.SelectedPath = _installRoot.Text;
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    _installRoot.Text = dialog.SelectedPath;
                }
            }
        }

        /// <summary>
        /// Writes the chosen file path into the given box. Cancel leaves the existing text as it
        /// was.
        /// </summary>
        private void BrowseFile(TextBox destination, string filter)
        {
            using (var dialog = new OpenFileDialog())
            {
                dialog.Filter = filter;
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    destination.Text = dialog.FileName;
                }
            }
        }

        /// <summary>
        /// Swaps the web port only when it still holds the other scheme's default: checking HTTPS
        /// turns 80 into 443, and unchecking it turns 443 back into 80. A custom port such as 8080
        /// is left alone either way.
        /// </summary>
        private void UpdateHttpsControls()
        {
            bool https = _https.Checked;
            if (https && _webPort.Value == 80)
            {
                _webPort.Value = 443;
            }
            else if (!https && _webPort.Value == 443)
            {
                _webPort.Value = 80;
            }
            _hostName.Enabled = https;
            _certificate.Enabled = https;
            _key.Enabled = https;
            _generateCertificate.Enabled = https;
            // The help text is tinted blue while HTTPS is on and grey while it is off.
            _httpsHelp.ForeColor = https ? Color.FromArgb(0, 90, 130) : Color.FromArgb(120, 120, 130);
        }

        /// <summary>
        /// Callable from any thread; calls from the worker are re-posted to the UI thread with
        /// BeginInvoke and do not wait. The value is clamped to the bar's range, so 130 shows as
        /// 100 and -5 shows as 0.
        /// </summary>
        private void ReportProgress(int percentage, string text)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action<int, string>(ReportProgress), percentage, text);
                return;
            }
            _progress.Value = Math.Max(_progress.Minimum, Math.Min(_progress.Maximum, percentage));
            _progressText.Text = text;
        }

        /// <summary>
        /// Callable from any thread in the same way as ReportProgress. Each entry gets an HH:mm:ss
        /// prefix, and the caret moves to the end so the newest line stays in view.
        /// </summary>
        private void WriteLog(string text)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action<string>(WriteLog), text);
                return;
            }
            string line = DateTime.Now.ToString("HH:mm:ss") + "  " + text + Environment.NewLine;
            _log.AppendText(line);
            _log.SelectionStart = _log.TextLength;
            _log.ScrollToCaret();
        }

        /// <summary>
        /// Locks the main actions while the worker runs. The generate button also follows the HTTPS
        /// box, the same rule UpdateHttpsControls applies, so re-enabling never turns it on while
        /// HTTPS is off.
        /// </summary>
        private void SetBusy(bool busy)
        {
            _install.Enabled = !busy;
            _mode.Enabled = !busy;
            _verify.Enabled = !busy;
            _generateCertificate.Enabled = !busy && _https.Checked;
            UseWaitCursor = busy;
        }

        /// <summary>
        /// Creates a GroupPanel with the given title and placeholder bounds; relayout sets its real
        /// location and size.
        /// </summary>
        private static GroupPanel CreateGroup(string text, int x, int y, int width, int height)
        {
            return new GroupPanel
            {
                Title = text,
                Location = new Point(x, y),
                Size = new Size(width, height),
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
            };
        }

        /// <summary>
        /// Adds the label to the parent and also returns it, so callers that need to move it later
        /// can keep a reference.
        /// </summary>
        private static Label AddLabel(Control parent, string text, int x, int y, int width)
        {
            var label = new Label
            {
                Text = text,
                Location = new Point(x, y),
                Size = new Size(width, 20),
                ForeColor = InstallerTheme.MutedText,
                Font = new Font("Segoe UI", 8.5F),
            };
            parent.Controls.Add(label);
            return label;
        }

        private static Label CreateFooterLabel(string text, ContentAlignment alignment)
        {
            return new Label
            {
                Text = text,
                ForeColor = Color.White,
                Dock = DockStyle.Fill,
                TextAlign = alignment,
                Font = new Font("Segoe UI", 8F, FontStyle.Regular),
            };
        }

        private static Button CreateButton(string text, int x, int y, int width, bool primary)
        {
            var button = new Button
            {
                Text = text,
                Location = new Point(x, y),
                Size = new Size(width, 30),
            };
            if (primary)
            {
                StylePrimaryButton(button);
            }
            else
            {
                StyleSecondaryButton(button);
            }
            return button;
        }

        /// <summary>
        /// Minimum and Maximum are set before Value because NumericUpDown throws when the value is
        /// outside the current range.
        /// </summary>
        private static void ConfigurePort(NumericUpDown control, int value, int x, int y)
        {
            control.Minimum = 1;
            control.Maximum = 65535;
            control.Value = value;
            control.Location = new Point(x, y);
            control.Size = new Size(118, 27);
        }

        private static void StylePrimaryButton(Button button)
        {
            button.FlatStyle = FlatStyle.Flat;
            button.FlatAppearance.BorderSize = 0;
            button.FlatAppearance.MouseOverBackColor = Color.FromArgb(0, 82, 121);
            button.FlatAppearance.MouseDownBackColor = Color.FromArgb(0, 72, 106);
            button.BackColor = InstallerTheme.Primary;
            button.ForeColor = Color.White;
            button.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
            // The primary style uses corner radius 9 and the secondary style radius 8.
            ApplyRoundedCorners(button, 9);
        }

        private static void StyleSecondaryButton(Button button)
        {
            button.FlatStyle = FlatStyle.Flat;
            button.FlatAppearance.BorderColor = InstallerTheme.Outline;
            button.FlatAppearance.BorderSize = 1;
            button.FlatAppearance.MouseOverBackColor = InstallerTheme.PrimaryContainer;
            button.FlatAppearance.MouseDownBackColor = Color.FromArgb(210, 232, 242);
            button.BackColor = Color.White;
            button.ForeColor = InstallerTheme.Primary;
            button.Font = new Font("Segoe UI", 9F, FontStyle.Regular);
            ApplyRoundedCorners(button, 8);
        }

        private static void StyleInput(Control control)
        {
            control.BackColor = Color.White;
            control.ForeColor = InstallerTheme.Text;
            control.Font = new Font("Segoe UI", 9.5F, FontStyle.Regular);
        }

        /// <summary>
        /// Clips the control to a rounded rectangle. The clip is applied once right away and again
        /// on every resize, so it follows size changes made by relayout. Sizes below 2 pixels are
        /// skipped because their path would have no area.
        /// </summary>
        private static void ApplyRoundedCorners(Control control, int radius)
        {
            EventHandler resize = delegate
            {
                if (control.Width < 2 || control.Height < 2)
                {
                    return;
                }
                // The rectangle is one pixel smaller than the control so the rounded edge falls
                // inside its bounds. The path can be disposed straight after, because the Region
                // copies its shape when constructed.
                using (var path = InstallerTheme.CreateRoundedPath(new Rectangle(0, 0, control.Width - 1, control.Height - 1), radius))
                {
                    control.Region = new Region(path);
                }
            };
            control.Resize += resize;
            resize(control, EventArgs.Empty);
        }

        /// <summary>
        /// Returns the first IPv4, non-loopback address of this machine, in the order DNS lists
        /// them. Any lookup failure, or the absence of such an address, gives "localhost".
        /// </summary>
        private static string GetPreferredHostName()
        {
            try
            {
                foreach (var address in Dns.GetHostEntry(Dns.GetHostName()).AddressList)
                {
                    if (address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(address))
                    {
                        return address.ToString();
                    }
                }
            }
            catch
            {
            }
            return "localhost";
        }
    }
}
