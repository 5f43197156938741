using System;
using System.IO;
using System.Linq;

namespace Example
{
	// The start: loads the plug-in, then reads one player action a line from standard input.
	// "help" lists the actions.
	internal static class Program
	{
		static void Main(string[] args)
		{
			Loader.Load(Path.Combine("BepInEx", "config"), riskOfOptions: !args.Contains("--no-riskofoptions"));
			string line;
			while ((line = Console.ReadLine()) != null)
			{
				if (Console.IsInputRedirected)
				{
					Console.WriteLine("> " + line);
				}
				try
				{
					if (!Actions.Do(line))
					{
						break;
					}
				}
				catch (ActionException e)
				{
					Console.WriteLine("! " + e.Message);
				}
			}
		}
	}
}
