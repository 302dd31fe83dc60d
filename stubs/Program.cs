using System;
using System.IO;
using System.Threading;

namespace Stubs
{
    /// <summary>
    /// Starts the three stand-ins on 127.0.0.1 until the process is stopped (Ctrl+C).
    /// Stubs.exe [apiPort=5080] [ripPort=5081] [s3Port=5082] [ripHotFolder=hotfolder] [s3Folder=s3] [cutterUnit=2] [rollWidth=22.5]
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            string seed_folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "seed");
            string hot_folder = Path.GetFullPath(Argument(args, 3, "hotfolder"));
            string s3_folder = Path.GetFullPath(Argument(args, 4, "s3"));

            new ApiServer(seed_folder).Start(int.Parse(Argument(args, 0, "5080")));
            new RipServer(hot_folder, Argument(args, 5, "2"), double.Parse(Argument(args, 6, "22.5"), System.Globalization.CultureInfo.InvariantCulture)).Start(int.Parse(Argument(args, 1, "5081")));
            new S3Server(s3_folder).Start(int.Parse(Argument(args, 2, "5082")));

            Console.WriteLine("API http://127.0.0.1:{0}/ (seed {1})", Argument(args, 0, "5080"), seed_folder);
            Console.WriteLine("RIP http://127.0.0.1:{0}/ (hot folder {1}, cutter unit {2})", Argument(args, 1, "5081"), hot_folder, Argument(args, 5, "2"));
            Console.WriteLine("S3  http://127.0.0.1:{0}/ (folder {1})", Argument(args, 2, "5082"), s3_folder);
            Console.WriteLine("Ctrl+C stops them.");
            Thread.Sleep(Timeout.Infinite);
        }

        private static string Argument(string[] args, int position, string fallback)
        {
            return args.Length > position ? args[position] : fallback;
        }
    }
}
