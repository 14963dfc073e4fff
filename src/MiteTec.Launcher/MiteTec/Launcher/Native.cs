/*
 * Wraps two Win32 calls: a message box, and the IPv4 TCP listener table. Listeners calls the table
 * API twice, first to size a buffer and then to fill it. It then parses each raw row into an
 * address and owning process id for one port.
 */
using System.Net;
using System.Runtime.InteropServices;

namespace MiteTec.Launcher;

internal static class Native
{
    [DllImport("user32.dll",CharSet=CharSet.Unicode)]
    internal static extern int MessageBoxW(nint owner,string text,string caption,uint type);

    [DllImport("iphlpapi.dll",SetLastError=true)]
    private static extern uint GetExtendedTcpTable(nint table,ref int size,bool sorted,int family,
        int tableClass,uint reserved);

    internal static List<(IPAddress Address,int Pid)> Listeners(int port)
    {
        var result=new List<(IPAddress Address,int Pid)>();
        int size=0;
        // The null buffer makes the API report the needed byte count in size. Family 2 is IPv4,
        // and table class 3 asks for listening sockets with owning PIDs.
        uint status=GetExtendedTcpTable(0,ref size,false,2,3,0);
        if(status!=0x7A)throw new IOException("Cannot size listener table.");
        IntPtr buffer=Marshal.AllocHGlobal(size);
        try
        {
            status=GetExtendedTcpTable(buffer,ref size,false,2,3,0);
            if(status!=0)throw new IOException("Cannot inspect listener ownership.");
            int count=Marshal.ReadInt32(buffer);
            for(int i=0;i<count;i++)
            {
                // A 4-byte row count comes first, then 24-byte rows holding state, local address
                // at offset 4, local port at 8, remote address, remote port and owning PID at 20.
                nint row=buffer+4+i*24;
                // The port is stored big-endian, so bytes 8 and 9 rebuild it; 0x38 and 0x6D give
                // 14336 + 109 = 14445.
                int rowPort=(Marshal.ReadByte(row,8)<<8)|Marshal.ReadByte(row,9);
                if(rowPort!=port)continue;
                uint addressValue=unchecked((uint)Marshal.ReadInt32(row,4));
                result.Add((new IPAddress(addressValue),Marshal.ReadInt32(row,20)));
            }
            return result;
        }
        finally{Marshal.FreeHGlobal(buffer);}
    }
}
