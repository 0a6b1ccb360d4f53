using Microsoft.AspNetCore.StaticFiles;

namespace SolroTix.Server.Infrastructure;

// The type of a stored file when its sender did not say: from the file name.
public static class MimeTypes
{
    static readonly FileExtensionContentTypeProvider Known = new()
    {
        Mappings = { [".heic"] = "image/heic", [".heif"] = "image/heif" }
    };

    public static string For(string fileName)
        => Known.TryGetContentType(fileName, out var type) ? type : "application/octet-stream";
}
