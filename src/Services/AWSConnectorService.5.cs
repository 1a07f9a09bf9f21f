/*
 * Exports indicators from the repository to a cloud network firewall as one stateful rule group.
 * ExportIocsToAWS gathers allow and block lists of addresses, domains and ports through the three
 * generateInline helpers, which are keyed by indicator Id. It also builds one text rule per
 * indicator tied to this connector's chosen IDS target. It then reads the existing group, deletes
 * it and creates a new one under the same name. The old group's home network reference or HOME_NET
 * variable is carried over, and a final update sends the rules text using the token returned by
 * the create call.
 */
using Amazon;
using Amazon.NetworkFirewall;
using Amazon.NetworkFirewall.Model;
using CsvHelper;
using BrameRix.Helpers;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using BrameRix.Services.Interfaces;
using System.Linq.Expressions;

namespace BrameRix.Services
{
    public partial class AWSConnectorService : IAWSConnectorService
    {
        /// <summary>
        /// Returns a response with Payload true only when every remote call completes; any
        /// exception from the settings, payload, repository or firewall calls propagates to the
        /// caller because nothing here catches it.
        /// </summary>
        public async Task<ServiceResponse<bool>> ExportIocsToAWS(Connector awsExport, RegionEndpoint region, AwsConnectorSettings exportSettings)
        {
            var exportSettingsResponse = await _appSettingsService.GetSettingsAsync();
            // The payload is built for this connector's Id, and its Iocs feed the text rules
            // below, so the payload must be non-null.
            var generatedPayloadResponse = await _connectorsService.GeneratePayloadAsync(awsExport.Id);

            // Each list is keyed by indicator Id and is empty when the target has no indicators;
            // the IP lists may also push addresses resolved from domains before returning.
            var allowIpList = await this.generateInlineIPList(exportSettings.CloudPrefix, "Allow_IP");
            var blockIpList = await this.generateInlineIPList(exportSettings.CloudPrefix, "Block_IP");
            var allowDomainList = await this.generateInlineDomainList(exportSettings.CloudPrefix, "Allow_Domain");
            var blockDomainList = await this.generateInlineDomainList(exportSettings.CloudPrefix, "Block_Domain");
            var allowPortList = await this.generateInlinePortList(exportSettings.CloudPrefix, "Allow_Port");
            var blockPortList = await this.generateInlinePortList(exportSettings.CloudPrefix, "Block_Port");

            var newPayload = generatedPayloadResponse.Payload;

            // Picks which export target the text rules come from: the block target when IdsRule
            // equals BLOCK, otherwise the alert target.
            var exportTargetId = exportSettings.IdsRule == (int)AwsConnectorIdsRule.BLOCK ? "ids_suricata_block" : "ids_suricata_alert";
            var affectedTargets = newPayload.Iocs
                .Where(v =>
                    v.ConnectorTargets.Any(vv =>
                        vv.ConnectorId == awsExport.Id &&
                        vv.Target.TargetName == exportTargetId))
                .OrderBy(v => v.Id)
                .Select(v => new StatefulRule
                {
                    Action = StatefulAction.DROP,
                    Header = new Amazon.NetworkFirewall.Model.Header
                    {
                        Source = "$HOME_NET",
                        SourcePort = "ANY",
                        Destination = v.Type == IndicatorType.IP_PORT
                            ? v.Value.Split(":").First()
                            : v.Value,
                        DestinationPort = v.Type == IndicatorType.IP_PORT
                            ? v.Value.Split(":").Last()
                            : "ANY",
                        Direction = StatefulRuleDirection.ANY,
                        Protocol = StatefulRuleProtocol.IP
                    },
                    RuleOptions = new List<RuleOption>
                    {
                        new RuleOption
                        {
                            // The sid is the indicator Id, which the text rule reads back later.
                            Keyword = "sid",
                            Settings = new List<string>
                            {
                                $"{v.Id}"
                            }
                        }
                    }
                });

            // Running total of characters, shared with the TakeWhile lambda below and updated as
            // each rule is taken.
            var totalRulesSize = 0;
            // rule_index starts at 1. Each rule adds its length plus one newline, and taking stops
            // at the first rule that would bring the total to 2,000,000. For example, with a
            // one-character newline and 199-character rules, each adds 200, so 9,999 rules are
            // kept and the 10,000th, which reaches exactly 2,000,000, is dropped with everything
            // after it.
            var rulesList = affectedTargets.Select((v, index) => ConvertStatefulRuleToSuricataFormat(v, index + 1)).TakeWhile(r => (totalRulesSize += r.Length + Environment.NewLine.Length) < 2_000_000).ToList();

            // The stored access and secret keys are decrypted for this client only, and the client
            // is bound to the given region.
            using var client = new AmazonNetworkFirewallClient(exportSettings.AccessKey.Decrypt(), exportSettings.SecretKey.Decrypt(), region);
            // The existing group is described before it is deleted, because its reference sets and
            // HOME_NET variable are read from this response after the delete; reversing these two
            // calls would lose them.
            var ruleGroup = await client.DescribeRuleGroupAsync(new DescribeRuleGroupRequest { RuleGroupName = exportSettings.IdsRuleGroup });
            var deleteIdsRuleGroupOperation = await client.DeleteRuleGroupAsync(new DeleteRuleGroupRequest { RuleGroupName = exportSettings.IdsRuleGroup });

            // A group with no reference sets counts as having zero references.
            var homeNetReferences = ruleGroup.RuleGroup.ReferenceSets?.IPSetReferences ?? new Dictionary<string, IPSetReference>();
            // Any IP set reference in the old group selects DEFAULT_ACTION_ORDER and carries the
            // reference over; with none, STRICT_ORDER is used and HOME_NET is copied as a variable
            // instead.
            var ruleOrder = homeNetReferences.Count > 0
                ? RuleOrder.DEFAULT_ACTION_ORDER
                : RuleOrder.STRICT_ORDER;

            // Each variable set joins every entry of its list into one definition, and an empty
            // list gives an empty definition; domain lists get no variable here.
            var ruleVariables = new RuleVariables
            {
                IPSets = new Dictionary<string, IPSet>
                {
                    {
                        "Allow_IP",
                        new IPSet
                        {
                            Definition = allowIpList.Count == 0
                                ? new List<string>()
                                : allowIpList.SelectMany(v => v.Value.Definition).ToList()
                        }
                    },
                    {
                        "Block_IP",
                        new IPSet
                        {
                            Definition = blockIpList.Count == 0
                                ? new List<string>()
                                : blockIpList.SelectMany(v => v.Value.Definition).ToList()
                        }
                    }
                },
                PortSets = new Dictionary<string, PortSet>
                {
                    {
                        "Allow_Port",
                        new PortSet
                        {
                            Definition = allowPortList.Count == 0
                                ? new List<string>()
                                : allowPortList.SelectMany(v => v.Value.Definition).ToList()
                        }
                    },
                    {
                        "Block_Port",
                        new PortSet
                        {
                            Definition = blockPortList.Count == 0
                                ? new List<string>()
                                : blockPortList.SelectMany(v => v.Value.Definition).ToList()
                        }
                    }
                }
            };

            // Stays null in strict order, so the new group is then sent without reference sets.
            ReferenceSets? referenceSets = null;
            if (ruleOrder == RuleOrder.DEFAULT_ACTION_ORDER)
            {
                // Only the first reference is kept. This branch runs only when Count is above
                // zero, so FirstOrDefault always finds an entry here.
                var statelessDefaultActions = homeNetReferences.FirstOrDefault();

                referenceSets = new ReferenceSets
                {
                    IPSetReferences = new Dictionary<string, IPSetReference>
                    {
                        { statelessDefaultActions.Key,statelessDefaultActions.Value }
                    }
                };
            }
            else
            {
                // The old group must define RuleVariables with an IPSets entry named HOME_NET; a
                // missing key throws KeyNotFoundException, and by then the old group has already
                // been deleted.
                ruleVariables.IPSets.Add("HOME_NET", ruleGroup.RuleGroup.RuleVariables.IPSets["HOME_NET"]);
            }



            // Recreates the group under the same name as a stateful group with capacity 10000, and
            // the description records the export time in UTC.
            var createRuleGroupRequest = new CreateRuleGroupRequest
            {
                RuleGroupName = exportSettings.IdsRuleGroup,
                Type = RuleGroupType.STATEFUL,
                Capacity = 10000,
                Description = $"Observable IoC Manager - Jane Doe - Exported on {DateTime.UtcNow}",
                RuleGroup = new RuleGroup
                {
                    ReferenceSets = referenceSets,
                    StatefulRuleOptions = new StatefulRuleOptions
                    {
                        RuleOrder = ruleOrder
                    },
                    RuleVariables = ruleVariables,
                    RulesSource = new RulesSource()
                    {
                        StatefulRules = allowIpList.Select(v => new StatefulRule
                        {
                            Action = StatefulAction.ALERT,
                            Header = new Amazon.NetworkFirewall.Model.Header
                            {
                                Source = "$HOME_NET",
                                SourcePort = "ANY",
                                Destination = $"${v.Value.Definition.First()}",
                                DestinationPort = "ANY",
                                Direction = StatefulRuleDirection.ANY,
                                Protocol = StatefulRuleProtocol.IP
                            },
                            RuleOptions = new List<RuleOption>
                            {
                                new RuleOption
                                {
                                    // The sid joins the indicator Id with a random number from 1
                                    // to 999,999,998, because the upper bound is exclusive; Id
                                    // "17" and draw 5042 give "175042".
                                    Keyword = "sid",
                                    Settings = new List<string>
                                    {
                                        $"{v.Key}{Random.Shared.Next(1, 999999999)}"
                                    }
                                }
                            }
                        })
                        .Concat(allowDomainList.Select(v => new StatefulRule
                        {
                            Action = StatefulAction.ALERT,
                            Header = new Amazon.NetworkFirewall.Model.Header
                            {
                                Source = "$HOME_NET",
                                SourcePort = "ANY",
                                Destination = $"${{{v.Value.Definition.First()}}}",
                                DestinationPort = "ANY",
                                Direction = StatefulRuleDirection.ANY,
                                Protocol = StatefulRuleProtocol.IP
                            },
                            RuleOptions = new List<RuleOption>
                            {
                                new RuleOption
                                {
                                    Keyword = "sid",
                                    Settings = new List<string>
                                    {
                                        $"{v.Key}{Random.Shared.Next(1, 999999999)}"
                                    }
                                }
                            }
                        }))
                        .Concat(allowPortList.Select(v => new StatefulRule
                        {
                            Action = StatefulAction.ALERT,
                            Header = new Amazon.NetworkFirewall.Model.Header
                            {
                                Source = "$HOME_NET",
                                SourcePort = "ANY",
                                Destination = "ANY",
                                DestinationPort = $"${v.Value.Definition.First()}",
                                Direction = StatefulRuleDirection.ANY,
                                Protocol = StatefulRuleProtocol.IP
                            },
                            RuleOptions = new List<RuleOption>
                            {
                                new RuleOption
                                {
                                    Keyword = "sid",
                                    Settings = new List<string>
                                    {
                                        $"{v.Key}{Random.Shared.Next(1, 999999999)}"
                                    }
                                }
                            }
                        }))
                        .Concat
                        (
                            blockIpList.Select(v => new StatefulRule
                                {
                                    Action = StatefulAction.DROP,
                                    Header = new Amazon.NetworkFirewall.Model.Header
                                    {
                                        Source = "$HOME_NET",
                                        SourcePort = "ANY",
                                        Destination = $"${v.Value.Definition.First()}",
                                        DestinationPort = "ANY",
                                        Direction = StatefulRuleDirection.ANY,
                                        Protocol = StatefulRuleProtocol.IP
                                    },
                                    RuleOptions = new List<RuleOption>
                                    {
                                        new RuleOption
                                        {
                                            Keyword = "sid",
                                            Settings = new List<string>
                                            {
                                                $"{v.Key}{Random.Shared.Next(1, 999999999)}"
                                            }
                                        }
                                    }
                                }).Concat
                            (
                            blockDomainList.Select(v => new StatefulRule
                            {
                                Action = StatefulAction.DROP,
                                Header = new Amazon.NetworkFirewall.Model.Header
                                {
                                    Source = "$HOME_NET",
                                    SourcePort = "ANY",
                                    Destination = $"${{{v.Value.Definition.First()}}}",
                                    DestinationPort = "ANY",
                                    Direction = StatefulRuleDirection.ANY,
                                    Protocol = StatefulRuleProtocol.IP
                                },
                                RuleOptions = new List<RuleOption>
                                {
                                    new RuleOption
                                    {
                                            Keyword = "sid",
                                            Settings = new List<string>
                                            {
                                                $"{v.Key}{Random.Shared.Next(1, 999999999)}"
                                            }
                                    }
                                }
                            }).Concat
                            (
                            blockPortList.Select(v => new StatefulRule
                            {
                                Action = StatefulAction.DROP,
                                Header = new Amazon.NetworkFirewall.Model.Header
                                {
                                    Source = "$HOME_NET",
                                    SourcePort = "ANY",
                                    Destination = "ANY",
                                    DestinationPort = $"${v.Value.Definition.First()}",
                                    Direction = StatefulRuleDirection.ANY,
                                    Protocol = StatefulRuleProtocol.IP
                                },
                                RuleOptions = new List<RuleOption>
                                {
                                    new RuleOption
                                    {
                                        Keyword = "sid",
                                        Settings = new List<string>
                                        {
                                            $"{v.Key}{Random.Shared.Next(1, 999999999)}"
                                        }
                                    }
                                }
                            })
                            )
                            )
                        )
                        .OrderBy(v => v.RuleOptions.First().Settings.First())
                        .ToList(),
                        RulesString = string.Join(Environment.NewLine, rulesList)
                    }
                }
            };

            // The create response supplies the ARN, name, type, encryption settings and update
            // token used next, so the update must follow it.
            var createRuleGroupOperation = await client.CreateRuleGroupAsync(createRuleGroupRequest);

            // Sends the same rules text again, using the token from the create call.
            var updateRouteTableOperation = await client.UpdateRuleGroupAsync(new UpdateRuleGroupRequest
            {
                RuleGroupArn = createRuleGroupOperation.RuleGroupResponse.RuleGroupArn,
                RuleGroupName = createRuleGroupOperation.RuleGroupResponse.RuleGroupName,
                RulesString = createRuleGroupRequest.RuleGroup.RulesSource.RulesString,
                Type = createRuleGroupOperation.RuleGroupResponse.Type,
                EncryptionConfiguration = createRuleGroupOperation.RuleGroupResponse.EncryptionConfiguration,
                UpdateToken = createRuleGroupOperation.UpdateToken,
            });

            return new ServiceResponse<bool> { Payload = true };
        }

