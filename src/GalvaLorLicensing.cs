/*
 * Handles a licensing server command. InitialiseDip reads the request's named strings into fields
 * and creates a WebServiceClient. MainBody then switches on the Function value, calls the matching
 * client method and packs its answer into a SimpleMessage. MainBody depends on InitialiseDip
 * having run first, because it uses the fields and the client that method sets. Replies go back as
 * text: booleans become Y or N, dates are written as two-digit day, two-digit month and four-digit
 * year separated by slashes, and multi-value answers are joined with a pipe.
 */
using System;
using System.ComponentModel.Composition;
using System.Globalization;
using System.Linq;
using Pegasus.Opera3SE.Commands;
using Pegasus.Opera3SE.IMS.Messages;
using Pegasus.Opera3SE.OperaDips.DipCore.Generic;
using GalvaLor.Models;

namespace GalvaLor
{
    /// <summary>
    /// MEF discovers this command through the IServerCommand export, and callers reach it by the
    /// name CNGalvaLorLicensing.
    /// </summary>
    [Export(typeof(IServerCommand))]
    [ServerCommand(Name = "CNGalvaLorLicensing", Description = "GalvaLorProductsLtd subclass of ExternalAccessTool", Author = "GalvaLorProductsLtd", AllowCallerRoles = "ClientDLL", AllowUserTypes = "Opera", AllowRunModes = "*", AllowDetailTypes = "NamedStringsMessage", AllowOverride = true, AllowWhenNotActivated = false)]
    [CLSCompliant(false)]
    public class GalvaLorLicensing : ExternalAccessTool, IServerCommand
    {
        /// <summary>
        /// Request values captured once by InitialiseDip and only read afterwards by MainBody.
        /// </summary>
        private string _licence;
        private string _product;
        private string _platform;
        private string _function;
        private string _operaVersion;
        private string _productVersion;
        private decimal _users;
        /// <summary>
        /// Created anew in each InitialiseDip. For the multi-value cases, MainBody reads this
        /// object's properties right after the call that fills them.
        /// </summary>
        WebServiceClient _client;

        //will be called by the framework
        public MessageBase Execute(CommonRequestHeader header, MessageBase details, ICoreObjects coreObjects)
        {
            // Sets the validation value before delegating, so it is already in place when the base
            // Execute processes the request.
            SetValidation("ThisIsOK");
            return base.Execute(header, details, coreObjects);
        }

        public override void InitialiseDip()
        {
            base.InitialiseDip();

            _licence = MessageDetails.GetItem("Licence");
            _product = MessageDetails.GetItem("Product");
            _platform = MessageDetails.GetItem("Platform");
            // Parsed with the invariant culture, so a value such as 1.5 reads the same on any
            // server locale. A null string converts to 0, while non-numeric text throws here,
            // before MainBody runs.
            _users = Convert.ToDecimal(MessageDetails.GetItem("Users"), CultureInfo.InvariantCulture);
            _function = MessageDetails.GetItem("Function");
            _operaVersion = MessageDetails.GetItem("OperaVersion");
            _productVersion = MessageDetails.GetItem("ProductVersion");

            _client = new WebServiceClient();
        }
        public string BespokeInformation { get; set; } = string.Empty;

        public override SimpleMessage MainBody()
        {
            var result = new SimpleMessage { Success = true };

            // Function names are matched exactly and case-sensitively. Any other value, including
            // null, falls to the default case.
            switch (_function)
            {
                case "ActivateProduct":
                    var message = _client.ActivateProduct(_product, _licence, _platform, InputBy, _operaVersion, _productVersion, _users);
                    // An empty or whitespace message from the client marks success. Only then are
                    // seven client properties joined with a pipe in a fixed order: version,
                    // features, Y/N support, last Opera version, licensed users, max employees and
                    // expiry date. Callers must split the reply in that same order.
                    if (string.IsNullOrWhiteSpace(message))
                        result.MessageText = string.Join("|", _client.CurrentVersion, _client.ProductFeatures, _client.IsSupported?"Y":"N", _client.LastOperaVersion, _client.LicensedUsers, _client.MaxEmployees, _client.ProductExpiryDate.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture));
                    break;
                case "CheckCachedActivation":
                    result.MessageText = _client.CheckCachedActivation(_licence, _product);
                    break;
                case "CheckLicensedUsers":
                    result.MessageText = _client.CheckLicensedUsers(_licence, _platform, _users)?"Y":"N";
                    break;
                case "GetActivationDetails":
                    // Reuses the message variable declared in the ActivateProduct case, since all
                    // switch sections share one scope. The reply uses the same seven-field layout
                    // as ActivateProduct.
                    message = _client.GetActivationDetails(_product, _licence, _platform);
                    if (string.IsNullOrWhiteSpace(message))
                        result.MessageText = string.Join("|", _client.CurrentVersion, _client.ProductFeatures, _client.IsSupported ? "Y" : "N", _client.LastOperaVersion, _client.LicensedUsers, _client.MaxEmployees, _client.ProductExpiryDate.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture));
                    break; 
                case "GetCallarexLatestNews":
                    message = _client.GetCallarexLatestNews(_product);
                    if (string.IsNullOrWhiteSpace(message))
                        result.MessageText = _client.LatestNews;
                    break;
                case "GetCurrentVersion":
                    message = _client.GetCurrentVersion(_product);
                    if (string.IsNullOrWhiteSpace(message))
                        result.MessageText = string.Join("|", _client.CurrentVersion, _client.WebFolder, _client.ZipFileName);
                    break;
                case "GetExpiryDate":
                    result.MessageText = _client.GetExpiryDate(_product, _licence, _platform).ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
                    break;
                case "GetFeatures":
                    result.MessageText = _client.GetFeatures(_licence, _platform, _product);
                    break;
                case "GetLastOperaVersionSupported":
                    result.MessageText = _client.GetLastOperaVersionSupported(_product, _licence, _platform);
                    break;
                case "GetPromotedProducts":
                    message = _client.GetPromotedProducts(_licence);
                    if (string.IsNullOrWhiteSpace(message))
                        result.MessageText = string.Empty;
                    break;
                case "IsProductSupported":
                    result.MessageText = _client.IsProductSupported(_product, _licence, _platform)?"Y":"N";
                    break;

                default:
                    // Echoes the unrecognised name back, for example "Function 'Foo' not
                    // recognised.", and marks the result as failed.
                    result.MessageText = "Function '" + _function + "' not recognised.";
                    result.Success = false;
                    break;
            }

            return result;
        }

        public override void PreProcess()
        {
            base.PreProcess();
        }
    }
}
