using System.Net.Sockets;
using System.Text;

namespace zenvaLix.Services.TCPIP
{
    // State of one asynchronous read
    class StateObject
    {
        public const int BufferSize = 65535;
        public Socket workSocket;
        public byte[] buffer = new byte[BufferSize];
        public StringBuilder sb = new StringBuilder();
    }

    // State of one asynchronous send; SendCallback reads it as a StateObject too
    class SendCallBackStateObject : StateObject
    {
        public string Process;
        public Socket handler;
    }
}