        /// <summary>
        /// Builds one text rule from the stateful rule's first option value, which is its sid, and
        /// the given index. The rule's header and action are not read, and the text always uses "ip
        /// any any -&gt; any any" with the fixed message and metadata.
        /// </summary>
        private static string ConvertStatefulRuleToSuricataFormat(StatefulRule rule, int index)
        {
            var msg = $"msg:\"Observable IoC Manager - Blocked\";";

            return $"drop ip any any -> any any ({msg} sid:{rule.RuleOptions.First().Settings.First()}; metadata:imported custom_rules; rev:1; rule_list:default; rule_index:{index}; rule_type:custom_drop;)";
        }

        /// <summary>
        /// Builds IP sets for a target named "{cloudPrefix}_{action}_ipv4", so prefix "prod" with
        /// "Block_IP" reads "prod_Block_IP_ipv4". Each IP_PORT or IP_ADDRESS indicator becomes a
        /// one-entry set keyed by its Id, with the port dropped from IP_PORT values.
        /// </summary>
        private async Task<Dictionary<string, Amazon.NetworkFirewall.Model.IPSet>> generateInlineIPList(string cloudPrefix, string action)
        {
            var targetId = $"{cloudPrefix}_{action}_ipv4";
            var indicators = _repositoryService.GetIndicatorIdsByExportTargetByIndicatorType(targetId, IndicatorType.IP_PORT, IndicatorType.IP_ADDRESS);
            var domains = _repositoryService.GetIndicatorIdsByExportTargetByIndicatorType(targetId, IndicatorType.DOMAIN);
            var results = new Dictionary<string, Amazon.NetworkFirewall.Model.IPSet>();

            // Writing by key means a repeated Id overwrites the earlier entry instead of throwing.
            foreach (var ioc in indicators)
            {
                results[$"{ioc.Id}"] = new Amazon.NetworkFirewall.Model.IPSet
                {
                    Definition = new List<string>
                            {
                                ioc.Type == IndicatorType.IP_PORT
                                    ? ioc.Value.Split(":").First()
                                    : ioc.Value
                    }
                };
            }

            // When domains are tied to the same target, their resolved addresses are pushed first
            // and the list is then read again. The push must come before the re-read for new
            // addresses to appear, and entries read the first time are overwritten by Id while new
            // Ids are added.
            if (domains.Count > 0)
            {
                await _connectorsApiService.PushObservableIpsFromDomains(targetId);
                indicators = _repositoryService.GetIndicatorIdsByExportTargetByIndicatorType(targetId, IndicatorType.IP_PORT, IndicatorType.IP_ADDRESS);
                foreach (var ioc in indicators)
                {
                    results[$"{ioc.Id}"] = new Amazon.NetworkFirewall.Model.IPSet
                    {
                        Definition = new List<string>
                            {
                                ioc.Type == IndicatorType.IP_PORT
                                    ? ioc.Value.Split(":").First()
                                    : ioc.Value
                            }
                    };
                }
            }
            return results;
        }

