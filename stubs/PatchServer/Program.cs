// Stand-in for the patch manager's server that OnlinePatchManager talks to: it serves the files
// under the root folder named first on the command line, at the address given with --urls.
if (args.Length == 0 || args[0].StartsWith('-'))
{
    Console.Error.WriteLine("Uso: PatchServer CARTELLA --urls http://127.0.0.1:5080");
    return 2;
}
string root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(args[0]));
Directory.CreateDirectory(root);

var app = WebApplication.CreateBuilder(args[1..]).Build();

app.MapGet("/api/patchmanager/files", () => Directory
    .EnumerateFiles(root, "*", SearchOption.AllDirectories)
    .Select(file => new FileInfo(file))
    .Select(file => new
    {
        path = Path.GetRelativePath(root, file.FullName).Replace(Path.DirectorySeparatorChar, '/'),
        modified = file.LastWriteTime.ToString("yyyy-MM-dd HH:mm:ss"),
        size = file.Length
    })
    .OrderBy(file => file.path, StringComparer.OrdinalIgnoreCase));

app.MapPost("/api/patchmanager/create-folder", async (HttpRequest request) =>
{
    string? folder = Resolve((await request.ReadFormAsync())["folder"]);
    if (folder is null || folder == root) return Error(400, "Percorso non valido.");
    if (Path.Exists(folder)) return Error(409, "Nome già in uso.");
    Directory.CreateDirectory(folder);
    return Results.Ok();
});

app.MapPost("/api/patchmanager/rename-file", async (HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    string? oldPath = Resolve(form["oldPath"]);
    if (oldPath is null) return Error(400, "Percorso non valido.");
    if (!File.Exists(oldPath)) return Error(404, "File non trovato.");
    string folder = Path.GetDirectoryName(oldPath)!;
    string? newPath = Resolve(Path.Combine(folder, form["newName"].ToString().Trim()));
    // The new name must stay a plain name in the same folder.
    if (newPath is null || Path.GetDirectoryName(newPath) != folder) return Error(400, "Nome non valido.");
    if (Path.Exists(newPath)) return Error(409, "Nome già in uso.");
    File.Move(oldPath, newPath);
    return Results.Ok();
});

app.MapPost("/api/patchmanager/delete", async (HttpRequest request) =>
{
    string? path = Resolve((await request.ReadFormAsync())["path"]);
    if (path is null) return Error(400, "Percorso non valido.");
    if (!File.Exists(path)) return Error(404, "File non trovato.");
    File.Delete(path);
    return Results.Ok();
});

app.Run();
return 0;

// Null for a blank path or one that leads out of the root.
string? Resolve(string? relative)
{
    if (string.IsNullOrWhiteSpace(relative)) return null;
    string full = Path.GetFullPath(Path.Combine(root, relative.Trim()));
    return full == root || full.StartsWith(root + Path.DirectorySeparatorChar) ? full : null;
}

static IResult Error(int status, string text) => Results.Text(text, statusCode: status);
