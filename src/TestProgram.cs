/*
 * Builds a Server from the port and backlog held by the Global instance, then starts it listening.
 */
using zenvaLix.Services;
using zenvaLix.Services.TCPIP;
using System.ServiceProcess;

namespace zenvaLix
{
    static class TestProgram
    {
        static void Main()
        {
            Server server = new Server(Global.getInstance().EPPort, Global.getInstance().BackLog);
            server.StartListening();
        }
    }
}
