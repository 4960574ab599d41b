/*
 * Wires a rules-driven custom title document retriever into the host when the plugin loads. The
 * constructor builds a jump-list recent-file retriever and a title retriever that uses it. It
 * subscribes to global settings so the enabled flag reaches the jump-list retriever for each
 * snapshot delivered, and applies the flag once from the starting snapshot. It then migrates or
 * seeds the local rules file before registering the title retriever as a document retriever
 * service. Dispose ends the settings subscription and disposes the title retriever.
 */
using System;
using System.IO;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.CustomTitle
{
    [Plugin]
    public class PluginRegistrator : IDisposable
    {
        private readonly JumpListRecentFileRetriever jumpListFileRetriever;
        private readonly CustomTitleRetreiver customTitleRetriever;
        private readonly IDisposable appSettingsSubscription;
        
        public PluginRegistrator(GlobalAppSettings appSettings, 
            IServiceRegistry serviceRegistry, 
            PluginContext pluginContext)
        {
            // This one snapshot supplies both the initial enabled state and the data directory
            // used to find the old rules file.
            IGlobalAppSettingsSnapshot appSettingsSnapshot = appSettings.GetSnapshot(null, false);
            
            jumpListFileRetriever = new JumpListRecentFileRetriever();
            customTitleRetriever = new CustomTitleRetreiver(pluginContext.AssemblyDir, pluginContext.ContentDir, jumpListFileRetriever);
            
            appSettingsSubscription = appSettings.SafeSubscribe(appSettingsSnap =>
            {
                OnEnabledChanged(appSettingsSnap);
            });
            
            // Gives the jump-list retriever its enabled state from the starting snapshot, before
            // the service is registered.
            OnEnabledChanged(appSettingsSnapshot);
            
            // Migrate an existing name_customization.txt from the data directory to the local rules file path
            MigrateRulesFile(Path.Combine(appSettingsSnapshot.DataDir(), "name_customization.txt"), customTitleRetriever.GetLocalRulesFilePath());
            // Create the local rules file from the default rules if it is missing
            CheckLocalRulesFile(customTitleRetriever.GetLocalRulesFilePath());
            // Registered last, so the rules file has already been migrated or created when the
            // retriever becomes available.
            serviceRegistry.RegisterInstance<IDocumentRetreiver>(customTitleRetriever);
        }

        private void OnEnabledChanged(IGlobalAppSettingsSnapshot appSettingSnapshot)
        {
            // A missing setting comes back as null, and GetValueOrDefault turns that into
            // disabled.
            var enabled = appSettingSnapshot.Get<bool?>(ServiceConfigSettingsKeys.CustomTitle_Enabled);
            jumpListFileRetriever.SetIsEnabled(enabled.GetValueOrDefault());
        }
        
        // Move the rules file from the old location to the new one
        void MigrateRulesFile(string oldLocation, string newLocation)
        {
            // Cases: if the old file holds only the default rules, it is deleted and the new file
            // is left alone. If the new file exists with default content, it is replaced by the
            // old file. If the new file exists with edited content, both files stay untouched. If
            // the new file is missing, the old file is moved there.
            try
            {
                if (File.Exists(oldLocation))
                {
                    if (File.ReadAllText(oldLocation) == Resource.DefaultRulesContent)
                    {
                        File.Delete(oldLocation);
                    }
                    else if (File.Exists(newLocation))
                    {
                        // An edited new file takes priority, so the old file is left where it is.
                        if (File.ReadAllText(newLocation) == Resource.DefaultRulesContent)
                        {
                            File.Delete(newLocation);
                            // Delete must come first because File.Move throws when the destination
                            // exists.
                            File.Move(oldLocation, newLocation);
                        }
                    }
                    else
                    {
                        // If the new location doesnt exist create its directory
                        CreateParentDirectory(newLocation);
                        File.Move(oldLocation, newLocation);
                    }
                }
            }
            catch (Exception e)
            {
                // Errors are logged and swallowed so plugin loading carries on;
                // CheckLocalRulesFile still runs afterwards.
                ApplicationLog.WriteError(e);
            }
        }
        
        /// <summary>
        /// Called after migration, so a migrated file is kept and only an absent file is filled
        /// with the default rules.
        /// </summary>
        void CheckLocalRulesFile(string localFilePath)
        {
            try
            {
                // If local file doesnt exist, creating and filling file with default rules
                if (!File.Exists(localFilePath))
                {
                    CreateParentDirectory(localFilePath);
                    
                    File.WriteAllText(localFilePath, Resource.DefaultRulesContent);
                    ApplicationLog.WriteInfo("File created: {0}", localFilePath);
                    
                }
            }
            catch (Exception e)
            {
                ApplicationLog.WriteError(e);
            }
        }

        // Create the directory path if it doesn’t exist
        private static void CreateParentDirectory(string path)
        {
            var directory = Path.GetDirectoryName(path);
            
            // GetDirectoryName returns null for a root path, and CreateDirectory creates every
            // missing level.
            if (directory != null && !Directory.Exists(directory)) {
                Directory.CreateDirectory(directory);
            }
        }

        public void Dispose()
        {
            // The null-conditional guards a subscription call that returned null.
            appSettingsSubscription?.Dispose();
            customTitleRetriever.Dispose();
        }
    }
}
