using System.Collections.Generic;

namespace GalvaLor
{
    /// <summary>
    /// One email that CNCallarexSmtpClientSE sends; the command reads a JSON list of these.
    /// </summary>
    public class EmailDetails
    {
        public List<string> Recipients { get; set; } = new List<string>();
        public string Subject { get; set; }
        public string Body { get; set; }
        /// <summary>File paths on the machine that runs the command; empty unless the JSON names some.</summary>
        public List<string> Attachments { get; set; } = new List<string>();
    }
}
