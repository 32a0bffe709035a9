// Stand-in for the local agent service, the server through which the module finds and downloads
// new template methods. It serves what one folder holds, on http://localhost:42827 until stopped:
//   GET  agent/general/agentservicestatus        status.json (an AgentServiceStatus)
//   POST agent/extapi/gh/methods/allmethods      methods.json (an array of InstrumentMethodMetadata)
//   POST agent/extapi/gh/filetransfer/downloadUrl {AssetId} -> {presignedUrl} of the file of the
//        folder named by the asset id (404 when there is none); a GET of that URL gives its bytes.
using System.IO;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace Brimerel.Xcalibur.Service.Host.AgentService
{
    public static class AgentServiceApp
    {
        public const string Address = "http://localhost:42827";

        public static int Main(string[] args)
        {
            if (args.Length != 1 || !Directory.Exists(args[0]))
            {
                System.Console.Error.WriteLine("usage: AgentService FOLDER (holding status.json, methods.json and the template files)");
                return 2;
            }

            Create(args[0]).Run();
            return 0;
        }

        /// <summary>
        /// The agent service over the folder, listening on the URL once started.
        /// </summary>
        public static WebApplication Create(string folder, string url = Address)
        {
            var builder = WebApplication.CreateBuilder();
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            builder.WebHost.UseUrls(url);
            var app = builder.Build();

            app.MapGet("/agent/general/agentservicestatus", () => JsonFile(Path.Combine(folder, "status.json")));
            app.MapPost("/agent/extapi/gh/methods/allmethods", () => JsonFile(Path.Combine(folder, "methods.json")));
            app.MapPost("/agent/extapi/gh/filetransfer/downloadUrl", (DownloadUrlRequest request, HttpRequest http) =>
                TemplateFile(folder, request.AssetId) == null
                    ? Results.NotFound($"No template file for asset id [{request.AssetId}]")
                    : Results.Json(new { presignedUrl = $"{http.Scheme}://{http.Host}/files/{System.Uri.EscapeDataString(request.AssetId)}" }));
            app.MapGet("/files/{assetId}", (string assetId) =>
                TemplateFile(folder, assetId) is string file ? Results.File(Path.GetFullPath(file), "application/octet-stream") : Results.NotFound());
            return app;
        }

        private static IResult JsonFile(string fileName)
        {
            return File.Exists(fileName) ? Results.Text(File.ReadAllText(fileName), "application/json") : Results.NotFound($"{fileName} is missing");
        }

        /// <summary>
        /// The file of the folder named by the asset id, or null; an id naming another folder is none.
        /// </summary>
        private static string TemplateFile(string folder, string assetId)
        {
            var file = Path.Combine(folder, assetId ?? string.Empty);
            return !string.IsNullOrEmpty(assetId) && Path.GetFileName(assetId) == assetId && File.Exists(file) ? file : null;
        }

        private sealed record DownloadUrlRequest(string AssetId);
    }
}
