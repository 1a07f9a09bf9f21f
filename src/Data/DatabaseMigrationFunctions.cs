/*
 * Defines the signature shared by migration steps and one step that moves cluster SSH keys from
 * files on disk into encrypted database columns, then renames two feed code names. Each part sits
 * in its own try/catch, so a failure in the key part is logged and the feed part still runs. Each
 * part ends with its own SaveChangesAsync, and the step returns true whatever happens inside.
 */
namespace BrameRix.Data
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Threading.Tasks;
    using BrameRix.Services.Interfaces;
    using Microsoft.EntityFrameworkCore;
    using Microsoft.Extensions.DependencyInjection;
    using Microsoft.Extensions.Logging;

    /// <summary>
    /// Migration steps receive the EF context, the service provider for resolving services such as
    /// the encryption service, and a logger; From__V2_8_0__To__V2_9_0 fits this shape.
    /// </summary>
    public delegate Task<bool> MigrationFunction(BrameRixContext dbContext, IServiceProvider serviceProvider, ILogger logger);

    public static class DatabaseMigrationFunctions
    {
        // From __V2_8_0__ To __V2_9_0__
        public static async Task<bool> From__V2_8_0__To__V2_9_0(BrameRixContext dbContext, IServiceProvider serviceProvider, ILogger logger)
        {
            // Migrate to encrypted SSH keys instead of file based
            try
            {
                var encryptionService = serviceProvider.GetRequiredService<IEncryptionService>();
                // Only clusters that still have a key path and lack at least one encrypted key are
                // loaded, so a cluster migrated on an earlier run, with both keys set, is skipped.
                var clusters = await dbContext.Clusters.Where(c =>
                    c.SSHPrivateKeyPath != null &&
                    c.SSHPrivateKeyPath != "" &&
                    (c.EncryptedPublicKey == null || c.EncryptedPublicKey == "" ||
                     c.EncryptedPrivateKey == null || c.EncryptedPrivateKey == ""))
                    .ToListAsync();

                foreach (var cluster in clusters)
                {
                    try
                    {
                        string SSHPrivateKeyAbsolutePath;
                        // A path like "~/.ssh/id_rsa" becomes the current user profile plus
                        // "/.ssh/id_rsa"; if no file exists there, the same relative part is tried
                        // under /home/bramerix/. Paths without a leading tilde are used as given.
                        if (cluster.SSHPrivateKeyPath.StartsWith('~'))
                        {
                            var homeDirPath = Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile);
                            SSHPrivateKeyAbsolutePath = homeDirPath + "/" + cluster.SSHPrivateKeyPath.Replace("~/", "");
                            if (!File.Exists(SSHPrivateKeyAbsolutePath))
                            {
                                SSHPrivateKeyAbsolutePath = "/home/bramerix/" + cluster.SSHPrivateKeyPath.Replace("~/", "");
                            }
                        }
                        else
                        {
                            SSHPrivateKeyAbsolutePath = cluster.SSHPrivateKeyPath;
                        }

                        if (File.Exists(SSHPrivateKeyAbsolutePath))
                        {
                            var privateKey = await File.ReadAllTextAsync(SSHPrivateKeyAbsolutePath);
                            // The public key is expected beside the private one with a .pub
                            // suffix; if it is missing, this read throws before either encrypted
                            // field is set, and the inner catch logs it and moves on to the next
                            // cluster.
                            var publicKey = await File.ReadAllTextAsync(SSHPrivateKeyAbsolutePath + ".pub");

                            // Encrypt and store keys in database
                            cluster.EncryptedPublicKey = encryptionService.Encrypt(publicKey);
                            cluster.EncryptedPrivateKey = encryptionService.Encrypt(privateKey);
                            
                            // Update cluster
                            dbContext.Update(cluster);
                            
                            logger.LogInformation("Successfully migrated and encrypted SSH keys for cluster {ClusterId} from {Path}", cluster.Id, SSHPrivateKeyAbsolutePath);
                        }
                        else
                        {
                            logger.LogError("Could not find SSH key file for cluster {ClusterId} at {Path}, skipping loading cluster {ClusterName} keys to database, please reset SSH Trust between BrameRix and Suricata hosts from BrameRix GUI -> Cluster -> Cluster Actions -> Reset SSH Trust", cluster.Id, SSHPrivateKeyAbsolutePath, cluster.Name);
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.LogError(ex, "Failed to migrate SSH keys for cluster {ClusterId}", cluster.Id);
                    }
                }
                // One save covers every cluster changed in the loop; if it throws, the outer catch
                // logs it and none of those key updates are stored.
                await dbContext.SaveChangesAsync();
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to execute SSH keys migration");
            }

            // Rename and untrigger unwanted feed updates popup
            try {
                var feeds = await dbContext.Feeds.Where(f => f.CodeName == "abuse_ch_SSLBL_Snort_Suricata_Botnet_C2_IP_Ruleset" || f.CodeName == "abuse_ch_SSLBL_Botnet_C2_IP_Blacklist").ToListAsync();
                foreach (var feed in feeds) {
                    // After the prefix is added the Where above no longer matches this feed, so a
                    // second run does not add the prefix twice.
                    feed.CodeName = "custome_feed_" + feed.CodeName;
                    // Force EF Core to save changes
                    dbContext.Entry(feed).Property(f => f.CodeName).IsModified = true;
                }
                await dbContext.SaveChangesAsync();
            }
            catch (Exception ex) {
                logger.LogError(ex, "Failed to rename feed with codename 'abuse_ch_SSLBL_Snort_Suricata_Botnet_C2_IP_Ruleset' to 'custome_feed_abuse_ch_SSLBL_Snort_Suricata_Botnet_C2_IP_Ruleset'");
            }

            // Callers get true even when either part failed; failures show up only in the log.
            return true;

        }
    }
}
