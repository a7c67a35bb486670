/*
 * Adapts a FennoNoServiceBase to the Windows service control manager, forwarding start, pause,
 * continue, stop and dispose to it.
 */
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.Configuration;
using System;
using System.ServiceProcess;
using System.Runtime.Versioning;
using Core.Common;
using Core.Config;

namespace Core.Service;

[SupportedOSPlatform("windows")]
public class WindowsServiceWrapper : ServiceBase
{
    private readonly FennoNoServiceBase _service;

    public WindowsServiceWrapper(FennoNoServiceBase fennonoService)
    {
        _service = fennonoService;
        CanStop = true;
        CanPauseAndContinue = true;
    }

    /// <summary>
    /// Being async void, OnStart returns to the service manager at the first await. If StartAsync
    /// later reports false, Stop() ends the service, which runs OnStop.
    /// </summary>
    protected override async void OnStart(string[] args)
    {
        base.OnStart(args);
        if (!await _service.StartAsync())
        {
            Stop();
        }
    }

    protected override void OnContinue()
    {
        base.OnContinue();
        _service.OnContinue();
    }

    protected override void OnPause()
    {
        base.OnPause();
        _service.OnPause();
    }

    protected override void OnStop()
    {
        base.OnStop();
        _service.OnStop();
    }

    /// <summary>
    /// The wrapped service is disposed before the base ServiceBase.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        _service.Dispose(disposing);
        base.Dispose(disposing);
    }
}
