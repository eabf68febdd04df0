// Stand-in for the packaged MandoServer.exe, the pairing server that MandoTray starts; the real one is
// not part of this project. It serves only what src/MandoTray.cs calls: --host and --dry-run, the
// pairing line with its QR, the phone count, and the R, STATUS and STOP commands.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using QRCoder;
internal static class MandoServer {
 static readonly List<Socket> phones = new List<Socket>();
 static readonly RandomNumberGenerator random = RandomNumberGenerator.Create();
 static int Main(string[] args){
  string host = null; bool dryRun = false;
  for(int i=0;i<args.Length;i++){ if(args[i]=="--host" && i+1<args.Length) host=args[++i]; else if(args[i]=="--dry-run") dryRun=true; }
  TcpListener listener = null;
  if(!dryRun){
   listener = new TcpListener(IPAddress.Parse(host), 1979);
   try { listener.Start(); } catch(SocketException e) { Console.Error.WriteLine(e.ErrorCode + " " + e.Message); return 1; }
   new Thread(()=>Accept(listener)){IsBackground=true}.Start();
  }
  Pair(host);
  string line;
  while((line=Console.ReadLine())!=null && line!="STOP"){
   if(line=="R") Pair(host); else if(line=="STATUS") lock(phones) Print("MANDO_STATUS " + phones.Count);
  }
  if(listener!=null) listener.Stop();
  lock(phones) foreach(Socket phone in phones) phone.Close();
  return 0;
 }
 static void Print(string line){ Console.WriteLine(line); Console.Out.Flush(); }
 /// <summary>
 /// At most 4 phones are counted at once; a further connection is closed at once, and a phone stops
 /// counting when it closes its end.
 /// </summary>
 static void Accept(TcpListener listener){
  while(true){
   Socket phone;
   try { phone = listener.AcceptSocket(); } catch(SocketException) { return; } catch(ObjectDisposedException) { return; }
   lock(phones) { if(phones.Count>=4) { phone.Close(); continue; } phones.Add(phone); }
   new Thread(()=>{ try { var buffer=new byte[256]; while(phone.Receive(buffer)>0) {} } catch(SocketException) {} catch(ObjectDisposedException) {} lock(phones) phones.Remove(phone); phone.Close(); }){IsBackground=true}.Start();
  }
 }
 /// <summary>
 /// Prints a fresh pairing line, 32 random bytes as hex and an 8-digit number, then the same line as
 /// a QR module matrix, row by row.
 /// </summary>
 static void Pair(string host){
  var bytes = new byte[36]; random.GetBytes(bytes);
  var pairing = new StringBuilder("mando1:" + host + ":1979:");
  for(int i=0;i<32;i++) pairing.Append(bytes[i].ToString("x2"));
  pairing.Append(':').Append((BitConverter.ToUInt32(bytes, 32) % 100000000).ToString("D8"));
  string line = pairing.ToString(); Print(line);
  using(var generator = new QRCodeGenerator()) using(QRCodeData data = generator.CreateQrCode(line, QRCodeGenerator.ECCLevel.M)){
   int n = data.ModuleMatrix.Count; var bits = new StringBuilder(n*n);
   foreach(BitArray row in data.ModuleMatrix) for(int c=0;c<n;c++) bits.Append(row[c] ? '1' : '0');
   Print("MANDO_QR " + n + " " + bits);
  }
 }
}
