#:project ../001_ElriviaUpdate/Elrivia.Update.csproj
#:property PublishAot=false
// The README's example: installs or updates the game from a store into a folder.
// dotnet run example/install.cs -- STORE_URL FOLDER [PLATFORM]
using System.Runtime.InteropServices;
using Elrivia.Update;

var platform = args.Length > 2 ? args[2] : RuntimeInformation.RuntimeIdentifier;
var installer = new Installer(new HttpContentSource(args[0]), args[1]);
var manifest = await installer.FetchManifestAsync("alpha", "game", platform, default);
var plan = await installer.PlanAsync(manifest, verifyEverything: false, progress: null, ct: default);
if (!plan.UpToDate) await installer.ApplyAsync(plan, null, default);
Console.WriteLine(plan.UpToDate ? "up to date" : $"installed build {manifest.Build} into {installer.Root}");
