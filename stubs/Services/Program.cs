// Stand-ins of the outside web services the plug-ins call: one console program starts any of them.
using System;

namespace Services
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var service = args.Length == 2 ? Type.GetType("Services." + args[0]) : null;
            if (service == null || !int.TryParse(args[1], out var port))
            {
                Console.Error.WriteLine("usage: Services.exe NAME PORT (NAME: a class of namespace Services)");
                return 2;
            }
            using ((IDisposable)Activator.CreateInstance(service, port))
            {
                Console.WriteLine($"{args[0]} listening on http://127.0.0.1:{port}/ (end of input stops it)");
                while (Console.ReadLine() != null)
                {
                }
            }
            return 0;
        }
    }
}
