// Stand-in for the host's SDK (Pegasus.Opera3SE.IMS.Messages): only what the plug-in uses.
using System.Collections.Generic;

namespace Pegasus.Opera3SE.IMS.Messages
{
    /// <summary>The base of every message that passes between the host and a command.</summary>
    public class MessageBase
    {
    }

    /// <summary>Who asks the command to run.</summary>
    public class CommonRequestHeader
    {
        public string UserName { get; set; }
    }

    /// <summary>A message of named string items.</summary>
    public class NamedStringsMessage : MessageBase
    {
        public Dictionary<string, string> Items { get; } = new Dictionary<string, string>();

        /// <summary>The item of that name, or null where there is none.</summary>
        public string GetItem(string name)
        {
            return Items.TryGetValue(name, out string value) ? value : null;
        }
    }

    /// <summary>A command's answer.</summary>
    public class SimpleMessage : MessageBase
    {
        public bool Success { get; set; }
        public string MessageText { get; set; }
    }
}
