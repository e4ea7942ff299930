using mc7webpush.Notify;
using System;
using System.IO;
using System.Reflection;

namespace mc7webpush
{
    /// <summary>
    /// mc7wps: the child sender. It reads four lines from standard input (public key, private key,
    /// subscription, payload), sends with Notifier and writes one JSON object for CmdWebPush.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            // CmdWebPush starts this program as current directory + "\mc7wps.exe". Under Mono that
            // path leaves this folder out of the assembly search, so the libraries beside it are
            // loaded from the current directory.
            AppDomain.CurrentDomain.AssemblyResolve += (sender, e) =>
            {
                string path = Path.Combine(Directory.GetCurrentDirectory(), new AssemblyName(e.Name).Name + ".dll");
                return File.Exists(path) ? Assembly.LoadFrom(path) : null;
            };
            Send();
        }

        static void Send()
        {
            string publicKey = Console.ReadLine();
            string privateKey = Console.ReadLine();
            string subscription = Console.ReadLine();
            string sendData = Console.ReadLine();
            Notifier notifier = new Notifier(publicKey, privateKey);
            bool needUnsubscribe;
            string errorMsg;
            bool bResult = notifier.Send(subscription, sendData, out needUnsubscribe, out errorMsg);
            Console.WriteLine(Newtonsoft.Json.JsonConvert.SerializeObject(new
            {
                retCode = bResult ? "OK" : "ERR",
                invalidSubscription = needUnsubscribe,
                errorMsg = errorMsg,
                endPoint = notifier.EndPoint
            }));
        }
    }
}
