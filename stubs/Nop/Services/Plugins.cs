// Stand-in for nopCommerce's Nop.Services.Plugins: plug-in contract, descriptors read from plugin.json, install and uninstall.
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Nop.Core.Domain;
using Nop.Data.Migrations;

namespace Nop.Services.Plugins;

public interface IPlugin
{
    PluginDescriptor PluginDescriptor { get; set; }
    string GetConfigurationPageUrl();
    Task InstallAsync();
    Task UninstallAsync();
}

public abstract class BasePlugin : IPlugin
{
    public virtual PluginDescriptor PluginDescriptor { get; set; }
    public virtual string GetConfigurationPageUrl() => null;
    public virtual Task InstallAsync() => Task.CompletedTask;
    public virtual Task UninstallAsync() => Task.CompletedTask;
}

public class PluginDescriptor
{
    public string SystemName { get; set; }
    public string FriendlyName { get; set; }
    public string Group { get; set; }
    public string Version { get; set; }
    public string AssemblyFileName { get; set; }
    public bool Installed { get; set; }
    public Type PluginType { get; set; }

    /// <summary>Reads the plugin.json files in the folder and in its "Plugins" sub-folders, and loads their assemblies.</summary>
    public static IList<PluginDescriptor> LoadAll(string folder)
    {
        var plugins = Path.Combine(folder, "Plugins");
        var files = (System.IO.Directory.Exists(plugins) ? System.IO.Directory.GetFiles(plugins, "plugin.json", SearchOption.AllDirectories) : [])
            .Prepend(Path.Combine(folder, "plugin.json")).Where(File.Exists);
        var descriptors = new List<PluginDescriptor>();
        foreach (var file in files)
        {
            var json = JObject.Parse(File.ReadAllText(file));
            var descriptor = json.ToObject<PluginDescriptor>();
            descriptor.AssemblyFileName ??= (string)json["FileName"];
            // Every loaded descriptor starts as not installed, unlike nopCommerce, which takes the
            // installed state from its saved list of installed plug-ins.
            descriptor.Installed = false;
            var path = Path.Combine(Path.GetDirectoryName(file)!, descriptor.AssemblyFileName);
            Assembly assembly;
            try
            {
                assembly = Assembly.Load(AssemblyName.GetAssemblyName(path));
            }
            catch (FileNotFoundException)
            {
                assembly = Assembly.LoadFrom(path);
            }
            descriptor.PluginType = assembly.GetTypes().First(t => typeof(IPlugin).IsAssignableFrom(t) && t.IsClass && !t.IsAbstract);
            descriptors.Add(descriptor);
        }
        return descriptors;
    }
}

public enum LoadPluginsMode
{
    All = 0,
    InstalledOnly = 10,
    NotInstalledOnly = 20
}

public interface IPluginService
{
    Task<PluginDescriptor> GetPluginDescriptorBySystemNameAsync<TPlugin>(string systemName, LoadPluginsMode loadMode = LoadPluginsMode.InstalledOnly)
        where TPlugin : class, IPlugin;

    /// <summary>Runs the plug-in assembly's migrations up, then the plug-in's InstallAsync; marks it installed.</summary>
    Task InstallPluginAsync(PluginDescriptor descriptor);

    /// <summary>Runs the plug-in's UninstallAsync, then its migrations down; marks it not installed.</summary>
    Task UninstallPluginAsync(PluginDescriptor descriptor);

    /// <summary>The plug-in instance (its dependencies resolved from the current scope).</summary>
    IPlugin GetPluginInstance(PluginDescriptor descriptor);
}

public class PluginService(ShopData shopData, MigrationManager migrationManager, IServiceProvider serviceProvider) : IPluginService
{
    public Task<PluginDescriptor> GetPluginDescriptorBySystemNameAsync<TPlugin>(string systemName, LoadPluginsMode loadMode = LoadPluginsMode.InstalledOnly)
        where TPlugin : class, IPlugin =>
        Task.FromResult(shopData.Plugins.FirstOrDefault(d => (d.SystemName ?? "") == (systemName ?? "") && typeof(TPlugin).IsAssignableFrom(d.PluginType)
            && (loadMode == LoadPluginsMode.All || d.Installed == (loadMode == LoadPluginsMode.InstalledOnly))));

    public async Task InstallPluginAsync(PluginDescriptor descriptor)
    {
        migrationManager.ApplyUpMigrations(descriptor.PluginType.Assembly);
        await GetPluginInstance(descriptor).InstallAsync();
        descriptor.Installed = true;
    }

    public async Task UninstallPluginAsync(PluginDescriptor descriptor)
    {
        await GetPluginInstance(descriptor).UninstallAsync();
        migrationManager.ApplyDownMigrations(descriptor.PluginType.Assembly);
        descriptor.Installed = false;
    }

    public IPlugin GetPluginInstance(PluginDescriptor descriptor)
    {
        var plugin = (IPlugin)ActivatorUtilities.GetServiceOrCreateInstance(serviceProvider, descriptor.PluginType);
        plugin.PluginDescriptor = descriptor;
        return plugin;
    }
}
