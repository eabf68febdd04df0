/*
 * Checks MandoTray two ways: it runs the built MandoTray.exe with its --self-test and --smoke-test
 * flags, and it reaches the private Private method, the Pairing regex and the form's fields and
 * methods through reflection. The form is built through its non-public constructor with two false
 * arguments and never shown, so StartServer, Tick and SetQr can be driven directly. The rescan
 * test needs a private IPv4 address on the machine.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Xunit;
public class MandoTrayTests {
 static readonly Type Tray = Type.GetType("MandoTray, MandoTray", true);
 static readonly string Folder = AppDomain.CurrentDomain.BaseDirectory;
 static int Run(string flag){
  // UseShellExecute false starts the exe directly, and the 60-second wait turns a hang into a
  // failed assertion instead of a stuck test run.
  using(Process p = Process.Start(new ProcessStartInfo(Path.Combine(Folder, "MandoTray.exe"), flag){ UseShellExecute=false })){
   Assert.True(p.WaitForExit(60000), flag + " did not end"); return p.ExitCode;
  }
 }
 static bool Private(string value){ return (bool)Tray.GetMethod("Private", BindingFlags.NonPublic|BindingFlags.Static).Invoke(null, new object[]{value}); }
 [Fact] public void SelfTestExitsZero(){ Assert.Equal(0, Run("--self-test")); }
 [Fact] public void SmokeTestPassesWithTheServerBesideIt(){
  // Deleting the status file first means the "passed" read below can only come from this run.
  File.Delete(Path.Combine(Folder, "tray-smoke-status.txt"));
  Assert.Equal(0, Run("--smoke-test"));
  Assert.Equal("passed", File.ReadAllText(Path.Combine(Folder, "tray-smoke-status.txt")));
 }
 [Fact] public void PrivateAcceptsOnlyPrivateIPv4Ranges(){
  foreach(string ip in new[]{"10.0.0.0", "10.255.255.255", "172.16.0.1", "172.31.255.255", "192.168.0.1"}) Assert.True(Private(ip), ip);
  foreach(string ip in new[]{"172.15.255.255", "172.32.0.1", "192.169.0.1", "127.0.0.1", "8.8.8.8", "fd00::1", "not-ip", ""}) Assert.False(Private(ip), ip);
 }
 [Fact] public void PairingMatchesOnlyTheServerLine(){
  var pairing = (Regex)Tray.GetField("Pairing", BindingFlags.NonPublic|BindingFlags.Static).GetValue(null);
  string hex = new string('a', 64);
  // The hex part is 64 lowercase characters. Each negative case breaks one thing: the prefix, the
  // letter case or the 8-digit code.
  Assert.Matches(pairing, "mando1:192.168.1.105:1979:" + hex + ":12345678");
  Assert.DoesNotMatch(pairing, "mando2:192.168.1.105:1979:" + hex + ":12345678");
  Assert.DoesNotMatch(pairing, "mando1:192.168.1.105:1979:" + hex.ToUpperInvariant() + ":12345678");
  Assert.DoesNotMatch(pairing, "mando1:192.168.1.105:1979:" + hex + ":1234567");
 }
 [Fact] public void NetworkRescanLeavesAServerThatFailedToStart(){
  var addresses = (System.Collections.IList)Tray.GetMethod("Addresses", BindingFlags.NonPublic|BindingFlags.Static).Invoke(null, null);
  Assert.True(addresses.Count > 0, "needs a private Wi-Fi or Ethernet address, as .ci/run makes in a network namespace");
  // Holding port 1979 on the first address makes the server that StartServer launches fail to
  // bind.
  var busy = new TcpListener(IPAddress.Parse((string)addresses[0].GetType().GetField("IP", BindingFlags.NonPublic|BindingFlags.Instance).GetValue(addresses[0])), 1979);
  busy.Start();
  try {
   using(var window = (Form)Activator.CreateInstance(Tray, BindingFlags.NonPublic|BindingFlags.Instance, null, new object[]{false, false}, null)){
    Func<string, object> field = name => Tray.GetField(name, BindingFlags.NonPublic|BindingFlags.Instance).GetValue(window);
    var networks = (ComboBox)field("networks"); foreach(object a in addresses) networks.Items.Add(a); networks.SelectedIndex = 0;
    Tray.GetMethod("StartServer", BindingFlags.NonPublic|BindingFlags.Instance).Invoke(window, null);
    // After the timed wait, the parameterless WaitForExit also waits for redirected output to be
    // fully read before the fields are checked.
    var child = (Process)field("child"); Assert.True(child.WaitForExit(30000)); child.WaitForExit();
    for(int i=0;i<5;i++) Tray.GetMethod("Tick", BindingFlags.NonPublic|BindingFlags.Instance).Invoke(window, new object[]{null, EventArgs.Empty});
    // Five ticks after the exit must keep the same failed child rather than start a new one.
    Assert.Same(child, field("child"));
    Assert.Equal("El puerto 1979 está ocupado. Cierra Remote Mouse y pulsa Reiniciar.", ((Label)field("status")).Text);
   }
  } finally { busy.Stop(); }
 }
 [Fact] public void SetQrDrawsOnlyAWellFormedMatrix(){
  using(var window = (Form)Activator.CreateInstance(Tray, BindingFlags.NonPublic|BindingFlags.Instance, null, new object[]{false, false}, null)){
   var qr = (PictureBox)Tray.GetField("qr", BindingFlags.NonPublic|BindingFlags.Instance).GetValue(window);
   MethodInfo setQr = Tray.GetMethod("SetQr", BindingFlags.NonPublic|BindingFlags.Instance);
   setQr.Invoke(window, new object[]{"MANDO_QR 25 " + new string('1', 625)});
   var image = qr.Image;
   Assert.Equal(100, image.Width); Assert.Equal(100, image.Height);
   // Each bad line must leave the earlier image in place: one digit short, size 20 (not a QR size,
   // which runs 21, 25, 29 and so on), or a digit other than 0 or 1.
   foreach(string line in new[]{"MANDO_QR 25 " + new string('1', 624), "MANDO_QR 20 " + new string('1', 400), "MANDO_QR 25 " + new string('2', 625)}){
    setQr.Invoke(window, new object[]{line}); Assert.Same(image, qr.Image);
   }
  }
 }
}
