// Stand-in for LogonUI and CredUI: starts the host of Host.cs from the command line.
using System;
using SerenityCredentialProvider.NET.Interop;

namespace LogonUI
{
    public static class Program
    {
        /// <summary>
        /// LogonUI.exe [logon|unlock|changepassword|credui] [--flags N] [--user SID QUALIFIED_NAME]
        /// [--serialization USER PASSWORD]
        /// </summary>
        public static int Main(string[] args)
        {
            var scenario = _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_LOGON;
            uint flags = 0;
            EnumeratedUser user = null;
            string serializationUser = null, serializationPassword = null;
            for (var i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "logon": scenario = _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_LOGON; break;
                    case "unlock": scenario = _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_UNLOCK_WORKSTATION; break;
                    case "changepassword": scenario = _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CHANGE_PASSWORD; break;
                    case "credui": scenario = _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CREDUI; break;
                    case "--flags": flags = Convert.ToUInt32(args[++i], 16); break;
                    case "--user": user = new EnumeratedUser() { Sid = args[++i], QualifiedUserName = args[++i] }; break;
                    case "--serialization": serializationUser = args[++i]; serializationPassword = args[++i]; break;
                    default:
                        Console.Error.WriteLine("Usage: LogonUI.exe [logon|unlock|changepassword|credui] [--flags HEX] [--user SID QUALIFIED_NAME] [--serialization USER PASSWORD]");
                        return 2;
                }
            }

            var host = new Host(Console.Out);
            host.Start(scenario, flags, user, serializationUser, serializationPassword);
            host.Write("Commands: type FIELD TEXT | pick INDEX | click FIELD | submit | report STATUS [SUBSTATUS] | sid | show | quit");
            while (host.Execute(Console.ReadLine()))
            {
            }

            return 0;
        }
    }
}
