/*
 * Sends big data events through KinesisBigDataClient to the backend stub's Kinesis route and reads
 * them back, decoded, from KinesisRecords. The tests check the fields that
 * BigDataHelper.SendBigData puts on a record and the cache of sent events. They also check that an
 * uninstall reason is kept per app until it is reset, and that a failed put throws nothing and is
 * not cached. BigDataHelper's caches are static, so entries can remain between tests; each test
 * uses a different app name.
 */
using Ixtelin.Backend.Stub;
using Ixtelin.Installer.Core.Bigdata;
using Ixtelin.Installer.Core.Bigdata.IxtelinData;
using Ixtelin.Installer.Core.Models;
using Ixtelin.Installer.Hub;
using Microsoft.Extensions.Logging.Abstractions;

namespace Ixtelin.Installer.Tests
{
    public class BigDataTests : IAsyncLifetime
    {
        private BackendStub _stub;
        private KinesisBigDataClient _client;
        /// <summary>
        /// Every record is checked for the culture and uninstall flag set here, and
        /// GetPromoteMethod compares app names against AppInternalName.
        /// </summary>
        private readonly StartupOption _options = new StartupOption() { AppInternalName = "emily3", Culture = "de-DE", IsUninstall = true };

        public async Task InitializeAsync()
        {
            _stub = await BackendStub.StartAsync(Path.GetTempPath());
            // BigDataServiceUrl points the client at the stub. The stub checks no signature, so
            // any keys will do.
            var configuration = new InstallerConfiguration()
            {
                BigDataStreamName = "installer-events",
                BigDataRegion = "us-west-2",
                BigDataAccessKey = "test-access",
                BigDataSecretKey = "test-secret",
                BigDataServiceUrl = _stub.BaseUrl
            };
            _client = new KinesisBigDataClient(configuration, NullLogger.Instance);
        }

        public async Task DisposeAsync()
        {
            _client.Dispose();
            await _stub.DisposeAsync();
        }

        [Fact]
        public async Task AnEventIsPutOnTheStreamAndRemembered()
        {
            // For an app other than the one in _options, the method is FirstSelected, as the
            // promote_method assert shows. The last assert shows that the options' own app gives
            // None even when written in another case.
            var promoteMethod = BigDataHelper.GetPromoteMethod("Chroma", _options.AppInternalName);

            await BigDataHelper.SendBigData(NullLogger.Instance, _client, _options, IxtelinEventCategory.CrossPromotion, IxtelinEventAction.ProductMarketing_PDPPage_SocialMedia_Click, promoteMethod, "Chroma", IxtelinSocialPlatform.Discord);

            var record = Assert.Single(_stub.KinesisRecords);
            Assert.Equal("installer-events", record.StreamName);
            Assert.Equal("CrossPromotion", (string)record.Data["category"]);
            Assert.Equal("ProductMarketing_PDPPage_SocialMedia_Click", (string)record.Data["action"]);
            Assert.Equal("FirstSelected", (string)record.Data["promote_method"]);
            // The app name is lowered before sending, so Chroma is recorded as chroma.
            Assert.Equal("chroma", (string)record.Data["app"]);
            Assert.Equal("Discord", (string)record.Data["social_platform"]);
            Assert.Equal("de-DE", (string)record.Data["culture"]);
            Assert.True((bool)record.Data["is_uninstall"]);
            // The sent cache is keyed by a tuple of category, action, promote method, lowered app
            // name and social platform.
            Assert.True(BigDataHelper.SentBigDataCacheDict.ContainsKey(Tuple.Create("CrossPromotion", "ProductMarketing_PDPPage_SocialMedia_Click", "FirstSelected", "chroma", IxtelinSocialPlatform.Discord)));
            Assert.Equal(IxtelinEventPromoteMethod.None, BigDataHelper.GetPromoteMethod("EMILY3", _options.AppInternalName));
        }

        [Fact]
        public async Task TheUninstallReasonRidesOnUninstallEventsUntilReset()
        {
            // The reason and its description are cached for gamebooster2 and go on the next
            // uninstall event for that app.
            BigDataHelper.SetUninstallReasonCache("gamebooster2", UninstallReason.CrashOften.ToString(), "closes at start");

            await BigDataHelper.SendBigData(NullLogger.Instance, _client, _options, IxtelinEventCategory.Uninstall, IxtelinEventAction.Uninstall_Bar_Most_Cancel_Click, IxtelinEventPromoteMethod.None, "gamebooster2");
            // An install event for the same app carries no reason, even while one is cached.
            await BigDataHelper.SendBigData(NullLogger.Instance, _client, _options, IxtelinEventCategory.Install, IxtelinEventAction.Install_Btn_Pressed, IxtelinEventPromoteMethod.None, "gamebooster2");
            // After the reset, uninstall events carry no reason either, as the third record shows.
            BigDataHelper.ResetUninstallReasonCache("gamebooster2");
            await BigDataHelper.SendBigData(NullLogger.Instance, _client, _options, IxtelinEventCategory.Uninstall, IxtelinEventAction.Uninstall_Bar_Most_Cancel_Click, IxtelinEventPromoteMethod.None, "gamebooster2");

            var records = _stub.KinesisRecords.ToArray();
            // The sends are awaited one after another and the queue keeps arrival order, so the
            // records line up with the three calls.
            Assert.Equal(3, records.Length);
            Assert.Equal("CrashOften", (string)records[0].Data["uninstall_reason"]);
            Assert.Equal("closes at start", (string)records[0].Data["uninstall_description"]);
            Assert.Null(records[1].Data["uninstall_reason"]);
            Assert.Null(records[2].Data["uninstall_reason"]);
        }

        [Fact]
        public async Task AFailureIsSwallowed()
        {
            // Pointing the service URL at /nowhere, where the stub maps no POST route, makes the
            // put fail.
            var wrongStream = new InstallerConfiguration() { BigDataStreamName = "s", BigDataRegion = "us-west-2", BigDataAccessKey = "a", BigDataSecretKey = "b", BigDataServiceUrl = _stub.BaseUrl + "/nowhere" };
            using var failing = new KinesisBigDataClient(wrongStream, NullLogger.Instance);
            // The test passes only if SendBigData swallows the failure instead of throwing.
            await BigDataHelper.SendBigData(NullLogger.Instance, failing, _options, IxtelinEventCategory.APM, IxtelinEventAction.APM_OpenApp, IxtelinEventPromoteMethod.Direct, "anne");

            Assert.Empty(_stub.KinesisRecords);
            // A failed event must not enter the sent cache, which is matched here on the app name
            // in the tuple's fourth place.
            Assert.False(BigDataHelper.SentBigDataCacheDict.Keys.Any(k => k.Item4 == "anne"));
        }
    }
}
