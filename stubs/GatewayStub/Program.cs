// Starts the home router's stand-in (see GatewayServer.cs): GatewayStub.exe [http port],
// 5000 by default.
using System;
using System.Threading;

namespace ZendaNor.GatewayStub
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 5000;
            new GatewayServer(port).Start();
            Console.WriteLine("ZendaNor gateway stub: SSDP on 239.255.255.250:1900, description at http://127.0.0.1:" + port + "/rootDesc.xml");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
