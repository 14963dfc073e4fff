/*
 * Writes the fixed server string into two files in a profile folder, one plain and one XOR-masked
 * and rendered as hex. Each is prefixed with a two-byte big-endian length. A file is rewritten
 * only when its bytes differ.
 */
using System.Text;

namespace MiteTec.Launcher;

internal static class ServerConfig
{
    // The release is intentionally fixed to one loopback bridge.
    public const string Server="DragonBoy:127.0.0.1:14445:0,0,0";

    public static void Initialize(string profile)
    {
        Directory.CreateDirectory(profile);
        Write(profile,"NRO_CUSTOM_SERVER",Pack(Server));
        byte[] encrypted=Encoding.ASCII.GetBytes(Server);
        // Even-index bytes are masked with 0x36 and odd-index bytes with 0x39 before BitConverter
        // renders them as dash-separated hex pairs.
        for(int i=0;i<encrypted.Length;i++)encrypted[i]^=(byte)(i%2==0?0x36:0x39);
        Write(profile,"NRlink2",Pack(BitConverter.ToString(encrypted)));
    }

    internal static byte[] Pack(string value)
    {
        byte[] raw=Encoding.UTF8.GetBytes(value);
        byte[] result=new byte[2+raw.Length];
        // The high byte comes first, so the 31-byte server string gets the prefix 0x00 0x1F.
        result[0]=(byte)(raw.Length>>8);result[1]=(byte)raw.Length;
        raw.CopyTo(result,2);
        return result;
    }

    private static void Write(string profile,string name,byte[] bytes)
    {
        string destination=Path.Combine(profile,name);
        if(File.Exists(destination))
        {
            // Matching content is left alone. Otherwise the first existing version is copied once
            // to .before-mitetec, and later runs never overwrite that copy.
            if(File.ReadAllBytes(destination).AsSpan().SequenceEqual(bytes))return;
            if(!File.Exists(destination+".before-mitetec"))
                File.Copy(destination,destination+".before-mitetec");
        }
        // Writing a side file and then moving it over the target replaces the destination whole
        // instead of truncating it in place.
        string temporary=destination+".launcher-new";
        File.WriteAllBytes(temporary,bytes);
        File.Move(temporary,destination,true);
    }
}
