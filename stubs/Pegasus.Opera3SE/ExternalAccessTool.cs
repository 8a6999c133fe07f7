// Stand-in for the host's SDK (Pegasus.Opera3SE.OperaDips.DipCore.Generic): only what the plug-in uses.
using Pegasus.Opera3SE.IMS.Messages;

namespace Pegasus.Opera3SE.OperaDips.DipCore.Generic
{
    /// <summary>What the host hands to a command; the commands only pass it on.</summary>
    public interface ICoreObjects
    {
    }

    /// <summary>The base of a command: Execute runs InitialiseDip, PreProcess and MainBody in that order.</summary>
    public abstract class ExternalAccessTool
    {
        public string Validation { get; private set; }
        public NamedStringsMessage MessageDetails { get; private set; }
        public string InputBy { get; private set; }

        public void SetValidation(string validation)
        {
            Validation = validation;
        }

        public MessageBase Execute(CommonRequestHeader header, MessageBase details, ICoreObjects coreObjects)
        {
            MessageDetails = details as NamedStringsMessage;
            InputBy = header?.UserName;
            InitialiseDip();
            PreProcess();
            return MainBody();
        }

        public virtual void InitialiseDip()
        {
        }

        public virtual void PreProcess()
        {
        }

        public abstract SimpleMessage MainBody();
    }
}
