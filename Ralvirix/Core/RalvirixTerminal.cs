using Core.Controllers.DTOs.PlatformInfo;
using Core.Core;
using Core.Database.Model;
using Core.Network;
using Newtonsoft.Json;

namespace Ralvirix.Core
{
    /// <summary>
    /// Terminal type of this package. Every vendor parameter below is parsed again on each read,
    /// with the second argument as the fallback.
    /// </summary>
    public class RalvirixTerminal : Terminal
    {
        #region Vendor Specific Parameters

        public string AdminPin => ParseVendorParamString("adminPin", null);

        public CustomOptions CustomOptions => ParseVendorParamStringFlags("customOptions", CustomOptions.None);

        public bool DiscardJobs => ParseVendorParamBoolean("discardJobs", false);

        public bool LogDebug => ParseVendorParamBoolean("logDebug", false);

        public string AppList => ParseVendorParamString("appList", null);

        public bool RejectUnauthorizedJobs => ParseVendorParamBoolean("rejectUnauthorizedJobs", false);

        public JobAccounting JobAccounting => ParseVendorParamEnum("jobAccounting", JobAccounting.Disabled);

        #endregion

        public override PlatformInfoDto GetPlatformInfo()
        {
            // A terminal with no stored platform info gives null instead of failing to
            // deserialise.
            return PlatformInfoSerialized == null ? null : JsonConvert.DeserializeObject<PlatformInfoDto>(PlatformInfoSerialized);
        }

        public override TcpProvider GetTcpProvider()
        {
            // A new provider is created on each call and bound to this terminal.
            return new RalvirixTcpProvider(this);
        }
    }
}
