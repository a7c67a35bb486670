/*
 * Fits Ralvirix into the shared Application base by setting RalvirixLoggerManager as the global
 * logger and building a RalvirixService from the configuration and options.
 */
using Core.Application;
using Microsoft.Extensions.Configuration;
using Ralvirix.Core;
using Ralvirix.Service;

namespace Ralvirix;

public class RalvirixApplication : Application
{
    protected override void CreateLoggerManager()
    {
        global::Core.Common.LoggerManager.Instance = new RalvirixLoggerManager();
    }

    protected override global::Core.Service.FennoNoServiceBase CreateService(IConfiguration configuration, Options options)
    {
        return new RalvirixService(configuration, options);
    }
}
