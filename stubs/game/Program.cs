// Stand-in for the game that the launcher starts: reads the server entry that the launcher wrote
// to the save folder, connects to it, sends each line of standard input and writes what comes back
// to standard output.
using System.Buffers.Binary;
using System.Net.Sockets;
using System.Text;

string saveRoot = Path.GetFullPath(Path.Combine(Environment.GetFolderPath(
    Environment.SpecialFolder.LocalApplicationData), "..", "LocalLow", "DefaultCompany", "DragonBoy"));
byte[] entry = File.ReadAllBytes(Path.Combine(saveRoot, "NRO_CUSTOM_SERVER"));
string[] server = Encoding.UTF8.GetString(entry, 2, BinaryPrimitives.ReadUInt16BigEndian(entry)).Split(':');
using TcpClient client = new(server[1], int.Parse(server[2]));
NetworkStream stream = client.GetStream();
StreamReader reader = new(stream);
while (Console.ReadLine() is string line) {
    stream.Write(Encoding.UTF8.GetBytes(line + "\n"));
    if (reader.ReadLine() is not string answer) break;
    Console.WriteLine(answer);
}
