using System;

namespace mc7webpush
{
    class Program
    {
        /// <summary>
        /// Set by Ctrl+C; Run() and the Process* loops stop when they see it.
        /// </summary>
        public static volatile bool forceExit = false;

        static void Main(string[] args)
        {
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                forceExit = true;
            };
            new CmdWebPush().Run();
        }
    }
}
