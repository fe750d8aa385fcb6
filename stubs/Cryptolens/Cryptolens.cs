// Stand-in for the Cryptolens licence client (SKM.V3), which cannot be had here. It stands for the
// licence server and refuses every key: no network call is made and no key ever passes.
using System;
using SKM.V3.Models;

namespace SKM.V3
{
    public class LicenseKey
    {
        public DateTime Expires { get; set; }
    }
}

namespace SKM.V3.Models
{
    public enum ResultType
    {
        Success,
        Error
    }

    public class ActivateModel
    {
        public int ProductId { get; set; }
        public string? Key { get; set; }
        public bool Sign { get; set; }
        public string? MachineCode { get; set; }
        public bool Metadata { get; set; }
    }

    public class KeyInfoResult
    {
        public ResultType Result { get; set; }
        public string? Message { get; set; }
        public LicenseKey? LicenseKey { get; set; }
    }
}

namespace SKM.V3.Methods
{
    public static class Key
    {
        /// <summary>
        /// Answers as the licence server does for a key it does not hold: an error result with
        /// no licence key.
        /// </summary>
        public static KeyInfoResult Activate(string token, ActivateModel parameters)
        {
            return new KeyInfoResult
            {
                Result = ResultType.Error,
                Message = "The license key could not be found."
            };
        }
    }
}
