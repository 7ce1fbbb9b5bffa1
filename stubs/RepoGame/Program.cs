// STAND-IN: not R.E.P.O. and not the Hexa trainer runtime (neither is part of these sources).
// A plain process named REPO that behaves as the game does once the trainer is loaded in it, so
// OwnTrainerSession can run here. Usage: REPO <endpoint folder> <trainer version>, started from an
// install folder that holds REPO_Data/Managed/Assembly-CSharp.dll.
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

var version = args[1];
// The game hash as GameProfile computes it: SHA-256 of the version file in its own folder.
var hash = Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "REPO_Data", "Managed", "Assembly-CSharp.dll"))));
var listener = new TcpListener(IPAddress.Loopback, 0);
listener.Start(1);
var secret = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
using (var self = Process.GetCurrentProcess())
{
    Directory.CreateDirectory(args[0]);
    // Format, trainer version, port, secret, game hash, own start time in UTC ticks.
    File.WriteAllLines(Path.Combine(args[0], self.Id + ".endpoint"), ["3", version, ((IPEndPoint)listener.LocalEndpoint).Port.ToString(CultureInfo.InvariantCulture), secret, hash, self.StartTime.ToUniversalTime().Ticks.ToString(CultureInfo.InvariantCulture)]);
}
using var client = listener.AcceptTcpClient();
listener.Stop();
using var stream = client.GetStream();
using var reader = new StreamReader(stream, new UTF8Encoding(false));
using var writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
// A wrong secret closes the connection.
if (reader.ReadLine() != "HELLO\t" + secret) return;
writer.WriteLine("READY\t" + version + "\t" + hash);
var values = new Dictionary<string, double>();
var overlay = false;
string input = "", map = "", browser = "";
string State() => "visible=" + (overlay ? 1 : 0) + ";input=" + input + ";map=" + map + ";browser=" + browser;
while (reader.ReadLine() is { } line)
{
    var parts = line.Split('\t');
    string reply;
    switch (parts)
    {
        case ["STATE"]:
            reply = "STATE\t" + (overlay ? "1" : "0") + "\t" + string.Join(";", values.Select(v => v.Key + "=" + v.Value.ToString("R", CultureInfo.InvariantCulture)));
            break;
        case ["SET", var target, var text] when double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value):
            values[target] = value; reply = "OK";
            break;
        case ["RESET"]:
            values.Clear(); reply = "OK";
            break;
        case ["OVERLAY", "TOGGLE"]:
            overlay = !overlay; reply = "OVERLAY\t" + (overlay ? "1" : "0");
            break;
        case ["OVERLAY", "INPUT", var data]:
            input = data; reply = "OK";
            break;
        case ["OVERLAY", "MAP", var data]:
            map = data; reply = "OK";
            break;
        case ["OVERLAY", "BROWSER", var port, var key]:
            browser = port + ":" + key; reply = "OK";
            break;
        case ["OVERLAY", "STATUS"]:
            reply = "STATUS\t" + State();
            break;
        case ["OVERLAY", "CAPTURE"]:
            reply = "CAPTURE\t" + Convert.ToBase64String(Encoding.UTF8.GetBytes(State()));
            break;
        case ["BYE"]:
            return;
        default:
            reply = "ERR\tOrden desconocida: " + parts[0];
            break;
    }
    writer.WriteLine(reply);
}
