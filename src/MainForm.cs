/*
 * Windows Forms window that edits PostgreSQL connection settings, persists them through
 * Settings.Default and starts or stops an ASP.NET Core web host that serves the MVC controllers in
 * this assembly. The constructor builds the controls and then fills them from saved settings. Save
 * copies the controls back before each connection test and each start. _isRunning and _webHost
 * record the host's state, and both the start/stop button and form closing branch on it.
 * LogMessage is public and moves calls from other threads onto the UI thread, so code given the
 * form through dependency injection can write to the log.
 */
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;

namespace TScoreWebService
{
  public class MainForm : Form
  {
    /// <summary>
    /// Null when no host exists; StartService sets it, and StopService or a failed start clears it.
    /// </summary>
    private IWebHost? _webHost;
    /// <summary>
    /// Becomes true only after StartAsync succeeds.
    /// </summary>
    private bool _isRunning = false;
    // Controls, etc
    private TextBox txtPGServer;
    private TextBox txtPGDatabase;
    private TextBox txtPGLogon;
    private TextBox txtPGPassword;
    private NumericUpDown numPort;
    private NumericUpDown numPanel;
    private Button btnStartStop;
    private RichTextBox txtLog;
    private Label lblStatus;
    private GroupBox grpSettings;
    private GroupBox grpLog;
    private Button btnTestConnection;
    private Label lblPanel;
    private Label lblPort;
    private Label lblPassword;
    private Label lblLogon;
    private Label lblVersion;
    private Label lblPGDatabase;
    private Label lblPGServer;
    private Button btnClearLog;

    public MainForm()
    {
      InitializeComponent();
      // Must follow InitializeComponent, because GetSettings writes into the controls it creates.
      GetSettings();
      LogMessage("Application started. Configure settings and click Start Service.");
    }

