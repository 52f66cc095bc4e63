// Sustituto del servidor de descargas del reino (download.northwindrealm.example): sirve manifest.json y los archivos de una carpeta local.
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.FileProviders.Physical;

namespace CaldaDor.Stubs
{
    public static class Program
    {
        // Uso: dotnet run --project stubs/DownloadServer -- --urls http://127.0.0.1:5080 CARPETA
        public static void Main(string[] args)
        {
            var folder = Path.GetFullPath(args[^1]);

            var app = WebApplication.CreateBuilder(args[..^1]).Build();

            // El manifest se calcula de nuevo en cada petición; la versión es la fecha del archivo más reciente
            app.MapGet("/manifest.json", () =>
            {
                var paths = Directory.GetFiles(folder, "*", SearchOption.AllDirectories);

                return new
                {
                    Version = paths.Select(File.GetLastWriteTimeUtc).DefaultIfEmpty().Max().ToString("yyyyMMddHHmmss"),
                    Generated = DateTime.UtcNow.ToString("o"),
                    Files = paths
                        .Order(StringComparer.Ordinal)
                        .Select(path => new
                        {
                            Path = Path.GetRelativePath(folder, path).Replace(Path.DirectorySeparatorChar, '/'),
                            Size = new FileInfo(path).Length,
                            Sha256 = CalculateSha256(path)
                        })
                };
            });

            // Cada archivo por su ruta; uno que no existe responde 404
            app.UseStaticFiles(new StaticFileOptions
            {
                FileProvider = new PhysicalFileProvider(folder, ExclusionFilters.None),
                ServeUnknownFileTypes = true
            });

            app.Run();
        }

        private static string CalculateSha256(string filePath)
        {
            using var stream = File.OpenRead(filePath);

            return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
        }
    }
}
