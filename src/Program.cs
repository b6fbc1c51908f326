/*
 * Command-line entry for the launcher. Run dispatches on the first argument to the language and
 * install helpers, the device-profile step, the endpoint probe and relay, or the account calls,
 * and writes plain "name: value" text. Run takes its reader and writer as arguments rather than
 * using the console, so relay can block on the given input. Exit codes are 0 for done, 1 for an
 * API refusal or checked error, 2 for a usage error, and 3 for a ban. API, argument and I/O
 * exceptions from any command become exit 1 in one place.
 */
using System;
using System.Globalization;
using System.IO;

namespace TorriTec.Launcher
{
    /// <summary>
    /// The start: Launcher.exe COMMAND ..., one job a command.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// Printed whole by Refuse for every usage error, including an unknown command.
        /// </summary>
        private const string Usage = "usage: Launcher.exe COMMAND ..., where COMMAND is one of\n"
            + "  language <game-root> [<code>]\n  install <game-root> [--language <code>]\n"
            + "  login <identifier> <password> [--remember]\n  verify-device <challenge-id> [<code>] [<label>]\n"
            + "  resend-code <challenge-id>\n  register <email>\n  register-verify <challenge-id> <code>\n"
            + "  register-complete <challenge-id> <password> <repeat> [--remember]\n  telegram [--remember]\n"
            + "  telegram-status <challenge-id>\n  telegram-complete <challenge-id> [<password> <repeat>] [--remember]\n"
            + "  restore <session-token>\n  ticket <session-token> [<tool>...]\n"
            + "  env-signal <front-pass> <stage> <tool>...\n  logout <session-token>\n"
            + "  device-profile <game-root>\n  probe <endpoint options> [--prefer-tls]\n  relay <endpoint options>\n"
            + "Endpoint options: --host <ipv4> --port <n> [--tls-port <n> --sni <name0>,...,<name4>]\n"
            + "  [--gate-port <n> --gate-sni <name>] [--front-pass <base64>]\n"
            + "The account and device-profile commands take the API's origins from NIKI_API_ORIGIN.";

        /// <summary>
        /// Console.In is passed through because relay runs until standard input closes.
        /// </summary>
        private static int Main(string[] args)
        {
            return Run(args, Console.In, Console.Out);
        }

        /// <summary>
        /// Returns the exit code: 0 done, 1 refused, 2 a usage error.
        /// </summary>
        internal static int Run(string[] args, TextReader input, TextWriter output)
        {
            // A missing command is null, and like any unknown word it reaches RunAccountCommand.
            string command = args.Length > 0 ? args[0] : null;
            try
            {
                switch (command)
                {
                    // With two arguments, language shows the saved code; with three, it saves
                    // args[2] first. Any other count breaks out to Refuse after the switch.
                    case "language":
                        if (args.Length == 3)
                        {
                            GameLanguage.SaveCode(args[1], args[2]);
                        }
                        else if (args.Length != 2)
                        {
                            break;
                        }
                        ShowLanguage(args[1], output);
                        return 0;
                    // InstallerCode picks the code from the arguments and the game root; it is
                    // saved and then shown as with language.
                    case "install":
                        if (args.Length < 2)
                            break;
                        GameLanguage.SaveCode(args[1], GameLanguage.InstallerCode(args, args[1]));
                        ShowLanguage(args[1], output);
                        return 0;
                    case "device-profile":
                        // Anything but exactly one game root is a usage error.
                        if (args.Length != 2)
                            break;
                        return RunDeviceProfile(args[1], output);
                    case "probe":
                    case "relay":
                        // probe and relay parse their own options, so no count check is done here.
                        return RunEndpointCommand(command, args, input, output);
                    default:
                        return RunAccountCommand(command, args, output);
                }
            }
            catch (LauncherAuthApiException exception)
            {
                // An API refusal prints its error and HTTP status, for example "error: <error>
                // (HTTP 403)", with exit 1.
                output.WriteLine("error: " + exception.Error + " (HTTP " + exception.Status.ToString(CultureInfo.InvariantCulture) + ")");
                return 1;
            }
            catch (ArgumentException exception)
            {
                // Only the message is printed, without the "error: " prefix used for the other
                // cases.
                output.WriteLine(exception.Message);
                return 1;
            }
            catch (IOException exception)
            {
                output.WriteLine("error: " + exception.Message);
                return 1;
            }
            // Reached only when a case breaks out of the switch.
            return Refuse(output);
        }

        /// <summary>
        /// The step before a game starts, for device slot 1. Only a ban stops the game: exit 3.
        /// </summary>
        private static int RunDeviceProfile(string gameRoot, TextWriter output)
        {
            // Any exception other than a ban escapes to Run: argument, I/O and API errors become
            // exit 1 there, and any other kind is not caught.
            try
            {
                // Any result other than a ban is printed as a word and allows the start; the slot
                // is fixed at 1 for this command.
                output.WriteLine("result: " + DeviceProfile.RunBeforeGameStart(gameRoot, 1));
                output.WriteLine("the game may start");
                return 0;
            }
            catch (LauncherBannedException exception)
            {
                output.WriteLine("result: banned");
                output.WriteLine(exception.Message);
                return 3;
            }
        }

