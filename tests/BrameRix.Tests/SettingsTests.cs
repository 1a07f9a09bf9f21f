/*
 * The settings part behind the licence gate, on one fresh MariaDB database: API keys (J4), licence
 * details (J5), telemetry opt-ins (J6), cluster-operation timeouts (J8), rule and indicator settings
 * by name (J32, J33, J37), feeds (J39) and export profiles (J40), each through ISettingsService
 * resolved from the program's own container, with one harmless mistake that the code checks.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json;
using BrameRix.Data;
using BrameRix.Dtos.SettingsDto;
using BrameRix.Dtos.SettingsDto.ApiKeysDtos;
using BrameRix.Dtos.SettingsDto.ExportsDtos;
using BrameRix.Dtos.SettingsDto.Feeds;
using BrameRix.Helpers;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using BrameRix.Services.SettingsService;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace BrameRix.Tests;

public sealed class SettingsFixture : IAsyncLifetime
{
    public TestHost Host { get; } = new();

    public Task InitializeAsync() => Host.StartAsync();

    public Task DisposeAsync()
    {
        Host.Dispose();
        return Task.CompletedTask;
    }
}

public class SettingsTests(SettingsFixture fixture) : IClassFixture<SettingsFixture>
{
    /// <summary>Runs one call on the settings service of a fresh scope, as one request would.</summary>
    private async Task<T> Settings<T>(Func<ISettingsService, Task<T>> call)
    {
        await using var scope = fixture.Host.Scope();
        return await call(scope.ServiceProvider.GetRequiredService<ISettingsService>());
    }

    private async Task<AppSettings> GroupAsync(string group)
    {
        var result = await Settings(s => s.GetAppSettingsAsync([group]));
        Assert.True(result.Success, result.ErrorSummary);
        return result.Data!;
    }

    private static void AssertRefused<T>(ServiceResponse<T> result, ResponseStatus status)
    {
        Assert.False(result.Success);
        Assert.Equal(status, result.StatusCode);
    }

    // J4
    [Fact]
    public async Task ApiKeys_CreateListGetUpdateDelete()
    {
        var first = await Settings(s => s.CreateApiKeyAsync(new CreateApiKeyInputDto { Name = "siem-one", Value = "key-one-0123456789", IsEnabled = true }));
        var second = await Settings(s => s.CreateApiKeyAsync(new CreateApiKeyInputDto { Name = "siem-two", Value = "key-two-0123456789", IsEnabled = true }));
        Assert.True(first.Success, first.ErrorSummary);
        Assert.Equal("key-one-0123456789", first.Data!.Value);

        var list = await Settings(s => s.GetApiKeysAsync());
        Assert.Equal(["siem-one", "siem-two"], list.Data!.Select(k => k.Name).Order());

        var got = await Settings(s => s.GetApiKeyAsync(second.Data!.Id));
        Assert.Equal("siem-two", got.Data!.Name);

        var updated = await Settings(s => s.UpdateApiKeyAsync(second.Data!.Id, new UpdateApiKeyInputDto { Name = "siem-renamed", IsEnabled = false }));
        Assert.True(updated.Success, updated.ErrorSummary);
        Assert.Equal(("siem-renamed", false, "key-two-0123456789"), (updated.Data!.Name, updated.Data.IsEnabled!.Value, updated.Data.Value));

        // A name taken by another key, in other letters, is refused on create and on update.
        AssertRefused(await Settings(s => s.CreateApiKeyAsync(new CreateApiKeyInputDto { Name = "SIEM-ONE", Value = "key-three-0123456789", IsEnabled = true })), ResponseStatus.BadRequest);
        AssertRefused(await Settings(s => s.UpdateApiKeyAsync(second.Data!.Id, new UpdateApiKeyInputDto { Value = "key-one-0123456789" })), ResponseStatus.BadRequest);

        Assert.True((await Settings(s => s.DeleteApiKeyAsync(first.Data.Id))).Data);
        AssertRefused(await Settings(s => s.GetApiKeyAsync(first.Data.Id)), ResponseStatus.NotFound);
        Assert.Equal(["siem-renamed"], (await Settings(s => s.GetApiKeysAsync())).Data!.Select(k => k.Name));
    }

    // J5: no licence key is loaded on a fresh installation; the details say so and carry the
    // last stored update-check result.
    [Fact]
    public async Task LicenseDetails_OnAFreshInstallation_ShowNoLicenceAndTheLastUpdateCheck()
    {
        var check = JsonSerializer.Serialize(new CheckForAppUpdatesDto { LatestAppVersion = "999.0.0", ReleaseDate = new DateTime(2030, 1, 2) });
        Assert.True((await Settings(s => s.UpdateAppSettingAsync(SettingNames.Generic.AppUpdatesCheckResults, check))).Success);

        var details = await Settings(s => s.GetLicenseDetailsAsync());

        Assert.True(details.Success, details.ErrorSummary);
        Assert.False(details.Data!.IsConfigured);
        Assert.False(details.Data.IsValid);
        Assert.Equal(Utils.GetAppVersion(), details.Data.AppVersion);
        Assert.Equal("999.0.0", details.Data.LatestAppVersion);
        Assert.Equal(new DateTime(2030, 1, 2), details.Data.LatestAppVersionReleaseDate);
        Assert.False(details.Data.AppVersionIsUpToDate);
    }

    // J6
    [Fact]
    public async Task TelemetrySettings_UpdateStoresBothSwitches()
    {
        var before = await GroupAsync(SettingsGroups.Telemetry);
        Assert.Equal((true, true), (before.CheckForUpdatesEnabled, before.TelemetryEnabled));

        var result = await Settings(s => s.UpdateAppSettingsAsync(SettingsGroups.Telemetry, new Dictionary<string, string>
        {
            [SettingNames.Telemetry.CheckForUpdatesEnabled] = "false",
            [SettingNames.Telemetry.TelemetryEnabled] = "false",
        }));

        Assert.True(result.Success, result.ErrorSummary);
        var after = await GroupAsync(SettingsGroups.Telemetry);
        Assert.Equal((false, false), (after.CheckForUpdatesEnabled, after.TelemetryEnabled));
        Assert.Equal(before.InstanceId, after.InstanceId);
    }

    // J8
    [Fact]
    public async Task AdvancedSettings_UpdateChangesOnlyTheGivenTimeouts()
    {
        var result = await Settings(s => s.UpdateAppSettingsAsync(SettingsGroups.ClusterOperations, new Dictionary<string, string>
        {
            [SettingNames.ClusterOperations.LongOperationTimeoutSeconds] = "2400",
        }));

        Assert.True(result.Success, result.ErrorSummary);
        var timeouts = await GroupAsync(SettingsGroups.ClusterOperations);
        Assert.Equal((300, 300, 2400), (timeouts.PackageManagerTaskTimeoutSeconds, timeouts.QuickOperationTimeoutSeconds, timeouts.LongOperationTimeoutSeconds));
    }

    // The group overload writes all or nothing: a name that is not a setting of the group is
    // refused, and the other names of the call are not stored.
    [Fact]
    public async Task GroupUpdate_WithANameOutsideTheGroup_StoresNothing()
    {
        var result = await Settings(s => s.UpdateAppSettingsAsync(SettingsGroups.ClusterOperations, new Dictionary<string, string>
        {
            [SettingNames.ClusterOperations.QuickOperationTimeoutSeconds] = "5",
            [SettingNames.Telemetry.TelemetryEnabled] = "false",
        }));

        AssertRefused(result, ResponseStatus.NotFound);
        Assert.Equal(300, (await GroupAsync(SettingsGroups.ClusterOperations)).QuickOperationTimeoutSeconds);
    }

    // J32, J33, J37: one setting by name, read back in its own group only.
    [Theory]
    [InlineData(SettingsGroups.IdsRulesTransformation, SettingNames.IdsRulesTransformation.TransformExternalNetToAny, "true")]
    [InlineData(SettingsGroups.IdsRulesManagement, SettingNames.IdsRulesManagement.DeleteExpiredRulesAfter, "90")]
    [InlineData(SettingsGroups.IndicatorsAlerting, SettingNames.IndicatorsAlerting.DeleteExpiredIndicatorsAfter, "30")]
    public async Task SettingByName_IsStoredAndReadInItsGroup(string group, string name, string value)
    {
        Assert.True((await Settings(s => s.UpdateAppSettingAsync(name, value))).Success);

        var settings = await GroupAsync(group);

        Assert.Equal(value, typeof(AppSettings).GetProperty(name)!.GetValue(settings)!.ToString()!.ToLower());
        var otherGroup = group == SettingsGroups.IdsRulesTransformation ? SettingsGroups.IndicatorsAlerting : SettingsGroups.IdsRulesTransformation;
        Assert.Null(typeof(AppSettings).GetProperty(name)!.GetValue(await GroupAsync(otherGroup)));
    }

    [Fact]
    public async Task SettingByName_UnknownName_IsRefused()
    {
        AssertRefused(await Settings(s => s.UpdateAppSettingAsync("TransformEverything", "true")), ResponseStatus.NotFound);
    }

    // J39: the seeded feeds list; a built-in feed is read, disabled (its download state reset),
    // enabled and edited; only a custom feed can be deleted.
    [Fact]
    public async Task Feeds_ListGetEnableDisableUpdateDelete()
    {
        var feeds = (await Settings(s => s.GetFeedsAsync())).Data!;
        Assert.True(feeds.Count >= 2);
        var builtIn = feeds.First(f => f.CodeName == "EtOpen");
        var other = feeds.First(f => f.CodeName != "EtOpen" && f.Url != null);

        await using (var scope = fixture.Host.Scope())
        {
            var context = scope.ServiceProvider.GetRequiredService<BrameRixContext>();
            await context.Feeds.Where(f => f.Id == builtIn.Id).ExecuteUpdateAsync(u => u.SetProperty(f => f.LastDownloadedVersionHash, "abc"));
        }
        Assert.True((await Settings(s => s.SetFeedStatusAsync(builtIn.Id, FeedStatus.Enabled))).Data);
        Assert.Equal(FeedStatus.Enabled, (await Settings(s => s.GetFeedAsync(builtIn.Id))).Data!.Status);
        Assert.True((await Settings(s => s.SetFeedStatusAsync(builtIn.Id, FeedStatus.Disabled))).Data);
        await using (var scope = fixture.Host.Scope())
        {
            var stored = await scope.ServiceProvider.GetRequiredService<BrameRixContext>().Feeds.AsNoTracking().SingleAsync(f => f.Id == builtIn.Id);
            Assert.Equal((FeedStatus.Disabled, (string?)null), (stored.Status, stored.LastDownloadedVersionHash));
        }

        var edit = new UpdateFeedInputDto
        {
            FormatSettings = builtIn.FormatSettings,
            Url = "https://rules.example.test/emerging-all.rules.tar.gz",
            IgnoreTlsErrors = true,
            AuthData = new FeedAuthData { AuthType = FeedAuthType.None },
            UpdateFrequency = UpdateFrequency.EveryHour,
            StatusForNewRule = "Review",
            StatusForNewRuleRev = "Enabled",
            StatusForCurrentRuleRev = "Expired",
            DeploymentMode = DeploymentMode.Default,
        };
        Assert.True((await Settings(s => s.UpdateFeedAsync(builtIn.Id, edit))).Data);
        var edited = (await Settings(s => s.GetFeedAsync(builtIn.Id))).Data!;
        Assert.Equal((edit.Url, true, UpdateFrequency.EveryHour, "Review"), (edited.Url, edited.IgnoreTlsErrors, edited.UpdateFrequency, edited.StatusForNewRule));

        // Another feed's URL is refused.
        edit.Url = other.Url;
        AssertRefused(await Settings(s => s.UpdateFeedAsync(builtIn.Id, edit)), ResponseStatus.BadRequest);

        AssertRefused(await Settings(s => s.DeleteFeedAsync(builtIn.Id)), ResponseStatus.BadRequest);
        Assert.True((await Settings(s => s.AddNewFeedAsync(new addNewFeedInputDto
        {
            Name = "Local list",
            Type = FeedType.IOC,
            FormatSettings = new FeedFormatSettings { Format = FeedFormatSettings.FeedFormat.Text },
            Url = "https://iocs.example.test/list.txt",
            IgnoreTlsErrors = false,
            AuthData = new FeedAuthData { AuthType = FeedAuthType.None },
            UpdateFrequency = UpdateFrequency.EveryDay,
            IndicatorsScore = 5,
            ExpireIndicatorsAfter = 7,
        }))).Data);
        var custom = (await Settings(s => s.GetFeedsAsync())).Data!.Single(f => f.Name == "Local list");
        Assert.True((await Settings(s => s.DeleteFeedAsync(custom.Id))).Data);
        AssertRefused(await Settings(s => s.GetFeedAsync(custom.Id)), ResponseStatus.NotFound);
    }

    private static ExportInputDto Export(string name, ExportType type = ExportType.IdsRules, ExportOutputFormat format = ExportOutputFormat.Text) => new()
    {
        Name = name,
        Description = "for the SIEM",
        IsEnabled = true,
        AuthKey = "export-key-" + name.Replace(' ', '-'),
        Type = type,
        OutputFormat = format,
        Settings = type == ExportType.IdsRules ? new ExportSettings { UseCustomIdsRulesTransformationSettings = false } : new ExportSettings(),
    };

    // J40
    [Fact]
    public async Task Exports_ListGetAddUpdateDeleteEnableDisable()
    {
        var rules = await Settings(s => s.AddExportAsync(Export("rules export")));
        var iocs = await Settings(s => s.AddExportAsync(Export("ioc export", ExportType.IOCs, ExportOutputFormat.Stix21)));
        Assert.True(rules.Success && iocs.Success, rules.ErrorSummary + iocs.ErrorSummary);

        var names = (await Settings(s => s.GetExportsAsync())).Data!.Select(e => e.Name).ToList();
        Assert.Contains("rules export", names);
        Assert.Contains("ioc export", names);
        Assert.Equal(ExportOutputFormat.Stix21, (await Settings(s => s.GetExportAsync(iocs.Data!.Id))).Data!.OutputFormat);

        var renamed = Export("rules export renamed");
        renamed.IsEnabled = false;
        var updated = await Settings(s => s.UpdateExportAsync(rules.Data!.Id, renamed));
        Assert.Equal(("rules export renamed", false), (updated.Data!.Name, updated.Data.IsEnabled));

        Assert.True((await Settings(s => s.UpdateExportStatusAsync(rules.Data.Id, true))).Data);
        Assert.True((await Settings(s => s.GetExportAsync(rules.Data.Id))).Data!.IsEnabled);
        Assert.True((await Settings(s => s.UpdateExportStatusAsync(rules.Data.Id, false))).Data);
        Assert.False((await Settings(s => s.GetExportAsync(rules.Data.Id))).Data!.IsEnabled);

        Assert.True((await Settings(s => s.DeleteExportAsync(iocs.Data!.Id))).Data);
        AssertRefused(await Settings(s => s.GetExportAsync(iocs.Data.Id)), ResponseStatus.NotFound);
    }

    // The rules an export profile rests on: a name is unique (in any letters), indicators exported
    // as rules need the first SID, and an empty name is not a valid request.
    [Fact]
    public async Task Exports_NameAndSidRangeRules()
    {
        Assert.True((await Settings(s => s.AddExportAsync(Export("taken name")))).Success);

        AssertRefused(await Settings(s => s.AddExportAsync(Export("TAKEN NAME"))), ResponseStatus.BadRequest);
        AssertRefused(await Settings(s => s.AddExportAsync(Export("iocs as rules", ExportType.IOCs, ExportOutputFormat.IOCsAsSuricataRules))), ResponseStatus.BadRequest);

        var empty = Export("");
        Assert.False(Validator.TryValidateObject(empty, new ValidationContext(empty), [], validateAllProperties: true));
    }
}
