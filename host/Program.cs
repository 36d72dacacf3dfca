// The start: `dotnet run --project host [commands-file]`; one command a line from the file or stdin.
using System;
using System.IO;

namespace GameHost
{
	public static class Program
	{
		public static int Main(string[] args)
		{
			TextReader input = args.Length > 0 ? new StreamReader(args[0]) : Console.In;
			Game.Boot();
			string line;
			while ((line = input.ReadLine()) != null)
			{
				Console.WriteLine("> " + line);
				try
				{
					string output = Game.Run(line);
					if (output != null) Console.WriteLine(output);
				}
				catch (Exception e)
				{
					Console.WriteLine("error: " + (e.InnerException ?? e).Message);
				}
			}
			return 0;
		}
	}
}
