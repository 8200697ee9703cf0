// Starts the directory stand-in (see DirectoryServer.cs) on 127.0.0.1: DirectoryStub.exe [port],
// 9700 by default.
using System;
using System.Threading;

namespace ZendaNor.DirectoryStub
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 9700;
            new DirectoryServer(port).Start();
            Console.WriteLine("ZendaNor directory stub listening on http://127.0.0.1:" + port + "/");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
