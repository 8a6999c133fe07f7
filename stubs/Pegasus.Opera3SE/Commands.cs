// Stand-in for the host's SDK (Pegasus.Opera3SE.Commands): only what the plug-in uses.
using System;
using System.ComponentModel.Composition;
using Pegasus.Opera3SE.IMS.Messages;
using Pegasus.Opera3SE.OperaDips.DipCore.Generic;

namespace Pegasus.Opera3SE.Commands
{
    /// <summary>A command that the host finds through MEF and runs on the server.</summary>
    public interface IServerCommand
    {
        MessageBase Execute(CommonRequestHeader header, MessageBase details, ICoreObjects coreObjects);
    }

    /// <summary>What the host knows of a command; exported as MEF metadata so that the host picks a command by Name.</summary>
    [MetadataAttribute]
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public sealed class ServerCommandAttribute : Attribute
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string Author { get; set; }
        public string AllowCallerRoles { get; set; }
        public string AllowUserTypes { get; set; }
        public string AllowRunModes { get; set; }
        public string AllowDetailTypes { get; set; }
        public bool AllowOverride { get; set; }
        public bool AllowWhenNotActivated { get; set; }
    }
}
