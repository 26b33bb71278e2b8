/*
 * Runs a test CDN. An ASP.NET Core app serves the cdn subfolder of a new temporary folder as
 * static files, and the save subfolder is left for the client. Port 0 lets the system pick a free
 * port, which is read back from Urls after start. Write builds a package in memory and writes the
 * .bin, its PkgInfo .json and order.txt. Dispose stops the server and deletes the whole folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using JGGame;
using LitJson;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Logging;

// Serves a temporary folder on 127.0.0.1 with Range support, and writes packages into it as the README describes.
sealed class Cdn : IDisposable
{
    readonly WebApplication mApp;
    public readonly string Dir = Directory.CreateTempSubdirectory("ygame").FullName;
    public string Served => Path.Combine(Dir, "cdn");
    public string Save => Path.Combine(Dir, "save");
    public string Url { get; }

    public Cdn()
    {
        Directory.CreateDirectory(Served);
        var builder = WebApplication.CreateBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        mApp = builder.Build();
        // ServeUnknownFileTypes lets .bin files be served, since they have no known content type.
        mApp.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(Served), ServeUnknownFileTypes = true });
        mApp.StartAsync().Wait();
        Url = mApp.Urls.First();
    }

    /// <summary>
    /// Uses the same lowercase hex form as HashUtil, so tests can compare it with the stored md
    /// values.
    /// </summary>
    public static string Md5(string text) => Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(text)));

    // <name>.bin holds the resources one after another, then their list; <name>.json describes it; order.txt lists them
    public void Write(string name, string resVer, params (string fn, string text)[] res)
    {
        var data = new MemoryStream();
        // ToArray runs the lazy Select now, so data.Position is past the last resource when info
        // reads it. For three 10-byte texts the offsets are 0, 10 and 20, and the list starts at
        // 30.
        var list = res.Select(r => new DLResInfo { fn = r.fn, md = Md5(r.text), offset = data.Position, size = Write(data, r.text) }).ToArray();
        var info = new PkgInfo { pkgUrl = Url + "/" + name + ".bin", offset = data.Position, resVer = resVer, resCnt = res.Length,
            dlOrderUrl = Url + "/order.txt", useMd5 = true, crazyTask = 2, slientTask = 1 };
        info.size = Write(data, JsonMapper.ToJson(list));
        File.WriteAllBytes(Path.Combine(Served, name + ".bin"), data.ToArray());
        File.WriteAllText(Path.Combine(Served, name + ".json"), JsonMapper.ToJson(info));
        // order.txt is shared, so each Write replaces it with the latest package's names in
        // argument order.
        File.WriteAllLines(Path.Combine(Served, "order.txt"), res.Select(r => r.fn));
    }

    static long Write(Stream stream, string text)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(text);
        stream.Write(bytes);
        return bytes.Length;
    }

    public void Dispose()
    {
        mApp.StopAsync().Wait();
        Directory.Delete(Dir, true);
    }
}
