/*
 * Loads the commands exported from GalvaLor.dll beside the test assembly, picks the one whose Name
 * metadata matches, and executes it with the given items as named strings under user TESTER.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Linq;
using Pegasus.Opera3SE.Commands;
using Pegasus.Opera3SE.IMS.Messages;

namespace GalvaLor.Tests
{
    /// <summary>Composes a command from GalvaLor.dll through MEF by its Name, as the host does, and runs it.</summary>
    internal static class Host
    {
        public static SimpleMessage Run(string command, params string[] items)
        {
            using (var container = new CompositionContainer(new AssemblyCatalog(Path.Combine(AppContext.BaseDirectory, "GalvaLor.dll"))))
            {
                // Single throws if no export has that name, or if more than one does.
                var export = container.GetExports<IServerCommand, IDictionary<string, object>>().Single(e => (string)e.Metadata["Name"] == command);
                var message = new NamedStringsMessage();
                foreach (string item in items)
                {
                    // Splitting on the first equals sign only lets values such as JSON keep their
                    // own; an item without one throws IndexOutOfRangeException on the next line.
                    string[] pair = item.Split('=', 2);
                    message.Items[pair[0]] = pair[1];
                }
                return (SimpleMessage)export.Value.Execute(new CommonRequestHeader { UserName = "TESTER" }, message, null);
            }
        }
    }
}
