// Stand-in for the vendor's servers (analytics, discovery, catalogue, ratings, device info,
// detect manager, downloads, big data). It answers from its data folder and keeps what it
// receives, so tests can read it back. Bound to 127.0.0.1 only.
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

namespace Ixtelin.Backend.Stub
{
    public record ReceivedRecord(string Path, JsonNode Body);

    public record KinesisRecord(string StreamName, string PartitionKey, JsonNode Data);

    public sealed class BackendStub : IAsyncDisposable
    {
        private readonly WebApplication _app;

        private BackendStub(WebApplication app, string dataFolder)
        {
            _app = app;
            DataFolder = dataFolder;
        }

        public string DataFolder { get; }

        public string BaseUrl => _app.Urls.First();

        /// <summary>
        /// Every analytics request that was accepted, in arrival order.
        /// </summary>
        public ConcurrentQueue<ReceivedRecord> Received { get; } = new ConcurrentQueue<ReceivedRecord>();

        /// <summary>
        /// Every record put on a Kinesis stream, its data decoded as JSON.
        /// </summary>
        public ConcurrentQueue<KinesisRecord> KinesisRecords { get; } = new ConcurrentQueue<KinesisRecord>();

        /// <summary>
        /// Starts the stub; the default URL takes a free port on 127.0.0.1.
        /// </summary>
        public static async Task<BackendStub> StartAsync(string dataFolder, string url = "http://127.0.0.1:0")
        {
            var builder = WebApplication.CreateSlimBuilder();
            builder.WebHost.UseUrls(url);
            builder.Logging.ClearProviders();
            var app = builder.Build();
            var stub = new BackendStub(app, dataFolder);
            stub.MapAnalytics();
            stub.MapKinesis();
            stub.MapCatalogue();
            await app.StartAsync();
            return stub;
        }

        public Task WaitForShutdownAsync() => _app.WaitForShutdownAsync();

        public async ValueTask DisposeAsync()
        {
            await _app.StopAsync();
            await _app.DisposeAsync();
        }

        private void MapAnalytics()
        {
            // A body without the field the server needs is a bad request; a report without a
            // title is refused with a server error code in a success answer.
            _app.MapPost("/api/v1/events/launch", async (HttpRequest request) =>
            {
                var body = await ReadBodyAsync(request);
                if (body?["type"] == null)
                    return Results.BadRequest("type is required");
                return Accept(request, body);
            });
            _app.MapPost("/api/v1/events/keepalive", async (HttpRequest request) => Accept(request, await ReadBodyAsync(request)));
            _app.MapPost("/api/v1/diagnostics", async (HttpRequest request) =>
            {
                var body = await ReadBodyAsync(request);
                if (body?["source"] == null)
                    return Results.BadRequest("source is required");
                if (string.IsNullOrEmpty((string?)body["title"]))
                    return Results.Json(new { code = 4001, message = "title is required" });
                return Accept(request, body);
            });
        }

        /// <summary>
        /// Kinesis PutRecord in the JSON 1.1 wire format the AWS SDK uses: the operation in the
        /// X-Amz-Target header, the data base64 in the body.
        /// </summary>
        private void MapKinesis()
        {
            _app.MapPost("/", async (HttpRequest request) =>
            {
                var body = await ReadBodyAsync(request);
                if (request.Headers["X-Amz-Target"] != "Kinesis_20131202.PutRecord" || body?["StreamName"] == null || body["Data"] == null)
                    return Results.Json(new { __type = "InvalidArgumentException", message = "PutRecord with StreamName and Data expected" }, statusCode: 400, contentType: "application/x-amz-json-1.1");
                var data = JsonNode.Parse(Convert.FromBase64String((string)body["Data"]!));
                KinesisRecords.Enqueue(new KinesisRecord((string)body["StreamName"]!, (string?)body["PartitionKey"] ?? string.Empty, data!));
                return Results.Json(new { SequenceNumber = KinesisRecords.Count.ToString(), ShardId = "shardId-000000000000" }, contentType: "application/x-amz-json-1.1");
            });
        }

        private void MapCatalogue()
        {
            // Discovery answers every endpoint; the client picks one by name.
            _app.MapGet("/api/v1/endpoints", () => DataJson("endpoints.json"));
            // The products of a release: only a hash with a data file answers.
            _app.MapGet("/api/v1/releases/{hash}/tags/{name}/products", (string hash) => DataJson(Path.Combine("releases", hash + ".json")));
            _app.MapGet("/api/v1/lwi/app-rating-statistics", () => DataJson("ratings.json"));
            _app.MapGet("/api/v1/devices/{pid}/info", (uint pid, uint eid, uint lid) =>
            {
                var devices = ReadDataJson("devices.json")?["data"]?["items"]?.AsArray();
                var match = devices?.FirstOrDefault(d => (uint?)d?["device_id"] == pid && (uint?)d?["edition_id"] == eid && (uint?)d?["layout_id"] == lid);
                if (match == null)
                    return Results.NotFound();
                return Results.Json(new { data = new { items = new[] { match.DeepClone() } } });
            });
            // Everything else is a file of the data folder: the detect manager's manifest and zip,
            // installers and images. Ranges are served, so a download can go on where it stopped.
            _app.MapGet("/{**path}", (string path) =>
            {
                var file = Path.Combine(DataFolder, path);
                if (!File.Exists(file))
                    return Results.NotFound();
                if (Path.GetExtension(file) == ".json")
                    return DataJson(path);
                return Results.File(file, "application/octet-stream", enableRangeProcessing: true);
            });
        }

        /// <summary>
        /// A data file as JSON, with "{base}" standing for this stub's URL.
        /// </summary>
        private IResult DataJson(string relativePath)
        {
            var node = ReadDataJson(relativePath);
            return node == null ? Results.NotFound() : Results.Content(node.ToJsonString(), "application/json");
        }

        private JsonNode? ReadDataJson(string relativePath)
        {
            var file = Path.Combine(DataFolder, relativePath);
            if (!File.Exists(file))
                return null;
            return JsonNode.Parse(File.ReadAllText(file).Replace("{base}", BaseUrl));
        }

        private IResult Accept(HttpRequest request, JsonNode? body)
        {
            Received.Enqueue(new ReceivedRecord(request.Path, body ?? new JsonObject()));
            return Results.Json(new { code = 0, message = "ok" });
        }

        private static async Task<JsonNode?> ReadBodyAsync(HttpRequest request)
        {
            try
            {
                return await JsonNode.ParseAsync(request.Body);
            }
            catch (System.Text.Json.JsonException)
            {
                return null;
            }
        }
    }
}
