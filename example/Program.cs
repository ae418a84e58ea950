/*
 * Runs an interactive session. It signs in with the user and password from the command line,
 * prints every packet, warning and error the client reports, and turns each typed line into one
 * client call. Settings come from YmsgConfig.Load before the client is built. The exit code is 1
 * for missing arguments or a failed sign-in, and 0 once the read loop ends.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace YMSGPlugin.Example
{
    public static class Program
    {
        public static async Task<int> Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("usage: dotnet run -- <user> <password>");
                return 1;
            }

            YmsgConfig config = YmsgConfig.Load();
            using (YmsgClient client = new YmsgClient(config))
            {
                // Each value becomes its own key=value pair, so a key sent several times shows
                // once per value; the service is printed as four hex digits.
                client.PacketReceived += (sender, p) =>
                {
                    List<string> fields = new List<string>();
                    foreach (KeyValuePair<int, List<string>> field in p.Fields)
                    {
                        foreach (string value in field.Value) fields.Add(field.Key + "=" + value);
                    }

                    Console.WriteLine("< service 0x" + p.Service.ToString("X4") + " status " + p.Status + " " + string.Join(" ", fields));
                };
                client.Warning += (sender, w) => Console.WriteLine("warning: " + w);
                client.Error += (sender, e) => Console.WriteLine("error: " + e);

                try
                {
                    // A false result returns 1 with no message here; a rejected password is
                    // reported through the Error handler above.
                    if (!await client.LoginAsync(args[0], args[1], CancellationToken.None).ConfigureAwait(false)) return 1;
                }
                catch (Exception ex)
                {
                    Console.WriteLine("sign-in failed: " + ex.Message);
                    return 1;
                }

                Console.WriteLine("signed in as " + client.CurrentUser);
                string line;
                // Ends on end of input or a line that is exactly quit; leaving the using block
                // then disposes the client.
                while ((line = Console.ReadLine()) != null && line != "quit")
                {
                    // Splitting into at most three parts keeps the spaces in the text: "msg bob
                    // see you" gives msg, bob and "see you".
                    string[] words = line.Split(new[] { ' ' }, 3);
                    string text = words.Length > 2 ? words[2] : string.Empty;
                    try
                    {
                        // A missing word or a non-numeric status throws here and is printed as
                        // failed, and reading goes on; an empty line falls to default.
                        switch (words[0])
                        {
                            case "msg": await client.SendDirectMessageAsync(words[1], text, CancellationToken.None).ConfigureAwait(false); break;
                            case "away": await client.SetAwayStatusAsync(int.Parse(words[1]), text, CancellationToken.None).ConfigureAwait(false); break;
                            case "busy": await client.SetAwayStatusAsync(int.Parse(words[1]), text, true, CancellationToken.None).ConfigureAwait(false); break;
                            case "invisible": await client.SetVisibilityAsync(true, CancellationToken.None).ConfigureAwait(false); break;
                            case "visible": await client.SetVisibilityAsync(false, CancellationToken.None).ConfigureAwait(false); break;
                            case "back": await client.SetBackOnlineAsync(CancellationToken.None).ConfigureAwait(false); break;
                            case "offline": await client.SetSoftOfflineAsync(CancellationToken.None).ConfigureAwait(false); break;
                            case "ping": await client.KeepAliveAsync(CancellationToken.None).ConfigureAwait(false); break;
                            default: Console.WriteLine("lines: msg <user> <text>, away <status> <text>, busy <status> <text>, invisible, visible, back, offline, ping, quit"); break;
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("failed: " + ex.Message);
                    }
                }
            }

            return 0;
        }
    }
}
