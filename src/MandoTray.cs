/*
 * Runs a Windows Forms tray window that picks a private IPv4 address on an active Wi-Fi or
 * Ethernet adapter, launches MandoServer.exe bound to it, and shows the pairing line and QR code
 * that the child prints on standard output. Commands go to the child as lines on its standard
 * input: "R", "STATUS" and "STOP". Output lines are posted to the UI thread and dropped unless
 * they come from the process currently held in child. A one-second timer checks whether the child
 * is alive, expires the code after ten minutes, and every five ticks rescans adapters so it can
 * restart on a new address. Main adds a self-test, refuses administrator runs, allows one instance
 * per user, and has a smoke-test mode that runs the child with --dry-run in a temporary
 * LOCALAPPDATA.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
internal sealed class MandoTray : Form {
 /// <summary>
 /// Only the host and port are captured, and StartServer compares them with the active host and
 /// 1979. The host group only limits length and characters (7–15 digits and dots), so it does not
 /// prove a valid address.
 /// </summary>
 static readonly Regex Pairing = new Regex(@"^mando1:([0-9.]{7,15}):([0-9]{4,5}):[a-f0-9]{64}:[0-9]{8}$", RegexOptions.CultureInvariant);
 sealed class Address { internal string IP, Name; public override string ToString(){ return Name + " · " + IP; } }
 static bool Private(string value){
  IPAddress a; if(!IPAddress.TryParse(value, out a) || a.AddressFamily != AddressFamily.InterNetwork) return false;
  byte[] b = a.GetAddressBytes(); return b[0] == 10 || (b[0] == 172 && b[1] >= 16 && b[1] <= 31) || (b[0] == 192 && b[1] == 168);
 }
 /// <summary>
 /// Keeps adapters that are up and of Wi-Fi or Ethernet type, skipping names or descriptions that
 /// match the tunnel/VPN keywords. A repeated IP keeps the first adapter's name, and callers treat
 /// index 0 as the default choice.
 /// </summary>
 static System.Collections.Generic.List<Address> Addresses(){
  var list = new System.Collections.Generic.List<Address>();
  foreach(NetworkInterface n in NetworkInterface.GetAllNetworkInterfaces()){
   if(n.OperationalStatus!=OperationalStatus.Up || (n.NetworkInterfaceType!=NetworkInterfaceType.Wireless80211 && n.NetworkInterfaceType!=NetworkInterfaceType.Ethernet)) continue;
   string name = n.Name + " " + n.Description; if(Regex.IsMatch(name, "vpn|wireguard|tailscale|zerotier|tunnel|virtual", RegexOptions.IgnoreCase)) continue;
   foreach(UnicastIPAddressInformation u in n.GetIPProperties().UnicastAddresses){ string ip = u.Address.ToString(); if(Private(ip) && !list.Any(a=>a.IP==ip)) list.Add(new Address{IP=ip,Name=n.Name}); }
  }
  return list;
 }
 readonly NotifyIcon tray = new NotifyIcon();
 readonly ComboBox networks = new ComboBox(); readonly Label status = new Label();
 readonly TextBox code = new TextBox(); readonly PictureBox qr = new PictureBox();
 readonly Button refresh = new Button(), copy = new Button(), restart = new Button(), diagnostics = new Button();
 /// <summary>
 /// Holds the child's desktop-unavailable reason with its prefix removed; empty means none was
 /// reported, and a non-empty value adds "bloqueo pendiente" to status texts.
 /// </summary>
 string desktopStatus = "";
 readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
 readonly bool smoke, background; readonly string smokeDirectory;
 /// <summary>
 /// ready turns true only after a matching pairing line, and codeUntil is its expiry. smokeResult
 /// starts at failure and only Tick can set it to 0.
 /// </summary>
 Process child; string activeHost; bool exiting, ready; int ticks, smokeResult = 1; DateTime codeUntil; string startupError = "";
 internal MandoTray(bool test, bool hidden){
  // A fresh GUID folder per smoke run becomes the child's LOCALAPPDATA, so the test writes nothing
  // to the user's real data.
  smoke = test; background = hidden; if(smoke) smokeDirectory = Path.Combine(Path.GetTempPath(), "mando-tray-test-" + Guid.NewGuid().ToString("N"));
  Text = "Mando Server"; ClientSize = new Size(600, 680); MinimumSize = new Size(540, 520);
  if(background){ WindowState = FormWindowState.Minimized; ShowInTaskbar = false; }
  StartPosition = FormStartPosition.CenterScreen; Font = new Font("Segoe UI", 10); Icon = SystemIcons.Application;
  var root = new TableLayoutPanel{ Dock=DockStyle.Fill, Padding=new Padding(18), ColumnCount=1, RowCount=7, AutoScroll=true };
  for(int i=0;i<7;i++) root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
  root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
  root.Controls.Add(new Label{Text="Mando Server", AutoSize=true, Font=new Font("Segoe UI", 17, FontStyle.Bold)});
  networks.DropDownStyle=ComboBoxStyle.DropDownList; networks.Dock=DockStyle.Fill; root.Controls.Add(networks);
  status.AutoSize=true; status.MaximumSize=new Size(490,0); status.Text="Detectando la red local…"; root.Controls.Add(status);
  code.ReadOnly=true; code.Multiline=true; code.Height=62; code.Dock=DockStyle.Fill; code.ScrollBars=ScrollBars.Vertical;
  qr.Size=new Size(280,280); qr.SizeMode=PictureBoxSizeMode.Zoom; qr.AccessibleName="QR para emparejar Mando en Android"; qr.Anchor=AnchorStyles.Top; root.Controls.Add(qr);
  code.AccessibleName="Código de emparejamiento del PC"; root.Controls.Add(code);
  var actions = new FlowLayoutPanel{AutoSize=true, Dock=DockStyle.Fill}; copy.Text="Copiar código"; refresh.Text="Nuevo código"; restart.Text="Reiniciar"; diagnostics.Text="Diagnóstico";
  foreach(Button b in new[]{copy, refresh, restart, diagnostics}) { b.AutoSize=true; b.MinimumSize=new Size(110,36); actions.Controls.Add(b);}
  root.Controls.Add(actions);
  root.Controls.Add(new Label{AutoSize=true, MaximumSize=new Size(490,0), Text="En Android: Escanear QR del PC → Conectar. El PC queda recordado; si cambia su IP, Buscar en Wi-Fi permite recuperarlo."});
  Controls.Add(root);
  var menu = new ContextMenuStrip(); menu.Items.Add("Abrir Mando", null, (s,e)=>ShowWindow()); menu.Items.Add("Copiar código", null, (s,e)=>CopyCode()); menu.Items.Add("Nuevo código", null, (s,e)=>Send("R")); menu.Items.Add(new ToolStripSeparator()); menu.Items.Add("Salir", null, (s,e)=>ExitServer());
  tray.Text="Mando Server"; tray.Icon=Icon; tray.ContextMenuStrip=menu; tray.Visible=true;
  tray.DoubleClick += (s,e)=>ShowWindow(); copy.Click+=(s,e)=>CopyCode(); refresh.Click+=(s,e)=>Send("R"); restart.Click+=(s,e)=>StartServer(); diagnostics.Click+=(s,e)=>ShowDiagnostics();
  // Closing from the window only hides it unless ExitServer set exiting. Teardown stops the timer
  // before the child so Tick cannot start a new server mid-shutdown.
  FormClosing += (s,e)=>{ if(e.CloseReason==CloseReason.UserClosing && !exiting){e.Cancel=true; Hide();} }; FormClosed += (s,e)=>{timer.Stop(); StopServer(); ClearQr(); tray.Visible=false; tray.Dispose(); timer.Dispose();};
  // Detection and the first start wait until the form is shown, so a window handle exists and OnUI
  // can deliver the child's output. Loopback in smoke mode is accepted only because StartServer
  // skips the private check there.
  Shown += delegate {
   if(smoke) networks.Items.Add(new Address{IP="127.0.0.1", Name="Prueba aislada"}); else foreach(Address a in Addresses()) networks.Items.Add(a);
   if(networks.Items.Count>0) { networks.SelectedIndex=0; StartServer(); } else SetStatus("Esperando Wi-Fi o Ethernet. Mando iniciará el servidor automáticamente.");
   if(background) Hide();
   timer.Interval=1000; timer.Tick+=Tick; timer.Start();
  };
 }
 /// <summary>
 /// Detaching before disposing keeps the PictureBox from painting a disposed bitmap.
 /// </summary>
 void ClearQr(){ Image old=qr.Image; qr.Image=null; if(old!=null) old.Dispose(); }
 void SetQr(string line){
  // Expects "MANDO_QR n bits" with n*n characters of 0 or 1, row by row. For example, n=21 needs
  // 441 characters and yields an 84×84 bitmap of 4-pixel cells; any mismatch keeps the current
  // image.
  string[] parts=line.Split(' '); int n; if(parts.Length!=3 || !int.TryParse(parts[1], out n) || n<21 || n>97 || parts[2].Length!=n*n || !Regex.IsMatch(parts[2], "^[01]+$")) return;
  var bmp=new Bitmap(n*4,n*4); using(Graphics g=Graphics.FromImage(bmp)){ g.Clear(Color.White); for(int r=0;r<n;r++) for(int c=0;c<n;c++) if(parts[2][r*n+c]=='1') g.FillRectangle(Brushes.Black,c*4,r*4,4,4); }
  ClearQr(); qr.Image=bmp;
 }
 /// <summary>
 /// All probes share one try, so a throw leaves that value and every later one at "No disponible".
 /// Authorization compares the current SID with allowed.sid under Program Files\MandoDesktop.
 /// </summary>
 void ShowDiagnostics(){
  string session="No disponible", service="No disponible", authorization="No disponible";
  try{ string sid=WindowsIdentity.GetCurrent().User.Value; string setup=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),"MandoDesktop"); if(File.Exists(Path.Combine(setup,"allowed.sid"))) authorization=File.ReadAllText(Path.Combine(setup,"allowed.sid")).Trim()==sid ? "Cuenta autorizada: coincide" : "Cuenta autorizada: NO coincide"; session="Sesión del proceso: " + Process.GetCurrentProcess().SessionId; using(ServiceController c=new ServiceController("MandoDesktopBroker")) service="Servicio: " + c.Status; }catch(Exception){}
  MessageBox.Show(service + "\r\n" + authorization + "\r\n" + session + "\r\n" + (desktopStatus.Length>0 ? desktopStatus : "Sin fallo de bloqueo detectado") + "\r\n\r\nEl escritorio normal funciona aunque el bloqueo no esté disponible.", "Diagnóstico de Mando");
 }
 /// <summary>
 /// Reopening the window requests a fresh code if the shown one has expired.
 /// </summary>
 void ShowWindow(){ ShowInTaskbar=true; Show(); WindowState=FormWindowState.Normal; Activate(); if(ready && DateTime.UtcNow>=codeUntil) Send("R"); }
 void SetStatus(string value){ status.Text=value; }
 /// <summary>
 /// Output events arrive off the UI thread. Actions are dropped while the form has no handle or is
 /// disposed, or when BeginInvoke fails during teardown.
 /// </summary>
 void OnUI(Action action){ if(!IsDisposed && IsHandleCreated) try{ BeginInvoke(action);}catch(InvalidOperationException){} }
 void StartServer(){
  // Resets all state first so Reiniciar and Tick can call this at any time; the buttons stay
  // disabled until the new child prints a matching pairing line.
  StopServer(); ready=false; code.Clear(); ClearQr(); startupError=""; desktopStatus=""; copy.Enabled=false; refresh.Enabled=false;
  Address selected=networks.SelectedItem as Address;
  if(selected==null || (!Private(selected.IP) && !smoke)) { SetStatus("Selecciona una red local para iniciar."); return; }
  activeHost=selected.IP;
  // Streams are redirected so output can be parsed and commands written.
  var info=new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"MandoServer.exe"), "--host " + activeHost + (smoke ? " --dry-run" : "")){ UseShellExecute=false, CreateNoWindow=true, RedirectStandardInput=true, RedirectStandardOutput=true, RedirectStandardError=true, WorkingDirectory=AppDomain.CurrentDomain.BaseDirectory };
  info.EnvironmentVariables["PYINSTALLER_RESET_ENVIRONMENT"]="1"; if(smoke){ Directory.CreateDirectory(smokeDirectory); info.EnvironmentVariables["LOCALAPPDATA"]=smokeDirectory; }
  Process process=new Process{StartInfo=info};
  // The ReferenceEquals check runs on the UI thread, so lines from a process that StopServer
  // already replaced are discarded there.
  process.OutputDataReceived += (s,e)=>{ string line=e.Data; if(line==null || line.Length>10000) return; OnUI(delegate { if(!ReferenceEquals(child,process)) return;
   // A QR line is used only once ready is true, so it is drawn after the pairing code it belongs
   // to; earlier ones are ignored.
   if(line.StartsWith("MANDO_QR ", StringComparison.Ordinal)) { if(ready) SetQr(line); return; }
   if(line.Length>256) return;
   // A pairing match clears the old QR and starts a ten-minute validity. For the later branches,
   // Substring(13) of "MANDO_STATUS 2" gives "2", and Substring(26) of a desktop line keeps it
   // from "DESKTOP_" onward.
   var match=Pairing.Match(line); if(match.Success && match.Groups[1].Value==activeHost && match.Groups[2].Value=="1979") { ClearQr(); code.Text=line; codeUntil=DateTime.UtcNow.AddMinutes(10); ready=true; copy.Enabled=true; refresh.Enabled=true; SetStatus("Escuchando en " + activeHost + ":1979 · esperando al móvil" + (desktopStatus.Length>0 ? " · bloqueo pendiente" : "")); }
   else if(Regex.IsMatch(line, @"^MANDO_STATUS [0-4]$")) SetStatus("Escuchando en " + activeHost + ":1979 · móviles conectados: " + line.Substring(13) + (desktopStatus.Length>0 ? " · bloqueo pendiente" : ""));
   else if(line.StartsWith("MANDO_DESKTOP_UNAVAILABLE DESKTOP_", StringComparison.Ordinal)) { desktopStatus=line.Substring(26); SetStatus("Servidor activo. Bloqueo no disponible; abre Diagnóstico."); }
   else if(line=="MANDO_DISCOVERY_UNAVAILABLE") SetStatus("Servidor activo; la búsqueda Wi-Fi no está disponible. Puedes conectar con el código.");
  }); };
  // Stderr text is mapped to a message, and the last match wins. It is only stored and shown once
  // Tick sees the child has exited.
  process.ErrorDataReceived += (s,e)=>{ string line=e.Data; if(line==null) return; if(line.Contains("10048")) startupError="El puerto 1979 está ocupado. Cierra Remote Mouse y pulsa Reiniciar."; else if(line.Contains("10049")) startupError="La IP ya no está disponible. Selecciona la red actual y pulsa Reiniciar."; else if(line.Contains("Instala primero")) startupError="No está listo el servicio de escritorio. Reinstala Mando con tu cuenta de Windows."; };
  // child is set before Start so the first output lines pass the identity check. If Start throws,
  // child returns to null, and the five-tick rescan tries again.
  try { child=process; process.Start(); process.BeginOutputReadLine(); process.BeginErrorReadLine(); SetStatus("Iniciando en " + activeHost + "…"); }
  catch(Exception) { child=null; process.Dispose(); SetStatus("No se pudo abrir MandoServer.exe. Reinstala el paquete completo."); }
 }
 /// <summary>
 /// Does nothing when there is no live child; an IOException means the input pipe is already
 /// closed.
 /// </summary>
 void Send(string command){ try { Process p=child; if(p!=null && !p.HasExited) { p.StandardInput.WriteLine(command); p.StandardInput.Flush(); } } catch(System.IO.IOException) { SetStatus("El servidor se ha cerrado. Pulsa Reiniciar."); } catch(InvalidOperationException) {} }
 void CopyCode(){ if(!ready || DateTime.UtcNow>=codeUntil) { SetStatus("El código ha caducado. Pulsa Nuevo código para emparejar."); return; } try{Clipboard.SetText(code.Text);}catch(ExternalException){SetStatus("El portapapeles está ocupado. Inténtalo de nuevo.");} }
 /// <summary>
 /// child is cleared first so late callbacks from this process fail their identity check. The child
 /// is asked to stop, killed after 4 s, and given 2 s more. Errors from an already-gone process are
 /// swallowed, and it is always disposed.
 /// </summary>
 void StopServer(){
  Process p=child; child=null; ready=false; if(p==null) return;
  try { if(!p.HasExited) { p.StandardInput.WriteLine("STOP"); p.StandardInput.Flush(); if(!p.WaitForExit(4000)) p.Kill(); } p.WaitForExit(2000); }
  catch(InvalidOperationException) { } catch(System.IO.IOException) { } catch(System.ComponentModel.Win32Exception) { }
  finally { p.Dispose(); }
 }
 /// <summary>
 /// Setting exiting lets FormClosing proceed instead of hiding the window.
 /// </summary>
 void ExitServer(){ exiting=true; Close(); }
 void Tick(object sender,EventArgs e){
  ticks++;
  // Smoke mode passes once a code and QR are shown. Close is called while exiting is still false,
  // so the pass condition checks that the form ended up hidden with the tray icon and child alive.
  // A visible background window, or 15 ticks with no QR, exits with failure.
  if(smoke){ if(ready && qr.Image!=null){ if(background && Visible) ExitServer(); else { Close(); smokeResult = !Visible && tray.Visible && child!=null && !child.HasExited ? 0 : 1; ExitServer(); } } else if(ticks>=15) ExitServer(); return; }
  // An exited child is reported but not restarted here; startupError, if set, replaces the generic
  // message.
  if(child!=null && child.HasExited) { ready=false; copy.Enabled=false; refresh.Enabled=false; SetStatus(startupError.Length>0 ? startupError : "El servidor se ha cerrado. Comprueba el servicio de Mando y pulsa Reiniciar."); }
  else if(ready && ticks%3==0) Send("STATUS");
  // Expiry disables copying and removes the QR but keeps the text and Nuevo código.
  if(ready && DateTime.UtcNow>=codeUntil) { copy.Enabled=false; ClearQr(); }
  // Every 5 ticks the interfaces are rescanned; if the active address vanished the server is
  // stopped, which clears child so the next block can restart on a new address. A server whose
  // address remains is left alone, also while it is still starting or after it exited with an error.
  if(ticks%5==0 && !exiting) { var actual=Addresses(); if(child!=null && !actual.Any(a=>a.IP==activeHost)) { StopServer(); code.Clear(); ClearQr(); copy.Enabled=false; refresh.Enabled=false; SetStatus("La red ha cambiado. Esperando una dirección local para reconectar…"); }
   if(child==null && actual.Count>0) { string previous = networks.SelectedItem is Address ? ((Address)networks.SelectedItem).IP : null; networks.Items.Clear(); foreach(Address a in actual) networks.Items.Add(a); int index=actual.FindIndex(a=>a.IP==previous); networks.SelectedIndex = index>=0 ? index : 0; StartServer(); }
  }
 }
 [STAThread]
 static int Main(string[] args){
  bool smoke=args.Contains("--smoke-test"); bool background=args.Contains("--background");
  // Returns 1 if an address check fails and 2 if the sample pairing line does not match.
  if(args.Length==1 && args[0]=="--self-test"){
   if(!Private("192.168.1.105") || !Private("10.8.0.2") || Private("8.8.8.8") || Private("127.0.0.1") || Private("not-ip")) return 1;
   if(!Pairing.IsMatch("mando1:192.168.1.105:1979:" + new string('a',64) + ":12345678")) return 2;
   return 0;
  }
  Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
  // Smoke runs skip the administrator refusal.
  if(!smoke && new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator)) { MessageBox.Show("Abre Mando Server desde Inicio con tu cuenta normal, sin ejecutar como administrador.", "Mando"); return 1; }
  bool createdNew;
  // The mutex name includes the account's user name, so each account gets one tray instance.
  using(Mutex singleInstance=new Mutex(true, @"Local\Mando.Server.Tray." + Environment.UserName, out createdNew)) {
   // A second instance exits with 0 and shows its notice only when started interactively.
   if(!createdNew) { if(!smoke && !background) MessageBox.Show("Mando ya está abierto. Busca su icono en la bandeja del sistema.", "Mando"); return 0; }
   // Smoke mode writes "passed" or the last status text beside the executable and returns
   // smokeResult as the exit code. A failed temp-folder deletion is ignored.
   try { using(MandoTray window=new MandoTray(smoke, background)) { Application.Run(window); if(smoke) { File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tray-smoke-status.txt"), window.smokeResult==0 ? "passed" : window.status.Text); try{Directory.Delete(window.smokeDirectory,true);}catch(IOException){} return window.smokeResult; } } }
   finally { singleInstance.ReleaseMutex(); }
  }
  return 0;
 }
}
