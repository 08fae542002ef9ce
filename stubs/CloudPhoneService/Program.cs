// Stand-in for the cloud phone service, a server that commands the phones; it is not rebuilt
// here. It serves, on loopback, the phones and brands of phones.json, a blank placeholder for
// each phone's screen, and keeps in memory the brand that a submitted parameter gives a phone.
using System.Text.Json;

public class Phone
{
    public string UserCardId { get; set; }
    public string Name { get; set; }
    public string Brand { get; set; }
}

public record PhoneData(List<string> Brands, List<Phone> Phones);

public record PhoneParameter(string Brand, int ExecuteType);

public static class CloudPhoneService
{
    public static void Main(string[] args) => Build(args).Run();

    /// <summary>
    /// Listens where ZALVELIX_SERVICE, the client's own setting, points: this machine by default.
    /// </summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.WebHost.UseUrls(Environment.GetEnvironmentVariable("ZALVELIX_SERVICE") ?? "http://127.0.0.1:5080");
        var app = builder.Build();

        var data = JsonSerializer.Deserialize<PhoneData>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "phones.json")), JsonSerializerOptions.Web);
        var screen = BlankScreen(90, 160);

        app.MapGet("/phones", () => data.Phones);
        app.MapGet("/brands", () => data.Brands);
        app.MapGet("/phones/{userCardId}/screen", (string userCardId) =>
            data.Phones.Exists(p => p.UserCardId == userCardId) ? Results.File(screen, "image/bmp") : Results.NotFound());
        app.MapPost("/phones/{userCardId}/parameter", (string userCardId, PhoneParameter parameter) =>
        {
            var phone = data.Phones.Find(p => p.UserCardId == userCardId);
            if (phone == null)
            {
                return Results.NotFound();
            }
            phone.Brand = parameter.Brand ?? phone.Brand;
            return Results.Ok();
        });
        return app;
    }

    /// <summary>
    /// A light grey 32-bit BMP of the given size.
    /// </summary>
    static byte[] BlankScreen(int width, int height)
    {
        var bmp = new byte[54 + width * height * 4];
        Array.Fill(bmp, (byte)0xE0, 54, width * height * 4);
        var writer = new BinaryWriter(new MemoryStream(bmp));
        writer.Write((short)0x4D42);
        writer.Write(bmp.Length);
        writer.Write(0);
        writer.Write(54);
        writer.Write(40);
        writer.Write(width);
        writer.Write(height);
        writer.Write((short)1);
        writer.Write((short)32);
        return bmp;
    }
}