        /// <summary>
        /// Domain sets use target "{cloudPrefix}_{action}_domain", so "prod" with "Allow_Domain"
        /// reads "prod_Allow_Domain_domain", and each value is kept as is.
        /// </summary>
        private async Task<Dictionary<string, Amazon.NetworkFirewall.Model.IPSet>> generateInlineDomainList(string cloudPrefix, string action)
        {
            var targetId = $"{cloudPrefix}_{action}_domain";
            var indicators = _repositoryService.GetIndicatorIdsByExportTargetByIndicatorType(targetId, IndicatorType.DOMAIN);
            var results = new Dictionary<string, Amazon.NetworkFirewall.Model.IPSet>();

            foreach (var ioc in indicators)
            {
                results[$"{ioc.Id}"] = new Amazon.NetworkFirewall.Model.IPSet
                {
                    Definition = new List<string>
                            {
                                 ioc.Value
                            }
                };
            }

            return results;
        }

        /// <summary>
        /// The port target takes no suffix, so "prod" with "Block_Port" reads "prod_Block_Port";
        /// each PORT indicator becomes a one-entry set keyed by its Id.
        /// </summary>
        private async Task<Dictionary<string, Amazon.NetworkFirewall.Model.PortSet>> generateInlinePortList(string cloudPrefix, string action)
        {
            var targetId = $"{cloudPrefix}_{action}";
            var indicators = _repositoryService.GetIndicatorIdsByExportTargetByIndicatorType(targetId, IndicatorType.PORT);
            var results = new Dictionary<string, Amazon.NetworkFirewall.Model.PortSet>();

            foreach (var ioc in indicators)
            {
                results[$"{ioc.Id}"] = new Amazon.NetworkFirewall.Model.PortSet
                {
                    Definition = new List<string>
                        {
                            ioc.Value
                        }
                };
            }
            return results;
        }

        private IEnumerable<string> validAddressesForAllowedIpList = ["REF(Allow_Ip)", "REF(Allow_Domain)"];
    }
}
