/*
 * Serves a PNG QR code that encodes the mobile unlock URL for a printer serial number. It does
 * this only when mobile mode and printer login are both enabled and an unlock URL is set;
 * otherwise it returns 404.
 */
using Core.Core;
using Core.Helpers;
using Microsoft.AspNetCore.Mvc;

namespace Core.Controllers.Device;

[Route("api/v2/[controller]")]
public class QrController : ControllerBase
{
    private readonly ServerConfigStore _serverConfigStore;

    public QrController(ServerConfigStore serverConfigStore)
    {
        _serverConfigStore = serverConfigStore;
    }
    
    [HttpGet("{serialNumber}")]
    [HttpGet]
    public IActionResult QrCode([FromRoute] string serialNumber, 
        [FromQuery(Name = "sn")] string sn, 
        [FromQuery(Name = "h")] int height = 200, 
        [FromQuery(Name = "w")] int width = 200,
        [FromQuery(Name = "inverted")] bool inverted = false)
    {
        // The sn query value overrides the route value, so ?sn=X and /X produce the same code.
        if (!string.IsNullOrEmpty(sn))
        {
            serialNumber = sn;
        }
            
        if (string.IsNullOrEmpty(serialNumber))
        {
            return BadRequest();
        }

        var config = _serverConfigStore.ServerConfig;
            
        // The "is true" checks treat null settings as disabled.
        if (config.Mobile.Enabled is true && config.Mobile.AllowPrintersLogin is true && !string.IsNullOrEmpty(config.Mobile.MobileUnlockUrl))
        {
            // Example: a template ending in ?s=%sn% with serial ABC gives ?s=ABC; every %sn% is
            // replaced.
            var unlockUrl = config.Mobile.MobileUnlockUrl
                .Replace("%sn%", serialNumber ?? "");
                
            Response.Headers["Content-Disposition"] = "inline; filename=\"qr.png\"";
                
            return File(QrHelper.GenerateQrCodePng(unlockUrl, width, height, inverted), "image/png");
        }
            
        return NotFound();
    }
}