        /// <summary>
        /// probe reports how the endpoint answers; relay opens the five local ports and relays them
        /// until standard input closes.
        /// </summary>
        private static int RunEndpointCommand(string command, string[] args, TextReader input, TextWriter output)
        {
            GameEndpoint endpoint = new GameEndpoint();
            string frontPassText = null;
            bool preferTls = false;
            // Options come in pairs: each known name takes the next argument, and i++ skips past
            // it. --prefer-tls takes no value, so continue bypasses both the missing-value check
            // and the skip.
            for (int i = 1; i < args.Length; i++)
            {
                // The following argument, or null at the end; "--port" as the last argument gives
                // null and is refused.
                string value = i + 1 < args.Length ? args[i + 1] : null;
                switch (args[i])
                {
                    case "--prefer-tls": preferTls = true; continue;
                    case "--host": endpoint.Host = value; break;
                    // Port gives -1 for bad text, and the check after the loop refuses it.
                    case "--port": endpoint.Port = Port(value); break;
                    case "--tls-port": endpoint.TlsPort = Port(value); break;
                    // Split on commas as given; "a,b,c,d,e" gives five names.
                    case "--sni": endpoint.TlsSnis = value == null ? null : value.Split(','); break;
                    case "--gate-port": endpoint.GatePort = Port(value); break;
                    case "--gate-sni": endpoint.GateSni = value; break;
                    case "--front-pass": frontPassText = value; break;
                    // An unknown option, including a stray positional argument, refuses the whole
                    // command.
                    default: return Refuse(output);
                }
                if (value == null)
                    return Refuse(output);
                i++;
            }
            // --host is the only required option. A port is refused here only when it is negative,
            // which is how Port marks bad text.
            if (endpoint.Host == null || endpoint.Port < 0 || endpoint.TlsPort < 0 || endpoint.GatePort < 0)
                return Refuse(output);
            byte[] frontPass = null;
            // A front pass that does not decode stops both probe and relay before any connection,
            // with exit 1.
            if (frontPassText != null && !LauncherAuthResponse.TryDecodeFrontPass(frontPassText, out frontPass))
            {
                output.WriteLine("error: the front pass is not valid");
                return 1;
            }
            // probe exits 0 only when the endpoint is reachable; an unreachable result still
            // prints its tls and rtt_ms lines.
            if (command == "probe")
            {
                EndpointProbeResult result = GameTlsRelay.ProbeEndpoint(endpoint, preferTls, frontPass);
                output.WriteLine("reachable: " + (result.Reachable ? "yes" : "no"));
                output.WriteLine("tls: " + (result.UsedTls ? "yes" : "no"));
                output.WriteLine("rtt_ms: " + result.RttMs.ToString(CultureInfo.InvariantCulture));
                return result.Reachable ? 0 : 1;
            }
            try
            {
                // The using disposes the relay once ReadToEnd returns at the end of standard
                // input.
                using (GameTlsRelay relay = GameTlsRelay.Start(endpoint, frontPass))
                {
                    output.WriteLine("gateway: " + relay.GatewayDialAddress);
                    output.WriteLine("gate: " + (relay.UsesGate ? "yes" : "no"));
                    for (int offset = 0; offset < relay.LocalPorts.Length; offset++)
                        output.WriteLine("port " + offset.ToString(CultureInfo.InvariantCulture) + ": " + relay.LocalPorts[offset].ToString(CultureInfo.InvariantCulture));
                    // Flushing before blocking lets a process reading this output see the gateway
                    // and ports while input is still open.
                    output.Flush();
                    input.ReadToEnd();
                }
            }
            catch (InvalidOperationException exception)
            {
                // An InvalidOperationException from starting or running the relay prints its
                // message and exits 1.
                output.WriteLine("error: " + exception.Message);
                return 1;
            }
            output.WriteLine("relay stopped");
            return 0;
        }

