/*
 * Wraps an AWS Kinesis client built once from the installer configuration and puts each event as
 * one record on a single stream. The constructor builds the inner client only when stream name,
 * region, access key and secret key are all non-empty. Otherwise the client stays null and
 * PutRecordAsync returns without sending. A service URL, when given, replaces the regional
 * endpoint, and the region is then used only for signing.
 */
using Amazon;
using Amazon.Kinesis;
using Amazon.Kinesis.Model;
using Amazon.Runtime;
using Ixtelin.Installer.Core.Models;
using Microsoft.Extensions.Logging;

namespace Ixtelin.Installer.Core.Bigdata
{
    /// <summary>
    /// Puts big-data events as records on the Kinesis stream named in the program's settings.
    /// Without a stream, region and credentials it sends nothing, and says so once in the log.
    /// </summary>
    public class KinesisBigDataClient : IDisposable
    {
        private readonly ILogger _logger;
        private readonly AmazonKinesisClient _client;
        private readonly string _streamName;
        /// <summary>
        /// 0 until the first skipped put logs its notice, then 1; Interlocked.Exchange lets only
        /// one of several concurrent puts see the 0.
        /// </summary>
        private int _unsetLogged;

        public KinesisBigDataClient(InstallerConfiguration configuration, ILogger logger)
        {
            _logger = logger;
            _streamName = configuration.BigDataStreamName;
            if (string.IsNullOrEmpty(configuration.BigDataStreamName) || string.IsNullOrEmpty(configuration.BigDataRegion)
                || string.IsNullOrEmpty(configuration.BigDataAccessKey) || string.IsNullOrEmpty(configuration.BigDataSecretKey))
            {
                return;
            }

            var config = new AmazonKinesisConfig();
            if (string.IsNullOrEmpty(configuration.BigDataServiceUrl))
            {
                // With no service URL, a region such as "eu-west-1" selects that region's standard
                // endpoint.
                config.RegionEndpoint = RegionEndpoint.GetBySystemName(configuration.BigDataRegion);
            }
            else
            {
                config.ServiceURL = configuration.BigDataServiceUrl;
                config.AuthenticationRegion = configuration.BigDataRegion;
            }
            _client = new AmazonKinesisClient(new BasicAWSCredentials(configuration.BigDataAccessKey, configuration.BigDataSecretKey), config);
        }

        /// <summary>
        /// Puts one record; does nothing when the stream is not set.
        /// </summary>
        public async Task PutRecordAsync(string partitionKey, byte[] data, CancellationToken cancellationToken = default)
        {
            if (_client == null)
            {
                if (Interlocked.Exchange(ref _unsetLogged, 1) == 0)
                {
                    _logger.LogInformation("The big-data stream is not set, no event is sent.");
                }
                return;
            }

            using var stream = new MemoryStream(data);
            // The partition key is the lower-cased app name from SendBigData, so all records of
            // one app go to the same shard.
            await _client.PutRecordAsync(new PutRecordRequest() { StreamName = _streamName, PartitionKey = partitionKey, Data = stream }, cancellationToken).ConfigureAwait(false);
        }

        public void Dispose()
        {
            // The inner client is null when the settings were incomplete, hence the null check.
            _client?.Dispose();
        }
    }
}
