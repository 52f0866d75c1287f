// Plays the game's part for Pelagus Winds on the Vintage Story stand-in (stubs/): a singleplayer server and client
// over the data folder given, one player, both sides ticked about every 100 ms, and once a second what the mod did.
using System;
using System.Linq;
using System.Threading;
using PelagusWinds;
using PelagusWinds.Systems;
using Vintagestory.API.MathTools;
using Vintagestory.Host;

if (args.Length < 1)
{
    Console.WriteLine("usage: dotnet run --project example -- DATA_FOLDER [SECONDS]");
    return 1;
}
var seconds = args.Length > 1 ? int.Parse(args[1]) : 20;

using var game = new Singleplayer(args[0]);
game.StartMod<PelagusWindsModSystem>();

var vertexShader = game.Client.ParticleProgram.VertexShader;
if (vertexShader is null)
    Console.WriteLine("particle vertex shader: none in DATA_FOLDER/shaders/particlesquad.vsh");
else
    foreach (var line in vertexShader.Code.Split('\n').Where(line => line.Contains("layout")))
        Console.WriteLine("particle vertex shader: " + line.Trim());

game.JoinPlayer();

string Show(double x, double z) => $"({x,6:F3}, {z,6:F3})";
for (var tick = 1; tick <= seconds * 10; tick++)
{
    Thread.Sleep(100);
    game.Tick();
    if (tick % 10 != 0) continue;

    var server = game.Server.GetWindSpeedAt(game.Client.PlayerPos);
    var client = game.Client.GetWindSpeedAt(game.Client.PlayerPos);
    var clouds = CloudDirectionRandomizer.CloudDirection;
    var renderer = game.Client.CloudRenderer;
    var uniforms = game.Client.ParticleProgram.Uniforms;
    var windDirection = uniforms.TryGetValue("windDirection", out var value) ? (Vec2f)value : null;
    Console.WriteLine($"{tick / 10,3}s wind server {Show(server.X, server.Z)} client {Show(client.X, client.Z)}"
        + $" | clouds {Show(clouds.X, clouds.Y)} speed {Show(renderer.cloudSpeedX, renderer.cloudSpeedZ)}"
        + $" | WindSpeed {game.Client.ShaderUniforms.WindSpeed:F3} windDirection "
        + (windDirection is null ? "unset" : Show(windDirection.X, windDirection.Y)));
}
return 0;