    /// <summary>
    /// grpLog's top is computed as 10 + 174 + 10 = 194, just below grpSettings; btnClearLog and
    /// lblVersion sit at 394 - 35 = 359 inside grpLog and stay at the bottom through their anchors.
    /// </summary>
    private void InitializeComponent()
    {
      System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
      this.grpSettings = new GroupBox();
      this.grpLog = new GroupBox();
      this.txtPGServer = new TextBox();
      this.txtPGDatabase = new TextBox();
      this.txtPGLogon = new TextBox();
      this.txtPGPassword = new TextBox();
      this.numPort = new NumericUpDown();
      this.numPanel = new NumericUpDown();
      this.btnStartStop = new Button();
      this.txtLog = new RichTextBox();
      this.lblStatus = new Label();
      this.btnTestConnection = new Button();
      this.lblPanel = new Label();
      this.lblPort = new Label();
      this.lblPassword = new Label();
      this.lblLogon = new Label();
      this.lblVersion = new Label();
      this.lblPGDatabase = new Label();
      this.lblPGServer = new Label();
      this.btnClearLog = new Button();

      this.grpSettings.SuspendLayout();
      ((System.ComponentModel.ISupportInitialize)(this.numPanel)).BeginInit();
      ((System.ComponentModel.ISupportInitialize)(this.numPort)).BeginInit();
      this.grpLog.SuspendLayout();
      this.SuspendLayout();

      // Form properties
      this.Icon = (System.Drawing.Icon)resources.GetObject("$this.Icon");
      this.Name = "MainForm";
      this.Text = "TScore - QIRA Time of Flight Web Service";
      this.ClientSize = new Size(800, 600);
      this.MinimumSize = new Size(800, 360);
      this.StartPosition = FormStartPosition.CenterScreen;
      this.FormClosing += MainForm_FormClosing;

      // grpSettings
      this.grpSettings.Name = "grpSettings";
      this.grpSettings.Text = "Service Settings";
      this.grpSettings.Font = new Font("Segoe UI", 10F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
      this.grpSettings.Location = new Point(10, 10);
      this.grpSettings.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Left)
        | AnchorStyles.Right)));
      this.grpSettings.Size = new Size(778, 174);
      this.grpSettings.TabIndex = 0;
      this.grpSettings.TabStop = false;
      this.grpSettings.Controls.Add(this.lblPGServer);
      this.grpSettings.Controls.Add(this.txtPGServer);
      this.grpSettings.Controls.Add(this.lblPGDatabase);
      this.grpSettings.Controls.Add(this.txtPGDatabase);
      this.grpSettings.Controls.Add(this.lblLogon);
      this.grpSettings.Controls.Add(this.txtPGLogon);
      this.grpSettings.Controls.Add(this.lblPassword);
      this.grpSettings.Controls.Add(this.txtPGPassword);
      this.grpSettings.Controls.Add(this.lblPort);
      this.grpSettings.Controls.Add(this.numPort);
      this.grpSettings.Controls.Add(this.lblPanel);
      this.grpSettings.Controls.Add(this.numPanel);
      this.grpSettings.Controls.Add(this.btnTestConnection);
      this.grpSettings.Controls.Add(this.btnStartStop);
      this.grpSettings.Controls.Add(this.lblStatus);

      // txtPGServer
      this.txtPGServer.Name = "txtPGServer";
      this.txtPGServer.Location = new Point(10, 45);
      this.txtPGServer.Size = new Size(116, 27);
      this.txtPGServer.Font = new Font("Segoe UI", 11F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
      this.txtPGServer.TabIndex = 0;

      // txtPGDatabase
      this.txtPGDatabase.Name = "txtPGDatabase";
      this.txtPGDatabase.Location = new Point(149, 45);
      this.txtPGDatabase.Size = new Size(315, 27);
      this.txtPGDatabase.Font = new Font("Segoe UI", 11F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
      this.txtPGDatabase.TabIndex = 1;

      // txtPGLogon
      this.txtPGLogon.Name = "txtPGLogon";
      this.txtPGLogon.Location = new Point(486, 45);
      this.txtPGLogon.Size = new Size(116, 27);
      this.txtPGLogon.Font = new Font("Segoe UI", 11F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
      this.txtPGLogon.TabIndex = 3;

      // txtPGPassword
      this.txtPGPassword.Name = "txtPGPassword";
      this.txtPGPassword.Location = new Point(620, 45);
      this.txtPGPassword.Size = new Size(116, 27);
      this.txtPGPassword.Font = new Font("Segoe UI", 11F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
      this.txtPGPassword.TabIndex = 5;
      this.txtPGPassword.UseSystemPasswordChar = true;

      // lblPort
      this.lblPort.Name = "lblPort";
      this.lblPort.AutoSize = true;
      this.lblPort.Location = new Point(10, 80);
      this.lblPort.Size = new Size(83, 19);
      this.lblPort.TabIndex = 8;
      this.lblPort.Text = "Service Port:";

      // numPort
      this.numPort.Name = "numPort";
      this.numPort.Location = new Point(10, 100);
      this.numPort.Size = new Size(113, 27);
      this.numPort.Font = new Font("Segoe UI", 11F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
      this.numPort.Minimum = new decimal(new int[]{1, 0, 0, 0});
      this.numPort.Maximum = new decimal(new int[]{65535, 0, 0, 0});
      this.numPort.Value = new decimal(new int[]{8080, 0, 0, 0});
      this.numPort.TabIndex = 9;

      // lblPanel
      this.lblPanel.Name = "lblPanel";
      this.lblPanel.AutoSize = true;
      this.lblPanel.Location = new Point(150, 80);
      this.lblPanel.Size = new Size(94, 19);
      this.lblPanel.TabIndex = 10;
      this.lblPanel.Text = "Scoring Panel:";

      // numPanel
      this.numPanel.Name = "numPanel";
      this.numPanel.Location = new Point(153, 100);
      this.numPanel.Size = new Size(80, 27);
      this.numPanel.Font = new Font("Segoe UI", 11F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
      this.numPanel.Minimum = new decimal(new int[]{1, 0, 0, 0});
      this.numPanel.Maximum = new decimal(new int[]{8, 0, 0, 0});
      this.numPanel.Value = new decimal(new int[]{1, 0, 0, 0});
      this.numPanel.TabIndex = 11;

      // btnTestConnection
      this.btnTestConnection.Name = "btnTestConnection";
      this.btnTestConnection.Location = new Point(253, 98);
      this.btnTestConnection.Size = new Size(128, 30);
      this.btnTestConnection.Font = new Font("Segoe UI", 11F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
      this.btnTestConnection.BackColor = Color.FromArgb(255, 224, 192);
      this.btnTestConnection.Text = "Test Connection";
      this.btnTestConnection.TabIndex = 7;
      this.btnTestConnection.Click += BtnTestConnection_Click;
      this.btnTestConnection.UseVisualStyleBackColor = false;

      // btnStartStop
      this.btnStartStop.Name = "btnStartStop";
      this.btnStartStop.Location = new Point(620, 120);
      this.btnStartStop.Size = new Size(116, 41);
      this.btnStartStop.Font = new Font("Segoe UI", 11F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
      this.btnStartStop.BackColor = Color.LightGreen;
      this.btnStartStop.Text = "Start Service";
      this.btnStartStop.TabIndex = 13;
      this.btnStartStop.Click += BtnStartStop_Click;
      this.btnStartStop.UseVisualStyleBackColor = false;

      // lblStatus
      this.lblStatus.Name = "lblStatus";
      this.lblStatus.AutoSize = true;
      this.lblStatus.Location = new Point(16, 27 + 115);
      this.lblStatus.Size = new Size(114, 19);
      this.lblStatus.Font = new Font("Segoe UI", 10F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
      this.lblStatus.ForeColor = Color.Red;
      this.lblStatus.Text = "Status: Stopped";
      this.lblStatus.TabIndex = 14;

      // ******** grpLog ********

      this.grpLog.Name = "grpLog";
      this.grpLog.Text = "Service Log";
      this.grpLog.Font = new Font("Segoe UI", 10F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
      this.grpLog.Location = new Point(10, (10 + this.grpSettings.Height + 10));
      this.grpLog.Anchor = ((AnchorStyles)((((AnchorStyles.Top | AnchorStyles.Bottom)
        | AnchorStyles.Left)
        | AnchorStyles.Right)));
      this.grpLog.Size = new Size(778, 394);
      this.grpLog.TabIndex = 1;
      this.grpLog.TabStop = false;
      this.grpLog.Controls.Add(this.btnClearLog);
      this.grpLog.Controls.Add(this.txtLog);
      this.grpLog.Controls.Add(this.lblVersion);

      // btnClearLog
      this.btnClearLog.Name = "btnClearLog";
      this.btnClearLog.Location = new Point(10, this.grpLog.Height - 35);
      this.btnClearLog.Anchor = AnchorStyles.Left | AnchorStyles.Bottom;
      this.btnClearLog.Size = new Size(100, 27);
      this.btnClearLog.TabIndex = 1;
      this.btnClearLog.Text = "Clear Log";
      this.btnClearLog.UseVisualStyleBackColor = true;
      this.btnClearLog.Click += btnClearLog_Click;

      // txtLog
      this.txtLog.Name = "txtLog";
      this.txtLog.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
      this.txtLog.Location = new Point(10, 23);
      this.txtLog.Size = new Size(758, 331);
      this.txtLog.BackColor = Color.Black;
      this.txtLog.Font = new Font("Consolas", 9F);
      this.txtLog.ForeColor = Color.LightGreen;
      this.txtLog.ReadOnly = true;
      this.txtLog.ScrollBars = RichTextBoxScrollBars.Vertical;
      this.txtLog.TabIndex = 0;
      this.txtLog.Text = "";

      // lblVersion
      this.lblVersion.Name = "lblVersion";
      this.lblVersion.Text = "Version: " + Application.ProductVersion;
      this.lblVersion.AutoSize = true;
      this.lblVersion.Location = new Point(650, this.grpLog.Height - 35);
      this.lblVersion.Size = new Size(100, 19);
      this.lblVersion.TabIndex = 4;
      this.lblVersion.Anchor = AnchorStyles.Right | AnchorStyles.Bottom;

      // lblPGServer
      this.lblPGServer.Name = "lblPGServer";
      this.lblPGServer.AutoSize = true;
      this.lblPGServer.Location = new Point(10, 25);
      this.lblPGServer.Size = new Size(94, 19);
      this.lblPGServer.TabIndex = 0;
      this.lblPGServer.Text = "TScore Server:";

      // lblPGDatabase
      this.lblPGDatabase.Name = "lblPGDatabase";
      this.lblPGDatabase.AutoSize = true;
      this.lblPGDatabase.Location = new Point(149, 25);
      this.lblPGDatabase.Size = new Size(149, 19);
      this.lblPGDatabase.TabIndex = 2;
      this.lblPGDatabase.Text = "Competition Database:";

      // lblLogon
      this.lblLogon.Name = "lblLogon";
      this.lblLogon.AutoSize = true;
      this.lblLogon.Location = new Point(486, 25);
      this.lblLogon.Size = new Size(74, 19);
      this.lblLogon.TabIndex = 4;
      this.lblLogon.Text = "Username:";

      // lblPassword
      this.lblPassword.Name = "lblPassword";
      this.lblPassword.AutoSize = true;
      this.lblPassword.Location = new Point(620, 25);
      this.lblPassword.Size = new Size(70, 19);
      this.lblPassword.TabIndex = 6;
      this.lblPassword.Text = "Password:";

      // MainForm
      this.Controls.Add(this.grpSettings);
      this.Controls.Add(this.grpLog);
      this.grpSettings.ResumeLayout(false);
      this.grpSettings.PerformLayout();
      ((System.ComponentModel.ISupportInitialize)(this.numPanel)).EndInit();
      ((System.ComponentModel.ISupportInitialize)(this.numPort)).EndInit();
      this.grpLog.ResumeLayout(false);
      this.ResumeLayout(false);
    }

    private void GetSettings()
    {
      Settings.Default.LoadSettings(this);
      this.txtPGServer.Text = Settings.Default.PGServer;
      this.txtPGDatabase.Text = Settings.Default.PGDatabase;
      this.txtPGLogon.Text = Settings.Default.PGUserAccount;
      this.txtPGPassword.Text = Settings.Default.PGPassword;
      // A NumericUpDown throws ArgumentOutOfRangeException when given a value outside its range,
      // so a saved port must be 1–65535 and a saved panel 1–8.
      this.numPort.Value = Settings.Default.ServicePort;
      this.numPanel.Value = Settings.Default.Panel;
    }

    private void Save()
    {
      // The connection string uses trimmed text, while the separate fields below keep the text
      // untrimmed.
      Settings.Default.ConnectionString = MakeConnectionString();
      Settings.Default.PGServer = this.txtPGServer.Text;
      Settings.Default.PGDatabase = this.txtPGDatabase.Text;
      Settings.Default.PGUserAccount = this.txtPGLogon.Text;
      Settings.Default.PGPassword = this.txtPGPassword.Text;
      Settings.Default.ServicePort = (int)this.numPort.Value;
      Settings.Default.Panel = (int)this.numPanel.Value;
      Settings.Default.SaveSettings(this);
    }

    private async void BtnTestConnection_Click(object sender, EventArgs e)
    {
      // Saves first, so the values being tested are persisted even if the test fails.
      Save();
      this.btnTestConnection.Enabled = false;
      LogMessage("Testing database connection...", Color.Orange);
      try
      {
        // await using disposes the connection whether OpenAsync succeeds or throws.
        await using var conn = new NpgsqlConnection(MakeConnectionString());
        await conn.OpenAsync();
        LogMessage("Database connection successful!");
      }
      catch (Exception ex)
      {
        LogMessage("TScore database connection failed: " + ex.Message, Color.Red);
        MessageBox.Show("Connection failed:\n" + ex.Message, "Error",
          MessageBoxButtons.OK, MessageBoxIcon.Error);
      }
      finally
      {
        this.btnTestConnection.Enabled = true;
      }
    }

    /// <summary>
    /// The builder formats the values as one connection string; Trim also removes spaces at either
    /// end of the password, so " pw " is sent as "pw".
    /// </summary>
    private string MakeConnectionString()
    {
      // Build PostgreSQL connection string from form controls
      return new NpgsqlConnectionStringBuilder()
      {
        Host = this.txtPGServer.Text.Trim(),
        Database = this.txtPGDatabase.Text.Trim(),
        Username = this.txtPGLogon.Text.Trim(),
        Password = this.txtPGPassword.Text.Trim()
      }.ConnectionString;
    }

    private async void BtnStartStop_Click(object sender, EventArgs e)
    {
      // Disabled until this start or stop ends, so a second click cannot start a second host.
      this.btnStartStop.Enabled = false;
      if (_isRunning)
      {
        await StopService();
      }
      else
      {
        await StartService();
      }
      // Reached on both paths, because StartService and StopService catch their own exceptions.
      this.btnStartStop.Enabled = true;
    }

    private async Task StartService()
    {
      try
      {
        LogMessage("Starting TScore Web Service...", Color.Orange);
        Save();

        int port = (int)this.numPort.Value;
        string connectionString = Settings.Default.ConnectionString;
        _webHost = WebHost.CreateDefaultBuilder()
          .UseUrls($"http://0.0.0.0:{port}")
          .ConfigureServices(services =>
          {
            services.AddRouting();
            // Index 0 puts JsonElementInputFormatter ahead of the formatters added by
            // AddJsonFormatters, because MVC tries input formatters in order.
            services.AddMvcCore(options => options.InputFormatters.Insert(0, new JsonElementInputFormatter()))
              .AddApplicationPart(typeof(MainForm).Assembly)
              .AddJsonFormatters();
            // Registering the form lets request handlers reach it, for example to call LogMessage.
            services.AddSingleton(this);
            // Registered under the type string, so anything that resolves a string receives this
            // connection string.
            services.AddSingleton(connectionString);
          })
          .Configure(app =>
          {
            app.UseMvc();
          })
          .Build();
        await _webHost.StartAsync();
        // If Build or StartAsync throws, this line is skipped and the catch leaves _isRunning
        // false.
        _isRunning = true;
        this.btnStartStop.Text = "Stop Service";
        this.btnStartStop.BackColor = Color.LightCoral;
        this.lblStatus.Text = $"Status:   Listening for QIRA on port {port}";
        this.lblStatus.ForeColor = Color.Green;
        this.txtPGServer.Enabled = false;
        this.txtPGDatabase.Enabled = false;
        this.txtPGLogon.Enabled = false;
        this.txtPGPassword.Enabled = false;
        this.numPort.Enabled = false;
        this.btnTestConnection.Enabled = false;

        LogMessage($"Service started successfully on http://localhost:{port}");
        LogMessage("Waiting for QIRA results...", Color.Yellow);
      }
      catch (Exception ex)
      {
        // A host that failed to start is disposed, so nothing it built stays held.
        _webHost?.Dispose();
        _webHost = null;
        LogMessage("Failed to start service: " + ex.Message, Color.Red);
        MessageBox.Show($"Failed to start service:\n{ex.Message}", "Error",
          MessageBoxButtons.OK, MessageBoxIcon.Error);
      }
    }

    private async Task StopService()
    {
      try
      {
        // The null check lets the UI reset run even when no host exists.
        if (_webHost != null)
        {
          await _webHost.StopAsync();
          _webHost.Dispose();
          _webHost = null;
        }

        // If StopAsync throws, the catch skips this reset, so the form keeps its running state.
        _isRunning = false;
        this.btnStartStop.Text = "Start Service";
        this.btnStartStop.BackColor = Color.LightGreen;
        this.lblStatus.Text = "Status: Stopped";
        this.lblStatus.ForeColor = Color.Red;
        this.txtPGServer.Enabled = true;
        this.txtPGDatabase.Enabled = true;
        this.txtPGLogon.Enabled = true;
        this.txtPGPassword.Enabled = true;
        this.numPort.Enabled = true;
        this.btnTestConnection.Enabled = true;

        LogMessage("Service stopped.", Color.Yellow);
      }
      catch (Exception ex)
      {
        LogMessage("Error stopping service: " + ex.Message, Color.Red);
      }
    }

    /// <summary>
    /// A null color means LightGreen.
    /// </summary>
    public void LogMessage(string message, Color? color = null)
    {
      if (txtLog.InvokeRequired)
      {
        // Invoke blocks the calling thread until the UI thread has run the call.
        txtLog.Invoke(() => LogMessage(message, color));
        return;
      }

      string timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
      // Moving the empty selection to the end makes SelectionColor apply to the text appended
      // next.
      this.txtLog.SelectionStart = this.txtLog.TextLength;
      this.txtLog.SelectionLength = 0;
      this.txtLog.SelectionColor = color ?? Color.LightGreen;
      this.txtLog.AppendText($"[{timestamp}] {message}\n");
      // Restores the color, so later typing or appends without a color use ForeColor.
      this.txtLog.SelectionColor = this.txtLog.ForeColor;
      this.txtLog.ScrollToCaret();
    }
    
    private async void MainForm_FormClosing(object sender, FormClosingEventArgs e)
    {
      // When the service is not running, closing goes ahead unchanged; on the second Close,
      // _isRunning is false after a successful stop.
      if (_isRunning)
      {
        // Closing waits for the service to stop, then closes again with the service stopped.
        e.Cancel = true;
        await StopService();
        this.Close();
      }
    }

    private void btnClearLog_Click(object sender, EventArgs e)
    {
      this.txtLog?.Clear();
    }
  }
}
