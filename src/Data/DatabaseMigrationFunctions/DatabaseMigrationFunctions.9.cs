/*
 * Migrates stored data from version 2.8.0 to 2.9.0 in two independent passes. The first pass finds
 * clusters that lack encrypted SSH keys, reads the key files named by each cluster's stored path,
 * and stores both keys encrypted through the injected encryption service. The second pass prefixes
 * the code names of two specific feeds. Each pass has its own try/catch, so a failure in the first
 * does not stop the second, and the method returns true even when either pass fails. The two
 * helpers at the end turn a JSON string into a list and return an empty list when the input is
 * blank or cannot be parsed.
 */
using BrameRix.Models;
using BrameRix.Services.Interfaces;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace BrameRix.Data.DatabaseMigrationFunctions
{
    public static partial class DatabaseMigrationFunctions
    {
        public static async Task<bool> From__V2_8_0__To__V2_9_0(BrameRixContext dbContext,
                                                                IServiceProvider serviceProvider,
                                                                ILogger logger)
        {
            try
            {
                // This is resolved inside the try, so a missing registration makes
                // GetRequiredService throw; that error is logged and only the key pass is skipped.
                var encryptionService = serviceProvider.GetRequiredService<IEncryptionService>();

                // A cluster matches when either column is null or empty, so a cluster with only
                // one key stored gets both keys rewritten.
                var clustersWithoutKeys = await dbContext.Clusters
                    .Where(c => c.EncryptedPublicKey == null || c.EncryptedPublicKey == "" ||
                                c.EncryptedPrivateKey == null || c.EncryptedPrivateKey == "")
                    .ToListAsync();

                foreach (var cluster in clustersWithoutKeys)
                {
                    try
                    {
                        // The path is read by name through the change-tracker entry. Clusters with
                        // no path are skipped and keep their empty keys.
                        var sshPrivateKeyPath = dbContext.Entry(cluster).Property<string>("SSHPrivateKeyPath").CurrentValue;
                        if (string.IsNullOrEmpty(sshPrivateKeyPath))
                        {
                            continue;
                        }

                        string SSHPrivateKeyAbsolutePath;
                        // For example, "~/.ssh/id_rsa" with home "/root" becomes
                        // "/root/.ssh/id_rsa". If that file is missing, the same relative part is
                        // tried under the fixed bramerix home directory.
                        if (sshPrivateKeyPath.StartsWith('~'))
                        {
                            var userHomeDirectory = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                            SSHPrivateKeyAbsolutePath = $"{userHomeDirectory}/{sshPrivateKeyPath.Replace("~/", "")}";
                            if (!System.IO.File.Exists(SSHPrivateKeyAbsolutePath))
                            {
                                SSHPrivateKeyAbsolutePath = $"/home/bramerix/{sshPrivateKeyPath.Replace("~/", "")}";
                            }
                        }
                        else
                        {
                            SSHPrivateKeyAbsolutePath = sshPrivateKeyPath;
                        }

                        // Only the private key's existence is checked. If the ".pub" file beside
                        // it is missing, the read throws before any assignment, the inner catch
                        // logs the error, and the cluster is left unchanged.
                        if (System.IO.File.Exists(SSHPrivateKeyAbsolutePath))
                        {
                            var privateKey = await System.IO.File.ReadAllTextAsync(SSHPrivateKeyAbsolutePath);
                            var publicKey = await System.IO.File.ReadAllTextAsync($"{SSHPrivateKeyAbsolutePath}.pub");
                            cluster.EncryptedPublicKey = encryptionService.Encrypt(publicKey);
                            cluster.EncryptedPrivateKey = encryptionService.Encrypt(privateKey);
                            // The entity is only marked as modified here. The single
                            // SaveChangesAsync after the loop writes all migrated clusters
                            // together.
                            dbContext.Update(cluster);
                            
                            logger.LogInformation("Successfully migrated and encrypted SSH keys for cluster {ClusterId} from {Path}", cluster.Id, SSHPrivateKeyAbsolutePath);
                        }
                        else
                        {
                            logger.LogError("Could not find SSH key file for cluster {ClusterId} at {Path}, " +
                                            "skipping loading cluster {ClusterName} keys to database, please reset" +
                                            " SSH Trust between BrameRix and Suricata hosts from " +
                                            "BrameRix GUI -> Cluster -> Cluster Actions -> Reset SSH Trust", 
                                            cluster.Id, SSHPrivateKeyAbsolutePath, cluster.Name);
                        }
                    }
                    catch (Exception ex)
                    {
                        // A per-cluster catch lets the loop go on to the remaining clusters after
                        // one fails.
                        logger.LogError(ex, "Failed to migrate SSH keys for cluster {ClusterId}", cluster.Id);
                    }
                }

                await dbContext.SaveChangesAsync();
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to execute SSH keys migration");
            }
            
            try
            {
                var feedsToRename = await dbContext.Feeds
                    .Where(f => f.CodeName == "abuse_ch_SSLBL_Snort_Suricata_Botnet_C2_IP_Ruleset" ||
                                f.CodeName == "abuse_ch_SSLBL_Botnet_C2_IP_Blacklist")
                    .ToListAsync();
                
                foreach (var feed in feedsToRename)
                {
                    // For example, "abuse_ch_SSLBL_Botnet_C2_IP_Blacklist" becomes
                    // "custome_feed_abuse_ch_SSLBL_Botnet_C2_IP_Blacklist". The prefixed name no
                    // longer matches the filter, so running this again does not add the prefix
                    // twice.
                    feed.CodeName = $"custome_feed_{feed.CodeName}";
                    // This flags CodeName explicitly, so the renamed column is part of the update
                    // that SaveChangesAsync sends.
                    dbContext.Entry(feed).Property(f => f.CodeName).IsModified = true;
                }
                
                await dbContext.SaveChangesAsync();
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to rename feed with codename 'abuse_ch_SSLBL_Snort_Suricata_Botnet_C2_IP_Ruleset' to 'custome_feed_abuse_ch_SSLBL_Snort_Suricata_Botnet_C2_IP_Ruleset'");
            }
            
            return true;
        }
        
        /// <summary>
        /// Null, empty or whitespace input gives an empty list without calling the serializer.
        /// </summary>
        private static System.Collections.Generic.List<HostInterface> DeserializeInterfacesToMonitor(string? interfacesToMonitorJson, ILogger logger, string hostFqdn)
        {
            if (string.IsNullOrWhiteSpace(interfacesToMonitorJson))
            {
                return new System.Collections.Generic.List<HostInterface>();
            }
    
            try
            {
                var deserialized = JsonSerializer.Deserialize<System.Collections.Generic.List<HostInterface>>(interfacesToMonitorJson);
                // The JSON literal "null" deserializes to null, which is replaced by an empty
                // list, so callers never receive null.
                return deserialized ?? new System.Collections.Generic.List<HostInterface>();
            }
            catch (JsonException ex)
            {
                // Only JsonException is caught. The warning records the host FQDN and the raw
                // JSON, then returns an empty list.
                logger.LogWarning(ex, "Failed to deserialize InterfacesToMonitor JSON for host {FQDN}, returning empty list. JSON: {Json}", hostFqdn, interfacesToMonitorJson);
                return new System.Collections.Generic.List<HostInterface>();
            }
        }
        
            
            /// <summary>
            /// Follows the same rules as the interface helper but produces clusters, and its
            /// warning names the feed instead of a host.
            /// </summary>
            private static System.Collections.Generic.List<Cluster> DeserializeFeedClusters(string? clustersJson, ILogger logger, string feedName)
            {
                if (string.IsNullOrWhiteSpace(clustersJson))
                {
                    return new System.Collections.Generic.List<Cluster>();
                }
        
                try
                {
                    var deserialized = JsonSerializer.Deserialize<System.Collections.Generic.List<Cluster>>(clustersJson);
                    return deserialized ?? new System.Collections.Generic.List<Cluster>();
                }
                catch (JsonException ex)
                {
                    logger.LogWarning(ex, "Failed to deserialize Clusters JSON for feed {FeedName}, returning empty list. JSON: {Json}", feedName, clustersJson);
                    return new System.Collections.Generic.List<Cluster>();
                }
            }
    }
}
