// Stand-in for the phone platform's part: the launcher and the user. Starts the app as the phone
// would, then reads the user's actions from standard input, one command a line, until "quit" or
// the end of the input. Background work (the app's sensor polling) goes on between commands.
using System;

namespace ExampleHost;

public static class Program
{
    public static void Main()
    {
        Platform.Init();
        Platform.Say(Host.Help);
        Host.Start(() => new ZalsaRio.App());
        Host.Show();
        bool echo = Console.IsInputRedirected;
        string line;
        while (!Host.QuitRequested && (line = Console.ReadLine()) != null)
        {
            if (echo)
                Platform.Say("> " + line);
            Host.Run(line);
        }
        if (!Host.QuitRequested)
            Host.Quit();
    }
}
