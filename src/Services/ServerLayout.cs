/*
 * Derives the Python interpreter, engine script and config paths from one app directory.
 * FirstMissing returns the first of those three files absent from disk, or null.
 */
namespace PelraTia.App.Services;

public sealed record ServerLayout(string AppDir)
{
    public static ServerLayout Bundled => new(AppPaths.AppDir);
    public string Python => Path.Combine(AppDir, "python", "python.exe");
    public string EngineDir => Path.Combine(AppDir, "engine");
    public string Script => Path.Combine(EngineDir, "server.py");
    public string Config => Path.Combine(EngineDir, "config.json");
    public string? FirstMissing()
        => new[] { Python, Script, Config }.FirstOrDefault(p => !File.Exists(p));
}