        /// <summary>-1 for a value that is not a port, which the caller refuses.</summary>
        private static int Port(string value)
        {
            int port;
            // NumberStyles.None allows digits only, so "-1", "+5" and " 80" fail; "0" is accepted,
            // and "70000" fails the range test.
            return int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out port) && port <= 65535 ? port : -1;
        }

        /// <summary>
        /// The account jobs, each one call of the client as the launcher builds it. Returns 2 for
        /// a command it does not know or a wrong argument count.
        /// </summary>
        private static int RunAccountCommand(string command, string[] args, TextWriter output)
        {
            // IndexOf > 0 skips position 0, the command itself. --remember may appear anywhere
            // after it and is stripped from words, so "login user pw --remember" gives three words
            // and count 2.
            bool remember = Array.IndexOf(args, "--remember") > 0;
            string[] words = Array.FindAll(args, delegate(string arg) { return arg != "--remember"; });
            int count = words.Length - 1;
            // The client is built before the command is checked, so origin resolution from
            // NIKI_API_ORIGIN runs even for an unknown command, and its errors come first.
            LauncherAuthClient client = new LauncherAuthClient(
                LauncherAuthClient.ResolveBaseOrigins(Environment.GetEnvironmentVariable("NIKI_API_ORIGIN")));
            LauncherAuthResponse response;
            switch (command)
            {
                case "login":
                    if (count != 2) return Refuse(output);
                    response = client.Login(words[1], words[2], remember, null);
                    break;
                case "verify-device":
                    if (count < 1 || count > 3) return Refuse(output);
                    // Takes 1 to 3 words; an absent code or label is passed as null.
                    response = client.VerifyDevice(words[1], count > 1 ? words[2] : null, count > 2 ? words[3] : null);
                    break;
                case "resend-code":
                    if (count != 1) return Refuse(output);
                    response = client.ResendCode(words[1]);
                    break;
                case "register":
                    if (count != 1) return Refuse(output);
                    response = client.RegisterStart(words[1], null);
                    break;
                case "register-verify":
                    if (count != 2) return Refuse(output);
                    response = client.RegisterVerify(words[1], words[2]);
                    break;
                case "register-complete":
                    if (count != 3) return Refuse(output);
                    response = client.RegisterComplete(words[1], words[2], words[3], remember);
                    break;
                case "telegram":
                    if (count != 0) return Refuse(output);
                    response = client.TelegramStart(remember, null);
                    break;
                case "telegram-status":
                    if (count != 1) return Refuse(output);
                    response = client.TelegramStatus(words[1]);
                    break;
                case "telegram-complete":
                    // Accepts either the challenge id alone or the id with password and repeat;
                    // count 2 is refused.
                    if (count != 1 && count != 3) return Refuse(output);
                    response = client.TelegramComplete(words[1], count > 1 ? words[2] : null, count > 1 ? words[3] : null,
                        remember ? (bool?)true : null);
                    break;
                case "restore":
                    if (count != 1) return Refuse(output);
                    response = client.RestoreSession(words[1]);
                    break;
                case "ticket":
                    if (count < 1) return Refuse(output);
                    response = client.MintTicket(words[1], Tail(words, 2));
                    break;
                case "env-signal":
                    if (count < 3) return Refuse(output);
                    // Prints only whether the API answered, and exits 0 either way.
                    output.WriteLine("answered: " + (client.SendEnvSignal(words[1], words[2], Tail(words, 3)) ? "yes" : "no"));
                    return 0;
                case "logout":
                    if (count != 1) return Refuse(output);
                    client.Logout(words[1]);
                    output.WriteLine("signed out");
                    return 0;
                default:
                    return Refuse(output);
            }
            Print(response, output);
            return 0;
        }

        private static int Refuse(TextWriter output)
        {
            output.WriteLine(Usage);
            return 2;
        }

        /// <summary>
        /// Callers keep start at most words.Length through their count checks: "ticket TOKEN" has 2
        /// words and start 2, which gives an empty array.
        /// </summary>
        private static string[] Tail(string[] words, int start)
        {
            string[] tail = new string[Math.Max(0, words.Length - start)];
            Array.Copy(words, start, tail, 0, tail.Length);
            return tail;
        }

        /// <summary>
        /// Each field the API set, "name: value" a line.
        /// </summary>
        private static void Print(LauncherAuthResponse response, TextWriter output)
        {
            // Fields print in a fixed order, and Field skips null ones.
            Field(output, "status", response.Status);
            Field(output, "challengeId", response.ChallengeId);
            Field(output, "sessionToken", response.SessionToken);
            Field(output, "ticket", response.Ticket);
            Field(output, "frontPass", response.FrontPass);
            // frontPassValid tells whether the pass decodes under the same rule relay and probe
            // use; the decoded bytes are thrown away.
            if (response.FrontPass != null)
            {
                byte[] pass;
                Field(output, "frontPassValid", LauncherAuthResponse.TryDecodeFrontPass(response.FrontPass, out pass) ? "yes" : "no");
            }
            Field(output, "link", response.Link);
            Field(output, "error", response.Error);
            // Limit is nullable, and only a set value is printed, in invariant digits.
            Field(output, "limit", response.Limit.HasValue ? response.Limit.Value.ToString(CultureInfo.InvariantCulture) : null);
        }

        private static void Field(TextWriter output, string name, string value)
        {
            if (value != null)
                output.WriteLine(name + ": " + value);
        }

        private static void ShowLanguage(string root, TextWriter output)
        {
            // The saved code is mapped to a language for its label, then every available language
            // is listed below it.
            GameLanguage saved = GameLanguage.FromCode(GameLanguage.LoadCode(root));
            output.WriteLine("language: " + saved.Code + " (" + saved.Label + ")");
            foreach (GameLanguage language in GameLanguage.Available(GameLanguage.Codes))
                output.WriteLine("available: " + language.Code + " (" + language.Label + ")");
        }
    }
}
