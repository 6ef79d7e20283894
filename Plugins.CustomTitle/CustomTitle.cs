/*
 * Sets up a custom-title plugin: the configurator builds one recent-file retriever and one title
 * retriever that shares it, and registers both as singletons. On construction the plugin makes
 * sure a local rules file exists, moves an older rules file from the data directory into its
 * place, and turns the recent-file retriever on or off from the "defaultListProvider" setting.
 * That setting is read once at startup and again on each settings change, through a subscription
 * that Dispose releases.
 */
using System;
using ManicTime;
using Finkit.ManicTime.Shared;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using Microsoft.Extensions.DependencyInjection;
using Finkit.ManicTime.Shared.AppSettings;
using System.Text.Json;
using Finkit.ManicTime.Shared.Logging;
using System.IO;

namespace Plugins.CustomTitle
{
    [Plugin]
    public class CustomTitlePlugin : IDisposable
    {
        private readonly CustomTitleRetreiver _customTitleRetreiver;
        private readonly JumpListRecentFileRetriever _jumpListRecentFileRetriever;
        private readonly IDisposable _appSettingsSubscription;

        public CustomTitlePlugin(GlobalAppSettings appSettings, JumpListRecentFileRetriever jumpListRecentFileRetriever, CustomTitleRetreiver customTitleRetreiver)
        {
            _jumpListRecentFileRetriever = jumpListRecentFileRetriever;
            _appSettingsSubscription = appSettings.SafeSubscribe(UpdateIsEnabled);
            _customTitleRetreiver = customTitleRetreiver;

            var filePath = _customTitleRetreiver.GetLocalRulesFilePath();
            // The default file is written before migration, so a fresh local path normally holds
            // only the default rules when SetOldRuleFiles runs, and its third branch can replace
            // it with the user's old file.
            CreateDefaultRuleFile(filePath);
            var snapshot = appSettings.GetSnapshot();
            UpdateIsEnabled(snapshot);
            SetOldRuleFiles(Path.Combine(snapshot.DataDir(), @"CustomTitle.txt"), _customTitleRetreiver.GetLocalRulesFilePath());
        }

        private void UpdateIsEnabled(IGlobalAppSettingsSnapshot appSettings)
        {
            // A missing setting comes back as null and counts as disabled.
            var isEnabled = appSettings.Get<bool?>("defaultListProvider");
            _jumpListRecentFileRetriever.SetIsEnabled(isEnabled ?? false);

        }

        /// <summary>
        /// An old file that matches the default rules is deleted. Otherwise it is moved to the new
        /// path if nothing is there yet, or if the file there still has the default rules. If the
        /// new file has been customized, the old file is left alone. Errors are logged, not
        /// rethrown, so the plugin constructor still completes.
        /// </summary>
        private void SetOldRuleFiles(string oldFilePath, string path)
        {
            try
            {
                if (!File.Exists(oldFilePath)) return;

                if (File.ReadAllText(oldFilePath) == Resource.Rules)
                    File.Delete(oldFilePath);
                else if (!File.Exists(path))
                {
                    CreateParentDirectory(path);
                    File.Move(oldFilePath, path);
                }
                else if (File.ReadAllText(path) == Resource.Rules)
                {
                    // File.Move throws when the destination exists, so the default copy is removed
                    // first.
                    File.Delete(path);
                    File.Move(oldFilePath, path);
                }
            }
            catch (Exception e)
            {
                ApplicationLog.WriteError(e);
            }
        }

        /// <summary>
        /// Writes the rules only when no file exists, so user edits to an existing file are never
        /// overwritten.
        /// </summary>
        private void CreateDefaultRuleFile(string path)
        {

            try
            {
                if (!File.Exists(path))
                {
                    CreateParentDirectory(path);
                    File.WriteAllText(path, Resource.Rules);
                    ApplicationLog.WriteInfo("Updated rule file {o_FilePath} path", path);
                    return;
                }

            }
            catch (Exception e)
            {
                ApplicationLog.WriteError(e);
            }
        }

        private static void CreateParentDirectory(string filepath)
        {
            string directory = Path.GetDirectoryName(filepath);
            // Path.GetDirectoryName returns null for a root path, and in that case there is no
            // directory to create.
            if (directory != null)
            {
                if (Directory.Exists(directory) == false)
                {
                    Directory.CreateDirectory(directory);
                }

            }
        }

        public void Dispose()
        {
            _appSettingsSubscription.Dispose();
            _customTitleRetreiver.Dispose();
        }
    }

    public class CustomTitlePluginServiceConfigurator : IServiceConfigurator
    {
        private readonly PluginContext _pluginContext;

        public CustomTitlePluginServiceConfigurator(PluginContext pluginContext)
        {
            _pluginContext = pluginContext;
        }

        public void ConfigureServices(IServiceCollection services)
        {
            // Both objects are created here and not left to the container, so the title retriever
            // and the plugin work on the same recent-file retriever instance.
            var jumpListRecentFileRetriever = new JumpListRecentFileRetriever();
            var customTitleRetreiver = new CustomTitleRetreiver(_pluginContext.AssemblyDir, _pluginContext.ContentDir, jumpListRecentFileRetriever);

            services.AddSingleton(customTitleRetreiver);
            // The same instance is registered a second time under the interface, so both lookups
            // return one shared object.
            services.AddSingleton<IDocumentRetreiver>(customTitleRetreiver);

            services.AddSingleton(jumpListRecentFileRetriever);
        }
    }
}
