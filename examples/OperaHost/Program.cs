// Stand-in for the host program: it does the host's part and no more. It loads GalvaLor.dll into a
// MEF catalog and lists its server commands, or runs the one named by the first argument with the
// Name=Value items that follow. This host is never activated, so a command that needs activation is
// refused, as an unactivated host refuses it.
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Linq;
using Pegasus.Opera3SE.Commands;
using Pegasus.Opera3SE.IMS.Messages;

namespace OperaHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            using (var container = new CompositionContainer(new AssemblyCatalog(Path.Combine(AppContext.BaseDirectory, "GalvaLor.dll"))))
            {
                var commands = container.GetExports<IServerCommand, IDictionary<string, object>>().ToList();
                if (args.Length == 0)
                {
                    foreach (var found in commands)
                    {
                        Console.WriteLine(found.Metadata["Name"] + ": " + found.Metadata["Description"]);
                    }
                    return 0;
                }

                var command = commands.SingleOrDefault(c => (string)c.Metadata["Name"] == args[0]);
                if (command == null)
                {
                    Console.WriteLine("No command named " + args[0] + " was found.");
                    return 1;
                }
                if (!(bool)command.Metadata["AllowWhenNotActivated"])
                {
                    Console.WriteLine(args[0] + " refused: this host is not activated.");
                    return 1;
                }

                var message = new NamedStringsMessage();
                foreach (string item in args.Skip(1))
                {
                    string[] pair = item.Split('=', 2);
                    message.Items[pair[0]] = pair.Length > 1 ? pair[1] : string.Empty;
                }
                var result = (SimpleMessage)command.Value.Execute(new CommonRequestHeader { UserName = Environment.UserName }, message, null);
                Console.WriteLine("Success: " + result.Success);
                Console.WriteLine("MessageText: " + result.MessageText);
                return result.Success ? 0 : 1;
            }
        }
    }
}
