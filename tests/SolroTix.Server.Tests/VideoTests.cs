using System.Diagnostics;
using System.Text.RegularExpressions;
using SolroTix.Server.Data;
using static SolroTix.Server.Tests.AssetTests;

namespace SolroTix.Server.Tests;

public class VideoTests
{
    [Fact]
    public async Task Worker_makes_an_h264_copy_and_marks_a_non_video_failed_once()
    {
        await using var server = await TestServer.StartAsync();
        var client = await server.AdminAsync();

        // Uploaded right after the start: the worker's first pass (after 40 s) gathers the videos.
        var clip = Path.Combine(server.DataDir, "clip.avi");
        // An MPEG-4 AVI with sound, so the worker has to make an h264 copy of it.
        await Run("ffmpeg", "-v", "error", "-f", "lavfi", "-i", "testsrc=duration=1:size=320x240:rate=10",
            "-f", "lavfi", "-i", "sine=duration=1", "-c:v", "mpeg4", "-c:a", "mp2", clip);
        var video = await UploadAsync(client, File.ReadAllBytes(clip), "clip.avi");
        var broken = await UploadAsync(client, "not a video at all"u8.ToArray(), "x.mp4");

        // Copies are named by asset id under ".videos/0"; a failed one leaves a ".failed" marker
        // instead.
        var copy = Path.Combine(server.StoragePath, ".videos", "0", $"{video}.mp4");
        var mark = Path.Combine(server.StoragePath, ".videos", "0", $"{broken}.mp4.failed");
        await TestServer.Until(() => Task.FromResult(File.Exists(copy) && File.Exists(mark)), 120, "the video copies");
        Assert.Equal("h264", (await Run("ffprobe", "-v", "error", "-select_streams", "v:0",
            "-show_entries", "stream=codec_name", "-of", "csv=p=0", copy)).Trim());

        // The worker passes again at once after each video; a failed one is not among them.
        await Task.Delay(3000);
        // Exactly one logged failure shows that the marked video is not tried again on the later
        // passes.
        Assert.Single(Regex.Matches(server.Output, "Could not make a video copy"));

        // A video uploaded after the worker's first pass gets its copy at a later pass, with no restart.
        await Run("ffmpeg", "-v", "error", "-y", "-f", "lavfi", "-i", "testsrc=duration=2:size=160x120:rate=10", "-c:v", "mpeg4", clip);
        var later = await UploadAsync(client, File.ReadAllBytes(clip), "later.avi");
        var laterCopy = Path.Combine(server.StoragePath, ".videos", "0", $"{later}.mp4");
        await TestServer.Until(() => Task.FromResult(File.Exists(laterCopy)), 120, "the later video's copy");

        // A newer video whose file is away for now (its drive asleep) does not hold back the others.
        await Task.Delay(3000);   // the worker's pass right after a copy has gone by
        // Deleting the copy should make the worker make it again at a later pass.
        File.Delete(laterCopy);
        await Task.Delay(8000);   // so has the storage check that the deletion starts
        using (var db = server.OpenDb())
        {
            // This row has no file on disk, standing for a video whose drive is asleep.
            db.Assets.Add(new Asset { UserId = db.Users.Single().Id, RelativePath = "admin/away.mp4", MimeType = "video/mp4",
                TakenAt = DateTime.UtcNow, UploadedAt = DateTime.UtcNow });
            await db.SaveChangesAsync();
        }
        await TestServer.Until(() => Task.FromResult(File.Exists(laterCopy)), 120, "the later video's copy again");
    }

    private static async Task<string> Run(string tool, params string[] args)
    {
        var psi = new ProcessStartInfo(tool) { RedirectStandardOutput = true };
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        // Reading standard output before waiting keeps a full pipe from blocking the tool.
        var output = await p.StandardOutput.ReadToEndAsync();
        await p.WaitForExitAsync();
        Assert.Equal(0, p.ExitCode);
        return output;
    }
}
