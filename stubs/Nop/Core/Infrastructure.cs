// Stand-in for nopCommerce's Nop.Core.Infrastructure: the engine that resolves services, the file provider, the startup contract.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Nop.Core.Infrastructure;

public interface IEngine
{
    /// <summary>Root provider, set by the shop program at start.</summary>
    IServiceProvider ServiceProvider { get; set; }

    T Resolve<T>() where T : class;
}

/// <summary>Resolves from the current request's services when there is a request, else from the root provider.</summary>
public class NopEngine : IEngine
{
    public IServiceProvider ServiceProvider { get; set; }

    public T Resolve<T>() where T : class =>
        (ServiceProvider?.GetService<IHttpContextAccessor>()?.HttpContext?.RequestServices ?? ServiceProvider)?.GetService<T>();
}

public static class EngineContext
{
    public static IEngine Current { get; } = new NopEngine();
}

public interface INopStartup
{
    void ConfigureServices(IServiceCollection services, IConfiguration configuration);
    void Configure(IApplicationBuilder application);
    int Order { get; }
}

public interface INopFileProvider
{
    string MapPath(string path);
    bool FileExists(string filePath);
}

/// <summary>Maps "~/..." and "/..." under the content root.</summary>
public class NopFileProvider(IHostEnvironment environment) : INopFileProvider
{
    public string MapPath(string path) =>
        Path.Combine(environment.ContentRootPath, path.TrimStart('~', '/').Replace('/', Path.DirectorySeparatorChar));

    public bool FileExists(string filePath) => File.Exists(filePath);
}
