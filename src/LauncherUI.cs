/*
 * Shows a fixed-size WinForms launcher window that checks three game server ports, patches the
 * client through PatchEngine.Apply and starts the game through Program.RunGame. The constructor
 * reads the patch URL from a text file beside the executable, and a missing or empty file lets the
 * existing client launch with repair turned off. When the window is first shown, the port probe
 * starts, an update runs if a URL is set, and the probe is then awaited. The busy and ready flags,
 * changed through Busy, gate both buttons and block closing. Main also offers two console test
 * modes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Windows.Forms;

internal sealed class LauncherUI : Form
{
 /// <summary>
 /// Patches are applied to this base directory, and the URL file is read from it.
 /// </summary>
 static readonly string Root = AppDomain.CurrentDomain.BaseDirectory;
 static readonly string UrlFile = Path.Combine(Root, "patch-url.txt");
 static readonly Color Gold = Color.FromArgb(222, 184, 111), Ink = Color.FromArgb(15, 18, 26);
 readonly Label status = new Label(), server = new Label();
 readonly ProgressBar bar = new ProgressBar();
 readonly RichTextBox notes = new RichTextBox();
 readonly Button check = new Button(), play = new Button();
 /// <summary>
 /// busy marks an update or game run in progress, ready allows Play, and endpoint holds the trimmed
 /// patch URL, which is empty when none is set.
 /// </summary>
 bool busy, ready; string endpoint;
 /// <summary>
 /// Draws the header art in OnPaint at fixed coordinates that match the 900x220 bounds it is given.
 /// </summary>
 sealed class Banner : Control
 {
  Image crystal;
  public Banner()
  {
   DoubleBuffered = true;
   // The loaded image is copied into a new Bitmap so the resource stream can be closed. If the
   // resource is absent, crystal stays null and OnPaint skips it.
   using (var s = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("crystal.png"))
    if (s != null) using (var loaded = Image.FromStream(s)) crystal = new Bitmap(loaded);
  }
  protected override void OnPaint(PaintEventArgs e)
  {
   var graphics = e.Graphics;
   graphics.SmoothingMode = SmoothingMode.AntiAlias;
   graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
   using (var background = new LinearGradientBrush(ClientRectangle, Color.FromArgb(11, 12, 19), Color.FromArgb(51, 29, 46), 24f))
    graphics.FillRectangle(background, ClientRectangle);
   // Draws nine rings centred at (435,106), with radii 78, 95 and so on up to 214, and alpha
   // rising from 12 to 36.
   for (int i = 0; i < 9; i++)
   {
    int radius = 78 + i * 17;
    using (var pen = new Pen(Color.FromArgb(12 + i * 3, Gold), 1f))
     graphics.DrawEllipse(pen, 435 - radius, 106 - radius, radius * 2, radius * 2);
   }
   using (var pen = new Pen(Color.FromArgb(75, Gold), 1f))
   {
    graphics.DrawLine(pen, 22, 193, 878, 193);
    graphics.DrawLine(pen, 22, 25, 878, 25);
   }
   if (crystal != null) graphics.DrawImage(crystal, new Rectangle(66, 53, 105, 112));
   using (var title = new Font("Georgia", 32f, FontStyle.Bold))
   using (var brush = new SolidBrush(Gold))
    graphics.DrawString("VALMEZO", title, brush, 191, 68);
   using (var style = new Font("Segoe UI", 11f, FontStyle.Bold))
   using (var brush = new SolidBrush(Color.FromArgb(203, 196, 205)))
    graphics.DrawString("A L P H A   //   T H E   T R I A L   B E G I N S", style, brush, 201, 139);
  }
  protected override void Dispose(bool disposing)
  {
   if (disposing && crystal != null) crystal.Dispose();
   base.Dispose(disposing);
  }
 }

 LauncherUI()
 {
  Text = "ValmeZo | Alpha Launcher 1.1";
  // Setting the minimum and maximum to the current size locks the window at 900x530 client area.
  ClientSize = new Size(900, 530); MinimumSize = Size; MaximumSize = Size;
  StartPosition = FormStartPosition.CenterScreen; BackColor = Ink; ForeColor = Color.Gainsboro;
  Font = new Font("Segoe UI", 10);
  var banner = new Banner { Bounds = new Rectangle(0, 0, 900, 220) }; Controls.Add(banner);
  server.Bounds = new Rectangle(22,225,850,25); server.ForeColor=Gold; server.Text="Checking game connection..."; Controls.Add(server);
  notes.Bounds=new Rectangle(22,258,856,138); notes.ReadOnly=true; notes.BackColor=Color.FromArgb(25,29,40); notes.ForeColor=Color.Gainsboro; notes.BorderStyle=BorderStyle.None; notes.Text="PATCH NOTES\nWelcome to ValmeZo Alpha."; Controls.Add(notes);
  status.Bounds = new Rectangle(22, 403, 855, 25); status.AutoEllipsis=true; Controls.Add(status);
  bar.Bounds = new Rectangle(22,434,856,13); Controls.Add(bar);
  Setup(check, "CHECK / REPAIR", new Rectangle(22,465,180,46)); Setup(play, "PLAY", new Rectangle(680,465,198,46));
   play.BackColor=Gold; play.ForeColor=Ink;
  check.Click += async delegate { await UpdateClient(); }; play.Click += async delegate { await Launch(); };
  Controls.Add(check); Controls.Add(play);
  // With no URL, ready is true and only Play is enabled. Otherwise Play stays off until an update
  // succeeds.
  endpoint = File.Exists(UrlFile) ? File.ReadAllText(UrlFile).Trim() : ""; ready = string.IsNullOrEmpty(endpoint);
  status.Text = ready ? "Patch hosting not configured. Existing client can be launched." : "Checking for updates...";
  play.Enabled = ready; check.Enabled = !ready;
  // The probe starts first, so its awaited connects interleave on the UI thread with the update,
  // and it is awaited afterwards.
  Shown += async delegate { var probe=Probe(); if(!ready) await UpdateClient(); await probe; };
  // Closing is cancelled while busy, so the window stays open during an update or while the game
  // runs.
  FormClosing += delegate(object s,FormClosingEventArgs e){ if(busy){e.Cancel=true;MessageBox.Show("Wait until the current operation or game has finished.");} };
 }
 void Setup(Button b,string text,Rectangle rect)
 {
  b.Text=text; b.Bounds=rect; b.FlatStyle=FlatStyle.Flat; b.FlatAppearance.BorderColor=Gold; b.ForeColor=Gold; b.BackColor=Color.FromArgb(31,33,45); b.Font=new Font("Segoe UI Semibold",12);
 }
 async Task Probe()
 {
  var lines=new List<string>();
  foreach(var service in new[]{new{Name="Login",Port=6543},new{Name="World",Port=15712},new{Name="Zone",Port=11022}})
  {
   // Each port gets at most 5000 ms. On timeout the pending connect is abandoned, the client is
   // disposed and open stays false. Connect errors are logged and counted as unreachable.
   bool open=false; try { using(var client=new TcpClient()) { var task=client.ConnectAsync(Program.Server,service.Port); if(await Task.WhenAny(task,Task.Delay(5000))==task){ await task; open=client.Connected; } } } catch(Exception ex){Program.Log(service.Name+" probe failed: "+ex.Message);}
   Program.Log(service.Name+" endpoint "+service.Port+": "+(open?"reachable":"unreachable"));
   lines.Add(service.Name+": "+(open?"OK":"FAILED"));
  }
  server.Text="ALPHA | "+string.Join("   |   ",lines);
 }
 void Busy(bool b)
 {
  // Check also needs a configured endpoint, and Play also needs ready. Both are off while busy.
  busy=b; check.Enabled=!b && !string.IsNullOrEmpty(endpoint); play.Enabled=!b && ready;
 }
 async Task UpdateClient()
 {
  // ready is cleared before anything else, so a failed update leaves Play disabled until a later
  // update succeeds.
  if (busy) return; ready=false; Busy(true); bar.Value=0;
  try
  {
   // The Progress is created on the UI thread, so reports from the worker thread run there.
   // Percentages are clamped to 0–100 before reaching the bar.
   var progress = new Progress<Tuple<string,int>>(delegate(Tuple<string,int> v){ status.Text=v.Item1; bar.Value=Math.Max(0,Math.Min(100,v.Item2)); });
   // Only absolute https URLs that carry no user info are accepted.
   Uri source; if(!Uri.TryCreate(endpoint,UriKind.Absolute,out source) || source.Scheme!="https" || !String.IsNullOrEmpty(source.UserInfo)) throw new IOException("Configure a valid direct HTTPS patch URL.");
   if(Process.GetProcessesByName("game_").Length>0) throw new IOException("Close the game before updating.");
   // Apply runs on a thread-pool thread, and its callback forwards each step message and
   // percentage through the IProgress interface.
   var release = await Task.Run(delegate { return PatchEngine.Apply(Root, endpoint, false, delegate(string s,int p){ ((IProgress<Tuple<string,int>>)progress).Report(Tuple.Create(s,p)); }); });
   notes.Text="PATCH NOTES\n"+release.Notes+"\n\nRelease "+release.Version; ready=true; status.Text="Client verified. Ready to play."; bar.Value=100;
  }
  catch(Exception ex){ Program.Log("Update failed: "+ex.Message); status.Text=ex.Message; MessageBox.Show(ex.Message,"Update failed",MessageBoxButtons.OK,MessageBoxIcon.Warning); }
  finally { Busy(false); }
 }
 async Task Launch()
 {
  // Busy stays set until RunGame returns on the worker thread, so the launcher can neither update
  // nor close while the game runs.
  if(busy || !ready) return; Busy(true); status.Text="Game running. Keep launcher open.";
  try { await Task.Run(delegate{ Program.RunGame(); }); status.Text="Game closed."; }
  catch(Exception ex){ Program.Log("Launch failed: "+ex.GetType().Name+": "+ex.Message); status.Text=ex.Message; MessageBox.Show(ex.Message+"\n\nSend patcher.log to the administrator if the issue persists.","Game launch failed",MessageBoxButtons.OK,MessageBoxIcon.Error); }
  finally { Busy(false); }
 }
 [STAThread] static int Main(string[] args)
 {
  // Any exception is written to stderr and ends with exit code 1. A message box is shown only when
  // there are no arguments.
  try
  {
    // "--self-test" hands control to Program.Main, and "--patch-test" with a directory and URL
    // calls Apply with true and prints the release version. Any other arguments open the window.
    if(args.Length==1 && args[0]=="--self-test") return Program.Main(args);
    if(args.Length==3 && args[0]=="--patch-test") { var release=PatchEngine.Apply(args[1],args[2],true,delegate(string s,int p){}); Console.WriteLine("PASS: verified signed release "+release.Version); return 0; }
    Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false); Application.Run(new LauncherUI()); return 0;
  } catch(Exception ex){ Console.Error.WriteLine(ex.Message); if(args.Length==0) MessageBox.Show(ex.Message); return 1; }
 }
}
