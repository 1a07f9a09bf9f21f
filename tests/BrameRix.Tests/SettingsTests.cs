/*
 * The settings part on one fresh MariaDB database, behind the licence gate: API keys (J4), licence
 * details and key (J5), telemetry opt-ins (J6), cluster-operation timeouts (J8), rule and indicator
 * settings by name (J32, J33, J37), feeds (J39) and export profiles (J40), each through
 * SettingsController resolved from the program's own container, with one harmless mistake that
 * the code checks. The licence paths the gate lets through also run over HTTP; the host runs with
 * DisableAuthentication so that no account is needed for them. No licence key that passes the
 * check is made.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using BrameRix.Controllers;
using BrameRix.Data;
using BrameRix.Dtos.ClusterDtos;
using BrameRix.Dtos.SettingsDto;
using BrameRix.Dtos.SettingsDto.ApiKeysDtos;
using BrameRix.Dtos.SettingsDto.ExportsDtos;
using BrameRix.Dtos.SettingsDto.Feeds;
using BrameRix.Helpers;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using BrameRix.Services.Interfaces;
using BrameRix.Services.SettingsService;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace BrameRix.Tests;

public sealed class SettingsFixture : IAsyncLifetime
{
    /// <summary>
    /// One host, and so one database, serves every test in this class through IClassFixture, so
    /// each test must allow for rows that other tests may already have written;
    /// DisableAuthentication is passed as configuration when the host is built.
    /// </summary>
    public TestHost Host { get; } = new(new() { ["AdvancedSettings:DisableAuthentication"] = "true" });

    public Task InitializeAsync() => Host.StartAsync();

    /// <summary>
    /// The host is disposed synchronously, and a completed task is returned to satisfy
    /// IAsyncLifetime.
    /// </summary>
    public Task DisposeAsync()
    {
        Host.Dispose();
        return Task.CompletedTask;
    }
}

public class SettingsTests(SettingsFixture fixture) : IClassFixture<SettingsFixture>
{
    /// <summary>
    /// Base route for the HTTP calls, joined with the action paths below, as in
    /// "/api/v1/Settings/getLicenseDetails".
    /// </summary>
    private const string Settings = "/api/v1/Settings";

    private static SettingsController Controller(IServiceProvider services)
    {
        // ActivatorUtilities fills the controller's constructor parameters from the given
        // provider, so the controller gets the same services the application would inject.
        var controller = ActivatorUtilities.CreateInstance<SettingsController>(services);
        // The controller needs an HttpContext whose RequestServices is the scope's provider;
        // ControllerBase.TryValidateModel resolves its validator from there, and IsValidModel
        // relies on that.
        controller.ControllerContext = new ControllerContext { HttpContext = new DefaultHttpContext { RequestServices = services } };
        return controller;
    }

    /// <summary>Runs one action on a controller of a fresh scope, as one request would.</summary>
    private async Task<(int Http, ApiResponse<T> Body)> Call<T>(Func<SettingsController, Task<ActionResult>> action)
    {
        // A new scope for each call gives the action fresh scoped services, such as the DbContext,
        // so no tracked entities carry over from one call to the next.
        await using var scope = fixture.Host.Scope();
        // Every action under test is expected to return an ObjectResult holding an ApiResponse<T>;
        // any other result throws InvalidCastException, which fails the test.
        var result = (ObjectResult)await action(Controller(scope.ServiceProvider));
        // An ObjectResult with no status code is read as 200.
        return (result.StatusCode ?? StatusCodes.Status200OK, (ApiResponse<T>)result.Value!);
    }

    private async Task<T> Ok<T>(Func<SettingsController, Task<ActionResult>> action)
    {
        var (http, body) = await Call<T>(action);
        // ErrorSummary becomes the assertion message, so a failing call shows the service's own
        // reason.
        Assert.True(http == StatusCodes.Status200OK && body.Success, body.ErrorSummary);
        return body.Data!;
    }

    /// <summary>
    /// Calling an action directly skips MVC's model validation, so data-annotation rules are
    /// checked here by validating a DTO on its own; the result is ModelState.IsValid after
    /// validation.
    /// </summary>
    private async Task<bool> IsValidModel(object input)
    {
        await using var scope = fixture.Host.Scope();
        return Controller(scope.ServiceProvider).TryValidateModel(input);
    }

    /// <summary>
    /// Reads the raw stored string straight from the Settings table, bypassing the service. It
    /// returns null when no row exists and throws if the group and name match two rows.
    /// </summary>
    private async Task<string?> StoredAsync(string group, string name)
    {
        await using var scope = fixture.Host.Scope();
        return await scope.ServiceProvider.GetRequiredService<BrameRixContext>().Settings
            .Where(s => s.Group == group && s.Name == name).Select(s => s.Value).SingleOrDefaultAsync();
    }

    // J4
    [Fact]
    public async Task ApiKeys_CreateListGetUpdateDelete()
    {
        // The output returns the key value in full, which the next asserts and the update check
        // compare against.
        var first = await Ok<ApiKeyOutputDto>(c => c.CreateApiKeyAsync(new CreateApiKeyInputDto { Name = "siem-one", Value = "key-one-0123456789", IsEnabled = true }));
        var second = await Ok<ApiKeyOutputDto>(c => c.CreateApiKeyAsync(new CreateApiKeyInputDto { Name = "siem-two", Value = "key-two-0123456789", IsEnabled = true }));
        Assert.Equal("key-one-0123456789", first.Value);

        var list = await Ok<ICollection<ApiKeyOutputDto>>(c => c.GetApiKeysAsync());
        // The names are sorted so the assertion does not depend on the order the list comes back
        // in.
        Assert.Equal(["siem-one", "siem-two"], list.Select(k => k.Name).Order());
        Assert.Equal("siem-two", (await Ok<ApiKeyOutputDto>(c => c.GetApiKeyAsync(second.Id))).Name);

        // The update leaves Value out, and the assert on the next line shows that the stored key
        // value is kept.
        var updated = await Ok<ApiKeyOutputDto>(c => c.UpdateApiKeyAsync(second.Id, new UpdateApiKeyInputDto { Name = "siem-renamed", IsEnabled = false }));
        Assert.Equal(("siem-renamed", false, "key-two-0123456789"), (updated.Name, updated.IsEnabled!.Value, updated.Value));

        // A name or a value another key holds is refused, on create and on update.
        Assert.Equal(400, (await Call<ApiKeyOutputDto>(c => c.CreateApiKeyAsync(new CreateApiKeyInputDto { Name = "SIEM-ONE", Value = "key-three-0123456789", IsEnabled = true }))).Http);
        // The second key may not take the first key's value.
        Assert.Equal(400, (await Call<ApiKeyOutputDto>(c => c.UpdateApiKeyAsync(second.Id, new UpdateApiKeyInputDto { Value = "key-one-0123456789" }))).Http);

        // A successful delete reports true as its Data.
        Assert.True(await Ok<bool>(c => c.DeleteApiKeyAsync(first.Id)));
        Assert.Equal(404, (await Call<ApiKeyOutputDto>(c => c.GetApiKeyAsync(first.Id))).Http);
        // Only the renamed key remains; the refused create and update above added nothing.
        Assert.Equal(["siem-renamed"], (await Ok<ICollection<ApiKeyOutputDto>>(c => c.GetApiKeysAsync())).Select(k => k.Name));
    }

    // J5: on a fresh installation no licence is loaded, and the details say so, with the last
    // stored update-check result.
    [Fact]
    public async Task LicenseDetails_ShowNoLicenceAndTheLastUpdateCheck()
    {
        // The version 999.0.0 is newer than any real app version, so the details must report the
        // app as not up to date.
        var check = JsonSerializer.Serialize(new CheckForAppUpdatesDto { LatestAppVersion = "999.0.0", ReleaseDate = new DateTime(2030, 1, 2) });
        // The update-check result is written through the service in its own scope, and that scope
        // is disposed before the controller reads it.
        await using (var scope = fixture.Host.Scope())
            Assert.True((await scope.ServiceProvider.GetRequiredService<ISettingsService>().UpdateAppSettingAsync(SettingNames.Generic.AppUpdatesCheckResults, check)).Success);

        var details = await Ok<LicenseOutputDto>(c => c.GetLicenseDetailsAsync());

        // The validation error is compared word for word with the text the service returns when no
        // key is stored.
        Assert.Equal((false, false, "No license key configured. Please activate your license."), (details.IsConfigured, details.IsValid, details.ValidationError));
        Assert.Equal(Utils.GetAppVersion(), details.AppVersion);
        Assert.Equal(("999.0.0", new DateTime(2030, 1, 2), false), (details.LatestAppVersion, details.LatestAppVersionReleaseDate, details.AppVersionIsUpToDate));
    }

    // J5 over HTTP, where the gate lets the licence paths through: an invalid key is refused,
    // nothing is stored and the statistics choice sent with it is not applied.
    [Fact]
    public async Task LicencePaths_OverHttp_RefuseAnInvalidKeyAndStoreNothing()
    {
        // The client talks to the in-process host, and with authentication disabled it needs no
        // token.
        var client = fixture.Host.CreateClient();

        var details = await client.GetAsync(Settings + "/getLicenseDetails");
        Assert.Equal(HttpStatusCode.OK, details.StatusCode);
        // The JSON body uses camelCase names, so "data" and "isConfigured" are read as the wire
        // format has them.
        Assert.False(JsonDocument.Parse(await details.Content.ReadAsStringAsync()).RootElement.GetProperty("data").GetProperty("isConfigured").GetBoolean());

        // The stored switch is read first so the request can ask for the opposite: stored "true"
        // sends false, while "false" or a missing row sends true. Any applied change would then
        // show.
        var telemetryBefore = await StoredAsync(SettingsGroups.Telemetry, SettingNames.Telemetry.TelemetryEnabled);
        var update = await client.PostAsJsonAsync(Settings + "/updateLicenseKey", new { licenseKey = "not-a-licence-key", shareUsageStatistics = telemetryBefore != "true" });
        var body = JsonDocument.Parse(await update.Content.ReadAsStringAsync()).RootElement;
        // The HTTP status is 403, while the body carries the more specific InvalidLicense code.
        Assert.Equal(HttpStatusCode.Forbidden, update.StatusCode);
        Assert.Equal((int)ResponseStatus.InvalidLicense, body.GetProperty("statusCode").GetInt32());
        // No licence key row exists after the refused update.
        Assert.Null(await StoredAsync(SettingsGroups.License, SettingNames.License.Key));
        Assert.Equal(telemetryBefore, await StoredAsync(SettingsGroups.Telemetry, SettingNames.Telemetry.TelemetryEnabled));

        // With no key stored, revalidation is refused with LicenseNotConfigured rather than
        // InvalidLicense.
        var revalidate = await client.GetAsync(Settings + "/revalidateLicense");
        Assert.Equal(HttpStatusCode.Forbidden, revalidate.StatusCode);
        Assert.Equal((int)ResponseStatus.LicenseNotConfigured, JsonDocument.Parse(await revalidate.Content.ReadAsStringAsync()).RootElement.GetProperty("statusCode").GetInt32());

        // Every other settings path is behind the gate.
        Assert.Equal(HttpStatusCode.PaymentRequired, (await client.GetAsync(Settings + "/apiKeys")).StatusCode);
    }

    // J6: the stored switches are what the telemetry state reads, but an opt-out in the
    // environment wins over a switch that is on.
    [Fact]
    public async Task TelemetrySettings_UpdateStoresTheSwitches_AndTheEnvironmentOptOutWins()
    {
        // Reads the effective state from ITelemetryService in a fresh scope, returned as (update
        // check, telemetry). This is what the rest of the program sees, as opposed to the stored
        // settings.
        async Task<(bool, bool)> StateAsync()
        {
            await using var scope = fixture.Host.Scope();
            var state = (await scope.ServiceProvider.GetRequiredService<ITelemetryService>().GetStateAsync()).Data!;
            return (state.UpdateCheckEnabled, state.TelemetryEnabled);
        }

        // Both switches are turned off first, so the later steps start from a known state
        // regardless of the seeded values.
        await Ok<bool>(c => c.UpdateTelemetrySettingsAsync(new UpdateTelemetrySettingsInputDto { CheckForUpdatesEnabled = false, TelemetryEnabled = false }));
        var stored = await Ok<AppSettings>(c => c.GetTelemetrySettingsAsync());
        Assert.Equal((false, false), (stored.CheckForUpdatesEnabled, stored.TelemetryEnabled));
        // The settings read also carries an instance id, and it must be present.
        Assert.False(string.IsNullOrEmpty(stored.InstanceId));
        Assert.Equal((false, false), await StateAsync());

        // A switch left out of the body keeps its stored value.
        await Ok<bool>(c => c.UpdateTelemetrySettingsAsync(new UpdateTelemetrySettingsInputDto { CheckForUpdatesEnabled = true }));
        // Only the update check was sent, so telemetry keeps the false stored in the first update:
        // (true, false).
        Assert.Equal((true, false), await StateAsync());

        // Environment variables are process-wide, so this opt-out is visible to every test running
        // in the process until it is cleared.
        Environment.SetEnvironmentVariable(TelemetryOverrides.UpdateCheckOptOutVariable, "1");
        try
        {
            // With the opt-out set, the effective update check is off even though the stored
            // switch is on.
            Assert.Equal((false, false), await StateAsync());
            // The stored switch itself is untouched, so the override acts on the state only, not
            // on the settings.
            Assert.True((await Ok<AppSettings>(c => c.GetTelemetrySettingsAsync())).CheckForUpdatesEnabled);
        }
        finally
        {
            // Clearing the variable in finally keeps a failed assert from leaving the opt-out set
            // for other tests.
            Environment.SetEnvironmentVariable(TelemetryOverrides.UpdateCheckOptOutVariable, null);
        }
    }

    // J8
    [Fact]
    public async Task AdvancedSettings_UpdateChangesOnlyTheGivenTimeouts()
    {
        // Only the long-operation timeout is sent, and the other two must keep their values.
        await Ok<bool>(c => c.UpdateAdvancedSettingsAsync(new UpdateAdvancedSettingsInputDto { LongOperationTimeoutSeconds = 2400 }));

        var timeouts = await Ok<AppSettings>(c => c.GetAdvancedSettingsAsync());
        // 300 is the value the other two timeouts hold in the database used here; the group-update
        // test below checks that the quick timeout still reads "300".
        Assert.Equal((300, 300, 2400), (timeouts.PackageManagerTaskTimeoutSeconds, timeouts.QuickOperationTimeoutSeconds, timeouts.LongOperationTimeoutSeconds));
    }

    // The group update writes all or nothing: a name that is not a setting of the group is
    // refused, and the other names of the call are not stored.
    [Fact]
    public async Task GroupUpdate_WithANameOutsideTheGroup_StoresNothing()
    {
        await using var scope = fixture.Host.Scope();
        // The dictionary mixes a real ClusterOperations name with a Telemetry name, so the call
        // has one valid and one foreign entry.
        var result = await scope.ServiceProvider.GetRequiredService<ISettingsService>().UpdateAppSettingsAsync(SettingsGroups.ClusterOperations, new Dictionary<string, string>
        {
            [SettingNames.ClusterOperations.QuickOperationTimeoutSeconds] = "5",
            [SettingNames.Telemetry.TelemetryEnabled] = "false",
        });

        // The foreign name yields NotFound for the whole call.
        Assert.Equal((false, ResponseStatus.NotFound), (result.Success, result.StatusCode));
        // The valid timeout of "5" was not written either: the stored value is still "300".
        Assert.Equal("300", await StoredAsync(SettingsGroups.ClusterOperations, SettingNames.ClusterOperations.QuickOperationTimeoutSeconds));
    }

    // J32
    [Fact]
    public async Task RulesTransformationSetting_IsUpdatedByName()
    {
        // The name in the path picks which property of the DTO is applied; the other properties
        // are ignored.
        await Ok<bool>(c => c.UpdateIdsRulesTransformationSettingsAsync("TransformExternalNetToAny", new UpdateIdsRulesTransformationSettingsInputDto { TransformExternalNetToAny = true }));

        var settings = await Ok<AppSettingsOutputDto>(c => c.GetIdsRulesTransformationSettingsAsync());
        // TransformRuleAction is reported true without being set in this test.
        Assert.Equal((true, true), (settings.TransformExternalNetToAny, settings.TransformRuleAction));
        // The output only fills this group's fields, so the indicator setting comes back null.
        Assert.Null(settings.DeleteExpiredIndicators);

        // Name matching is case-sensitive: the lowercased name is refused with 400.
        Assert.Equal(400, (await Call<bool>(c => c.UpdateIdsRulesTransformationSettingsAsync("transformexternalnettoany", new UpdateIdsRulesTransformationSettingsInputDto()))).Http);
        // The stored value is the raw string "true", unchanged by the refused call.
        Assert.Equal("true", await StoredAsync(SettingsGroups.IdsRulesTransformation, "TransformExternalNetToAny"));
    }

    // J33
    [Fact]
    public async Task RulesManagementSetting_IsUpdatedByName()
    {
        await Ok<bool>(c => c.UpdateIdsRulesManagementSettingsAsync("DeleteExpiredRulesAfter", new UpdateIdsRulesManagementSettingsInputDto { DeleteExpiredRulesAfter = 90 }));
        // Each call changes one setting by name, so the two updates together set both fields seen
        // below.
        await Ok<bool>(c => c.UpdateIdsRulesManagementSettingsAsync("DeleteExpiredRules", new UpdateIdsRulesManagementSettingsInputDto { DeleteExpiredRules = false }));

        var settings = await Ok<AppSettingsOutputDto>(c => c.GetIdsRulesManagementSettingsAsync());
        Assert.Equal((false, 90), (settings.DeleteExpiredRules, settings.DeleteExpiredRulesAfter));

        // A name from the indicators group is refused in the rules-management update.
        Assert.Equal(400, (await Call<bool>(c => c.UpdateIdsRulesManagementSettingsAsync("DeleteExpiredIndicators", new UpdateIdsRulesManagementSettingsInputDto()))).Http);
    }

    // J37: the retention is kept between 7 and 356 days by the request's validation.
    [Fact]
    public async Task IndicatorsAlertingSetting_IsUpdatedByName()
    {
        await Ok<bool>(c => c.UpdateIndicatorsAlertingSettingsAsync("DeleteExpiredIndicatorsAfter", new UpdateIndicatorsAlertingSettingsInputDto { DeleteExpiredIndicatorsAfter = 30 }));
        await Ok<bool>(c => c.UpdateIndicatorsAlertingSettingsAsync("AlertOnMaliciousFilesUploads", new UpdateIndicatorsAlertingSettingsInputDto { AlertOnMaliciousFilesUploads = false }));

        var settings = await Ok<AppSettingsOutputDto>(c => c.GetIndicatorsAlertingSettingsAsync());
        // The downloads alert was not named in either update, so it still reads true.
        Assert.Equal((30, false, true), (settings.DeleteExpiredIndicatorsAfter, settings.AlertOnMaliciousFilesUploads, settings.AlertOnMaliciousFilesDownloads));

        // A rules-management name is refused in the indicators update.
        Assert.Equal(400, (await Call<bool>(c => c.UpdateIndicatorsAlertingSettingsAsync("DeleteExpiredRules", new UpdateIndicatorsAlertingSettingsInputDto()))).Http);
        // 7 is exactly the lower bound and passes, while 3, below it, fails.
        Assert.True(await IsValidModel(new UpdateIndicatorsAlertingSettingsInputDto { DeleteExpiredIndicatorsAfter = 7 }));
        Assert.False(await IsValidModel(new UpdateIndicatorsAlertingSettingsInputDto { DeleteExpiredIndicatorsAfter = 3 }));
    }

    // J39: the seeded feeds list; a built-in feed is read, enabled, disabled (its download state
    // reset) and edited; only a custom feed can be deleted.
    [Fact]
    public async Task Feeds_ListGetEnableDisableUpdateDelete()
    {
        var feeds = await Ok<ICollection<FeedOutputDto>>(c => c.GetFeedsAsync());
        // The seeded list holds 12 feeds. Single on the next lines throws if a code name is
        // missing or appears twice.
        Assert.Equal(12, feeds.Count);
        var builtIn = feeds.Single(f => f.CodeName == "EtOpen");
        var other = feeds.Single(f => f.CodeName == "EtPro");

        // The hash is set with ExecuteUpdateAsync, which writes straight to the database, so the
        // disable step below has a value it must clear.
        await using (var scope = fixture.Host.Scope())
            await scope.ServiceProvider.GetRequiredService<BrameRixContext>().Feeds.Where(f => f.Id == builtIn.Id)
                .ExecuteUpdateAsync(u => u.SetProperty(f => f.LastDownloadedVersionHash, "abc"));
        Assert.True(await Ok<bool>(c => c.EnableFeedAsync(builtIn.Id)));
        // The overload with an id returns one feed rather than a list.
        Assert.Equal(FeedStatus.Enabled, (await Ok<FeedOutputDto>(c => c.GetFeedsAsync(builtIn.Id))).Status);
        Assert.True(await Ok<bool>(c => c.DisableFeedAsync(builtIn.Id)));
        await using (var scope = fixture.Host.Scope())
        {
            // AsNoTracking reads the row as stored, after the disable call's scope has ended.
            var stored = await scope.ServiceProvider.GetRequiredService<BrameRixContext>().Feeds.AsNoTracking().SingleAsync(f => f.Id == builtIn.Id);
            Assert.Equal((FeedStatus.Disabled, (string?)null), (stored.Status, stored.LastDownloadedVersionHash));
        }

        // The edit keeps the feed's own format settings and changes URL, TLS handling, frequency
        // and the rule-status mapping.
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
        Assert.True(await Ok<bool>(c => c.UpdateFeedAsync(builtIn.Id, edit)));
        var edited = await Ok<FeedOutputDto>(c => c.GetFeedsAsync(builtIn.Id));
        Assert.Equal((edit.Url, true, UpdateFrequency.EveryHour, "Review"), (edited.Url, edited.IgnoreTlsErrors, edited.UpdateFrequency, edited.StatusForNewRule));

        // Two enabled revisions of one rule, or another feed's URL, are refused.
        edit.StatusForCurrentRuleRev = "Enabled";
        // Setting both the new and the current revision to "Enabled" would give one rule two
        // enabled revisions, and it is refused.
        Assert.Equal(400, (await Call<bool>(c => c.UpdateFeedAsync(builtIn.Id, edit))).Http);
        edit.StatusForCurrentRuleRev = "Expired";
        // The URL is taken from EtPro, so the edit would duplicate another feed's URL.
        edit.Url = other.Url;
        Assert.Equal(400, (await Call<bool>(c => c.UpdateFeedAsync(builtIn.Id, edit))).Http);

        // A built-in feed cannot be deleted, and the request gets 400.
        Assert.Equal(400, (await Call<bool>(c => c.DeleteFeedAsync(builtIn.Id))).Http);
        Assert.True(await Ok<bool>(c => c.AddNewFeedAsync(new addNewFeedInputDto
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
        })));
        // The add returns only true, so the new feed's id is found by its name in the list.
        var custom = (await Ok<ICollection<FeedOutputDto>>(c => c.GetFeedsAsync())).Single(f => f.Name == "Local list");
        Assert.True(await Ok<bool>(c => c.DeleteFeedAsync(custom.Id)));
        // After deletion the single-feed read returns 404.
        Assert.Equal(404, (await Call<FeedOutputDto>(c => c.GetFeedsAsync(custom.Id))).Http);
    }

    /// <summary>
    /// Builds a valid export request. AuthKey follows the name with spaces turned to dashes, so
    /// "rules export" gets "export-key-rules-export" and distinct names give distinct keys. Only
    /// IdsRules exports get settings that turn off custom transformation; other types get empty
    /// ExportSettings.
    /// </summary>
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
        var rules = await Ok<ExportOutputDto>(c => c.AddExportAsync(Export("rules export")));
        var iocs = await Ok<ExportOutputDto>(c => c.AddExportAsync(Export("ioc export", ExportType.IOCs, ExportOutputFormat.Stix21)));

        // Contains is used instead of an exact list, because the shared database may already hold
        // exports from the other export test.
        var names = (await Ok<ICollection<ExportOutputDto>>(c => c.GetExportsAsync())).Select(e => e.Name).ToList();
        Assert.Contains("rules export", names);
        Assert.Contains("ioc export", names);
        Assert.Equal(ExportOutputFormat.Stix21, (await Ok<ExportOutputDto>(c => c.GetExportAsync(iocs.Id))).OutputFormat);

        var renamed = Export("rules export renamed");
        // The update request also disables the export, so the rename and the switch are checked in
        // one call.
        renamed.IsEnabled = false;
        var updated = await Ok<ExportOutputDto>(c => c.UpdateExportAsync(rules.Id, renamed));
        Assert.Equal(("rules export renamed", false), (updated.Name, updated.IsEnabled));

        // Enable and disable act on the export renamed above, and each change is read back through
        // a separate get.
        Assert.True(await Ok<bool>(c => c.EnableExportAsync(rules.Id)));
        Assert.True((await Ok<ExportOutputDto>(c => c.GetExportAsync(rules.Id))).IsEnabled);
        Assert.True(await Ok<bool>(c => c.DisableExportAsync(rules.Id)));
        Assert.False((await Ok<ExportOutputDto>(c => c.GetExportAsync(rules.Id))).IsEnabled);

        Assert.True(await Ok<bool>(c => c.DeleteExportAsync(iocs.Id)));
        // After deletion, reading the export returns 404.
        Assert.Equal(404, (await Call<ExportOutputDto>(c => c.GetExportAsync(iocs.Id))).Http);
    }

    // The rules an export profile rests on: a name is unique (in any letters), indicators exported
    // as rules need the first SID, and an empty name is not a valid request.
    [Fact]
    public async Task Exports_NameAndSidRangeRules()
    {
        // The first export takes the name, so the upper-case attempt below collides with it.
        await Ok<ExportOutputDto>(c => c.AddExportAsync(Export("taken name")));

        Assert.Equal(400, (await Call<ExportOutputDto>(c => c.AddExportAsync(Export("TAKEN NAME")))).Http);
        // The helper gives IOC exports empty settings with no first SID, so asking for IOCs as
        // Suricata rules is refused.
        Assert.Equal(400, (await Call<ExportOutputDto>(c => c.AddExportAsync(Export("iocs as rules", ExportType.IOCs, ExportOutputFormat.IOCsAsSuricataRules)))).Http);
        Assert.True(await IsValidModel(Export("new name")));
        // With an empty name the key becomes "export-key-", but it is the name that fails
        // validation.
        Assert.False(await IsValidModel(Export("")));
    }
}
