// 游戏服务器替身：不是游戏的 CDN 和 WebAPI 服务器，只在本机扮演它们。
// GET 提供内容目录（默认为 cdn/ 示例内容）里的文件；POST /api/Log/Upload 收下表单字段 "file" 存进上传目录。
// 其他路径一律是 ASP.NET 的 404。参数：--urls http://127.0.0.1:端口 [--content 目录] [--uploads 目录]
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Hosting;

public static class Server
{
    public static void Main(string[] args) => Start(args).WaitForShutdown();

    public static WebApplication Start(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        var sample = typeof(Server).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "SampleContent").Value;
        var content = Path.GetFullPath(app.Configuration["content"] ?? sample);
        var uploads = Path.GetFullPath(app.Configuration["uploads"] ?? "uploads");

        app.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(content), ServeUnknownFileTypes = true });
        app.MapPost("/api/Log/Upload", async (HttpRequest request) =>
        {
            var file = (await request.ReadFormAsync()).Files["file"];
            if (file == null)
                return Results.BadRequest("缺少表单字段 file");
            Directory.CreateDirectory(uploads);
            var path = Path.Combine(uploads, $"{DateTime.Now:yyyyMMdd-HHmmss-fff}-{Path.GetFileName(file.FileName)}");
            using (var stream = File.Create(path))
                await file.CopyToAsync(stream);
            Console.WriteLine($"已收到日志: {path}");
            return Results.Ok();
        });
        app.Start();
        Console.WriteLine($"内容目录: {content}，上传目录: {uploads}");
        return app;
    }
}
