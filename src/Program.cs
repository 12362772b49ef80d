using Brinobex.Game.ServerList;

if (ServerListApp.Wanted(args)) { ServerListApp.Run(args); return; }

Console.Error.WriteLine("So far this build runs only the server list: start it with --server-list.");
