// Stand-in of the application server: listens on the loopback address on the port given as the
// first argument and prints one line for each operation it receives.
using System;
using System.Threading;

var server = new StandInAppServer.AppServer(int.Parse(args[0]));
server.Start();
Console.WriteLine("Stand-in application server listening on 127.0.0.1:" + server.Port);
Thread.Sleep(Timeout.Infinite);
