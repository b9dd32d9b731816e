// Stand-in for the game program's entry: dotnet Host.dll <gameDir> [scriptFile].
using System.IO;

public static class Program
{
    // Commands come from the script, else from standard input, one a line.
    public static int Main(string[] args)
    {
        if (args.Length < 1)
        {
            System.Console.Error.WriteLine("usage: dotnet Host.dll <gameDir> [scriptFile]");
            return 2;
        }
        HostSession session = new HostSession(args[0]);
        TextReader reader = args.Length > 1 ? new StreamReader(args[1]) : System.Console.In;
        string line;
        while (!session.Quit && (line = reader.ReadLine()) != null)
        {
            session.Run(line);
        }
        session.Close();
        return 0;
    }
}
