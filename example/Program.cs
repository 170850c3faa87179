/*
 * Connects to a player at HOST:PORT and prints its version. Starts a local server on LOCALPORT and
 * subscribes it to all events and messages. Then prints the playlist, an evaluated variable and a
 * formatted string, runs each extra argument as a command and pings the player. Any AMIPException
 * ends the program with its type, its message and exit code 1.
 */
using System;
using System.Threading;
using RalteNex.AMIP.ClientWrapper;

// dotnet run --project example -- HOST PORT LOCALPORT [COMMAND...]
string host = args[0];
int port = int.Parse(args[1]), localPort = int.Parse(args[2]);

AMIPClient.EventReceived += evt => Console.WriteLine("Event: " + evt);
AMIPClient.MessageReceived += msg => Console.WriteLine("Message: " + msg);
try
{
    using (AMIPClient client = new AMIPClient(host, port, 1000, 1, 2, true))
    {
        Console.WriteLine("Version: " + client.Version);
        client.InitServer(host, localPort);
        client.ListenForEvents(host, localPort, 1000, Constants.EventFlags.All | Constants.EventFlags.Msg);

        uint size = client.PlaylistSize;
        Console.WriteLine("Playlist: " + size + " titles");
        for (uint i = 0; i < size; i++)
            Console.WriteLine("  " + client.GetTitle(i));
        Console.WriteLine("Eval var_name: " + client.Eval("var_name"));
        Console.WriteLine("Format %pos. %name: " + client.Format("%pos. %name"));

        for (int i = 3; i < args.Length; i++)
        {
            Console.WriteLine("Exec: " + args[i]);
            client.Exec(args[i]);
        }
        // Gives events caused by the commands time to arrive and print before the client is
        // disposed.
        Thread.Sleep(500);
        Console.WriteLine("Ping: " + client.PingServer(host, port, 1000));
    }
}
catch (AMIPException e)
{
    Console.WriteLine(e.GetType().Name + ": " + e.Message);
    return 1;
}
return 0;
