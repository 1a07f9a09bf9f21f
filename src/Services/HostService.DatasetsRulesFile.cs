/*
 * Builds the text of an IDS rules file for one host's sensor instance. It finds the host by API
 * key, checks the named instance and reads the app settings. It then runs a grouped count of
 * enabled SHA256 indicators by score. For each score from 1 to 10 it fills rule templates: DNS,
 * HTTP and TLS SNI matches against one shared FQDN reputation list, then per-protocol file
 * download and upload hash rules, but only for scores that have SHA256 indicators. Every emitted
 * rule takes the next sid from one running counter. Failures come back as a ServiceResponse
 * carrying a status code instead of an exception.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Json;

using BrameRix.Dtos.HostDtos;
using BrameRix.Helpers;
using BrameRix.Infrastructure;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using BrameRix.Services.Interfaces;

using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace BrameRix.Services;

public partial class HostService : IHostService
{
   public async Task<ServiceResponse<string>> GetHostSuricataDatasetsRulesFileAsync(HostRulesInputDto input)
   {
      _logger.LogDebug("Running GetHostSuricataDatasetsRulesFileAsync");

      try
      {
         // The Include chain loads ConfGroup, Cluster and ServicesInstances because
         // ResolveInstanceDataDirs reads them below. When no host has this key, host is null and
         // goes straight into the validation call, so later uses of host depend on that call
         // failing for it.
         Host host = await _dbcontext.Hosts.AsNoTracking().Where(h => h.ApiKey == input.APIKEY).Include(h => h.ConfGroup).ThenInclude(cg => cg.Cluster).Include(h => h.ServicesInstances)
                          .FirstOrDefaultAsync();

         // On success, Data holds the instance whose data directory is resolved further down.
         ServiceResponse<HostServiceInstance> instanceValidationResult = ValidateHostAndSuricataInstanceAsync(host, input.InstanceName);

         if (!instanceValidationResult.Success)
         {
            // Passes the validation's own status and summary through unchanged, so the caller sees
            // why the host or instance was refused.
            return new ServiceResponse<string>(success: false, statusCode: instanceValidationResult.StatusCode, errorSummary: instanceValidationResult.ErrorSummary);
         }

         ServiceResponse<AppSettings> settingsResult = await _settingsService.GetAppSettingsAsync(null);

         if (!settingsResult.Success)
         {
            _logger.LogError("Could not get BrameRix settings.");
            return new ServiceResponse<string>(success: false, statusCode: ResponseStatus.NotFound, errorSummary: "Could not get BrameRix settings.");
         }

         // The settings flags are nullable bools read with .Value. A null flag throws
         // InvalidOperationException, which the catch below turns into a BackendError response.
         if (!settingsResult.Data.IndicatorsAlertingIsEnabled.Value)
         {
            _logger.LogDebug("Indicators Alerting is not Enabled.");
            // Disabled alerting still counts as success: the sensor receives a valid file made of
            // one comment line and no rules.
            return new ServiceResponse<string>(success: true, statusCode: ResponseStatus.Ok, data: "#Disabled: Indicators Alerting is not Enabled");
         }

         // Groups only enabled SHA256 indicators, so scores with no such rows are absent from the
         // list rather than present with count 0. These counts gate only the file-hash rules. FQDN
         // rules are written for every score whatever the indicator data holds.
         var scoreCounts =
                 await _dbcontext.Indicators
                  .AsNoTracking()
                  .Where(i => i.Status == IndicatorStatus.Enabled)
                  .Where(i => i.Type == IndicatorType.SHA256)
                  .GroupBy(i => i.Score)
                  .Select(g => new
         {
            score = g.Key,
            count = g.Count()
         })
                  .ToListAsync();

         // The header is passed to the constructor, and the AppendLine that follows ends it with a
         // newline before the first rule.
         StringBuilder rulesFile = new ("#BrameRix Auto-generated Datasets Rules");
         rulesFile.AppendLine();

         // Sids are handed out in emission order and bumped only when a rule is written, so they
         // are unique and consecutive within one file. For example, with only the DNS and TLS
         // flags on and no SHA256 indicators, score 1 gets 1950000 and 1950001 and score 2 gets
         // 1950002. Changing a setting therefore shifts the sids of every later rule.
         long sid = 1_950_000;
         // Only Item1 of the resolved tuple is used: the directory placed in front of every list
         // file name.
         string instanceDataDir = ResolveInstanceDataDirs(instanceValidationResult.Data, host.ConfGroup.Cluster, host.ServicesInstances).Item1;

         // The score range is fixed at 1 to 10. Indicators with a score outside it never get a
         // rule.
         for (long score = 1; score <= 10; score++)
         {
            // In datarep with ==, the rule fires only when the list's reputation value equals this
            // exact score. The same score is also used as the rule priority.
            string ruleTemplate = "alert dns $HOME_NET any -> any any (msg:\"ThreatIntel: Outbound DNS Query to Malicious FQDN\"; dns.query; datarep:bramerix-fqdn-indicators,==,{{INDICATOR_SCORE}}, load {{INSTANCE_DATASETS_DIR}}/bramerix_fqdn_indicators.list, type string, memcap 64mb, hashsize 1000000; priority: {{INDICATOR_SCORE}}; classtype: trojan-activity; target: src_ip;sid:{{GENERATED_SID}}; rev:1;)";

            if (settingsResult.Data.AlertOnDNSQueriesToMaliciousFQDNs.Value)
            {
               // string.Replace swaps every occurrence, which matters because INDICATOR_SCORE
               // appears twice in the template.
               string dnsRuleForScore = ruleTemplate
                                        .Replace("{{INDICATOR_SCORE}}", score.ToString())
                                        .Replace("{{GENERATED_SID}}", sid.ToString())
                                        .Replace("{{INSTANCE_DATASETS_DIR}}", instanceDataDir);
               sid++;
               rulesFile.AppendLine($"# Auto-generated by BrameRix: Alert on Outbound connections from $HOME_NET to any matching FQDN IOC in DNS Query with Score = {score}");
               rulesFile.AppendLine(dnsRuleForScore);

               _logger.LogDebug("Added IDS Rule to alert on DNS Queries to Malicious FQDNs since AlertOnDNSQueriesToMaliciousFQDNs is set to true");
            }

            if (settingsResult.Data.AlertOnHttpRequestsToMaliciousFQDNs.Value)
            {
               // Uses the same dataset name and FQDN list as the DNS rule, so all FQDN rules share
               // one reputation set.
               string httpGetRuleForScore = "alert http $HOME_NET any -> $EXTERNAL_NET any (msg:\"ThreatIntel: Outbound HTTP GET Request to Malicious FQDN\"; flow: established,to_server; http.method; content:\"GET\"; http.host; datarep:bramerix-fqdn-indicators,==,{{INDICATOR_SCORE}}, load {{INSTANCE_DATASETS_DIR}}/bramerix_fqdn_indicators.list, type string, memcap 64mb, hashsize 1000000; priority: {{INDICATOR_SCORE}}; classtype: trojan-activity; target: src_ip;sid:{{GENERATED_SID}}; rev:1;)"
               .Replace("{{INDICATOR_SCORE}}", score.ToString())
               .Replace("{{GENERATED_SID}}", sid.ToString())
               .Replace("{{INSTANCE_DATASETS_DIR}}", instanceDataDir);
               sid++;
               rulesFile.AppendLine($"# Auto-generated by BrameRix: Alert on Outbound HTTP GET Requests from $HOME_NET to $EXTERNAL_NET matching FQDN IOC with HTTP Host field and Score = {score}");
               rulesFile.AppendLine(httpGetRuleForScore);

               _logger.LogDebug("Added IDS Rule to alert on HTTP GET Requests to Malicious FQDNs since AlertOnHttpRequestsToMaliciousFQDNs is set to true");
            }

            // The same flag gates the GET, POST and other-method rules, so turning it on adds
            // three rules and three sids for each score.
            if (settingsResult.Data.AlertOnHttpRequestsToMaliciousFQDNs.Value)
            {
               string httpPostRuleForScore = "alert http $HOME_NET any -> $EXTERNAL_NET any (msg:\"ThreatIntel: Outbound HTTP POST Request to Malicious FQDN\"; flow: established,to_server; http.method; content:\"POST\"; http.host; datarep:bramerix-fqdn-indicators,==,{{INDICATOR_SCORE}}, load {{INSTANCE_DATASETS_DIR}}/bramerix_fqdn_indicators.list, type string, memcap 64mb, hashsize 1000000; priority: {{INDICATOR_SCORE}}; classtype: trojan-activity; target: src_ip;sid:{{GENERATED_SID}}; rev:1;)"
               .Replace("{{INDICATOR_SCORE}}", score.ToString())
               .Replace("{{GENERATED_SID}}", sid.ToString())
               .Replace("{{INSTANCE_DATASETS_DIR}}", instanceDataDir);
               sid++;
               rulesFile.AppendLine($"# Auto-generated by BrameRix: Alert on Outbound HTTP POST Requests from $HOME_NET to $EXTERNAL_NET matching FQDN IOC with HTTP Host field and Score = {score}");
               rulesFile.AppendLine(httpPostRuleForScore);

               _logger.LogDebug("Added IDS Rule to alert on HTTP POST Requests to Malicious FQDNs since AlertOnHttpRequestsToMaliciousFQDNs is set to true");
            }

            if (settingsResult.Data.AlertOnHttpRequestsToMaliciousFQDNs.Value)
            {
               // The negated GET and POST contents keep this rule from matching the requests
               // already covered by the two rules above.
               string httpOthersRuleForScore = "alert http $HOME_NET any -> $EXTERNAL_NET any (msg:\"ThreatIntel: Outbound HTTP Request to Malicious FQDN\"; flow: established,to_server; http.method; content:!\"GET\"; content:!\"POST\"; http.host; datarep:bramerix-fqdn-indicators,==,{{INDICATOR_SCORE}}, load {{INSTANCE_DATASETS_DIR}}/bramerix_fqdn_indicators.list, type string, memcap 64mb, hashsize 1000000; priority: {{INDICATOR_SCORE}}; classtype: trojan-activity; target: src_ip;sid:{{GENERATED_SID}}; rev:1;)"
               .Replace("{{INDICATOR_SCORE}}", score.ToString())
               .Replace("{{GENERATED_SID}}", sid.ToString())
               .Replace("{{INSTANCE_DATASETS_DIR}}", instanceDataDir);
               sid++;
               rulesFile.AppendLine($"# Auto-generated by BrameRix: Alert on Outbound HTTP Requests from $HOME_NET to $EXTERNAL_NET matching FQDN IOC with HTTP Host field and Score = {score}");
               rulesFile.AppendLine(httpOthersRuleForScore);

               _logger.LogDebug("Added IDS Rule to alert on HTTP Requests (neither GET nor POST) to Malicious FQDNs since AlertOnHttpRequestsToMaliciousFQDNs is set to true");
            }

            if (settingsResult.Data.AlertOnTlsConnectionsToMaliciousFQDNs.Value)
            {
               // Matches the TLS SNI hostname, so it needs a ClientHello that carries SNI.
               string tlsRuleForScore = "alert tls $HOME_NET any -> $EXTERNAL_NET any (msg:\"ThreatIntel: Outbound TLS Connection to Malicious FQDN (tls.sni)\"; flow: established,to_server; tls.sni; datarep:bramerix-fqdn-indicators,==,{{INDICATOR_SCORE}}, load {{INSTANCE_DATASETS_DIR}}/bramerix_fqdn_indicators.list, type string, memcap 64mb, hashsize 1000000; priority: {{INDICATOR_SCORE}}; classtype: trojan-activity; target: src_ip;sid:{{GENERATED_SID}}; rev:1;)"
               .Replace("{{INDICATOR_SCORE}}", score.ToString())
               .Replace("{{GENERATED_SID}}", sid.ToString())
               .Replace("{{INSTANCE_DATASETS_DIR}}", instanceDataDir);
               sid++;
               rulesFile.AppendLine($"# Auto-generated by BrameRix: Alert on Outbound TLS Connections from $HOME_NET to $EXTERNAL_NET matching FQDN IOC with TLS SNI field and Score = {score}");
               rulesFile.AppendLine(tlsRuleForScore);

               _logger.LogDebug("Added IDS Rule to alert on TLS Connections to Malicious FQDNs since AlertOnTlsConnectionsToMaliciousFQDNs is set to true");
            }

            // The protocol names are lowercased to form the rule's protocol keyword and kept as
            // written in msg and comments. The list order sets the sid order.
            List<string> filesTransferProtocols = ["HTTP", "HTTP2", "SMTP", "FTP-DATA", "NFS", "SMB"];

            // Any is false both when the score has no group row and when its count is 0.
            bool haveShaIndicatorsForThisScore = scoreCounts.Any(g => g.score == score && g.count > 0);
            // Each protocol writes its download rule and then its upload rule, so the two kinds
            // interleave: http download, http upload, http2 download, and so on.
            foreach (string protocol in filesTransferProtocols)
            {
               if (haveShaIndicatorsForThisScore)
               {
                  if (settingsResult.Data.AlertOnMaliciousFilesDownloads.Value)
                  {
                     // In this interpolated string each four-brace run becomes a literal
                     // double-brace placeholder that Replace then fills. For example,
                     // INDICATOR_SCORE for score 3 yields bramerix_sha256_indicators_score3.list:
                     // one hash list per score, unlike the single FQDN list. For smtp the flow is
                     // only "established"; every other protocol adds from_server. File rules
                     // target dest_ip, while FQDN rules target src_ip.
                     string filesDownload = $"alert {protocol.ToLower()} any any -> any any (msg:\"ThreatIntel: Malicious File Downloaded over {protocol}\"; flow: established{(protocol.ToLower() != "smtp" ? ",from_server" : "")}; filesha256:{{{{INSTANCE_DATASETS_DIR}}}}/bramerix_sha256_indicators_score{{{{INDICATOR_SCORE}}}}.list; priority: {{{{INDICATOR_SCORE}}}}; classtype: trojan-activity; target: dest_ip;sid:{{{{GENERATED_SID}}}}; rev:1;)"
                                     .Replace("{{INDICATOR_SCORE}}", score.ToString())
                                     .Replace("{{GENERATED_SID}}", sid.ToString())
                                     .Replace("{{INSTANCE_DATASETS_DIR}}", instanceDataDir);
                     sid++;
                     rulesFile.AppendLine($"# Auto-generated by BrameRix: Alert on Malicious Files Downloaded over {protocol} Protocol using SHA256 Hash with Score = {score}");
                     rulesFile.AppendLine(filesDownload);

                     _logger.LogDebug("Added IDS Rule to alert on Malicious Files Downloads since AlertOnMaliciousFilesDownloads is set to true");
                  }
               }

               if (!haveShaIndicatorsForThisScore)
               {
                  // Logged once per protocol, so a score with no hashes produces twelve skip
                  // messages: six here and six for uploads.
                  _logger.LogDebug("BrameRix has no SHA256 indicators with score: {Score}, skipping adding rule to alert on Malicious Files Downloads over {Protocol}.", score, protocol);
               }

               if (haveShaIndicatorsForThisScore)
               {
                  if (settingsResult.Data.AlertOnMaliciousFilesUploads.Value)
                  {
                     // Upload rules use to_server for every protocol, smtp included.
                     string filesUpload = $"alert {protocol.ToLower()} any any -> any any (msg:\"ThreatIntel: Malicious File Uploaded over {protocol}\"; flow: established,to_server; filesha256:{{{{INSTANCE_DATASETS_DIR}}}}/bramerix_sha256_indicators_score{{{{INDICATOR_SCORE}}}}.list; priority: {{{{INDICATOR_SCORE}}}}; classtype: trojan-activity; target: dest_ip;sid:{{{{GENERATED_SID}}}}; rev:1;)"
                                   .Replace("{{INDICATOR_SCORE}}", score.ToString())
                                   .Replace("{{GENERATED_SID}}", sid.ToString())
                                   .Replace("{{INSTANCE_DATASETS_DIR}}", instanceDataDir);
                     sid++;
                     rulesFile.AppendLine($"# Auto-generated by BrameRix: Alert on Malicious Files Uploaded over {protocol} Protocol using SHA256 Hash with Score = {score}");
                     rulesFile.AppendLine(filesUpload);

                     _logger.LogDebug("Added IDS Rule to alert on Malicious Files Uploads since AlertOnMaliciousFilesUploads is set to true");
                  }
               }

               if (!haveShaIndicatorsForThisScore)
               {
                  _logger.LogDebug("BrameRix has no SHA256 indicators with score: {Score}, skipping adding rule to alert on Malicious Files Uploads over {Protocol}.", score, protocol);
               }
            }
         }

         _logger.LogDebug("Exiting GetHostSuricataDatasetsRulesFileAsync successfully");

         // The rules are newline-separated text, each preceded by a comment line naming its
         // protocol and score.
         return new ServiceResponse<string>(success: true,
                                            statusCode: ResponseStatus.Ok,
                                            data: rulesFile.ToString());
      }
      catch (Exception ex)
      {
         _logger.LogError(ex, "Error in GetHostSuricataDatasetsRulesFileAsync: {Msg}", ex.Message);
         // Any exception, whether from the database, a null settings flag or the rule building, is
         // logged with its details. The caller receives only a BackendError status and this fixed
         // summary.
         return new ServiceResponse<string>(false, ResponseStatus.BackendError, "Unexpected error encountered while trying to generate IP Reputation Rules file.");
      }
   }
}
