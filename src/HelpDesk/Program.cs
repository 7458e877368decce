/*
 * Starts the web host with default configuration and the Startup class, then runs it until
 * shutdown.
 */
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Hosting;

namespace HelpDesk
{
	public class Program
	{
		public static void Main(string[] args)
		{
			Host.CreateDefaultBuilder(args)
				.ConfigureWebHostDefaults(web => web.UseStartup<Startup>())
				.Build()
				.Run();
		}
	}
}
